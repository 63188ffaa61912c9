/*
 * Adds spell effects and a spell stamina rule to the game through Harmony patches, Unity
 * components and static helpers, most of which keep public static counters of what they did. One
 * patch switches off particle renderers that have no material on every created effect. FefSymbol
 * and FefMirage are short-lived GameObjects that poll nearby characters from Update: the symbol
 * fires once, the mirage calms creatures each second. Each keeps its own Active list, which Create
 * adds to and OnDestroy empties. FefShapechange, FefTruePoly and FefDemiplane handle shape,
 * polymorph and realm spells, and a placement patch refuses portals inside a demiplane. The
 * stamina rule needs FefSpellcastingSkill.Init to bind its config first; until then Cost returns
 * 0. The cast patch's Prefix and Finalizer share the s_depth nesting counter so that only the
 * outermost cast is checked and charged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // ───────────────────────── Pack 1 ─────────────────────────

    // A particle renderer left without a Material draws plain white, so every
    // created effect has such renderers switched off.
    [HarmonyPatch(typeof(EffectList), "Create")]
    public static class FefEffectNoMaterial_Patch
    {
        /// <summary>
        /// Running total of renderers switched off, across all calls; nothing here resets it.
        /// </summary>
        public static int Fixed;
        /// <summary>
        /// Runs after EffectList.Create, with __result holding the instances it created; any
        /// exception is only logged, so the caller still gets its effects.
        /// </summary>
        static void Postfix(GameObject[] __result)
        {
            if (__result == null) return;
            try
            {
                foreach (var o in __result)
                {
                    if (o == null) continue;
                    // Passing true includes inactive children, so renderers that are switched on
                    // later are also caught.
                    foreach (var r in o.GetComponentsInChildren<ParticleSystemRenderer>(true))
                        if (r != null && r.sharedMaterial == null && r.enabled) { r.enabled = false; Fixed++; }
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("FefEffectNoMaterial: " + e.Message); }
        }
    }

    public class FefSymbol : MonoBehaviour
    {
        public static readonly List<FefSymbol> Active = new List<FefSymbol>();
        public Player Owner;
        /// <summary>
        /// Absolute Time.time deadline; Update destroys the symbol once it passes, whether or not
        /// it fired.
        /// </summary>
        public float Until;
        public bool Fired;
        public static int Triggered;
        public string LastEffect;
        GameObject _ring;
        /// <summary>
        /// Next time a scan is allowed; it throttles the character search to once every 0.4 s.
        /// </summary>
        float _next;
        /// <summary>
        /// Builds a root object at point and parents the gold ring and a light 0.5 m above it, so
        /// destroying the root removes both; registering in Active pairs with the removal in
        /// OnDestroy.
        /// </summary>
        public static FefSymbol Create(Player owner, Vector3 point, float seconds)
        {
            var go = new GameObject("FEF_Symbol");
            go.transform.position = point;
            var f = go.AddComponent<FefSymbol>();
            f.Owner = owner; f.Until = Time.time + seconds;
            f._ring = FefVisuals.Ring(point, 1.8f, new Color(1f, 0.85f, 0.3f), 0f, true);
            // worldPositionStays true keeps the ring where FefVisuals placed it.
            if (f._ring != null) f._ring.transform.SetParent(go.transform, true);
            var l = new GameObject("light"); l.transform.SetParent(go.transform, false);
            l.transform.localPosition = Vector3.up * 0.5f;
            var lt = l.AddComponent<Light>(); lt.color = new Color(1f, 0.85f, 0.3f);
            lt.range = 5f; lt.intensity = 1.5f;
            Active.Add(f);
            return f;
        }
        void OnDestroy() { Active.Remove(this); }
        void Update()
        {
            // Expiry is checked before Fired, so the lifetime limit still applies in the second
            // between firing and the delayed Destroy.
            if (Time.time > Until) { Destroy(gameObject); return; }
            if (Fired || Time.time < _next) return;
            _next = Time.time + 0.4f;
            // Trigger test: the first living character within 3 m that is not a player, not a
            // summon and not in the Players faction.
            var c = System.Linq.Enumerable.FirstOrDefault(Character.GetAllCharacters(), ch =>
                ch != null && !ch.IsDead() && !(ch is Player) && !FefSummons.IsSummon(ch)
                && ch.GetFaction() != Character.Faction.Players
                && Vector3.Distance(ch.transform.position, transform.position) <= 3f);
            if (c == null) return;
            Fired = true; Triggered++;
            Burst(c);
            // The symbol fires once and is removed 1 s later; Fired stops further scans in
            // between.
            Destroy(gameObject, 1f);
        }
        void Burst(Character first)
        {
            // The integer Range excludes its upper bound, so 0 to 3 each come up equally often and
            // index into names.
            var which = UnityEngine.Random.Range(0, 4); // 0 Death 1 Fear 2 Pain 3 Stunning
            string[] names = { "Death", "Fear", "Pain", "Stunning" };
            LastEffect = names[which];
            // Burst reach is 6 m, twice the trigger distance, and it has no faction test, so
            // characters that cannot set the symbol off can still be caught in it.
            var near = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Character.GetAllCharacters(),
                ch => ch != null && !ch.IsDead() && !(ch is Player) && !FefSummons.IsSummon(ch)
                      && Vector3.Distance(ch.transform.position, transform.position) <= 6f));
            foreach (var c in near)
            {
                switch (which)
                {
                    // Damage is all or nothing: 165 necrotic on a failed save and nothing on a
                    // success.
                    case 0: // Death: CON save or necrotic damage
                        if (!FefSaves.SpellSave(c, Abil.CON, null))
                        {
                            var hit = new HitData { m_point = c.GetCenterPoint(), m_damage = FefDamage.Make(Dmg5.Necrotic, 165f) };
                            // Credits the damage to the owner's network id; with no owner the hit
                            // has no attacker.
                            if (Owner != null) hit.m_attacker = Owner.GetZDOID();
                            // FefSkipRoll.Next is raised only around this one Damage call and
                            // lowered straight after.
                            FefSkipRoll.Next = true; c.Damage(hit); FefSkipRoll.Next = false;
                        }
                        break;
                    case 1: // Fear: WIS save or frightened
                        // Only this case passes a condition to SpellSave, and fear lasts 60 s
                        // against 20 s for the other conditions.
                        if (!FefSaves.SpellSave(c, Abil.WIS, Cond.Frightened)) FefCond.Apply(c, Cond.Frightened, 60f, 0);
                        break;
                    case 2: // Pain: CON save or incapacitated
                        if (!FefSaves.SpellSave(c, Abil.CON, null)) FefCond.Apply(c, Cond.Incapacitated, 20f, 0);
                        break;
                    default: // Stunning: INT save or stunned
                        if (!FefSaves.SpellSave(c, Abil.INT, null)) FefCond.Apply(c, Cond.Stunned, 20f, 0);
                        break;
                }
                // Every character in reach gets the radiant burst visual, whether it saved or not.
                FefVisuals.Burst(c.GetCenterPoint(), Dmg5.Radiant, 2f, true);
            }
            FairySpellFx.Flash(transform.position + Vector3.up, new Color(1f, 0.85f, 0.3f), 8f, 0.8f);
        }
    }

    /// <summary>
    /// An area that once a second drops the alert state and current target of every non-player,
    /// non-summon character within Radius.
    /// </summary>
    public class FefMirage : MonoBehaviour
    {
        public static readonly List<FefMirage> Active = new List<FefMirage>();
        public Player Owner;
        public float Until;
        public float Radius;
        public static int Confused;
        /// <summary>
        /// Seen counts every character found in range on each tick, and Confused only those with a
        /// BaseAI, so the same creature adds once per second.
        /// </summary>
        public static int Seen;
        float _next;
        GameObject _look;
        public static FefMirage Create(Player owner, Vector3 center, float radius, float seconds)
        {
            var go = new GameObject("FEF_Mirage");
            go.transform.position = center;
            var m = go.AddComponent<FefMirage>();
            m.Owner = owner; m.Radius = radius; m.Until = Time.time + seconds;
            m._look = FefVisuals.Cloud(center, radius, new Color(0.55f, 0.35f, 0.80f, 0.22f), 0f);
            if (m._look != null) m._look.transform.SetParent(go.transform, true);
            Active.Add(m);
            return m;
        }
        void OnDestroy() { Active.Remove(this); }
        void Update()
        {
            if (Time.time > Until) { Destroy(gameObject); return; }
            if (Time.time < _next) return;
            // Sets the 1 s cadence; characters that stay inside are handled again on every tick.
            _next = Time.time + 1f;
            // Iterates a copy of the character list.
            foreach (var c in System.Linq.Enumerable.ToList(Character.GetAllCharacters()))
            {
                if (c == null || c.IsDead() || c is Player || FefSummons.IsSummon(c)) continue;
                if (Vector3.Distance(c.transform.position, transform.position) > Radius) continue;
                Seen++;
                var ai = c.GetComponent<BaseAI>();
                if (ai == null) continue;
                try
                {
                    ai.SetAlerted(false);
                    // m_targetCreature is cleared by reflection, with the lookup repeated for each
                    // character; a missing field is skipped by ?. and any error is swallowed, but
                    // Confused still counts that character.
                    HarmonyLib.AccessTools.Field(typeof(BaseAI), "m_targetCreature")?.SetValue(ai, null);
                }
                catch { }
                Confused++;
            }
        }
    }

    public static class FefShapechange
    {
        public static string Last;
        public static int Changes;
        public static bool ActiveAfter;
        /// <summary>
        /// One pending revert per player, together with the MonoBehaviour that runs it, because a
        /// coroutine can only be stopped on the behaviour that started it.
        /// </summary>
        static readonly Dictionary<Player, KeyValuePair<MonoBehaviour, Coroutine>> s_reverts = new Dictionary<Player, KeyValuePair<MonoBehaviour, Coroutine>>();
        /// <summary>
        /// Checks the buff, not the visual, so it can disagree with WildShapeVisual.Active.
        /// </summary>
        public static bool Holds(Player p) { return p != null && FefBuffs.Has(p, "Shapechange"); }
        public static void Take(Player p, string species, float seconds, FairyTraits traits)
        {
            var v = p.GetComponent<WildShapeVisual>();
            // Without a WildShapeVisual the player only gets a message; no buff is added and no
            // revert starts.
            if (v == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Shapechange: you cannot take a shape here.")); return; }
            // Any current shape is ended before the new species is entered.
            if (v.Active) v.Exit();
            FefBuffs.Add(p, "Shapechange", seconds);
            v.Enter(species);
            // Records whether Enter actually left the visual active.
            ActiveAfter = v.Active;
            Last = species; Changes++;
            KeyValuePair<MonoBehaviour, Coroutine> prev;
            // Stops the previous timer so it cannot end the new shape early.
            if (s_reverts.TryGetValue(p, out prev) && prev.Key != null && prev.Value != null) prev.Key.StopCoroutine(prev.Value);
            // traits hosts the coroutine and must not be null.
            s_reverts[p] = new KeyValuePair<MonoBehaviour, Coroutine>(traits, traits.StartCoroutine(Revert(p, v, seconds)));
        }
        /// <summary>
        /// Polls every second and ends when the player is gone or dead, the time is up, the visual
        /// stops, or the buff is gone. With seconds = 30 the shape may last until about 31 s,
        /// because checks happen in 1 s steps.
        /// </summary>
        static IEnumerator Revert(Player p, WildShapeVisual v, float seconds)
        {
            var until = Time.time + seconds;
            while (p != null && !p.IsDead() && Time.time < until && v != null && v.Active && FefBuffs.Has(p, "Shapechange")) yield return new WaitForSeconds(1f);
            if (v != null && v.Active) v.Exit();
        }
    }

    public static class FefTruePoly
    {
        /// <summary>
        /// Transform does not compare Held against this limit.
        /// </summary>
        public const int CompanionLimit = 4;
        public static int Made;
        public static int Held(Player p) { return FefSummons.Mine(p, "companion").Count; }
        static readonly string[] Forms = { "Wolf", "Boar", "Lox", "Troll", "Deer" };
        public static Character Transform(Player p, Character from)
        {
            var at = from.transform.position;
            // The source is removed through ZNetScene only when its network view is valid;
            // otherwise it stays in the world.
            if (from.m_nview != null && from.m_nview.IsValid()) ZNetScene.instance.Destroy(from.gameObject);
            // Spawns one companion of a randomly chosen form, each of the five equally likely.
            var kin = FefSummons.Spawn(p, Forms[UnityEngine.Random.Range(0, Forms.Length)], 1, "companion",
                FairyAbility.TruePolymorph, 0f, 1f);
            // If nothing spawns, null is returned and Made is unchanged, although the source may
            // already be destroyed.
            if (kin.Count == 0) return null;
            // Puts the companion 0.3 m above the spot where the source stood.
            kin[0].transform.position = at + Vector3.up * 0.3f;
            Made++;
            return kin[0];
        }
    }

    /// <summary>Demiplane: a realm held by somebody's will, reachable from no map.</summary>
    public static class FefDemiplane
    {
        public const string SeedPrefix = "plane demi ";
        public static int PortalsRefused;
        public static string LastKey;
        /// <summary>
        /// For example "red_oak" gives "plane demi red oak"; only underscores are replaced.
        /// </summary>
        public static string SeedFor(string name) { return (SeedPrefix + name).Replace('_', ' '); }
        public static bool Inside(Vector3 pos)
        {
            var r = FefRealm.InstanceAt(pos);
            // A realm counts as a demiplane by its seed prefix, compared ordinally; a null seed is
            // treated as empty.
            return r != null && r.Realm != null && (r.Realm.Seed ?? "").StartsWith(SeedPrefix, StringComparison.Ordinal);
        }
        public static string Cast(Player p) { return FefPlanes.CastDemiplane(p); }

        /// <summary>
        /// Reuses the first record whose seed matches exactly; otherwise it builds a meadows realm
        /// at the given level. err is set only when no record appears, and LastKey is updated on
        /// both success paths.
        /// </summary>
        public static string ServerRealm(string owner, int level, out string err)
        {
            err = null;
            FefRealm.ServerLoad();
            var wanted = SeedFor(owner);
            var rec = System.Linq.Enumerable.FirstOrDefault(FefRealm.Records, r => (r.Seed ?? "") == wanted);
            if (rec != null) { LastKey = rec.Key; return rec.Key; }
            var start = FefRealm.Records.Count;
            var st = FefRealm.ServerBuild(new[] { "plane", "demi", owner, "biome=meadows", "level=" + level }, null);
            // A new record is recognised only by the record count growing, and then the last
            // record is taken.
            rec = FefRealm.Records.Count > start ? System.Linq.Enumerable.Last(FefRealm.Records) : null;
            if (rec == null) { err = "The demiplane will not form: " + st; return null; }
            LastKey = rec.Key;
            return rec.Key;
        }
    }

    /// <summary>In a demiplane there is nowhere to make a portal into.</summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece", new System.Type[] { typeof(Piece) })]
    public static class FefDemiplane_NoPortals_Patch
    {
        // Only pieces whose object name contains "portal", ignoring case, are checked. Returning
        // false skips the original method with __result false, so the piece is not placed.
        static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (piece == null || piece.gameObject.name.IndexOf("portal", StringComparison.OrdinalIgnoreCase) < 0) return true;
            if (!FefDemiplane.Inside(__instance.transform.position)) return true;
            FefDemiplane.PortalsRefused++;
            __instance.Message(MessageHud.MessageType.Center, FefLoc.L("A demiplane will not hold a portal."));
            __result = false;
            return false;
        }
    }

    // ─────────────────────── house rule ───────────────────────

    /// <summary>
    /// House rule: casting a spell costs stamina like a weapon attack, and a player
    /// with not enough stamina cannot start the cast (the bar flashes red). A cantrip
    /// has its own cost; a levelled spell costs the base plus a step per level above
    /// 1st. The Spellcasting skill lowers the cost as it rises.
    /// </summary>
    public static class FefSpellcastingSkill
    {
        /// <summary>
        /// Type is set only if AddSkill succeeds; StaminaFactor and the finalizer skip the skill
        /// when it is None.
        /// </summary>
        public const string Identifier = "alvovex.fifthedition.spellcasting";
        public static Skills.SkillType Type;

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> CantripCost;
        public static ConfigEntry<float> BaseCost;     // 1st level
        public static ConfigEntry<float> PerLevelCost; // each level above 1st
        public static ConfigEntry<float> MaxReduction; // at skill 100

        /// <summary>Nesting depth of casts being paid for, so a spell cast from inside
        /// another spell is free.</summary>
        internal static int s_depth;

        /// <summary>
        /// The cost entries are bound under "2 House Rules" and MaxReduction under "2 Rules". A
        /// failed skill registration is logged and leaves the config bound.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("2 House Rules", "SpellsCostStamina", true,
                FairyRacePlugin.AdminOnly("Casting a spell costs stamina like a weapon attack (and can't start without enough)."));
            CantripCost = cfg.Bind("2 House Rules", "SpellStaminaCantrip", 8f,
                FairyRacePlugin.AdminOnly("Stamina for a cantrip."));
            BaseCost = cfg.Bind("2 House Rules", "SpellStaminaBase", 10f,
                FairyRacePlugin.AdminOnly("Stamina for a 1st-level spell."));
            PerLevelCost = cfg.Bind("2 House Rules", "SpellStaminaPerLevel", 2f,
                FairyRacePlugin.AdminOnly("Extra stamina per spell level above 1st."));
            MaxReduction = cfg.Bind("2 Rules", "SpellcastingSkillMaxStaminaReduction", 0.5f,
                FairyRacePlugin.AdminOnly("How much less stamina spells cost at Spellcasting skill 100 (0.5 = half). 0 turns the skill's effect off."));
            try
            {
                Type = SkillManager.Instance.AddSkill(new SkillConfig
                {
                    Identifier = Identifier,
                    Name = "Spellcasting",
                    Description = "Casting spells. Higher skill means spells use less stamina.",
                    Icon = FairyEmbeddedIcons.GetSprite("icon_spell_magicmissile"),
                    IncreaseStep = 1f
                });
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Spellcasting skill not registered: " + e.Message); }
        }

        /// <summary>Cost multiplier from the Spellcasting skill, 1 at skill 0 down to
        /// (1 minus MaxReduction) at skill 100.</summary>
        public static float StaminaFactor(Player p)
        {
            // With no player, no registered skill or no config, the factor is 1, meaning no
            // reduction.
            if (p == null || Type == Skills.SkillType.None || MaxReduction == null) return 1f;
            // MaxReduction is clamped to 0..1. For example, 0.5 at skill factor 0.4 gives Lerp(1,
            // 0.5, 0.4) = 0.8.
            return Mathf.Lerp(1f, 1f - Mathf.Clamp01(MaxReduction.Value), p.GetSkillFactor(Type));
        }

        public static float Cost(Player p, FairyAbility a)
        {
            if (Enabled == null || !Enabled.Value) return 0f;
            int lvl = SpellAccess.SpellLevel(a);
            // A level 0 or lower spell costs CantripCost. With the defaults a level 3 spell costs
            // 10 + 2 × 2 = 14, which a factor of 0.8 makes 11.2. A negative sum is clamped to 0
            // before the factor is applied.
            float cost = lvl <= 0
                ? CantripCost.Value
                : BaseCost.Value + Mathf.Max(0, lvl - 1) * PerLevelCost.Value;
            return Mathf.Max(0f, cost) * StaminaFactor(p);
        }
    }

    /// <summary>
    /// The charge itself. Prefix: if the player lacks the stamina for the outermost
    /// spell, the cast is skipped and the bar flashes red. Finalizer: if the spell
    /// actually went off, the stamina is paid and the Spellcasting skill raised.
    /// </summary>
    [HarmonyPatch(typeof(FairyTraits), "CastByAbility")]
    public static class FefSpellcasting_Cast_Patch
    {
        /// <summary>
        /// Carried from Prefix to Finalizer: Counted means this call raised s_depth, Outer that
        /// depth was 0, Ran that the stamina check passed, and Cost the amount to charge.
        /// </summary>
        public struct State { public bool Counted; public bool Outer; public bool Ran; public float Cost; }
        public static bool LastBlocked;
        /// <summary>What the last paid spell cost (-1 until one has been paid for).</summary>
        public static float LastPaid = -1f;
        /// <summary>
        /// Only the local player's casts without DebugFreeCast are counted and charged; all others
        /// run untouched.
        /// </summary>
        static bool Prefix(FairyTraits __instance, FairyAbility ability, out State __state)
        {
            __state = default;
            var p = __instance != null ? __instance.GetComponent<Player>() : null;
            if (p == null || p != Player.m_localPlayer || __instance.DebugFreeCast) return true;
            __state.Counted = true;
            // Post-increment makes Outer true only for the outermost cast. The finalizer runs even
            // when the prefix skips the cast, so each increment is undone.
            __state.Outer = FefSpellcastingSkill.s_depth++ == 0;
            if (!__state.Outer) return true; // inner cast, already paid
            LastBlocked = false;
            __state.Cost = FefSpellcastingSkill.Cost(p, ability);
            // Cleared so that the finalizer charges only when the cast sets it again.
            __instance.LastCastSpent = false;
            if (__state.Cost > 0f && !p.HaveStamina(__state.Cost))
            {
                Hud.instance?.StaminaBarEmptyFlash();
                LastBlocked = true;
                // The cast is skipped and Ran stays false, so the finalizer charges nothing.
                return false;
            }
            // Armed metamagic the points can't pay for doesn't apply to this cast.
            if (FefClassFeatures.ArmedMeta != null && FifthEd.ResourceLeft(p, "SorceryPoints") < FefClassFeatures.MetaCost(FefClassFeatures.ArmedMeta, ability)) { p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Not enough sorcery points.")); FefClassFeatures.ClearMeta(); }
            __state.Ran = true;
            return true;
        }
        /// <summary>
        /// Undoes the depth increment for every counted call, never going below 0. Only an outer
        /// cast that passed the check, threw nothing and set LastCastSpent pays stamina, raises the
        /// skill by 1 and spends the armed metamagic.
        /// </summary>
        static Exception Finalizer(FairyTraits __instance, FairyAbility ability, Exception __exception, State __state)
        {
            if (!__state.Counted) return __exception;
            FefSpellcastingSkill.s_depth = Mathf.Max(0, FefSpellcastingSkill.s_depth - 1);
            if (!__state.Outer || !__state.Ran) return __exception;
            try
            {
                var p = __instance.GetComponent<Player>();
                if (__exception == null && __instance.LastCastSpent && p != null)
                {
                    if (__state.Cost > 0f) p.UseStamina(__state.Cost);
                    // Set even when the cost is 0, since only success decides it.
                    FefAbilityStamina.SpellPaid = true;
                    LastPaid = __state.Cost;
                    if (FefSpellcastingSkill.Type != Skills.SkillType.None)
                        p.RaiseSkill(FefSpellcastingSkill.Type, 1f);
                    // The cast pays for the armed metamagic with sorcery points, and the option is used up.
                    if (FefClassFeatures.ArmedMeta != null) { FifthEd.TrySpendResource(p, "SorceryPoints", FefClassFeatures.MetaCost(FefClassFeatures.ArmedMeta, ability)); FefClassFeatures.ClearMeta(); }
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Spell stamina: " + e.Message); }
            // Returning the incoming exception unchanged lets Harmony rethrow it, or return
            // normally when it is null.
            return __exception;
        }
    }
}
