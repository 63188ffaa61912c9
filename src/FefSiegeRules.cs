using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    /// <summary>
    /// Siege machines use attack rolls: ballista and catapult shots roll
    /// against the target's armor class, and attacks on a siege machine
    /// must beat the machine's own armor class.
    /// </summary>
    public static class FefSiegeRules
    {
        public class Shot
        {
            public string Kind;
            public int Bonus;
            public bool Commanded;
            public Vector3 From;
        }

        public const int MachineAc = 15;     // armor class of a siege machine under attack
        public const int BallistaBonus = 6;
        public const int CatapultBonus = 5;
        public const int CommandBonus = 2;
        public const float CrewRange = 3f;
        public const float CommandRange = 20f;
        public const float CrewedCooldown = 0.6f;
        public const float CommandDamage = 1.25f;
        public const float ObjectDamage = 2f;

        public static int Rolls, Hits, Misses, MachineMisses;
        public static string LastRoll = "";
        public static Shot Current;

        /// <summary>
        /// Keyed by projectile instance id; holds at most 200 shots, and the oldest one goes when
        /// the limit is passed.
        /// </summary>
        static readonly Dictionary<int, Shot> s_shots = new Dictionary<int, Shot>();
        static readonly Queue<int> s_order = new Queue<int>();

        public static bool IsMachine(GameObject go)
            => go != null && (go.GetComponentInParent<Turret>() != null
                || go.GetComponentInParent<Catapult>() != null
                || go.GetComponentInParent<SiegeMachine>() != null);

        public static string MachineName(GameObject go)
            => go.GetComponentInParent<Turret>() != null ? "Ballista"
                : go.GetComponentInParent<Catapult>() != null ? "Catapult" : "Battering ram";

        /// <summary>Players and companions clustered around a spot (the machine's crew).</summary>
        public static int Crew(Vector3 at)
        {
            int n = 0;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && !p.IsDead() && Vector3.Distance(p.transform.position, at) <= CrewRange) n++;
            foreach (FefHireling h in FefHireling.All)
                if (h != null && Vector3.Distance(h.transform.position, at) <= CrewRange) n++;
            return n;
        }

        /// <summary>Whether any living Siegesmith is close enough to command the machine.</summary>
        public static bool Commanded(Vector3 at)
            => Player.GetAllPlayers().Any(p => p != null && !p.IsDead()
                && Subclass.Is(p, "Siegesmith") && Vector3.Distance(p.transform.position, at) <= CommandRange);

        /// <summary>Register a machine's shot so the hit roll can read it.</summary>
        public static void Register(Projectile pr, string kind, int bonus, Vector3 from)
        {
            if (pr == null) return;
            bool commanded = Commanded(from);
            // A Siegesmith close to the firing point adds the command bonus once, at the time of
            // firing. A commanded ballista rolls +8.
            if (!s_shots.ContainsKey(pr.GetInstanceID())) s_order.Enqueue(pr.GetInstanceID());
            s_shots[pr.GetInstanceID()] = new Shot { Kind = kind, Bonus = bonus + (commanded ? CommandBonus : 0), Commanded = commanded, From = from };
            // Drops the oldest registered shot, so a hit that lands after many later
            // shots may find no shot and fall back to normal rules.
            if (s_shots.Count > 200) s_shots.Remove(s_order.Dequeue());
        }

        public static Shot ShotOf(Projectile pr)
            => pr != null && s_shots.TryGetValue(pr.GetInstanceID(), out Shot s) ? s : null;

        /// <summary>Apply the machine's attack roll to a projectile hit.</summary>
        public static bool Roll(Shot s, Character target, HitData hit)
        {
            int ac = FifthEdCombat.ArmorClass(target);
            int d = FifthEdCombat.RollD20(0, out int kept), total = d + s.Bonus;
            // A natural 20 always hits and a natural 1 always misses, whatever the total.
            bool hitbig = d == 20 || (d != 1 && total >= ac);
            Rolls++;
            if (hitbig) Hits++; else Misses++;
            LastRoll = s.Kind + (s.Commanded ? " (Siegesmith)" : "") + ": d20 " + d + " + " + s.Bonus + " = " + total
                + " vs AC " + ac + " - " + (hitbig ? "hit" : "miss");
            FefDiceLog.Add(LastRoll);
            // A miss clears every damage type, so the hit still lands but deals nothing.
            if (!hitbig) { hit.m_damage = default; return false; }
            if (s.Commanded) hit.m_damage.Modify(CommandDamage);
            return true;
        }

        /// <summary>An attack roll against a siege machine.</summary>
        public static bool RollAgainstMachine(GameObject machine, HitData hit)
        {
            Character atk = hit.GetAttacker();
            // Hits with no attacking character skip the roll and always apply.
            if (atk == null) return true;
            int bonus = atk is Player pl
                ? FifthEdCombat.AttackBonus(pl, hit)
                : 3 + Mathf.Max(1, atk.GetLevel());
            int d = FifthEdCombat.RollD20(0, out _), total = d + bonus;
            bool hitbig = d == 20 || (d != 1 && total >= MachineAc);
            if (!hitbig)
            {
                MachineMisses++;
                LastRoll = atk.GetHoverName() + " at the " + MachineName(machine).ToLowerInvariant() + ": d20 "
                    + d + " + " + bonus + " = " + total + " vs AC " + MachineAc + " - glances off";
                FefDiceLog.Add(LastRoll);
            }
            return hitbig;
        }
    }

    /// <summary>Ballista shots are registered with their bonus and command.</summary>
    [HarmonyPatch(typeof(Turret), "ShootProjectile")]
    public static class FefSiege_TurretShoot_Patch
    {
        /// <summary>
        /// Reads the turret's last projectile field after the shot, so the new projectile is
        /// registered before it can hit anything.
        /// </summary>
        static void Postfix(Turret __instance, GameObject ___m_lastProjectile)
        {
            try
            {
                FefSiegeRules.Register(___m_lastProjectile != null ? ___m_lastProjectile.GetComponent<Projectile>() : null,
                    "Ballista", FefSiegeRules.BallistaBonus, __instance.transform.position);
            }
            catch (System.Exception e) { Logger.LogWarning("siege: ballista: " + e.Message); }
        }
    }

    /// <summary>Catapult shots get the same treatment.</summary>
    [HarmonyPatch(typeof(Catapult), "ShootProjectile")]
    public static class FefSiege_CatapultShoot_Patch
    {
        static void Postfix(Catapult __instance, Projectile ___m_lastProjectile)
        {
            try { FefSiegeRules.Register(___m_lastProjectile, "Catapult", FefSiegeRules.CatapultBonus, __instance.transform.position); }
            catch (System.Exception e) { Logger.LogWarning("siege: catapult: " + e.Message); }
        }
    }

    /// <summary>
    /// While a projectile's hit resolves, its registered shot is the current one.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    public static class FefSiege_ProjectileHit_Patch
    {
        /// <summary>
        /// Current is set only while OnHit runs, so the damage patches can tell a machine's
        /// projectile from any other hit.
        /// </summary>
        static void Prefix(Projectile __instance) => FefSiegeRules.Current = FefSiegeRules.ShotOf(__instance);
        static void Postfix() => FefSiegeRules.Current = null;
    }

    /// <summary>A machine's projectile striking a creature makes the machine's attack roll.</summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class FefSiege_CharacterDamage_Patch
    {
        /// <summary>
        /// High priority lets the roll change or clear the damage before lower-priority patches
        /// read it.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        static void Prefix(Character __instance, HitData hit)
        {
            FefSiegeRules.Shot s = FefSiegeRules.Current;
            if (s == null || __instance == null || hit == null) return;
            try { FefSiegeRules.Roll(s, __instance, hit); }
            catch (System.Exception e) { Logger.LogWarning("siege: roll: " + e.Message); }
        }
    }

    /// <summary>
    /// A machine's projectile striking a structure deals extra damage;
    /// other hits on a siege machine must beat its armor class.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Damage")]
    public static class FefSiege_WearNTear_Patch
    {
        [HarmonyPriority(Priority.High)]
        static bool Prefix(WearNTear __instance, HitData hit)
        {
            if (__instance == null || hit == null) return true;
            try
            {
                FefSiegeRules.Shot s = FefSiegeRules.Current;
                if (s != null)
                {
                    // Machine shots on structures skip any roll and deal double damage, 2.5 times
                    // when commanded.
                    hit.m_damage.Modify(FefSiegeRules.ObjectDamage * (s.Commanded ? FefSiegeRules.CommandDamage : 1f));
                    return true;
                }
                // Returning false skips the game's damage handling, so a roll that fails leaves
                // the machine unhurt.
                if (FefSiegeRules.IsMachine(__instance.gameObject) && !FefSiegeRules.RollAgainstMachine(__instance.gameObject, hit))
                    return false;
            }
            catch (System.Exception e) { Logger.LogWarning("siege: structure: " + e.Message); }
            return true;
        }
    }

    /// <summary>
    /// A crewed ballista reloads faster; each turret's base cooldown is
    /// remembered, so the normal rate returns when the crew leaves.
    /// </summary>
    [HarmonyPatch(typeof(Turret), "UpdateAttack")]
    public static class FefSiege_TurretCrew_Patch
    {
        static readonly Dictionary<int, float> s_base = new Dictionary<int, float>();

        static void Prefix(Turret __instance)
        {
            int id = __instance.GetInstanceID();
            // The first cooldown seen is kept as the base, so the crewed rate never compounds from
            // one update to the next.
            if (!s_base.TryGetValue(id, out float b)) s_base[id] = b = __instance.m_attackCooldown;
            __instance.m_attackCooldown = FefSiegeRules.Crew(__instance.transform.position) > 0
                ? b * FefSiegeRules.CrewedCooldown : b;
        }
    }
}
