/*
 * Harmony patches and two components apply fairy spell buffs to the game's own death, food,
 * healing, stamina, attack and damage methods. Each patch asks FefSpellData.BuffOn whether the
 * relevant buff is up, then adjusts an argument or skips the original method. FefSpellBuffTicker
 * is attached to every Player on Awake and runs about once a second for the local player only. It
 * consumes the one-shot restoration and curse-removal buffs by removing them. FefBuffLook destroys
 * its own object once its owner dies or the buff ends.
 */
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Death Ward: drop to 1 hp once.
    [HarmonyPatch(typeof(Character), "CheckDeath")]
    public static class FefDeathWard_Patch
    {
        /// <summary>
        /// Runs ahead of other CheckDeath prefixes, so the ward can cancel the death check before
        /// they act.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance)
        {
            var p = __instance as Player;
            // Acts only for the local player at zero or less health who is not already marked
            // dead; every other case falls through to the normal death check.
            if (p == null || p != Player.m_localPlayer || p.IsDead() || p.GetHealth() > 0f) return true;
            if (!FefSpellData.BuffOn(p, FairyAbility.DeathWard)) return true;
            // The buff is removed before health is set, so the ward works once; the next lethal
            // hit finds no buff and dies normally.
            FefBuffs.Remove(p, FairyAbility.DeathWard.ToString());
            p.SetHealth(1f);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Death Ward holds - you cling to life!"));
            FefVisuals.Nova(p.transform.position + Vector3.up, Dmg5.Radiant, 3f);
            // Returning false skips the original CheckDeath, so the 1 hp set above stands instead
            // of a death.
            return false;
        }
    }

    // False Life and Heroes' Feast bonus hp.
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    public static class FefSpellBuffs_MaxHealth_Patch
    {
        /// <summary>
        /// Adds flat hp onto the food total the game returns, and the two buffs stack, e.g. a total
        /// of 100 becomes 100 + 18 + 20 = 138.
        /// </summary>
        private static void Postfix(Player __instance, ref float hp)
        {
            if (FefSpellData.BuffOn(__instance, FairyAbility.FalseLife)) hp += 18f; // temp hp stand-in
            if (FefSpellData.BuffOn(__instance, FairyAbility.HeroesFeast)) hp += 20f;
        }
    }

    // Beacon of Hope: healing +50%.
    [HarmonyPatch(typeof(Character), "Heal")]
    public static class FefBeacon_Heal_Patch
    {
        /// <summary>
        /// Scales the amount before the original Heal runs, so a 10 hp heal becomes 15; non-players
        /// pass through untouched.
        /// </summary>
        private static void Prefix(Character __instance, ref float hp)
        {
            var p = __instance as Player;
            if (p != null && FefSpellData.BuffOn(p, FairyAbility.BeaconOfHope)) hp *= 1.5f;
        }
    }

    // Water Breathing: free stamina while swimming.
    [HarmonyPatch(typeof(Player), "UseStamina")]
    public static class FefWaterBreathing_Patch
    {
        /// <summary>
        /// Only positive costs are zeroed, and only while swimming, so stamina use on land is
        /// unchanged.
        /// </summary>
        private static void Prefix(Player __instance, ref float v)
        {
            if (v > 0f && __instance.IsSwimming() && FefSpellData.BuffOn(__instance, FairyAbility.WaterBreathing)) v = 0f;
        }
    }

    // Once-a-second buff upkeep: Heroism, restorations and curse removal.
    public class FefSpellBuffTicker : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// Time.time at which the next once-a-second pass may run.
        /// </summary>
        private float _next;
        private void Awake() => _player = GetComponent<Player>();
        private void Update()
        {
            // Only the local player's ticker does anything, and at most once per second.
            if (_player == null || _player != Player.m_localPlayer || Time.time < _next) return;
            _next = Time.time + 1f;
            // Heroism's soothing temp-hp each turn-ish.
            if (FefSpellData.BuffOn(_player, FairyAbility.Heroism) && (Time.frameCount % 6 == 0))
                _player.Heal(Mathf.Max(2f, FifthEd.Mod(_player, FifthEd.CastingAbility(_player)) * 2f), false);
            // Greater Restoration: drop a level, conditions, curses, scars and madness.
            if (FefBuffs.Has(_player, "GreaterRestoration"))
            {
                // The flag is removed first, so the effects below apply once per cast rather than
                // on every pass.
                FefBuffs.Remove(_player, "GreaterRestoration");
                // A count of -1 lowers exhaustion by one level.
                FefExhaustion.Add(_player, -1, "Greater Restoration");
                foreach (var k in new[]{Cond.Charmed, Cond.Petrified}) FefCond.Remove(_player, k);
                RemoveCurses();
                FefInjuries.Cure(_player, false);
                if (FefMadness.Indefinite(_player) != null || FefMadness.LongFlaw(_player) != null)
                    FefMadness.Cure(_player);
            }
            // Regenerate: restore all lost parts and mend every injury.
            if (FefInjuries.On && FefBuffs.Has(_player, "Regenerate")
                && FefInjuries.Get(_player).Count > 0 && FefInjuries.Cure(_player, permanentToo: true) > 0)
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("Regenerate: your lost parts grow back and every injury mends."));
            // Remove Curse.
            if (FefBuffs.Has(_player, "RemoveCurse"))
            { FefBuffs.Remove(_player, "RemoveCurse"); RemoveCurses(); }
        }
        /// <summary>
        /// Shared by Greater Restoration and Remove Curse: strips four status effects by their
        /// hashed names, breaks curses through FefCurses and shows the message, unless the player
        /// has no SEMan.
        /// </summary>
        private void RemoveCurses()
        {
            var sep = _player.GetSEMan();
            if (sep == null) return;
            foreach (var n in new[] { "Weakened", "Drained", "Charmed", "Petrified" })
                sep.RemoveStatusEffect(FefMonsterSE.Hash(n), true);
            FefCurses.Break(_player);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("The curse lifts."));
        }
    }
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_FefSpellBuffs_Patch
    {
        private static void Postfix(Player __instance)
        {
            // The null check keeps a second ticker from being added when one is already attached.
            if (__instance.GetComponent<FefSpellBuffTicker>() == null) __instance.gameObject.AddComponent<FefSpellBuffTicker>();
        }
    }

    // Silence: no attacks from casters inside.
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class FefSilence_Patch
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // Players are never blocked, and the zone lookup is skipped entirely while no zones
            // exist.
            if (__instance == null || __instance.IsPlayer() || FefZone.Active.Count == 0) return true;
            // A spellcaster standing inside a Silence zone gets __result false and the original
            // StartAttack is skipped, so its attack never starts.
            if (FefZone.InZone(__instance.transform.position, FairyAbility.Silence)
                && FefReactions.IsSpellcaster(__instance)) { __result = false; return false; }
            return true;
        }
    }

    // Self-centred buff glow for clarity.
    public class FefBuffLook : MonoBehaviour
    {
        private Player _owner;
        private FairyAbility _spell;
        private float _next;
        /// <summary>
        /// The first check happens one second after Init, then every half second.
        /// </summary>
        public void Init(Player owner, FairyAbility spell) { _owner = owner; _spell = spell; _next = Time.time + 1f; }
        private void Update()
        {
            if (Time.time < _next) return; _next = Time.time + 0.5f;
            // Destroys the whole game object this component sits on once the owner is gone or dead
            // or the buff is off.
            if (_owner == null || _owner.IsDead() || !FefSpellData.BuffOn(_owner, _spell))
                Destroy(gameObject);
        }
    }

    // Report hits to Time Stop while it runs.
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class FefTimeStop_Damage_Patch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // A TimeStopUntil of zero or less means Time Stop is not running; exceptions from the
            // report are swallowed so they never interrupt the damage call.
            if (FairyTraits.TimeStopUntil <= 0f || hit == null) return;
            try { FairyTraits.TimeStopHit(__instance, hit.GetAttacker()); } catch { }
        }
    }
}
