/*
 * Borrows vanilla item data to decorate fairy spells: attack animations, projectile visuals, hit
 * effects, the bomb gas cloud, the shield bubble and the guard stone's area ring. Resolve and
 * ResolveArea fill static caches lazily, the first time a caller needs them once the game
 * databases exist; later calls only read those caches. CastPose maps a spell to a Pose, the Pose
 * to a staff or bomb item, and fires that item's attack trigger, with an emote as the fallback.
 * Persistent looks are copies made while inactive, stripped down to render components and then
 * activated. Rings expire through their own RingLife component, while marks and pins carry
 * deadlines that HasMark, MarksOn, CleanMarks and TickPins check when called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using UnityEngine;

// Visual & animation pass. The ruleset side decides everything (pose per
// fairy spell, impact type, ring/cloud size); this file only CALLS the game:
//
//   * Attacks: every spell plays a casting pose (staff swing, bomb throw,
//     emote) through the regular zanim/effect path.
//   * Projectiles: flying orbs get the matching VANILLA projectile visual,
//     the placeholder ball is hidden behind it.
//   * Impacts: every burst plays the matching vanilla hit effect for its
//     damage type, weapon impacts fill the melee types.
//   * Persistent areas: lingering cloud (a clone of the bomb gas cloud),
//     the shield bubble, ground rings.
//   * Creature marks and temporary minimap pins.
//
// Everything here is client-side decoration: clones are stripped of all
// logic components and self-destruct.
namespace FairyRace
{
    public static class FefVisuals
    {
        // Configs live in the HUD & hotbar section.
        public static ConfigEntry<string> TargetIndicators; // Combat | Always | Off
        /// <summary>
        /// Checked by CastPose; only an explicit false blocks poses, and a null entry (Init not yet
        /// run) counts as on.
        /// </summary>
        public static ConfigEntry<bool> CastAnimations;
        /// <summary>
        /// Checked only by ReactionPose; a null entry counts as off, the opposite of
        /// CastAnimations.
        /// </summary>
        public static ConfigEntry<bool> ReactionAnimations;
        public static ConfigEntry<KeyboardShortcut> TargetLockKey;

        // ---- Spell pose: every cast is visible ----
#region Cast pose / effects
        public static string LastPose;
        /// <summary>
        /// Cache keyed by item prefab name, with "#2" appended for the secondary attack. Null
        /// results are stored too, so an item that could not be found is never looked up again.
        /// </summary>
        private static readonly Dictionary<string, Attack> s_attacks = new Dictionary<string, Attack>();
        /// <summary>
        /// Set by the first Resolve that finds both ObjectDB and ZNetScene, so the scan and its log
        /// run at most once for the lifetime of the static class.
        /// </summary>
        private static bool s_resolved;

        /// <summary>
        /// Binds the four entries into the "1 HUD and hotbar" section; until this runs every entry
        /// is null, which CastPose and ReactionPose tolerate.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            // Default "Combat"; the FefChoice passed as the description's acceptable values lists
            // the three allowed options.
            TargetIndicators = cfg.Bind("1 HUD and hotbar", "TargetIndicators", "Combat",
                new ConfigDescription("Rings under the creature a selected targeted spell would hit. "
                                      + "Combat = only with enemies within 30 m.", new FefChoice("Combat", "Always", "Off")));
            CastAnimations = cfg.Bind("1 HUD and hotbar", "CastAnimations", true,
                "Play a Valheim casting animation (staff, bomb throw, emote) for every spell.");
            ReactionAnimations = cfg.Bind("1 HUD and hotbar", "ReactionAnimations", false,
                "Play an animation when a reaction fires on its own (opportunity attack swing, Shield, Counterspell). "
                + "Off (default): the reaction still happens, but your character is never stopped or turned by it.");
            TargetLockKey = FefHotkeys.Bind(cfg, "TargetLock", new KeyboardShortcut(KeyCode.T),
                "Soft-lock the next enemy in front of you for targeted spells (press with nothing in front to clear).",
                "FairyMagic.TargetLockKey");
        }

        /// <summary>
        /// Returns the primary or secondary Attack of a vanilla item, looked up first among
        /// ObjectDB item prefabs and then in ZNetScene's prefab list. An exception, a missing
        /// prefab or a prefab without ItemDrop all yield null, and that null is cached like a hit.
        /// </summary>
        private static Attack AttackOf(string item, bool secondary = false)
        {
            // Example: AttackOf("StaffFireball", true) uses the key "StaffFireball#2", so an
            // item's primary and secondary attacks are cached separately.
            string key = item + (secondary ? "#2" : "");
            if (s_attacks.TryGetValue(key, out Attack a)) return a;
            a = null;
            try
            {
                // ObjectDB's item list is tried first; ZNetScene is the second source for prefabs
                // found only there.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
                if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(item);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null)
                    a = secondary ? drop.m_itemData.m_shared.m_secondaryAttack : drop.m_itemData.m_shared.m_attack;
            }
            catch { }
            // Reached on success and on failure alike, so the cache also remembers misses.
            s_attacks[key] = a;
            return a;
        }

        // Which vanilla projectile visual + hit effect each fairy type should
        // borrow. All references are RESOLVED at runtime and logged, so a
        // prefab that doesn't exist on this client simply falls back to the
        // generic orb ball - never a broken effect.
        private static readonly Dictionary<Dmg5, GameObject> s_projVisual = new Dictionary<Dmg5, GameObject>();
        /// <summary>
        /// Per damage type, the EffectList that Burst plays. Resolve fills it from projectile hit
        /// effects first and then from melee weapon hit effects.
        /// </summary>
        private static readonly Dictionary<Dmg5, EffectList> s_hitFx = new Dictionary<Dmg5, EffectList>();
        /// <summary>
        /// Holds one line per ProjSources type, one per melee type whose weapon effect was found,
        /// and one per checked wand; Resolve writes every line to the log at its end.
        /// </summary>
        public static readonly List<string> ResolveLog = new List<string>();

        /// <summary>
        /// Candidate items per damage type, in priority order; candidates are tried until one has
        /// an attack whose projectile carries a Projectile component. Types absent from this table,
        /// such as Slashing, never get a projectile visual.
        /// </summary>
        private static readonly Dictionary<Dmg5, string[]> ProjSources = new Dictionary<Dmg5, string[]>
        {
            { Dmg5.Fire,      new[] { "StaffFireball", "GoblinShaman_attack_fireball", "DvergerStaffFire" } },
            { Dmg5.Cold,      new[] { "StaffIceShards", "DvergerStaffIce", "dragon_spit_shotgun" } },
            { Dmg5.Lightning, new[] { "StaffLightning", "Eikthyr_charge", "DvergerStaffFire" } },
            { Dmg5.Thunder,   new[] { "StaffLightning", "Eikthyr_charge" } },
            { Dmg5.Acid,      new[] { "BombOoze", "BombBile", "SeekerQueen_Spit" } },
            { Dmg5.Poison,    new[] { "BombOoze", "BombBile" } },
            { Dmg5.Radiant,   new[] { "DvergerStaffSupport", "StaffShield", "StaffFireball" } },
            { Dmg5.Necrotic,  new[] { "StaffSkeleton", "Charred_Mage_staff", "StaffRedTroll" } },
            { Dmg5.Force,     new[] { "StaffClusterbomb", "StaffFireball" } },
            { Dmg5.Psychic,   new[] { "StaffClusterbomb", "StaffShield" } },
            { Dmg5.Piercing,  new[] { "StaffGreenRoots", "SpearChitin" } },
            { Dmg5.Bludgeoning, new[] { "StaffGreenRoots", "BombLava" } }
        };

        /// <summary>
        /// Does nothing until both ObjectDB and ZNetScene exist, then builds s_projVisual and
        /// s_hitFx in a single pass. HasProjectileVisual, HitEffects, CastPose, Burst and
        /// DecorateProjectile all call it first, so whichever of them runs first after the
        /// databases load pays for the scan.
        /// </summary>
        public static void Resolve()
        {
            if (s_resolved || ObjectDB.instance == null || ZNetScene.instance == null) return;
            // Set before the scan begins; every later call returns at once with whatever this pass
            // produced.
            s_resolved = true;
            foreach (KeyValuePair<Dmg5, string[]> kv in ProjSources)
            {
                foreach (string item in kv.Value)
                {
                    Attack a = AttackOf(item);
                    // Items whose attack spawns no Projectile component, such as melee weapons or
                    // missing items, are skipped without touching either table.
                    Projectile pr = a != null && a.m_attackProjectile != null ? a.m_attackProjectile.GetComponent<Projectile>() : null;
                    if (pr == null) continue;
                    // The first candidate with a Projectile supplies the visual. Its m_visual is
                    // preferred; otherwise the whole projectile prefab is used, and it gets
                    // stripped later when it decorates an orb.
                    if (!s_projVisual.ContainsKey(kv.Key))
                        s_projVisual[kv.Key] = pr.m_visual != null ? pr.m_visual : a.m_attackProjectile;
                    // The hit effect can come from a later candidate than the visual. For example,
                    // if StaffFireball's projectile had empty hit effects, Fire would keep that
                    // visual and take the next candidate's effects.
                    if (!s_hitFx.ContainsKey(kv.Key) && pr.m_hitEffects != null && pr.m_hitEffects.HasEffects())
                        s_hitFx[kv.Key] = pr.m_hitEffects;
                    // keep scanning until both the visual and the hit effect
                    // are found
                    if (s_projVisual.ContainsKey(kv.Key) && s_hitFx.ContainsKey(kv.Key)) break;
                }
                // Example entry: "Fire: visual <name>, hit yes". "none" marks a type that keeps
                // the plain orb or plays no impact effect.
                ResolveLog.Add(kv.Key + ": visual " + (s_projVisual.ContainsKey(kv.Key) ? s_projVisual[kv.Key].name : "none")
                    + ", hit " + (s_hitFx.ContainsKey(kv.Key) ? "yes" : "none"));
            }
            // melee-damage-type gaps: reuse the weapon impact effects
            foreach (KeyValuePair<Dmg5, string> kv in new[] {
                new KeyValuePair<Dmg5,string>(Dmg5.Slashing, "SwordIron"),
                new KeyValuePair<Dmg5,string>(Dmg5.Bludgeoning, "SledgeIron"),
                new KeyValuePair<Dmg5,string>(Dmg5.Piercing, "SpearBronze")})
            {
                // Melee items have no projectile, so the primary attack's own m_hitEffect is used.
                Attack a = AttackOf(kv.Value);
                if (a != null && a.m_hitEffect != null && a.m_hitEffect.HasEffects())
                {
                    // This overwrites any earlier entry. Bludgeoning and Piercing, which also
                    // appear in ProjSources, therefore end up with the sledge and spear impacts
                    // whenever those resolve, while their projectile visuals stay unchanged.
                    s_hitFx[kv.Key] = a.m_hitEffect;
                    ResolveLog.Add(kv.Key + ": hit from " + kv.Value);
                }
            }
            // Only logs each wand's attack animation name; CastPose reads these values again
            // through the AttackOf cache.
            foreach (string wand in new[] { "StaffFireball", "StaffIceShards", "StaffShield", "StaffSkeleton",
                                            "StaffLightning", "StaffGreenRoots", "StaffClusterbomb", "BombOoze" })
            {
                Attack a = AttackOf(wand);
                ResolveLog.Add("anim " + wand + ": " + (a != null ? a.m_attackAnimation : "missing"));
            }
            // ResolveLog is filled by the single Resolve pass, so these lines are logged once.
            foreach (string line in ResolveLog) Jotunn.Logger.LogInfo("[FefVisuals] " + line);
        }

        /// <summary>
        /// Resolve runs first, so callers may ask before any other visual call. The result is false
        /// when no candidate for the type had a Projectile.
        /// </summary>
        public static bool HasProjectileVisual(Dmg5 t) { Resolve(); return s_projVisual.ContainsKey(t); }

        /// <summary>
        /// Null when no hit effect resolved for the type; Burst reads the same table directly.
        /// </summary>
        public static EffectList HitEffects(Dmg5 t) { Resolve(); EffectList e; return s_hitFx.TryGetValue(t, out e) ? e : null; }

        /// <summary>
        /// Animation families a spell can request. Bolt, Cast, Area, Heal, Beam, Chant, Buff,
        /// Summon and Throw map to an item's attack animation. Touch and Divine map to emotes. None
        /// and Point reach CastPose's default "point" emote.
        /// </summary>
        public enum Pose { Bolt, Area, Heal, Buff, Summon, Touch, Throw, Divine, Beam, None, Cast, Chant, Point }

        /// <summary>
        /// Any spell that is neither in FefSpellData nor listed in the switch falls to Pose.Buff,
        /// so every spell gets some pose.
        /// </summary>
        public static Pose PoseFor(FairyAbility a)
        {
            // Every spell picks its animation family from its OWN metadata -
            // one source of truth per spell.
            if (FefSpellData.TryGet(a, out FefSpell fs)) return fs.Pose;
            // Fallback for spells without metadata: shape -> pose.
            switch (a)
            {
                // Single-target projectiles, Fireball included, use the bolt family, which plays
                // StaffFireball's attack animation.
                case FairyAbility.FireBolt: case FairyAbility.RayOfFrost: case FairyAbility.PoisonSpray:
                case FairyAbility.EldritchBlast: case FairyAbility.BrambleLash: case FairyAbility.ChillTouch:
                case FairyAbility.ProduceFlame: case FairyAbility.MagicMissile: case FairyAbility.GuidingBolt:
                case FairyAbility.IceKnife: case FairyAbility.ScorchingRay: case FairyAbility.Fireball:
                    return Pose.Bolt;
                // Lines, cones and chains share StaffLightning's animation through Pose.Beam.
                case FairyAbility.BurningHands: case FairyAbility.LightningBolt: case FairyAbility.ConeOfCold:
                case FairyAbility.ChainLightning: case FairyAbility.Sunbeam:
                    return Pose.Beam;
                // Area spells play StaffClusterbomb's animation.
                case FairyAbility.RadiantBurst: case FairyAbility.Thunderwave: case FairyAbility.Shatter:
                case FairyAbility.Moonbeam: case FairyAbility.CallLightning: case FairyAbility.IceStorm:
                case FairyAbility.FlameStrike:
                    return Pose.Area;
                // Heal shares StaffShield with Buff, so healing and buffing look alike.
                case FairyAbility.CureWounds: case FairyAbility.Goodberry: case FairyAbility.HealingWord:
                case FairyAbility.LesserRestoration: case FairyAbility.Aid: case FairyAbility.MassHealingWord:
                case FairyAbility.MassCureWounds: case FairyAbility.HealSpell:
                    return Pose.Heal;
                case FairyAbility.EnlargeReduce: case FairyAbility.BladeGuard: case FairyAbility.MageArmor:
                case FairyAbility.Jump: case FairyAbility.ExpeditiousRetreat: case FairyAbility.Longstrider:
                case FairyAbility.FeatherFall: case FairyAbility.MistyStep: case FairyAbility.PassWithoutTrace:
                case FairyAbility.Invisibility: case FairyAbility.Shillelagh: case FairyAbility.Shield:
                case FairyAbility.Blur: case FairyAbility.Haste: case FairyAbility.Fly:
                case FairyAbility.GreaterInvisibility: case FairyAbility.Stoneskin:
                    return Pose.Buff;
                // Summons play StaffSkeleton's animation.
                case FairyAbility.SpiritualWeapon: case FairyAbility.FindFamiliar: case FairyAbility.FindSteed:
                case FairyAbility.ConjureAnimals: case FairyAbility.ConjureMinorElementals:
                case FairyAbility.ConjureElemental: case FairyAbility.PlanarBinding:
                    return Pose.Summon;
                // Touch has no item, so CastPose plays the "point" emote.
                case FairyAbility.ShockingGrasp: case FairyAbility.ThunderStrike: case FairyAbility.WildClaws:
                    return Pose.Touch;
                // AcidSplash is the only fallback spell using BombOoze's throw.
                case FairyAbility.AcidSplash:
                    return Pose.Throw;
                // Divine has no item either, so these spells play the "cheer" emote.
                case FairyAbility.FaerieFire: case FairyAbility.CharmPerson: case FairyAbility.SacredFlame:
                case FairyAbility.DeathKnell: case FairyAbility.Hex: case FairyAbility.Bless:
                case FairyAbility.HoldPerson: case FairyAbility.SpiritGuardians:
                    return Pose.Divine;
                default:
                    return Pose.Buff;
            }
        }

        /// <summary>
        /// Names the vanilla item whose primary attack animation stands in for a pose. Bolt and
        /// Cast share StaffFireball, and Beam and Chant share StaffLightning. A null result sends
        /// CastPose down the emote path.
        /// </summary>
        private static string PoseItem(Pose p)
        {
            switch (p)
            {
                case Pose.Bolt: case Pose.Cast: return "StaffFireball";
                case Pose.Area: return "StaffClusterbomb";
                case Pose.Heal: return "StaffShield";
                case Pose.Beam: case Pose.Chant: return "StaffLightning";
                case Pose.Buff: return "StaffShield";
                case Pose.Summon: return "StaffSkeleton";
                case Pose.Throw: return "BombOoze";
                default: return null;
            }
        }

        /// <summary>
        /// Consulted only when no usable item animation was found; CastPose turns a null result
        /// into "point".
        /// </summary>
        private static string PoseEmote(Pose p)
        {
            switch (p)
            {
                case Pose.Touch: return "point";
                case Pose.Divine: return "cheer";
                default: return null;
            }
        }

        /// <summary>
        /// Earliest Time.time at which the next cast pose may play. CastPose moves it 0.4 s ahead
        /// before its wild shape and busy checks, so an attempt stopped by those checks still uses
        /// up the window.
        /// </summary>
        private static float s_nextPoseAt;

        // Reaction animations are OPT-IN (config: ReactionAnimations,
        // default off). Reactions are off-turn and automatic - a swing the
        // player never asked for must not stop or turn the character.
        // The reaction still happens; only the animation is silenced.
        public static bool ReactionPose(Player p, FairyAbility a)
        {
            // A null entry counts as off, and LastPose records the skip.
            if (!(ReactionAnimations != null && ReactionAnimations.Value)) { LastPose = "reaction_skipped"; return false; }
            // Returns true once the request reaches CastPose, even if CastPose then declines
            // because of the throttle, a busy character or Subtle.
            CastPose(p, a);
            return true;
        }

        public static void CastPose(Player p, FairyAbility a)
        {
            if (p == null || (CastAnimations != null && !CastAnimations.Value)) return;
            // While the "Subtle" meta option is armed, no animation or emote plays and LastPose
            // reads "subtle".
            if (FefClassFeatures.ArmedMeta == "Subtle") { LastPose = "subtle"; return; }
            // Example: with casts at 10.0 s and 10.2 s, the second returns here because 10.2 <
            // 10.4.
            if (Time.time < s_nextPoseAt) return;
            s_nextPoseAt = Time.time + 0.4f;
            // wild shape has no vanilla animations, so the fairy's
            // emote/swing must not fire over the top of the form.
            var _wsVis = p.GetComponent<WildShapeVisual>();
            if (_wsVis != null && _wsVis.Active) return;
            // An ongoing attack, an attachment or a running emote makes the pose drop instead of
            // layering over it.
            if (p.InAttack() || p.IsAttached() || p.InEmote()) return;
            try
            {
                Resolve();
                Pose pose = PoseFor(a);
                string item = PoseItem(pose);
                // Example: FireBolt without metadata becomes Pose.Bolt, then StaffFireball, then
                // that staff's m_attackAnimation, which is used as the zanim trigger name.
                string anim = item != null ? AttackOf(item)?.m_attackAnimation : null;
                if (!string.IsNullOrEmpty(anim) && p.m_zanim != null)
                {
                    // the real animation, plus the item's start effect at
                    // the right hand when it has one
                    p.m_zanim.SetTrigger(anim);
                    LastPose = anim;
                    // The start effect attaches to the right-hand bone when visible equipment
                    // exposes it, and to the player root otherwise.
                    Transform att = p.m_visEquipment != null && p.m_visEquipment.m_rightHand != null
                        ? p.m_visEquipment.m_rightHand : p.transform;
                    if (AttackOf(item)?.m_startEffect is EffectList swing && swing.HasEffects())
                        swing.Create(att.position, p.transform.rotation, att, 1f);
                }
                else
                {
                    // Also reached when the item or its animation could not be found, so a Bolt
                    // pose with StaffFireball missing still plays "point".
                    string emote = PoseEmote(pose) ?? "point";
                    // LastPose changes only when StartEmote reports success.
                    if (p.StartEmote(emote)) LastPose = "emote_" + emote;
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("CastPose: " + e.Message); }
        }

        // 'solid' = also the colored flash, in the damage type's tint unless
        // one is given. The vanilla hit effect plays whenever one was
        // resolved for the damage type.
        public static void Burst(Vector3 pos, Dmg5 type, float radius = 1.5f, bool solid = true, Color? tint = null)
        {
            // Resolve runs first so the s_hitFx lookup below sees a filled table.
            Resolve();
            if (solid)
                FairySpellFx.Flash(pos, tint ?? FefDamage.Tint(type), Mathf.Max(2f, radius * 1.2f), 0.5f);
            if (s_hitFx.TryGetValue(type, out EffectList e))
            {
                try
                {
                    // Hit effects scale against a 2.5 m reference: radius 1.5 gives 0.6, radius 5
                    // gives 2, and anything above 7.5 stops at 3.
                    float scale = Mathf.Clamp(radius / 2.5f, 0.6f, 3f);
                    e.Create(pos, Quaternion.identity, null, scale);
                }
                catch (Exception ex) { Jotunn.Logger.LogWarning("Burst fx: " + ex.Message); }
            }
        }

        // A burst radiating from a point, with the hit effect capped in size.
        public static void Nova(Vector3 center, Dmg5 type, float radius)
        {
            // The nova itself uses the full radius, but the burst is capped at 6. Radius 12 still
            // calls Burst with 6, giving a flash of 7.2 and a hit scale of 2.4.
            FairySpellFx.Nova(center, FefDamage.Tint(type), radius);
            Burst(center, type, Mathf.Min(radius, 6f), true);
        }
#endregion
        // ---- Persistent looks: clouds, bubbles, rings, marks, pins ----
#region Persistent covers
        // ---- Persistent areas: prefabs found by exploring this client ----
        private static GameObject s_cloudTpl;    // BombOoze visual (gas cloud, stripped)
        private static GameObject s_bubbleTpl;   // Shield of Faith's own shield visual
        /// <summary>
        /// Kept separate from s_resolved because area templates need only ObjectDB. It is set
        /// before the search, so a failed search is not repeated.
        /// </summary>
        private static bool s_areaResolved;

        /// <summary>
        /// Takes the gas cloud from the first of BombOoze or BombBile whose projectile spawns an
        /// object on hit. Takes the bubble from the first non-null start-effect prefab of the first
        /// SE_Shield that has one. A template that is not found stays null, which makes Cloud or
        /// Bubble return null.
        /// </summary>
        private static void ResolveArea()
        {
            if (s_areaResolved || ObjectDB.instance == null) return;
            s_areaResolved = true;
            try
            {
                foreach (string item in new[] { "BombOoze", "BombBile" })
                {
                    Attack a = AttackOf(item);
                    Projectile pr = a != null && a.m_attackProjectile != null
                        ? a.m_attackProjectile.GetComponent<Projectile>() : null;
                    if (pr != null && pr.m_spawnOnHit != null)
                    {
                        s_cloudTpl = pr.m_spawnOnHit;
                        break;
                    }
                }
                // ObjectDB.m_StatusEffects is scanned in order, so list order decides which
                // shield's visual is used.
                foreach (StatusEffect se in ObjectDB.instance.m_StatusEffects)
                {
                    if (se is SE_Shield sh && sh.m_startEffects != null && sh.m_startEffects.m_effectPrefabs != null)
                    {
                        foreach (EffectList.EffectData d in sh.m_startEffects.m_effectPrefabs)
                        {
                            if (d != null && d.m_prefab != null) { s_bubbleTpl = d.m_prefab; break; }
                        }
                        // Leaves the outer loop only once a prefab was found; an SE_Shield whose
                        // effect entries are all null lets the search continue.
                        if (s_bubbleTpl != null) break;
                    }
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("FefVisuals area looks: " + e.Message); }
            Jotunn.Logger.LogInfo("[FefVisuals] cloud " + (s_cloudTpl != null ? s_cloudTpl.name : "none")
                + ", bubble " + (s_bubbleTpl != null ? s_bubbleTpl.name : "none"));
        }

        // Deactivate-clone-strip so NO ZNetView or other logic copies along,
        // then activate the purely visual copy.
        public static GameObject VisualCopy(GameObject tpl, Vector3 pos)
        {
            // A null template yields null. While the template is deactivated, Instantiate creates
            // an inactive clone, so none of its components wake before stripping.
            // m_forceDisableInit is raised for the same window, and both it and the template's
            // active state are restored in finally, even if Instantiate throws.
            if (tpl == null) return null;
            // The previous flag value is saved so it is restored as it was, not forced to false.
            bool fid = ZNetView.m_forceDisableInit;
            bool was = tpl.activeSelf;
            GameObject go;
            ZNetView.m_forceDisableInit = true;
            try { tpl.SetActive(false); go = UnityEngine.Object.Instantiate(tpl, pos, Quaternion.identity); }
            finally { tpl.SetActive(was); ZNetView.m_forceDisableInit = fid; }
            // Stripping happens while the clone is still inactive, so only the surviving visual
            // components see the activation that follows.
            StripLogic(go);
            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// Whitelist of visual components. Renderer also covers its subclasses
        /// ParticleSystemRenderer and TrailRenderer. Null entries count as kept, so the strip loop
        /// leaves them alone.
        /// </summary>
        private static bool Keep(Component c) => c == null
            || c is Transform || c is Renderer || c is ParticleSystem || c is Light || c is MeshFilter || c is AudioSource;

        // Several passes: a component others depend on can only be destroyed
        // once its dependents are gone.
        private static void StripLogic(GameObject v)
        {
            // Each pass fetches the component list again, so components destroyed in an earlier
            // pass are not revisited.
            for (int pass = 0; pass < 3; pass++)
            {
                // Passing true includes inactive children, which matters here because the copy is
                // still inactive.
                foreach (Component c in v.GetComponentsInChildren<Component>(true))
                    if (!Keep(c)) { try { UnityEngine.Object.DestroyImmediate(c); } catch { } }
            }
        }

        // A persistent gas cloud - the actual vanilla bomb cloud (thick
        // billowing smoke), recolored per type, sized, self-destructing.
        public static GameObject Cloud(Vector3 pos, float radius, Color col, float seconds = 0f)
        {
            // Finds the cloud template lazily; without one, VisualCopy returns null and so does
            // Cloud.
            ResolveArea();
            try
            {
                GameObject go = VisualCopy(s_cloudTpl, pos);
                if (go == null) return null;
                go.name = "FEF_Cloud";
                // Scale is radius / 3 clamped to 0.5..5: radius 6 gives 2, radius 1 gives 0.5, and
                // radius 30 stops at 5.
                go.transform.localScale = Vector3.one * Mathf.Clamp(radius / 3f, 0.5f, 5f);

                foreach (ParticleSystem sys in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var m = sys.main;
                    // Looping keeps the smoke alive until the object is destroyed.
                    m.loop = true;
                    // Hierarchy scaling makes the particles follow the localScale set above.
                    m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    m.startColor = col;
                    var cl = sys.colorOverLifetime;
                    // Only systems that already fade over their lifetime get this replacement
                    // gradient. It is white, so startColor's hue survives, and its alpha ramps in
                    // over the first 20% of a particle's life and out over the last 20%.
                    if (cl.enabled)
                    {
                        Gradient g = new Gradient();
                        g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                                  new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
                        cl.color = new ParticleSystem.MinMaxGradient(g);
                    }
                    // Systems that are not already playing after activation are started
                    // explicitly.
                    if (!sys.isPlaying) sys.Play();
                }
                foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.color = col;
                // smoke billboards sample their own material color - tint
                // those too
                MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                foreach (ParticleSystemRenderer r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    Renderer rr = r;
                    rr.GetPropertyBlock(mpb);
                    mpb.SetColor("_Color", col);
                    // Both _Color and _TintColor are set, the latter at half brightness; a
                    // property the material's shader lacks has no effect.
                    mpb.SetColor("_TintColor", col * 0.5f);
                    rr.SetPropertyBlock(mpb);
                }

                // A seconds value of 0 or less leaves the cloud alive, and the caller then owns
                // its destruction.
                if (seconds > 0f) UnityEngine.Object.Destroy(go, seconds);
                return go;
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Cloud: " + e.Message); return null; }
        }

        // Shield of Faith's own shimmering bubble (the SE_Shield start visual),
        // recolored per effect and sized to the circle it defines.
        public static GameObject Bubble(Vector3 pos, float radius, float seconds, Color? tint = null)
        {
            // Same template path as Cloud, using the SE_Shield start prefab.
            ResolveArea();
            try
            {
                GameObject go = VisualCopy(s_bubbleTpl, pos);
                if (go == null) return null;
                go.name = "FEF_Bubble";
                // Scale is radius / 1.2 clamped to 0.5..8: radius 3 gives 2.5, and radius 12 stops
                // at 8.
                go.transform.localScale = Vector3.one * Mathf.Clamp(radius / 1.2f, 0.5f, 8f);
                // Without a tint, the vanilla colors are kept as they are.
                if (tint.HasValue)
                {
                    foreach (ParticleSystem sys in go.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var m = sys.main;
                        m.startColor = tint.Value;
                    }
                    var mpb = new MaterialPropertyBlock();
                    foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                    {
                        // Particle renderers are skipped because their color already comes from
                        // the startColor set above; other renderers get _Color plus emission at
                        // 0.6.
                        if (r is ParticleSystemRenderer) continue;
                        r.GetPropertyBlock(mpb);
                        mpb.SetColor("_Color", tint.Value);
                        mpb.SetColor("_EmissionColor", tint.Value * 0.6f);
                        r.SetPropertyBlock(mpb);
                    }
                }
                if (seconds > 0f) UnityEngine.Object.Destroy(go, seconds);
                return go;
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Bubble: " + e.Message); return null; }
        }

        // A flying orb gets the matching vanilla projectile visual as a
        // stripped child; the placeholder mesh is hidden, while particles
        // and trails stay visible.
        public static void DecorateProjectile(GameObject go, Dmg5 type)
        {
            // Dmg5.None, and any type without a resolved visual, leave the orb unchanged,
            // placeholder included.
            if (go == null || type == Dmg5.None) return;
            Resolve();
            if (!s_projVisual.TryGetValue(type, out GameObject vis) || vis == null) return;
            try
            {
                bool fid = ZNetView.m_forceDisableInit;
                bool was = vis.activeSelf;
                GameObject cl;
                ZNetView.m_forceDisableInit = true;
                // Same deactivate, instantiate and restore pattern as VisualCopy, but the clone is
                // parented to the orb with worldPositionStays false, so it moves with the orb.
                try { vis.SetActive(false); cl = UnityEngine.Object.Instantiate(vis, go.transform, false); }
                finally { vis.SetActive(was); ZNetView.m_forceDisableInit = fid; }
                StripLogic(cl);
                cl.name = "FEF_VanillaVisual";

                cl.transform.localPosition = Vector3.zero;
                cl.transform.localRotation = Quaternion.identity;
                // world-neutralize the orb's own scale
                Vector3 sc = go.transform.lossyScale;
                // Example: an orb with world scale 0.2 gives the clone a local scale of 5, so the
                // vanilla visual shows at its own size. A near-zero axis skips the correction
                // rather than divide by it.
                if (sc.x > 0.001f && sc.y > 0.001f && sc.z > 0.001f)
                    cl.transform.localScale = new Vector3(1f / sc.x, 1f / sc.y, 1f / sc.z);
                cl.SetActive(true);

                // hide the placeholder ball; keep the orb's particles and
                // trail visible
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                    if (r != null && !r.transform.IsChildOf(cl.transform) && !(r is ParticleSystemRenderer) && !(r is TrailRenderer))
                        r.enabled = false;
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("DecorateProjectile: " + e.Message); }
        }

        // Danger ring: vanilla CircleProjector decal where possible, so the
        // game itself draws it round.
        private static GameObject s_ringTemplate;

        /// <summary>
        /// Per-ring component that tints all renderers below it and destroys the ring once Until
        /// has passed. Steady rings are tinted once. Pulsing rings are re-tinted at most every 0.05
        /// s.
        /// </summary>
        private class RingLife : MonoBehaviour
        {
            /// <summary>
            /// Absolute Time.time deadline; 0 keeps the ring until something else destroys it.
            /// </summary>
            public float Until;
            public Color Col;
            public bool Pulse;

            // a steady ring is tinted once; renderers are rescanned once a second
            private bool _tinted;
            private Renderer[] _rs;
            private float _nextScan;
            private MaterialPropertyBlock _mpb;
            /// <summary>
            /// Property ids are looked up once and shared by every ring.
            /// </summary>
            private static readonly int s_color = Shader.PropertyToID("_Color");
            private static readonly int s_emis = Shader.PropertyToID("_EmissionColor");
            private float _nextPulse;

            // Repurposing support: the effect moves on without this GameObject
            // being destroyed, so the caller recolors an existing ring instead.
            public void Retint(Color c, bool pulse) { Col = c; Pulse = pulse; _tinted = false; }
            private void Update()
            {
                // pulsing rings recolor at most ~20 times a second
                if (Pulse && _tinted && Time.time < _nextPulse) { if (Until > 0f && Time.time > Until) Destroy(gameObject); return; }
                // Reached on the first frame, every 0.05 s for pulsing rings, and every frame for
                // steady rings; a steady ring does nothing more here once tinted.
                _nextPulse = Time.time + 0.05f;
                if (!_tinted || Pulse)
                {
                    // Renderers are fetched again when the list is missing, empty or a second old,
                    // which picks up children that appear after Instantiate.
                    if (_rs == null || _rs.Length == 0 || Time.time >= _nextScan)
                    {
                        _nextScan = Time.time + 1f;
                        _rs = GetComponentsInChildren<Renderer>();
                    }
                    if (_mpb == null) _mpb = new MaterialPropertyBlock();
                    // The pulse factor 0.65 + 0.35 * sin(6t) swings between 0.3 and 1.0 with a
                    // period of about 1.05 s; alpha is never scaled.
                    float p = Pulse ? 0.65f + 0.35f * Mathf.Sin(Time.time * 6f) : 1f;
                    Color c = new Color(Col.r * p, Col.g * p, Col.b * p, Col.a);
                    foreach (Renderer r in _rs)
                    {
                        if (r == null) continue;
                        r.GetPropertyBlock(_mpb);
                        _mpb.SetColor(s_color, c);
                        // Emission gets 1.5 times the scaled color.
                        _mpb.SetColor(s_emis, c * 1.5f);
                        r.SetPropertyBlock(_mpb);
                    }
                    // If no renderer was found, _tinted stays false and the next frame tries
                    // again, as happens for a ring object without renderers.
                    _tinted = _rs.Length != 0;
                }
                if (Until > 0f && Time.time > Until) Destroy(gameObject);
            }
        }

        /// <summary>
        /// Returns the guard stone's PrivateArea area marker, a CircleProjector decal, and caches
        /// it once found. While the prefab or marker is unavailable it returns null, and each call
        /// looks again, which sends Ring to its light fallback.
        /// </summary>
        private static GameObject RingTemplate()
        {
            if (s_ringTemplate != null) return s_ringTemplate;
            GameObject guard = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("guard_stone") : null;
            PrivateArea pa = guard != null ? guard.GetComponent<PrivateArea>() : null;
            if (pa != null && pa.m_areaMarker != null)
                s_ringTemplate = pa.m_areaMarker.gameObject;
            return s_ringTemplate;
        }

        // A live effect circle (guardians aura, concentration) is
        // REPURPOSED - recolor/reposition/re-time the current ring instead
        // of killing and re-spawning it every second. False = not a ring of
        // ours or a different radius; caller falls back to a fresh ring.
        public static bool RefreshRing(GameObject go, Vector3 pos, float radius, Color color, float seconds, bool pulse)
        {
            if (go == null) return false;
            var life = go.GetComponent<RingLife>();
            if (life == null) return false;
            var circ = go.GetComponent<CircleProjector>();
            // Rings built by the light fallback have no CircleProjector, so their radius is never
            // compared and they are always reused.
            if (circ != null && Mathf.Abs(circ.m_radius - radius) > 0.01f) return false;
            // Same 5 cm lift that Ring applies.
            go.transform.position = pos + Vector3.up * 0.05f;
            // A seconds value of 0 or less clears the deadline, making the ring permanent.
            life.Until = seconds > 0f ? Time.time + seconds : 0f;
            // Retints only when the color or pulse mode changed, so an unchanged steady ring is
            // not repainted on every refresh.
            if (life.Col != color || life.Pulse != pulse) life.Retint(color, pulse);
            return true;
        }

        /// <summary>
        /// Returns the ring, or null on any exception. With a template, the clone's CircleProjector
        /// gets the radius and a segment count of radius * 10 clamped to 12..90: radius 3 gives 30,
        /// radius 0.5 gives 12, and radius 12 gives 90. Without a template, eight lights are
        /// spawned around the circle and an empty object carries RingLife.
        /// </summary>
        public static GameObject Ring(Vector3 pos, float radius, Color color, float seconds, bool pulse = false)
        {
            try
            {
                GameObject prefab = RingTemplate();
                GameObject go;
                if (prefab != null)
                {
                    go = UnityEngine.Object.Instantiate(prefab);
                    go.SetActive(true);
                    CircleProjector cp = go.GetComponent<CircleProjector>();
                    if (cp != null)
                    {
                        cp.m_radius = radius;
                        cp.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(radius * 10f), 12, 90);
                    }
                }
                else
                {
                    go = new GameObject("FEF_Ring");
                    for (int i = 0; i < 8; i++)
                    {
                        // The lights sit at 45° steps. The whole offset vector, height included,
                        // is multiplied by radius, so radius 2 places them 2 m out and 0.6 m up.
                        float a = i * Mathf.PI / 4f;
                        // Each light lasts max(0.3, seconds).
                        FairySpellFx.SpawnLight(pos + new Vector3(Mathf.Cos(a), 0.3f, Mathf.Sin(a)) * radius, color, 1.2f, 1.2f, 3f, Mathf.Max(0.3f, seconds));
                    }
                }
                go.name = "FEF_Ring";
                // Lifted 5 cm above pos; RefreshRing applies the same offset.
                go.transform.position = pos + Vector3.up * 0.05f;

                var life = go.AddComponent<RingLife>();
                life.Until = seconds > 0f ? Time.time + seconds : 0f;
                life.Col = color;
                life.Pulse = pulse;
                // tinting is lazy (first frame): on some platforms the
                // renderer list is still empty right after Instantiate
                return go;
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Ring: " + e.Message); return null; }
        }

        // ---- creature marks ----
        private class MarkInfo { public string Icon; public float Until; }
        /// <summary>
        /// Maps creature to icon to mark. Expired entries are not pruned on their own; a creature's
        /// whole entry goes only when CleanMarks finds it dead or destroyed.
        /// </summary>
        private static readonly Dictionary<Character, Dictionary<string, MarkInfo>> s_marks =
            new Dictionary<Character, Dictionary<string, MarkInfo>>();

        public static void Mark(Character c, string icon, float seconds)
        {
            if (c == null) return;
            // The first mark on a creature creates its inner dictionary.
            if (!s_marks.TryGetValue(c, out Dictionary<string, MarkInfo> d)) s_marks[c] = d = new Dictionary<string, MarkInfo>();
            // Re-marking with the same icon replaces the deadline rather than extending it: a 5 s
            // mark at t=10 followed by a 2 s mark at t=11 leaves Until at 13.
            d[icon] = new MarkInfo { Icon = icon, Until = Time.time + seconds };
        }

        /// <summary>
        /// True only for an unexpired mark; an expired entry still in storage reads as absent.
        /// </summary>
        public static bool HasMark(Character c, string icon)
            => c != null && s_marks.TryGetValue(c, out Dictionary<string, MarkInfo> d)
               && d.TryGetValue(icon, out MarkInfo m) && Time.time < m.Until;

        // icons currently active on a creature
        public static IEnumerable<string> MarksOn(Character c)
        {
            // A lazy iterator: the expiry test uses Time.time when the caller enumerates, not when
            // MarksOn is called.
            if (c == null || !s_marks.TryGetValue(c, out Dictionary<string, MarkInfo> d)) yield break;
            foreach (MarkInfo m in d.Values) if (Time.time < m.Until) yield return m.Icon;
        }

        public static void CleanMarks()
        {
            if (s_marks.Count == 0) return;
            // ToList copies the keys first, so removing from s_marks inside the loop is allowed.
            // Unity's == also treats destroyed characters as null.
            foreach (Character c in s_marks.Keys.Where(k => k == null || k.IsDead()).ToList()) s_marks.Remove(c);
        }

        /// <summary>
        /// Pins added by TempPin, each with its Time.time deadline; only TickPins removes them.
        /// </summary>
        private static readonly List<(Minimap.PinData pin, float until)> s_pins = new List<(Minimap.PinData, float)>();

        public static void TempPin(Vector3 pos, string label, float seconds)
        {
            // Unity's bool conversion is false when the minimap does not exist or was destroyed.
            if (!Minimap.instance) return;
            try
            {
                Minimap.PinData pin = Minimap.instance.AddPin(pos, Minimap.PinType.Icon3, label, false, false, 0L, default(Splatform.PlatformUserID));
                // A failed AddPin leaves nothing to track.
                s_pins.Add((pin, Time.time + seconds));
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("TempPin: " + e.Message); }
        }

        /// <summary>
        /// Must be called regularly; otherwise expired pins stay on the map.
        /// </summary>
        public static void TickPins()
        {
            // Iterates backwards so RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = s_pins.Count - 1; i >= 0; i--)
            {
                if (Time.time > s_pins[i].until)
                {
                    // The entry is dropped even if RemovePin throws or the minimap is gone, so a
                    // lost pin is not retried.
                    try { Minimap.instance?.RemovePin(s_pins[i].pin); } catch { }
                    s_pins.RemoveAt(i);
                }
            }
        }
#endregion
    }
}
