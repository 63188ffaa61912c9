/*
 * Builds item definitions for potions and oils, charged wondrous items, casting focuses and
 * enchant runes into a list the caller supplies, and yields catalogue rows for armoury weapons,
 * shields, armour, relics and legacy items. Many definitions carry OnUse or TryUse delegates that
 * call the helpers here: SenseMinds outlines nearby creatures, Blink moves the player forward
 * short of obstacles, ClearConditions strips statuses, SummonAllies spawns timed tame allies and
 * PlaceRaft drops a raft. Entries are often added and then adjusted through L[^1], so each
 * adjustment must come right after the Add it targets. SenseMinds and Blink also record their last
 * count and start point in static fields.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The magic armoury: every item FEF hands out, as pure data, so the game
    /// registration, the item book and the grimoire never drift apart.
    /// Recipes cost materials only, so every item is Jotunn-registrable and craftable.
    /// </summary>
    public static partial class FefSrdItemsData
    {
        /// <summary>
        /// Outline every mind within range and mark it for the given seconds.
        /// Returns how many.
        /// </summary>
        public static int SenseMinds(Player p, float range, float seconds, string what)
        {
            // Counts only the characters that pass every filter, and marks each one as it is
            // counted, so the count and the glowing creatures always match.
            int n = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                // Skips null entries, the caster, every other player and the dead, so only living
                // non-player creatures are sensed.
                if (c == null || c == p || c.IsPlayer() || c.IsDead()) continue;
                // Distance is measured in full 3D, so height counts: a creature 20 m away across
                // and 25 m below is about 32 m off and is skipped at a 30 m range.
                if (Vector3.Distance(c.transform.position, p.transform.position) > range) continue;
                FairyVfx.SpawnOutline(c);
                FefVisuals.Mark(c, "icon_feat_divinesense", seconds);
                n++;
            }
            // Overwritten on every call, zero included, so it reflects only the most recent sense.
            LastSensed = n;
            // The count is built into the text before localising: 0 gives "no minds nearby", 1
            // gives "1 mind nearby", 3 gives "3 minds nearby".
            p.Message(MessageHud.MessageType.Center, FefLoc.L(n == 0
                ? what + ": no minds nearby."
                : what + ": " + n + " mind" + (n == 1 ? "" : "s") + " nearby."));
            return n;
        }

        /// <summary>Step this far along the gaze, stopping short of whatever is in the way.</summary>
        public static bool Blink(Player p, float dist)
        {
            // The gaze is flattened to the horizontal so the step never aims up into the air or
            // down into the ground.
            var dir = p.transform.forward; dir.y = 0f; dir.Normalize();
            var from = p.transform.position;
            // Recorded before any check, so a refused step still updates the start point.
            LastBlinkFrom = from;
            float maxD = dist;
            // The ray starts 1.2 m above the feet, leaves out layer 2 and ignores triggers; a hit
            // pulls the step back 0.6 m for clearance, so at 15 m with a wall at 10 m the step is
            // 9.4 m.
            if (Physics.Raycast(from + Vector3.up * 1.2f, dir, out var hit, dist, ~(1 << 2),
                    QueryTriggerInteraction.Ignore) && hit.distance < dist)
                maxD = Mathf.Max(0f, hit.distance - 0.6f);
            // A step under 1 m is refused: a wall 1.3 m ahead leaves 0.7 m, so the player stays
            // put and false is returned.
            if (maxD < 1f)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("No room to step."));
                return false;
            }
            var to = from + dir * maxD;
            // The landing height is the ground height but at most 8 m below the start, plus 0.1 m:
            // starting at y 50 over ground at y 30 lands at 42.1, and ground higher than the start
            // lifts the player onto it.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(to, out float gy))
                to.y = Mathf.Max(gy, from.y - 8f) + 0.1f; // don't drop off a cliff mid-step
            else to.y = from.y;

            // Velocity is cleared and the rigidbody moved as well as the transform, so the body
            // arrives at the new spot at rest.
            var rb = p.GetComponent<Rigidbody>();
            if (rb != null) { rb.velocity = Vector3.zero; rb.position = to; }
            p.transform.position = to;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("You step through the air."));
            return true;
        }

        // ───────────────── Potions and oils ─────────────────
        private static void AddF1(List<SrdItemDef> L)
        {
            // Durations are written in seconds, so 30 * 60 is the 1800 seconds of the
            // description's 30 minutes.
            L.Add(Pot("PotionStoneGiantStrength", "Potion of Stone Giant Strength",
                "Your Strength becomes 23 for 30 minutes.", 30 * 60, 4, "rare",
                (SE_Stats s) => { s.m_addMaxCarryWeight = 150f; },
                "FEF_SRD_GiantCarvingStone:1,Obsidian:2,Honey:2", 3));
            // L[^1] is the entry just added; the score override is set apart from the carry-weight
            // bonus the stats lambda gives.
            L[^1].SetsScore[Abil.STR] = 23;
            L.Add(Pot("PotionCloudGiantStrength", "Potion of Cloud Giant Strength",
                "Your Strength becomes 27 for 30 minutes.", 30 * 60, 6, "very rare",
                (SE_Stats s) => { s.m_addMaxCarryWeight = 250f; },
                "Sap:3,Wisp:2,Honey:3", 4));
            L[^1].SetsScore[Abil.STR] = 27;
            L.Add(Pot("PotionDiminution", "Potion of Diminution",
                "You shrink to about half your size for 10 minutes: harder to see and harder to hit, but you hit lighter.",
                10 * 60, 3, "rare",
                (SE_Stats s) => { s.m_stealthModifier = -0.30f; s.m_damageModifier = 0.85f;
                    s.m_modifyAttackSkill = (Skills.SkillType)999; },
                "Thistle:4,Bloodbag:1,Honey:1", 2));
            // Use and end are a pair: the shrink starts on drinking and is undone when the effect
            // ends, and the null-conditional call does nothing for a player without FairyTraits.
            L[^1].OnUse = (p, d) => p.GetComponent<FairyTraits>()?.SizeFromItem(false);
            L[^1].OnEnd = (p, d) => p.GetComponent<FairyTraits>()?.SizeFromItemEnd(false);

            L.Add(Pot("PotionMindReading", "Potion of Mind Reading",
                "You hear the thoughts of every creature within 30 m for a minute: each one glows where it stands, wall or no wall.",
                60f, 3, "rare", (SE_Stats s) => { }, "GreydwarfEye:3,Bloodbag:1,Honey:1", 2));
            // Range and mark time match the description's 30 m and one minute.
            L[^1].OnUse = (p, d) => SenseMinds(p, 30f, 60f, "Potion of Mind Reading");

            L.Add(Pot("PotionAnimalFriendship", "Potion of Animal Friendship",
                "Beasts take you for a friend: you cast Animal Friendship on the beast you look at.",
                5f, 1, "uncommon", null, "Raspberry:4,Feathers:2,Honey:1", 1));
            // This potion gives no stats of its own; its whole effect is the spell it casts.
            L[^1].Spell = FairyAbility.AnimalFriendship;

            L.Add(Pot("PotionVitality", "Potion of Vitality",
                "Every ache and sickness leaves you: poison, disease and weakness end, and for 30 minutes your health and stamina come back far faster.",
                30 * 60, 4, "very rare",
                (SE_Stats s) => { s.m_healthRegenMultiplier = 2.5f; s.m_staminaRegenMultiplier = 1.3f;
                    s.m_healthUpFront = 30f; },
                "FEF_SRD_WereboarBristle:2,Bloodbag:2,Honey:2", 3));
            // Conditions are cleared once on drinking, while the regeneration bonus lasts the full
            // duration.
            L[^1].OnUse = (p, d) => ClearConditions(p);

            L.Add(Pot("PotionLongevity", "Potion of Longevity",
                "You feel years younger, and your body agrees: stamina comes back faster and running and jumping cost less for 1 hour.",
                60 * 60, 5, "very rare",
                (SE_Stats s) => { s.m_staminaRegenMultiplier = 1.5f; s.m_runStaminaDrainModifier = -0.25f;
                    s.m_jumpStaminaUseModifier = -0.25f; },
                "Cloudberry:4,Barley:3,Honey:3", 3));

            // The description is built from the two range constants, so its text follows them if
            // they change.
            L.Add(Pot("PotionClairvoyance", "Potion of Clairvoyance",
                "Your sight leaves your body: the land for " + ClairvoyanceMapRadius.ToString("0") +
                    " m around is drawn on your map, and creatures within " + ClairvoyanceSenseRange.ToString("0") +
                    " m glow.", 60f, 4, "rare",
                (SE_Stats s) => { }, "Crystal:1,GreydwarfEye:3,Honey:1", 2));
            // Reveals the map around the drinker first, then marks creatures for 30 seconds,
            // shorter than the potion's 60 second effect.
            L[^1].OnUse = (p, d) =>
            {
                if (Minimap.instance != null) Minimap.instance.Explore(p.transform.position, ClairvoyanceMapRadius);
                SenseMinds(p, ClairvoyanceSenseRange, 30f, "Potion of Clairvoyance");
            };

            L.Add(Pot("PhilterOfLove", "Philter of Love", "One sip and your gaze turns sweet: you cast Charm Person on the creature you look at.", 5f, 4, "uncommon", null, "FEF_SRD_HarpySongGland:1,Raspberry:5,Honey:2", 2));
            L[^1].Spell = FairyAbility.CharmPerson;

            L.Add(Pot("OilOfEtherealness", "Oil of Etherealness",
                "Rub it on and you slip half out of the world for 10 minutes: weapons pass through you, eyes slide off you, and nothing can hold you.",
                10 * 60, 5, "rare",
                (SE_Stats s) => { s.m_stealthModifier = -0.6f; s.m_mods = Mods(
                    (HitData.DamageType.Blunt, HitData.DamageModifier.VeryResistant),
                    (HitData.DamageType.Slash, HitData.DamageModifier.VeryResistant),
                    (HitData.DamageType.Pierce, HitData.DamageModifier.VeryResistant)); },
                "FEF_SRD_Ectoplasm:2,Tar:1,Resin:6", 3));
            // Immunity is listed by condition name, alongside the physical resistances set in the
            // stats lambda.
            L[^1].Immune = new[] { "Restrained", "Webbed", "Engulfed", "Paralyzed" };

            L.Add(Pot("UniversalSolvent", "Universal Solvent", "Pour it over yourself: webs, glue and an ooze's grip melt away, and nothing sticks to you for 1 minute.",
                60f, 3, "legendary", (SE_Stats s) => { }, "FEF_SRD_RustMonsterAntenna:1,FEF_SRD_OozeResidue:1,Guck:2", 2));
            L[^1].Immune = new[] { "Restrained", "Webbed", "Engulfed", "Slowed" };
            // The station is overridden after creation, replacing whatever the potion helper
            // chose.
            L[^1].Station = Workbench;

            L.Add(Throw("SovereignGlue", "Sovereign Glue", "Use it to throw it where you're looking: the glue bursts over everything in reach and holds it fast for 12 seconds.",
                "none", 0f, 3, "FEF_SRD_MimicAdhesive:2,Resin:8,Guck:1", Workbench, "glue", 3f));
            // The throw helper is given no rarity, so it is set here after the entry exists.
            L[^1].Rarity = "legendary";
        }

        /// <summary>Strip poison and the FEF monster conditions, by status key.</summary>
        private static void ClearConditions(Player p)
        {
            var se = p.GetSEMan();
            // With no status manager there is nothing to strip, so the call quietly does nothing.
            if (se == null) return;
            // Poison uses the game's own key; the FEF conditions below are looked up by hashing
            // their names with FefMonsterSE.Hash.
            se.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
            foreach (string k in new[] { "Paralyzed", "Petrified", "Drained", "Weakened", "Slowed", "Webbed" })
                se.RemoveStatusEffect(FefMonsterSE.Hash(k), true);
        }

        /// <summary>Spawn tamed allies around the bearer that leave after the given seconds.</summary>
        private static void SummonAllies(Player p, string prefabName, int count, float seconds)
        {
            // Without a scene or a matching prefab nothing is spawned and only a message is shown.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Nothing answers the call."));
                return;
            }
            for (int i = 0; i < count; i++)
            {
                // Each ally sits 2.5 m out and 0.5 m up, turned 120 degrees further per index: the
                // first ahead, the second and third to either side behind; a fourth would reuse
                // the first spot.
                var pos = p.transform.position + Quaternion.Euler(0f, 120f * i, 0f) * p.transform.forward * 2.5f
                    + Vector3.up * 0.5f;
                var go = Object.Instantiate(prefab, pos, p.transform.rotation);
                var c = go.GetComponent<Character>();
                // Only prefabs with a Character are moved to the players' faction and tamed; the
                // timer below is added to every spawn either way.
                if (c != null) { c.m_faction = Character.Faction.Players; c.SetTamed(true); }
                // Seconds is set just after the component is added, and the description promises
                // the ally leaves when it runs out.
                go.AddComponent<FefTimedAlly>().Seconds = seconds;
            }
            p.Message(MessageHud.MessageType.Center,
                FefLoc.L(count > 1 ? "Allies answer your call!" : "An ally answers your call!"));
        }

        private static void AddF10(List<SrdItemDef> L)
        {
            // The helper needs a spell argument, so one is passed here and cleared on the next
            // line.
            L.Add(Charged("HelmTeleportation", "Helm of Teleportation",
                "A helm etched with doorways. Use it to step 15 metres ahead, past anything in the way. 3 uses per rest.",
                HelmBase, FairyAbility.Mending, null, 3, 5, "rare", Forge, 3, "Silver:3,Crystal:3,Iron:6"));
            L[^1].Spell = null; // the helm blinks, it doesn't cast
            // The use succeeds only when Blink does, so a blocked step returns false.
            L[^1].TryUse = (p, d) => Blink(p, 15f);
        }

        private static void AddF11(List<SrdItemDef> L)
        {
            L.Add(Charged("DecanterEndlessWater", "Decanter of Endless Water",
                "Pull the stopper and water pours out: casts Create or Destroy Water. 50 charges.",
                new[] { "Crystal" }, FairyAbility.CreateOrDestroyWater, null, 50, 2, "uncommon", Workbench, 2,
                "Crystal:2,Resin:4,Thistle:2"));

            // The hole opens the bag and returns false every time, the way its description
            // promises it never spends a charge.
            L.Add(new SrdItemDef
            {
                Id = "PortableHole", Name = "Portable Hole", Kind = SrdKind.Charged, Bases = new[] { "LinenThread", "Resin" }, Charges = 1,
                Tier = 4, Rarity = "rare",
                Desc = "A black cloth that unfolds into a hole in nothing: opens your Bag of Holding wherever you are. Never uses a charge.",
                TryUse = (p, d) => { FairyBagOfHolding.Open(); return false; },
                Station = Mage, StationLevel = 1, Recipe = "LinenThread:10,Silver:2,Eitr:4"
            });
            // One charge marks every creature within 25 m for a minute through SenseMinds.
            L.Add(new SrdItemDef
            {
                Id = "LanternRevealing", Name = "Lantern of Revealing", Kind = SrdKind.Charged, Bases = new[] { "Crystal", "Resin" }, Charges = 10,
                Tier = 3, Rarity = "uncommon",
                Desc = "Its light shows what hides: every creature within 25 m glows for a minute, wall or no wall. 10 charges.",
                OnUse = (p, d) => SenseMinds(p, 25f, 60f, "Lantern of Revealing"),
                Station = Forge, StationLevel = 2, Recipe = "Iron:3,Crystal:2,Resin:4"
            });

            L.Add(Charged("GemOfSeeing", "Gem of Seeing", "Look through the gem and see what is really there: casts True Seeing. 3 charges.",
                new[] { "Crystal" }, FairyAbility.TrueSeeing, null, 3, 5, "rare", Mage, 1, "Crystal:3,Silver:2,GreydwarfEye:4"));

            // The second spell is the crouching alternative, as the description's "crouch for
            // Sanctuary" says.
            L.Add(Charged("CubeOfForce", "Cube of Force", "A cube of force: casts Shield; crouch for Sanctuary. 10 charges.",
                new[] { "Crystal", "Bronze" }, FairyAbility.Shield, FairyAbility.Sanctuary, 10, 4, "rare", Forge, 3,
                "Bronze:4,Silver:2,Crystal:2"));

            L.Add(Charged("EversmokingBottle", "Eversmoking Bottle", "Pull the stopper and thick smoke pours out: casts Fog Cloud. 5 charges.",
                new[] { "Crystal" }, FairyAbility.FogCloud, null, 5, 2, "uncommon", Workbench, 2, "Crystal:1,Resin:4,Coal:4"));

            L.Add(Charged("IronBands", "Iron Bands of Binding", "Throw the little iron sphere: casts Hold Monster. One use; the bands are gone after.",
                new[] { "Iron" }, FairyAbility.HoldMonster, null, 1, 5, "rare", Forge, 3, "Iron:6,Silver:2,Crystal:1"));
            // Set after creation so the bands disappear once their one charge is spent.
            L[^1].ConsumeWhenEmpty = true;

            // Each charge brings one boar that is tamed and leaves after 120 seconds.
            L.Add(new SrdItemDef
            {
                Id = "BagOfTricks", Name = "Bag of Tricks", Kind = SrdKind.Charged, Bases = new[] { "LeatherScraps", "Resin" }, Charges = 3,
                Tier = 2, Rarity = "uncommon",
                Desc = "Reach in, pull out a fuzzy ball and throw it: a boar bursts out and fights for you for 2 minutes. 3 charges.",
                OnUse = (p, d) => SummonAllies(p, "Boar", 1, 120f),
                Station = Workbench, StationLevel = 2, Recipe = "LeatherScraps:8,Resin:2,Honey:1"
            });

            // The raft PlaceRaft returns is not kept.
            L.Add(new SrdItemDef
            {
                Id = "FoldingBoat", Name = "Folding Boat", Kind = SrdKind.Charged, Bases = new[] { "Wood", "FineWood" }, Charges = 1,
                Tier = 2, Rarity = "rare",
                Desc = "A wooden box that unfolds into a small boat. Use it by the water and a raft is set before you. Once per long rest.",
                OnUse = (p, d) => PlaceRaft(p),
                Station = Workbench, StationLevel = 2, Recipe = "FineWood:10,Resin:4,LinenThread:4"
            });

            L.Add(Charged("InstrumentOfTheBards", "Instrument of the Bards", "A master's lute: its song casts Bless; crouch for Heroism. 3 charges.",
                new[] { "Wood", "FineWood" }, FairyAbility.Bless, FairyAbility.Heroism, 3, 3, "rare", Workbench, 3,
                "FineWood:6,LinenThread:4,Silver:1"));

            L.Add(Charged("FigurineBronzeGriffon", "Figurine of Wondrous Power (Bronze Griffon)",
                "Set the little griffon down and it grows: casts Find Greater Steed. 1 charge, once per long rest.",
                new[] { "Bronze" }, FairyAbility.FindGreaterSteed, null, 1, 5, "rare", Forge, 3, "Bronze:4,Silver:2,Feathers:4"));

            L.Add(Charged("CarpetOfFlying", "Carpet of Flying", "Sit and say the word: casts Fly. 5 charges.",
                new[] { "LinenThread", "Resin" }, FairyAbility.Fly, null, 5, 6, "very rare", Mage, 1,
                "LinenThread:12,Silver:3,Feathers:6"));
            L.Add(Charged("BroomOfFlying", "Broom of Flying", "Straddle it and say the word: casts Fly. 5 charges.",
                new[] { "Wood", "Resin" }, FairyAbility.Fly, null, 5, 5, "uncommon", Mage, 1,
                "Wood:6,Feathers:4,Resin:2"));

            // One charge calls a stone golem for 600 seconds, the description's 10 minutes, and
            // the manual is consumed once empty.
            L.Add(new SrdItemDef
            {
                Id = "ManualOfGolems", Name = "Manual of Golems", Kind = SrdKind.Charged, Bases = new[] { "Resin", "LinenThread" }, Charges = 1,
                Tier = 7, Rarity = "very rare", ConsumeWhenEmpty = true,
                Desc = "Read it through and a stone golem rises to fight for you for 10 minutes. The manual crumbles after.",
                OnUse = (p, d) => SummonAllies(p, "StoneGolem", 1, 600f),
                Station = Mage, StationLevel = 1, Recipe = "Obsidian:10,Silver:6,Eitr:10"
            });
        }

        /// <summary>Place a Valheim Raft a few steps ahead of the bearer, facing where
        /// they face: the Folding Boat's whole act.</summary>
        public static GameObject PlaceRaft(Player p)
        {
            // A missing scene or prefab yields null and a message instead of a raft.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Raft") : null;
            if (prefab == null)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("The boat will not unfold."));
                return null;
            }
            // The spot is 4 m along the full facing direction plus 0.5 m up; no check is made that
            // it is water.
            var pos = p.transform.position + p.transform.forward * 4f + Vector3.up * 0.5f;
            // Only the bearer's yaw is used, so the raft sits level whatever the pitch of the
            // view.
            var go = Object.Instantiate(prefab, pos, Quaternion.Euler(0f, p.transform.eulerAngles.y, 0f));
            p.Message(MessageHud.MessageType.Center, FefLoc.L("The boat unfolds."));
            return go;
        }

        /// <summary>Casting focuses, trinket slot: Eitr comes back faster, plus an
        /// optional extra effect.</summary>
        private static SrdItemDef Focus(string id, string name, string desc, int tier, float eitr,
            System.Action<SE_Stats> extra, string recipe)
            => Worn(id, name, desc + " (Trinket slot.)", TrinketBase, tier, "common", s =>
            {
                // The Eitr multiplier is always set; the extra effect is applied after it only
                // when one is given.
                s.m_eitrRegenMultiplier = eitr; extra?.Invoke(s);
            }, Workbench, 2, recipe);

        /// <summary>Arcane, holy and druidic focuses, and the component pouch.</summary>
        private static void AddF12(List<SrdItemDef> L)
        {
            // Every focus shares trinket base, common rarity and a level 2 workbench; only tier,
            // Eitr multiplier, extra effect and recipe differ.
            L.Add(Focus("ArcaneFocusOrb", "Arcane Focus (Orb)",
                "A glass orb for a wizard to cast through: Eitr comes back faster and elemental magic improves a little faster.",
                2, 1.15f, s => { s.m_raiseSkill = Skills.SkillType.ElementalMagic; s.m_raiseSkillModifier = 0.2f; },
                "Crystal:2,Silver:1,Resin:2"));
            L.Add(Focus("ArcaneFocusCrystal", "Arcane Focus (Crystal)",
                "A cut crystal on a cord: Eitr comes back faster and elemental magic improves a little faster.",
                2, 1.15f, s => { s.m_raiseSkill = Skills.SkillType.ElementalMagic; s.m_raiseSkillModifier = 0.2f; },
                "Crystal:2,LeatherScraps:2,Resin:1"));
            L.Add(Focus("HolySymbolAmulet", "Holy Symbol (Amulet)",
                "A cleric's amulet: Eitr comes back faster and wounds close a little faster.",
                2, 1.15f, s => s.m_healthRegenMultiplier = 1.1f, "Silver:2,LeatherScraps:2,Resin:1"));
            L.Add(Focus("HolySymbolEmblem", "Holy Symbol (Emblem)",
                "A holy emblem carried on shield or tabard: Eitr comes back faster and wounds close a little faster.",
                2, 1.15f, s => s.m_healthRegenMultiplier = 1.1f, "Bronze:2,LeatherScraps:2,Resin:1"));
            // The reliquary and the yew wand are the tier 3 focuses, with 1.25 Eitr instead of
            // 1.15.
            L.Add(Focus("HolySymbolReliquary", "Holy Symbol (Reliquary)",
                "A small box of a saint's relics: Eitr comes back much faster and wounds close a little faster.",
                3, 1.25f, s => s.m_healthRegenMultiplier = 1.1f, "Silver:2,FineWood:2,BoneFragments:4"));
            L.Add(Focus("DruidicFocusSprig", "Druidic Focus (Sprig of Mistletoe)",
                "A sprig of mistletoe: Eitr comes back faster and blood magic improves a little faster.",
                2, 1.15f, s => { s.m_raiseSkill = Skills.SkillType.BloodMagic; s.m_raiseSkillModifier = 0.2f; },
                "Thistle:4,Root:2,Resin:1"));
            L.Add(Focus("DruidicFocusTotem", "Druidic Focus (Totem)",
                "A totem of bone and feather: Eitr comes back faster and blood magic improves a little faster.",
                2, 1.15f, s => { s.m_raiseSkill = Skills.SkillType.BloodMagic; s.m_raiseSkillModifier = 0.2f; },
                "BoneFragments:4,Feathers:3,LeatherScraps:2"));
            L.Add(Focus("DruidicFocusYewWand", "Druidic Focus (Yew Wand)",
                "A wand of yew wood: Eitr comes back much faster and blood magic improves a little faster.",
                3, 1.25f, s => { s.m_raiseSkill = Skills.SkillType.BloodMagic; s.m_raiseSkillModifier = 0.2f; },
                "FineWood:3,ElderBark:2,Root:2"));

            // The pouch trades a smaller Eitr bonus, 1.1, for 20 extra carry weight.
            L.Add(Focus("ComponentPouch", "Component Pouch",
                "A belt pouch of small material components: Eitr comes back a little faster, and you can carry a bit more.",
                1, 1.1f, s => s.m_addMaxCarryWeight = 20f, "LeatherScraps:4,Resin:2,LinenThread:2"));
        }

        private static void AddF13(List<SrdItemDef> L)
        {
        }

        /// <summary>
        /// Weapon rows come straight from the armoury definitions.
        /// </summary>
        private static IEnumerable<FamilyRow> F13Rows() => ArmoryRows(FefArmory.Kind.Weapon, "Weapon");

        /// <summary>Every armoury item of a kind as a catalogue row.</summary>
        private static IEnumerable<FamilyRow> ArmoryRows(FefArmory.Kind kind, string kindName) =>
            FefArmory.Defs.Where(d => d.Kind == kind).Select(d => new FamilyRow
            {
                Id = d.Id, Name = d.Name, Prefab = "FEF_ARM_" + d.Id, Kind = kindName
            }).ToList();

        private static void AddF14(List<SrdItemDef> L)
        {
        }

        private static IEnumerable<FamilyRow> F14Rows() => ArmoryRows(FefArmory.Kind.Shield, "Shield");

        private static void AddF15(List<SrdItemDef> L)
        {
        }

        /// <summary>
        /// The armoury's armour rows, followed by the vanilla armour pieces when
        /// vanilla references are included.
        /// </summary>
        private static IEnumerable<FamilyRow> F15Rows()
        {
            // Armoury armour always comes first; the vanilla pieces follow only when the flag is
            // set.
            foreach (var a in ArmoryRows(FefArmory.Kind.Armour, "Armour")) yield return a;
            if (!IncludeVanillaRefs) yield break;
            // Each pair is a catalogue id and a vanilla prefab name, and the row's name is that
            // prefab name with "Vanilla " in front.
            foreach (var v in new[] {
                    ("VRefIronChest","ArmorIronChest"), ("VRefIronLegs","ArmorIronLegs"), ("VRefIronHelm","HelmetIron"),
                    ("VRefPaddedChest","ArmorPaddedCuirass"), ("VRefPaddedLegs","ArmorPaddedGreaves"), ("VRefPaddedHelm","HelmetPadded"),
                    ("VRefCarapaceChest","ArmorCarapaceChest"), ("VRefCarapaceLegs","ArmorCarapaceLegs"), ("VRefCarapaceHelm","HelmetCarapace"),
                    ("VRefBronzeHelm","HelmetBronze"), ("VRefBronzeChest","ArmorBronzeChest"), ("VRefBronzeLegs","ArmorBronzeLegs"),
                    ("VRefFlametalChest","ArmorFlametalChest"), ("VRefLeatherChest","ArmorLeatherChest"), ("VRefLeatherLegs","ArmorLeatherLegs"),
                    ("VRefLeatherHelm","HelmetLeather"), ("VRefFlametalLegs","ArmorFlametalLegs"), ("VRefFlametalHelm","HelmetFlametal"),
                })
                yield return new FamilyRow { Id = v.Item1, Name = "Vanilla " + v.Item2, Prefab = v.Item2, Kind = "Armour" };
        }

        // ───────────────── Enchant runes ─────────────────
        /// <summary>One rune per catalogue enchantment: use it while a matching
        /// item is equipped to give it that enchantment. Bases: weapons use a
        /// surtling core, shields crystal, armour amber.</summary>
        private static void AddF16(List<SrdItemDef> L)
        {
            // One rune per enchantment, with id and name built from the enchantment's own, so the
            // rune list grows with the enchantment list.
            foreach (var ench in Enchantments)
            {
                // Base follows the target: weapon runes use a surtling core, shield runes crystal,
                // all others amber. For a shield enchantment the text reads "Use it while your
                // shield is equipped to make it: ..."; only armour gets the chest, legs, helmet
                // order.
                L.Add(new SrdItemDef
                {
                    Id = "Rune" + ench.Id, Name = "Rune of " + ench.Name, Kind = SrdKind.Rune, Ench = ench.Id,
                    Tier = ench.Tier, Rarity = ench.Rarity,
                    Bases = new[] { ench.Target == EnchTarget.Weapon ? "SurtlingCore"
                        : ench.Target == EnchTarget.Shield ? "Crystal" : "Amber" },
                    Desc = "Use it while your " + ench.Target.ToString().ToLowerInvariant() + " is equipped" +
                        (ench.Target == EnchTarget.Armor ? " (chest, then legs, then helmet)" : "") +
                        " to make it: " + ench.Name + ". " + ench.Desc + " It replaces any enchantment already there.",
                    Station = RuneStation(ench), StationLevel = RuneLevel(ench), Recipe = RuneRecipe(ench)
                });
            }
        }

        private static void AddF17(List<SrdItemDef> L)
        {
        }

        /// <summary>Every relic as a catalogue row: its armoury prefab when it has one,
        /// otherwise the base prefab for its kind and tier.</summary>
        private static IEnumerable<FamilyRow> F17Rows() =>
            FefRelics.All.Select(r => new FamilyRow
            {
                Id = r.Id,
                Name = r.Ench != null ? r.Ench.Name : r.Id,
                Prefab = FefArmory.RelicDefs.Any(x => x.Id == r.Id) ? "FEF_ARM_" + r.Id
                    : FefRelics.BasePrefab(r.Kind, r.MinTier) != null ? FefRelics.BasePrefab(r.Kind, r.MinTier).name
                    : "(no base)",
                Kind = "Relic"
            }).ToList();

        private static void AddF18(List<SrdItemDef> L)
        {
        }

        // ───────────────── Legacy items ─────────────────
        /// <summary>Retired item ids still kept for saved games: the legacy list,
        /// two retired tomes and every admin manual.</summary>
        public static List<string> LegacyItemIds()
        {
            // Starts from a copy of the legacy list and adds the two retired tomes; duplicates are
            // not removed.
            var ids = new List<string>(LegacyIds)
            {
                "TomeAdvancement", "CodexHiddenTalents",
            };
            // Every admin manual id is appended after the tomes.
            foreach (var m in FefAdmin.Manuals) ids.Add(m.Id);
            return ids;
        }

        private static IEnumerable<FamilyRow> F18Rows()
        {
            // The rod row always comes first, whether or not it is among the definitions.
            yield return new FamilyRow { Id = "GroundwrightRod", Name = "Groundwright's Rod", Prefab = "FEF_GroundwrightRod", Kind = "Charged" };
            // Only ids with a definition in Items produce a row; the others are skipped without
            // notice.
            foreach (string id in LegacyItemIds())
                if (Items.Find(x => x.Id == id) is SrdItemDef d)
                    yield return new FamilyRow { Id = d.Id, Name = d.Name, Prefab = d.Prefab, Kind = d.Kind.ToString() };
        }
    }
}
