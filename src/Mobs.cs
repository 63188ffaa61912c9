/*
 * Monster status effects roll a saving throw once, on their first update, for the local player;
 * Harmony patches route character hits, networked hits, structure damage, level visuals and
 * ragdolls to FefMonster components and bestiary definitions. Callers set the static PendingDC and
 * PendingSource before an effect is added so Setup and ResetTime can read them, and SetAttacker
 * overrides them from the attacker's definition. The ragdoll owner tints and scales the ragdoll at
 * Setup and writes the monster id and scale into its ZDO, which other clients read back at Start;
 * a marker component stops the look from being applied twice.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{


    /// <summary>Save-based status effects applied by bestiary monsters: fear, web, petrification, drain, knockdown,
    /// engulf, weaken, paralyze, slow and charm.</summary>
    public class FefMonsterSE : SE_Stats
    {
        /// <summary>
        /// Static handoff read by Setup and ResetTime; zero or less means no DC was given, so Setup
        /// falls back to 12 and ResetTime keeps the DC it already holds.
        /// </summary>
        public static int PendingDC;
        public static string PendingSource;
        public int AlsoApply; // additional Fairy status hash applied when the save fails
        public Abil SaveAbil = Abil.CON;
        public string Label;
        private int _dc;
        private string _source;
        /// <summary>
        /// Makes the save roll only once per application; Setup and ResetTime clear it so a new or
        /// refreshed effect rolls again.
        /// </summary>
        private bool _rolled;

        public static readonly List<FefMonsterSE> Templates = new List<FefMonsterSE>();
        private static readonly Dictionary<string, int> s_hash = new Dictionary<string, int>();
        /// <summary>
        /// Caches the stable hash of "SE_FefMon" plus the id, which matches the names Add gives, so
        /// callers can find a registered effect by its short id; null is treated as an empty id.
        /// </summary>
        public static int Hash(string id)
        {
            id = id ?? "";
            if (!s_hash.TryGetValue(id, out int h)) s_hash[id] = h = ("SE_FefMon" + id).GetStableHashCode();
            return h;
        }

        public const string Petrified = "Petrified";
        public const string Paralyzed = "Paralyzed";
        public const string Webbed = "Webbed";
        public const string Engulfed = "Engulfed";
        public const string Frightened = "Frightened";
        public const string Weakened = "Weakened";
        public const string Drained = "Drained";
        public const string Slowed = "Slowed";
        public const string Knocked = "Knocked";
        public const string Charmed = "Charmed";

        /// <summary>
        /// Frightened and Knocked also carry a Fairy status hash, so failing that save applies
        /// FairyStatusEffects.Frightened or Prone for the same duration.
        /// </summary>
        public static void RegisterAll()
        {
            Add(Petrified, "Petrifying", "Your flesh is turning to stone: you can barely move.", 5f, Abil.CON, s => { s.m_speedModifier = -1f; s.m_staminaRegenMultiplier = 0f; });
            Add(Paralyzed, Paralyzed, "Your muscles lock up.", 3f, Abil.CON, s => { s.m_speedModifier = -1f; });
            Add(Webbed, Webbed, "Sticky webbing holds you.", 4f, Abil.STR, s => { s.m_speedModifier = -0.8f; s.m_jumpModifier = new Vector3(0f, -1f, 0f); });
            Add(Engulfed, Engulfed, "Trapped inside a dissolving ooze.", 4f, Abil.DEX, s => { s.m_speedModifier = -0.9f; });
            Add(Frightened, Frightened, "Terror grips you.", 8f, Abil.WIS, s => { s.m_speedModifier = -0.15f; s.m_damageModifier = 0.85f; }, FairyStatusEffects.Frightened);
            Add(Weakened, "Strength Drained", "A chill saps your strength: less damage and less carrying.", 30f, Abil.CON, s => { s.m_damageModifier = 0.75f; s.m_addMaxCarryWeight = -50f; });
            Add(Drained, "Life Drained", "Your life force is ebbing: no health regeneration.", 30f, Abil.CON, s => { s.m_healthRegenMultiplier = 0f; });
            Add(Slowed, Slowed, "Your movements drag.", 6f, Abil.WIS, s => { s.m_speedModifier = -0.5f; });
            Add(Knocked, "Knocked Prone", "Flattened by a blow.", 2f, Abil.STR, s => { s.m_speedModifier = -0.85f; }, FairyStatusEffects.Prone);
            Add(Charmed, Charmed, "You can't bring yourself to strike back.", 6f, Abil.WIS, s => { s.m_damageModifier = 0.3f; });
        }

        /// <summary>
        /// The object name "SE_FefMon"+id must stay in step with Hash and with the prefix that
        /// UpdateStatusEffect strips to find a Cond; Label is reused as the display name in save
        /// messages.
        /// </summary>
        private static void Add(string id, string name, string tip, float ttl, Abil save, Action<SE_Stats> setup, int alsoApply = 0)
        {
            var se = ScriptableObject.CreateInstance<FefMonsterSE>();
            se.name = "SE_FefMon" + id;
            se.m_name = name;
            se.Label = name;
            se.m_tooltip = tip;
            se.m_ttl = ttl;
            se.SaveAbil = save;
            se.AlsoApply = alsoApply;
            se.m_icon = FairyEmbeddedIcons.GetSprite("icon_spell_faeriefire");
            setup(se);
            Templates.Add(se);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        public override void Setup(Character character)
        {
            base.Setup(character);
            _dc = PendingDC > 0 ? PendingDC : 12; // a missing DC must never be trivial
            _source = PendingSource; _rolled = false;
        }

        /// <summary>
        /// When the attacker has a bestiary definition, its SaveDC and Name replace the pending
        /// values taken in Setup.
        /// </summary>
        public override void SetAttacker(Character attacker)
        {
            base.SetAttacker(attacker);
            var d = FefBestiary.Of(attacker);
            if (d != null) { _dc = d.SaveDC; _source = d.Name; }
        }

        /// <summary>
        /// A refresh keeps the earlier DC unless a positive pending DC is set, and always rolls a
        /// new save on the next update.
        /// </summary>
        public override void ResetTime() { base.ResetTime(); if (PendingDC > 0) { _dc = PendingDC; _source = PendingSource; } _rolled = false; }

        public override void UpdateStatusEffect(float dt)
        {
            if (!_rolled)
            {
                _rolled = true;
                // Only the local player rolls; on any other character the effect keeps its stat
                // modifiers with no save.
                if (m_character is Player p && p == Player.m_localPlayer)
                {
                    // Strips the prefix to get the id back, for example "SE_FefMonWebbed" becomes
                    // "Webbed", and passes the matching Cond, or null when there is none.
                    Cond? cond = FefCreatures.TryCond(name.Replace("SE_FefMon", ""), out var cv) ? (Cond?)cv : null;
                    bool ok = FefSaves.PlayerSave(p, SaveAbil, _dc, false, Label, out string info, cond);
                    // Pushing elapsed time past the duration (ttl 4 gives 5) makes the effect
                    // count as finished, and returning early skips the base update, so a resisted
                    // effect applies no stat changes.
                    if (ok) { m_time = m_ttl + 1f; p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Resisted "+Label+(string.IsNullOrEmpty(_source)?"":" ("+_source+")")+": "+info)); return; }
                    else
                    {
                        p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(Label+"! "+info));
                        // The extra Fairy status runs for this effect's full ttl.
                        if (AlsoApply != 0) FairyStatusEffects.Apply(p, AlsoApply, m_ttl);
                        FefSigFx.OnSaveFailed(p, Label, m_ttl);
                    }
                }
            }
            // The base update advances the timer and applies the stat modifiers.
            base.UpdateStatusEffect(dt);
        }
    }

    // ---------------- engine attachment ----------------

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class FefBestiary_Damage_Patch
    {
        /// <summary>
        /// Low priority runs this prefix after higher-priority ones; it gives the attacking monster
        /// its outgoing hit and, when the local player is the attacker, tells the struck monster;
        /// self-hits are skipped.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null) return;
            try
            {
                var attacker = hit.GetAttacker();
                if (attacker != null && attacker != __instance)
                {
                    var fm = attacker.GetComponent<FefMonster>();
                    if (fm != null) fm.OnOutgoingHit(__instance, hit);
                }
                if (attacker is Player p && p == Player.m_localPlayer)
                {
                    var fm = __instance.GetComponent<FefMonster>();
                    if (fm != null) fm.OnHitByLocalPlayer(p, hit);
                }
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("Bestiary damage hook: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class FefBestiary_RpcDamage_Patch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Only the owner of the monster's network view handles the incoming hit, so the
            // reaction happens once even though the hit arrives by RPC.
            if (hit == null || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
            var fm = __instance.GetComponent<FefMonster>();
            if (fm == null) return;
            try { fm.OnIncomingHit(hit); } catch (Exception ex) { Jotunn.Logger.LogWarning("Bestiary incoming hit: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Damage")]
    public static class FefBestiary_Siege_Patch
    {
        private static void Prefix(HitData hit)
        {
            var d = FefBestiary.Of(hit?.GetAttacker());
            // Siege monsters deal triple damage to structures, so a 40-point hit becomes 120.
            if (d != null && d.Has(MonAb.Siege)) hit.ApplyModifier(3f);
        }
    }

    [HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
    public static class FefBestiary_Level_Patch
    {
        private static void Postfix(LevelEffects __instance)
        {
            var fm = __instance.GetComponentInParent<FefMonster>();
            // Rescales only when the LevelEffects sits on the monster's own root object, after
            // level visuals have been set up.
            if (fm != null && __instance.gameObject == fm.gameObject) fm.ApplyScale();
        }
    }

    [HarmonyPatch(typeof(Ragdoll), "Setup")]
    public static class FefBestiary_RagdollSetup_Patch
    {
        /// <summary>
        /// ZDO key that stores the bestiary id on a ragdoll so clients that don't own it can
        /// rebuild its look.
        /// </summary>
        public static readonly int RagKey = "fef_mrag".GetStableHashCode();
        private static void Postfix(Ragdoll __instance, CharacterDrop characterDrop)
        {
            var fm = characterDrop != null ? characterDrop.GetComponent<FefMonster>() : null;
            var d = fm != null ? fm.Def : null;
            if (d == null) return;
            var nv = __instance.GetComponent<ZNetView>();
            // Stores the final scale, definition scale times the monster's ZDO scale, so 1.5 and
            // 1.2 give 1.8.
            if (nv != null && nv.IsValid()) { nv.GetZDO().Set(RagKey, d.Id); nv.GetZDO().Set(FefMonster.ScaleKey, d.Scale * fm.ZdoScale); }
            FefRagdollLook.Apply(__instance, d, d.Scale * fm.ZdoScale);
        }
    }

    [HarmonyPatch(typeof(Ragdoll), "Start")]
    public static class FefBestiary_RagdollStart_Patch
    {
        private static void Postfix(Ragdoll __instance)
        {
            var nv = __instance.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || nv.IsOwner()) return; // owner pass already applied
            // An empty id means the ragdoll did not come from a bestiary monster.
            string id = nv.GetZDO().GetString(FefBestiary_RagdollSetup_Patch.RagKey, "");
            if (id.Length == 0) return;
            var d = FefBestiary.ById(id);
            // If no scale was stored, the definition's own scale is used.
            if (d != null) FefRagdollLook.Apply(__instance, d, nv.GetZDO().GetFloat(FefMonster.ScaleKey, d.Scale));
        }
    }

    public static class FefRagdollLook
    {
        public static void Apply(Ragdoll r, FefMonsterDef d, float scale)
        {
            if (r == null || d == null || r.GetComponent<FefRagdollMark>() != null) return; // both paths may run on the owner
            r.gameObject.AddComponent<FefRagdollMark>();
            foreach (var rd in r.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped so effects are not tinted.
                if (rd is ParticleSystemRenderer) continue;
                // Renderer.materials hands back per-renderer instances, so the tint does not reach
                // other objects that share the material.
                foreach (var m in rd.materials) FefBestiary.TintMaterial(m, d);
            }
            // Scales only when the option is on and the factor differs from 1 by more than 5
            // percent; 1.04 leaves the ragdoll as it is.
            if (FefBestiary.ScaleRagdolls.Value && Mathf.Abs(scale - 1f) > 0.05f)
                r.transform.localScale = r.transform.localScale * scale;
            // Part-dressing failures are logged instead of thrown, so the tint and scale already
            // applied stay.
            try { FefCreatureParts.DressRagdoll(r.gameObject, d.PrefabName); }
            catch (Exception ex) { Jotunn.Logger.LogWarning("Creature parts on ragdoll " + d.Id + ": " + ex.Message); }
        }
    }

    /// <summary>
    /// Empty marker added on the first pass so later calls to Apply return early.
    /// </summary>
    public class FefRagdollMark : MonoBehaviour { }

    [HarmonyPatch(typeof(Game), "Start")]
    public static class FefBestiary_Rpc_Patch
    {
        /// <summary>
        /// The bestiary RPCs are registered each time Game starts.
        /// </summary>
        private static void Postfix() { FefBestiary.RegisterRpcs(); }
    }
}
