/*
 * Turns each Cond value into a registered status effect that carries its own time, save DC and
 * repeat-save ability inside the level numbers the game already passes along, and FefCond is the
 * one place to apply, test, list and remove these effects. Apply packs the DC and save into the
 * item level and puts the seconds in the skill level; FefConditionSE.SetLevel unpacks them. On
 * every update the effect runs the repeat save on the owning machine, slows non-player animators
 * and greys petrified creatures, and Stop undoes both. Has also counts matching effects from
 * elsewhere in the mod as the condition. Removing a condition from a creature owned elsewhere goes
 * through a routed RPC, so RegisterRpcs must run once the routed RPC instance exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // A condition on a creature as a Valheim status effect: an icon, a tooltip and a time. The
    // seconds arrive as the skill level, the DC and the repeat save's ability as the item level.
    public class FefConditionSE : SE_Stats
    {
        /// <summary>
        /// Set for each registered effect in FefCond.Register; it picks the save text, the
        /// animation freeze and the petrify tint.
        /// </summary>
        public Cond Kind;
        /// <summary>
        /// The save DC unpacked from the item level; 0 turns the repeat save off.
        /// </summary>
        public int Dc;
        // The ability the repeat save is made with; -1 for conditions that have none.
        public int SaveAbil = -1;

        /// <summary>
        /// Seconds left until the next repeat save, counted down only on the owning machine.
        /// </summary>
        private float _nextSave;
        /// <summary>
        /// The animator speed captured before the first freeze; -1 means nothing was captured, so
        /// Stop leaves the animator alone.
        /// </summary>
        private float _animSpeed = -1f;
        /// <summary>
        /// Set once the petrify tint is on, so the tint is applied once and cleared in Stop.
        /// </summary>
        private bool _tinted;

        // The DC in the low byte, the repeat save's ability + 1 above it (0 for none).
        public static int Pack(int dc, Abil? save) => Mathf.Clamp(dc, 0, 255) | ((save.HasValue ? (int)save.Value + 1 : 0) << 8);

        /// <summary>
        /// Reverses Pack: DC 14 with a save ability of value 2 packs to 14 | (3 &lt;&lt; 8) = 782,
        /// which reads back as 782 &amp; 0xff = 14 and ((782 &gt;&gt; 8) &amp; 0xf) - 1 = 2. A DC
        /// over 255 is clamped to 255, and no save packs 0 above the DC.
        /// </summary>
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Apply passes at least 0.1, so the given seconds always replace the 6-second default
            // and the clock starts again from 0.
            if (skillLevel > 0.05f) { m_ttl = skillLevel; m_time = 0f; }
            // An item level of 0 leaves Dc and SaveAbil as they are, so a fresh effect has no DC
            // and no repeat save.
            if (itemLevel > 0)
            {
                Dc = itemLevel & 0xff;
                SaveAbil = ((itemLevel >> 8) & 0xf) - 1;
                // The first repeat save comes 6 seconds after the level is set.
                _nextSave = 6f;
            }
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            var c = m_character;
            if (c == null) return;
            // The repeat save: every 6 seconds, on the machine that owns the creature, the target
            // makes it again - a success ends the condition.
            if (SaveAbil >= 0 && Dc > 0 && c.m_nview != null && c.m_nview.IsOwner())
            {
                // The countdown runs only when there is a save ability, a DC above 0 and ownership
                // of the creature's net view, so only one machine rolls the save.
                _nextSave -= dt;
                if (_nextSave <= 0)
                {
                    _nextSave = 6f;
                    if (FefSaves.Creature(c, (Abil)SaveAbil, Dc, true, "repeat save vs " + Kind.ToString().ToLowerInvariant(), out var said, Kind))
                    {
                        // Pushing the elapsed time past the lifetime ends the effect through the
                        // game's normal expiry.
                        m_time = m_ttl + 1f;
                        FefSaves.ShowSaveText(c, true, (Abil)SaveAbil);
                        // Only a player target gets the top-left message, which includes the roll
                        // text the save returned.
                        if (c is Player p) p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("You shake off " + Kind.ToString().ToLowerInvariant() + ": " + said));
                    }
                }
            }
            // Only non-players are slowed, and the speed is set again on every update.
            if (c is not Player && FefCond.Freezes(Kind))
            {
                var anim = c.GetComponentInChildren<Animator>();
                // The original speed is captured once; Stunned plays at 0.3 and the other freezing
                // conditions at 0.02.
                if (anim != null) { if (_animSpeed < 0) _animSpeed = anim.speed; anim.speed = Kind == Cond.Stunned ? 0.3f : 0.02f; }
            }
            if (Kind == Cond.Petrified && !_tinted) { _tinted = true; FefCond.Tint(c, new Color(0.55f, 0.55f, 0.55f)); }
        }

        public override void Stop()
        {
            var c = m_character;
            if (c != null && !(c is Player) && _animSpeed >= 0)
            {
                var anim = c.GetComponentInChildren<Animator>();
                // A captured speed of 0.05 or less, such as 0.02 left by another freeze, is
                // restored as 1.
                if (anim != null) anim.speed = _animSpeed <= 0.05f ? 1f : _animSpeed;
            }
            // Clearing the tint wipes each renderer's whole property block, not just its colour.
            if (_tinted && c != null) FefCond.Tint(c, null);
            base.Stop();
        }
    }

    // Conditions as Valheim status effects, one registered per condition: applying, testing,
    // and removing them - through an RPC when another machine owns the creature.
    public static class FefCond
    {
        /// <summary>
        /// Filled by Register with each condition's hash; lookups here go through HashOf.
        /// </summary>
        private static readonly Dictionary<Cond, int> s_hash = new Dictionary<Cond, int>();
        /// <summary>
        /// The stun effect's hash, which Has also counts as Stunned.
        /// </summary>
        private static readonly int StunHash = "SE_FairyStun".GetStableHashCode();
        private static readonly int FaerieFireHash = "SE_FaerieFire".GetStableHashCode();
        /// <summary>
        /// Every Cond value in declaration order; Register, Active and the RPC check all walk it.
        /// </summary>
        public static readonly Cond[] All = (Cond[])Enum.GetValues(typeof(Cond));
        /// <summary>
        /// Hashes cached by enum value and grown on demand.
        /// </summary>
        private static int[] s_condHash = new int[0];

        public static int HashOf(Cond c)
        {
            var ci = (int)c;
            // Negative enum values aren't cached and are hashed on every call.
            if (ci < 0) return ("SE_FefCond_" + c).GetStableHashCode();
            // Grows with 16 spare slots, so value 3 on an empty cache makes 19 slots.
            if (ci >= s_condHash.Length) Array.Resize(ref s_condHash, ci + 16);
            var h = s_condHash[ci];
            // A slot of 0 means the hash hasn't been computed yet, so it is computed and stored on
            // first use.
            if (h == 0) { h = ("SE_FefCond_" + c).GetStableHashCode(); s_condHash[ci] = h; }
            return h;
        }

        /// <summary>
        /// Used as the tooltip; a value without a case gets empty text.
        /// </summary>
        public static string Describe(Cond c)
        {
            switch (c)
            {
                case Cond.Blinded: return "Can't see: its attacks have disadvantage, attacks against it have advantage.";
                case Cond.Charmed: return "Won't attack the one who charmed it.";
                case Cond.Deafened: return "Can't hear.";
                case Cond.Frightened: return "Terrified: flees and attacks with disadvantage.";
                case Cond.Grappled: return "Held: can't move.";
                case Cond.Incapacitated: return "Can't act.";
                case Cond.Invisible: return "Can't be seen: attacks against it have disadvantage.";
                case Cond.Paralyzed: return "Can't move or act; fails STR and DEX saves; close hits are critical.";
                case Cond.Petrified: return "Turned to stone: can't move or act, resists all damage.";
                case Cond.Poisoned: return "Attacks with disadvantage.";
                case Cond.Prone: return "Knocked flat: melee attacks against it have advantage.";
                case Cond.Restrained: return "Can't move; attacks against it have advantage.";
                case Cond.Stunned: return "Can't move or act; fails STR and DEX saves.";
                case Cond.Unconscious: return "Out cold: can't act, close hits are critical. Taking damage wakes it.";
                case Cond.Turned: return "Turned by divine power: flees. Taking damage ends it.";
                default: return "";
            }
        }

        private static string IconFor(Cond c)
        {
            // A generic icon where one isn't made - keeps the stack readable.
            switch (c)
            {
                case Cond.Blinded: return "icon_cond_blinded";
                case Cond.Charmed: return "icon_spell_charmperson";
                case Cond.Deafened: return "icon_cond_deafened";
                case Cond.Frightened: return "icon_cond_frightened";
                case Cond.Grappled: return "icon_cond_grappled";
                case Cond.Incapacitated: return "icon_cond_incapacitated";
                case Cond.Invisible: return "icon_spell_invisibility";
                case Cond.Paralyzed: return "icon_spell_holdperson";
                case Cond.Petrified: return "icon_cond_petrified";
                case Cond.Poisoned: return "icon_cond_poisoned";
                case Cond.Prone: return "icon_cond_prone";
                case Cond.Restrained: return "icon_cond_restrained";
                case Cond.Stunned: return "icon_cond_stunned";
                case Cond.Unconscious: return "icon_cond_unconscious";
                case Cond.Turned: return "icon_feat_turnundead";
                default: return "icon_spell_faeriefire_cast";
            }
        }

        private static bool s_done;
        public static void Register()
        {
            // Runs once per process; a second call registers nothing.
            if (s_done) return;
            s_done = true;
            foreach (var c in All)
            {
                var se = ScriptableObject.CreateInstance<FefConditionSE>();
                se.name = "SE_FefCond_" + c;
                // Every other condition is named by its enum name as written.
                se.m_name = c == Cond.Turned ? "Turned" : c.ToString();
                se.m_tooltip = Describe(c);
                // Only a default; the seconds passed to Apply replace it in SetLevel.
                se.m_ttl = 6f;
                se.Kind = c;
                // If the named sprite isn't found, the faerie fire sprite is used.
                se.m_icon = FairyEmbeddedIcons.GetSprite(IconFor(c)) ?? FairyEmbeddedIcons.GetSprite("icon_spell_faeriefire_cast");
                switch (c)
                {
                    case Cond.Grappled: case Cond.Paralyzed: case Cond.Petrified: case Cond.Restrained:
                    case Cond.Stunned: case Cond.Unconscious:
                        // No walking, no jumping.
                        se.m_speedModifier = -1f;
                        se.m_jumpModifier = new Vector3(0f, -1f, 0f);
                        break;
                    case Cond.Prone:
                        // Prone keeps 15% of normal speed.
                        se.m_speedModifier = -0.85f;
                        break;
                    case Cond.Poisoned:
                        se.m_staminaRegenMultiplier = 0.8f;
                        break;
                }
                // Set after the switch, so Petrified keeps the no-move, no-jump modifiers and also
                // loses all stamina regeneration.
                if (c == Cond.Petrified) se.m_staminaRegenMultiplier = 0f;
                s_hash[c] = HashOf(c);
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            }
        }

        /// <summary>
        /// The four conditions that slow a creature's animator; Incapacitated checks these four
        /// plus Incapacitated itself.
        /// </summary>
        public static bool Freezes(Cond c) => c == Cond.Paralyzed || c == Cond.Petrified || c == Cond.Stunned || c == Cond.Unconscious;

        public static bool Has(Character c, Cond k)
        {
            var se = c != null ? c.GetSEMan() : null;
            if (se == null) return false;
            // The condition's own effect counts first; the switch below only adds look-alikes.
            if (se.HaveStatusEffect(HashOf(k))) return true;
            // The same state set by other effects - the mod's own and the monsters' - counts as
            // the condition too.
            switch (k)
            {
                case Cond.Prone: return se.HaveStatusEffect(FairyStatusEffects.Prone) || se.HaveStatusEffect(FefMonsterSE.Hash("Knocked"));
                case Cond.Frightened: return se.HaveStatusEffect(FairyStatusEffects.Frightened) || se.HaveStatusEffect(FefMonsterSE.Hash("Frightened"));
                case Cond.Restrained: return se.HaveStatusEffect(FairyStatusEffects.Restrained) || se.HaveStatusEffect(FefMonsterSE.Hash("Webbed"));
                case Cond.Stunned: return se.HaveStatusEffect(StunHash);
                case Cond.Paralyzed: return se.HaveStatusEffect(FefMonsterSE.Hash("Paralyzed"));
                case Cond.Petrified: return se.HaveStatusEffect(FefMonsterSE.Hash("Petrified"));
                case Cond.Charmed: return se.HaveStatusEffect(FefMonsterSE.Hash("Charmed"));
                // Poison counts only for a player, and only while PoisonCountsAsCondition is set.
                case Cond.Poisoned: return c is Player && se.HaveStatusEffect(SEMan.s_statusEffectPoison) && PoisonCountsAsCondition;
                case Cond.Invisible:
                    // A player's own invisibility, plain or greater.
                    return c is Player pl && pl.GetComponent<FairyTraits>() is FairyTraits ft && (ft.InvisibleActive || ft.GreaterInvisibilityActive);
            }
            // Conditions without a case, such as Blinded or Grappled, count only through their own
            // effect.
            return false;
        }

        public static bool Incapacitated(Character c)
        {
            var se = c != null ? c.GetSEMan() : null;
            // A creature with an empty status set can have no condition, so the five Has checks
            // are skipped; a null set still goes through them.
            if (se == null || (se.m_statusEffectsHashSet != null && se.m_statusEffectsHashSet.Count == 0)) return false;
            return Has(c, Cond.Incapacitated) || Has(c, Cond.Paralyzed) || Has(c, Cond.Petrified)
                || Has(c, Cond.Stunned) || Has(c, Cond.Unconscious);
        }

        // Conditions that hold someone still (separate from "can't act" - Grappled isn't Incapacitated).
        public static bool CantMove(Character c) => Incapacitated(c) || Has(c, Cond.Grappled) || Has(c, Cond.Restrained);

        public const string RpcRemove = "FEF_CondRemove"; // (ZDOID, Cond): clear a shake from the machine it lives on

        // Puts a condition on a creature for some seconds. Creatures immune to it are skipped, and
        // bosses shake off the heaviest ones within 3 seconds.
        public static bool Apply(Character target, Cond k, float seconds, int dc = 0, Abil? repeatSave = null)
        {
            // A null or dead target gets nothing, and the call reports false.
            if (target == null || target.IsDead()) return false;
            if (!target.IsPlayer())
            {
                var prof = FefCreatures.Of(target);
                if (prof != null && prof.CondImmune.Contains(k)) return false;
                // Bosses still take the heavy conditions and charm, but for at most 3 seconds, so
                // 10 becomes 3; because of the else, a boss never gets the Enchantment 1.5×
                // either.
                if (target.IsBoss() && (k == Cond.Paralyzed || k == Cond.Petrified || k == Cond.Stunned || k == Cond.Unconscious || k == Cond.Charmed))
                    seconds = Mathf.Min(seconds, 3f);
                // An Enchantment caster's charm and fear hold longer.
                else if ((k == Cond.Charmed || k == Cond.Frightened) && FairyCombat.CurrentSpell.HasValue && Subclass.Is(Player.m_localPlayer, "Enchantment"))
                    seconds *= 1.5f;
            }
            // The local player's own spell protections and subclass immunities can keep a condition off.
            else if (target is Player tp && tp == Player.m_localPlayer && (FefSpellHooks.CondImmune(tp, k) || FefSubclassLadder.CondImmune(tp, k))) return false;
            // Players other than the local one reach this point with no immunity check.
            var sem = target.GetSEMan();
            if (sem == null) return false;
            // The packed DC and save travel as the item level and the seconds as the skill level,
            // and SetLevel reads both back; the 0.1 floor keeps the seconds above SetLevel's 0.05
            // cutoff.
            sem.AddStatusEffect(HashOf(k), true, FefConditionSE.Pack(dc, repeatSave), Mathf.Max(0.1f, seconds));
            return true;
        }

        public static void Remove(Character target, Cond k)
        {
            if (target == null) return;
            var nv = target.m_nview;
            // Without a valid net view, or on the owning machine, the effect is removed here
            // directly.
            if (nv == null || !nv.IsValid() || nv.IsOwner()) { target.GetSEMan()?.RemoveStatusEffect(HashOf(k), true); return; }
            // Otherwise the removal goes to the owning peer as the creature's ZDO id and the
            // condition as an int, and OnRpcRemove handles it there.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(nv.GetZDO().GetOwner(), RpcRemove, nv.GetZDO().m_uid, (int)k);
        }

        public static void RegisterRpcs()
        {
            // Does nothing before the routed RPC instance exists, so this must be called once it
            // does.
            if (ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.Register<ZDOID, int>(RpcRemove, OnRpcRemove); }
            catch (ArgumentException) { }    // registered twice on a reload: the first one stands
        }

        private static void OnRpcRemove(long sender, ZDOID id, int cond)
        {
            var k = (Cond)cond;
            // Values that aren't a defined condition are dropped.
            if ((int)k != cond || Array.IndexOf(All, k) < 0) return;
            // A creature with no instance on this machine is ignored.
            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            var c = go != null ? go.GetComponent<Character>() : null;
            if (c != null) c.GetSEMan()?.RemoveStatusEffect(HashOf(k), true);
        }

        public static List<Cond> Active(Character c)
        {
            // Empty for null; otherwise the conditions come in enum order.
            var l = new List<Cond>();
            if (c == null) return l;
            foreach (var k in All) if (Has(c, k)) l.Add(k);
            return l;
        }

        // Tints every renderer but particles through a material property block; no colour
        // clears the block.
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        public static void Tint(Character c, Color? col)
        {
            foreach (var r in c.GetComponentsInChildren<Renderer>())
            {
                // Particle renderers keep their own colours.
                if (r == null || r is ParticleSystemRenderer) continue;
                var mpb = new MaterialPropertyBlock();
                // The current block is read first, so its other properties survive when only the
                // colour is set.
                r.GetPropertyBlock(mpb);
                if (col.HasValue) mpb.SetColor(ColorId, col.Value);
                else mpb.Clear();
                r.SetPropertyBlock(mpb);
            }
        }

        /// <summary>
        /// Read by Has for Poisoned; when false, the game's poison on a player doesn't count as the
        /// condition.
        /// </summary>
        public static bool PoisonCountsAsCondition = true;
    }
}
