/*
 * Builds the item definitions for the trinkets, wands, staffs, rods and rings, and holds the use
 * handlers those items call. Each AddF method appends entries to a shared list, then patches the
 * entry it just added. To patch an entry, it clears Spell and points TryUse at one of the static
 * handlers below. Most handlers find targets with the same filters (not the user, not a player,
 * not dead, not tamed, hostile, within a radius) and record their outcome in static Last… fields.
 * A handler's true or false result tells the caller whether the use did anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Items: Caltrops, Hunting Trap, Healer's Kit, Thieves' Tools, Rope of Climbing,
    /// Spyglass, Wand of Fear/Polymorph/Web/Wonder/Secrets and Magic/Enemy Detection, the Staff
    /// of Striking/Python/Withering/Charming, Rod of Lordly Might/Absorption/Rulership/
    /// Resurrection, Immovable Rod, and the Ring of Shooting Stars/Telekinesis/Wishes effects.</summary>
    public static partial class FefSrdItemsData
    {
        /// <summary>
        /// Appends the general-gear entries. Every L[L.Count - 1] line patches the entry added just
        /// before it, so each patch must stay directly after its own Add; moving it would change a
        /// different item.
        /// </summary>
        private static void AddF2(List<SrdItemDef> L)
        {
            // Caltrops: thrown where you look; everything in reach is pricked and slowed.
            L.Add(Throw("Caltrops", "Caltrops", "Use it to throw it where you're looking: a scatter of iron spikes. " +
                "Creatures in reach are pricked and slowed.", "pierce", 8f, 1,
                "Bronze:1,FEF_SRD_KoboldScale:2", Forge, "Slowed", 4f));
            // Hunting Trap: the same throw, meaner. Anything in reach is bitten hard and held.
            L.Add(Throw("HuntingTrap", "Hunting Trap", "Use it to throw it where you're looking: the jaws snap shut on whatever " +
                "is in reach, biting and holding it for 10 seconds.", "pierce", 20f, 2,
                "Bronze:3,Resin:2,Wood:4", Forge, "trap", 2f));
            // Throw does not take a rarity, so the trap's rarity is set on the new entry after it
            // is added.
            L[L.Count - 1].Rarity = "common";
            // Healer's Kit: use it beside a Downed ally: they are marked stable. 10 uses.
            L.Add(Charged("HealersKit", "Healer's Kit", "Bandages, salves and splints. Use it next to a Downed ally to stabilise " +
                "them: no check needed. 10 uses per long rest.",
                TrinketBase, FairyAbility.Mending, null, 10, 1, "common", Workbench, 1,
                "LinenThread:4,Resin:2,Thistle:3"));
            // Spell is cleared, so the kit does nothing through a spell. TryUse sends the use to
            // UseHealersKit; the lambda drops its second argument and passes only the player.
            L[L.Count - 1].Spell = null;
            L[L.Count - 1].TryUse = (p, d) => UseHealersKit(p);
            // Thieves' Tools: they work from your pack; using them does nothing.
            L.Add(Charged("ThievesTools", "Thieves' Tools", "Picks, files and a tension wrench. Keep them in your pack: they " +
                "count as thieves' tools for locks and chests, whatever your training.",
                TrinketBase, FairyAbility.Mending, null, 1, 1, "common", Forge, 1,
                "Bronze:2,Iron:1,LeatherScraps:2"));
            L[L.Count - 1].Spell = null;
            // Using the tools only shows a message and returns false, so the use reports that
            // nothing happened.
            L[L.Count - 1].TryUse = (p, d) => { p.Message(MessageHud.MessageType.Center, FefLoc.L("The tools work from your pack; nothing to use.")); return false; };
            // Rope of Climbing: a heavy vertical launch in the direction you face, 5 charges.
            L.Add(Charged("RopeOfClimbing", "Rope of Climbing", "A 60-foot silk rope that does as it is told. Use it to haul yourself up " +
                "the cliff or wall in front of you. 5 charges.",
                TrinketBase, FairyAbility.Mending, null, 5, 2, "uncommon", Workbench, 2,
                "FEF_SRD_ZombieSinew:2,LinenThread:6,Resin:2"));
            L[L.Count - 1].Spell = null;
            L[L.Count - 1].TryUse = (p, d) => UseRope(p);
            // Spyglass: 20 charges; creatures in range glow for 15 s, the land round the look point is drawn on the map.
            L.Add(Charged("Spyglass", "Spyglass", "Brass and glass: use it to see far. Creatures within 120 m glow for 15 seconds " +
                "and the land round the spot you look at is drawn on your map. 20 uses per rest.",
                TrinketBase, FairyAbility.Mending, null, 20, 2, "common", Forge, 2,
                "Bronze:2,Crystal:1,LeatherScraps:2"));
            L[L.Count - 1].Spell = null;
            L[L.Count - 1].TryUse = (p, d) => UseSpyglass(p);
        }

        /// <summary>
        /// Picks the nearest Downed, living player within 3 m, skipping the user unless includeSelf
        /// is set. If that player has no FifthEdDowned component, fd is null and the "nobody
        /// Downed" message is shown. If they are already stable, the use is refused by name.
        /// </summary>
        public static bool UseHealersKit(Player p, bool includeSelf = false)
        {
            Player target = Player.GetAllPlayers()
                .Where(o => o != null && (includeSelf || o != p) && !o.IsDead() && FifthEdDowned.IsDowned(o)
                    && UnityEngine.Vector3.Distance(o.transform.position, p.transform.position) <= 3f)
                .OrderBy(o => UnityEngine.Vector3.Distance(o.transform.position, p.transform.position)).FirstOrDefault();
            FifthEdDowned fd = target != null ? target.GetComponent<FifthEdDowned>() : null;
            if (fd == null || fd.Stable)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L(fd != null ? target.GetPlayerName() + " is already stable."
                        : "Healer's Kit: nobody Downed within reach."));
                return false;
            }
            // The stabilise request carries the user as its source. LastKitTarget is set only when
            // a request was actually sent.
            fd.RequestStabilize(p, 15);
            LastKitTarget = target;
            return true;
        }

        /// <summary>
        /// Fails only when the player has no Rigidbody. Otherwise it replaces the whole velocity
        /// with one push.
        /// </summary>
        public static bool UseRope(Player p)
        {
            Rigidbody body = p.m_body;
            if (body == null) return false;
            // Any forward tilt is dropped, because y is overwritten next. For example, facing (0,
            // 0, 1) gives the velocity (0, RopeLaunch, 2), a steep climb with a small push toward
            // the wall.
            UnityEngine.Vector3 v = p.transform.forward * 2f;
            v.y = RopeLaunch;
            body.velocity = v;
            LastRopeLaunch = v.y;
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("The rope hauls you up."));
            return true;
        }

        /// <summary>
        /// Reveals map land and senses creatures. SenseMinds runs even when there is no minimap,
        /// and the use always reports success.
        /// </summary>
        public static bool UseSpyglass(Player p)
        {
            if (Minimap.instance != null)
            {
                // If the ray below hits nothing within 400 m on the terrain, Default or
                // static_solid layers, the point 100 m along the look direction is used. The map
                // is then explored in a 60 m radius round whichever point results.
                UnityEngine.Vector3 look = p.GetEyePoint() + p.GetLookDir() * 100f;
                RaycastHit hit;
                if (Physics.Raycast(p.GetEyePoint(), p.GetLookDir(), out hit, 400f,
                        LayerMask.GetMask("terrain", "Default", "static_solid")))
                    look = hit.point;
                Minimap.instance.Explore(look, 60f);
            }
            SenseMinds(p, SpyglassRange, 15f, "Spyglass");
            return true;
        }

        // --- Wands: charges, one spell each. ---

        private static void AddF3(List<SrdItemDef> L)
        {
        }

        /// <summary>
        /// Wand entries. Plain wands keep the spell passed to Charged; the last three replace it
        /// with their own handler in the same patch-after-Add way.
        /// </summary>
        private static void AddF4(List<SrdItemDef> L)
        {
            L.Add(Charged("WandFear", "Wand of Fear", "Use it to cast Fear. 7 charges; recharges after a long rest.", WandBase,
                FairyAbility.Fear, null, 7, 4, "rare", Mage, 1, "FineWood:4,BoneFragments:4,Crystal:2,Eitr:4"));
            L.Add(Charged("WandPolymorph", "Wand of Polymorph", "Use it to cast Polymorph. 7 charges; recharges after a long rest.", WandBase,
                FairyAbility.Polymorph, null, 7, 5, "very rare", Mage, 1, "FineWood:4,Guck:3,Crystal:3,Eitr:6"));
            L.Add(Charged("WandWeb", "Wand of Web", "Use it to cast Web. 7 charges; recharges after a long rest.", WandBase,
                FairyAbility.Web, null, 7, 3, "uncommon", Mage, 1, "FineWood:4,Resin:4,LinenThread:4,Eitr:2"));
            L.Add(Charged("WandWonder", "Wand of Wonder", "Use it for a random spell: you never know which. " +
                "7 charges; recharges after a long rest.", WandBase,
                FairyAbility.MagicMissile, null, 7, 5, "rare", Mage, 1, "FineWood:4,Crystal:2,Honey:4,Eitr:4"));
            L[L.Count - 1].Spell = null;
            L[L.Count - 1].TryUse = (p, d) => UseWonder(p);
            L.Add(Charged("WandSecrets", "Wand of Secrets", "Use it to reveal hidden containers and chests within 30 m, and to draw " +
                "the land round you on your map. 3 charges; recharges at dawn.", WandBase,
                FairyAbility.Mending, null, 3, 2, "uncommon", Mage, 1, "FineWood:3,Bronze:2,Crystal:1"));
            L[L.Count - 1].Spell = null;
            L[L.Count - 1].TryUse = (p, d) => UseSecrets(p);
            L.Add(Charged("WandMagicDetection", "Wand of Magic Detection", "Use it to cast Detect Magic. " +
                "3 charges; recharges at dawn.", WandBase,
                FairyAbility.DetectMagic, null, 3, 2, "uncommon", Mage, 1, "FineWood:3,Crystal:2,Eitr:2"));
            L.Add(Charged("WandEnemyDetection", "Wand of Enemy Detection", "Use it to make every hostile creature within 60 m glow for a minute. " +
                "7 charges; recharges at dawn.", WandBase,
                FairyAbility.Mending, null, 7, 3, "rare", Mage, 1, "FineWood:4,Silver:2,Crystal:2,Eitr:2"));
            L[L.Count - 1].Spell = null;
            L[L.Count - 1].TryUse = (p, d) => UseEnemyDetection(p);
        }

        /// <summary>Tries the pool's spells in random order (ForceWonder first, when set)
        /// until one lands through the normal spell path.</summary>
        public static bool UseWonder(Player p)
        {
            // Without FairyTraits there is nothing to cast through, so the use fails before any
            // roll.
            FairyTraits t = p.GetComponent<FairyTraits>();
            if (t == null) return false;
            // Builds the order to try the spells in. A forced spell goes first. The pool is then
            // shuffled by drawing random entries and removing them, and any spell already in the
            // order is skipped. For example, pool {A, B, C} with ForceWonder = B gives B, then A
            // and C in random order.
            List<FairyAbility> order = new List<FairyAbility>();
            if (ForceWonder.HasValue) order.Add(ForceWonder.Value);
            List<FairyAbility> rest = new List<FairyAbility>(WonderPool);
            while (rest.Count > 0)
            {
                int i = UnityEngine.Random.Range(0, rest.Count);
                if (!order.Contains(rest[i])) order.Add(rest[i]);
                rest.RemoveAt(i);
            }
            foreach (FairyAbility roll in order)
            {
                // LastWonder is set before each cast, so when nothing lands it holds the last
                // spell tried, not one that worked.
                LastWonder = roll;
                bool landed = t.CastFromItem(roll);
                Jotunn.Logger.LogInfo("[wonder] " + roll + " landed=" + landed);
                if (landed) return true;
            }
            return false;
        }

        /// <summary>
        /// Scans every Container in the scene within 30 m of the player. It skips containers with
        /// no inventory and those under a player-placed Piece, so only world-spawned stashes count.
        /// </summary>
        public static bool UseSecrets(Player p)
        {
            int found = 0;
            foreach (Container c in UnityEngine.Object.FindObjectsOfType<Container>())
            {
                if (c == null || c.GetInventory() == null) continue;
                if (UnityEngine.Vector3.Distance(c.transform.position, p.transform.position) > 30f) continue;
                Piece piece = c.GetComponentInParent<Piece>();
                if (piece != null && piece.IsPlacedByPlayer()) continue;
                found++;
                // Each stash gets an unlabelled Icon3 pin on the map. The 60 m explore after the
                // loop runs whether or not anything was found.
                if (Minimap.instance != null)
                    Minimap.instance.AddPin(c.transform.position, Minimap.PinType.Icon3, "", false, false);
            }
            if (Minimap.instance != null) Minimap.instance.Explore(p.transform.position, 60f);
            LastSecrets = found;
            p.Message(MessageHud.MessageType.Center, FefLoc.L(found == 0
                ? "Wand of Secrets: nothing hidden near."
                : "Wand of Secrets: " + found + " hidden stash" + (found == 1 ? "" : "es") + " marked."));
            // Returns true even when found is 0, so an empty search still counts as a use.
            return true;
        }

        /// <summary>
        /// Uses the same target filter as Foes, but with a 60 m radius and no sorting. Each match
        /// gets an outline and a 60-second mark; the result is true even when none are seen.
        /// </summary>
        public static bool UseEnemyDetection(Player p)
        {
            int seen = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if (!BaseAI.IsEnemy(p, c)) continue;
                if (UnityEngine.Vector3.Distance(c.transform.position, p.transform.position) > 60f) continue;
                FairyVfx.SpawnOutline(c);
                FefVisuals.Mark(c, "icon_feat_divinesense", 60f);
                seen++;
            }
            LastEnemies = seen;
            p.Message(MessageHud.MessageType.Center, FefLoc.L(seen == 0
                ? "Wand of Enemy Detection: no enemies near."
                : "Wand of Enemy Detection: " + seen + " hostile" + (seen == 1 ? "" : "s") + " nearby."));
            return true;
        }

        // --- Staffs, Rods and Rings ---

        private static void AddF5(List<SrdItemDef> L)
        {
            // Local helper that patches the entry most recently added to L, which is why every Use
            // call comes directly after its Add. Each call captures its own handler f.
            void Use(Func<Player, bool> f)
            {
                L[L.Count - 1].Spell = null;
                L[L.Count - 1].TryUse = (p, d) => f(p);
            }
            L.Add(Charged("StaffOfStriking", "Staff of Striking", "A staff that hits like a siege hammer. Use it to strike the foe in " +
                "front with a blow of force and throw it back. 10 charges.",
                new[] { "StaffSkeleton", "FineWood" }, FairyAbility.MagicMissile, null, 10, 4, "very rare",
                Mage, 1, "YggdrasilWood:4,Iron:4,Eitr:6"));
            // The third argument to Hit is a push force, so the value passed there sets how hard
            // the target is thrown back.
            Use(p => StaffStrike(p));
            L.Add(Charged("StaffOfPython", "Staff of the Python", "Throw it down and it becomes a giant constrictor that coils round the " +
                "foes ahead of you. Use it to restrain everything within 8 metres in front for 10 " +
                "seconds. 6 charges.",
                new[] { "StaffSkeleton", "FineWood" }, FairyAbility.MagicMissile, null, 6, 4, "rare",
                Mage, 1, "Wood:10,Resin:4,Flint:4"));
            Use(p => StaffPython(p));
            L.Add(Charged("StaffOfWithering", "Staff of Withering", "A gnarled black staff. Use it on the foe in front: its flesh rots with " +
                "necrotic damage and it is weakened for 30 seconds. 3 charges.",
                new[] { "StaffSkeleton", "FineWood" }, FairyAbility.MagicMissile, null, 3, 4, "rare",
                Mage, 1, "FineWood:6,WitheredBone:6,Guck:4"));
            Use(p => StaffWither(p));
            L.Add(Charged("StaffOfCharming", "Staff of Charming", "A staff wound with ivy. Use it on the creature in front: it is charmed " +
                "for 60 seconds and fights you no more. 10 charges.",
                new[] { "StaffShield", "FineWood" }, FairyAbility.MagicMissile, null, 10, 3, "rare",
                Mage, 1, "FineWood:8,FEF_SRD_DryadAcorn:1,Honey:4"));
            Use(p => CharmFront(p, 60f));
            L.Add(Charged("RodOfLordlyMight", "Rod of Lordly Might", "A rod of the kings of old, studded with rings. Use it for a surge of " +
                "might: +25% damage for 60 seconds. 4 charges.",
                new[] { "MaceBronze", "StaffSkeleton" }, FairyAbility.MagicMissile, null, 4, 5, "legendary",
                Forge, 3, "Silver:6,Iron:10,Ruby:2"));
            Use(p => RodLordlyMight(p));
            L.Add(Charged("RodOfAbsorption", "Rod of Absorption", "A glass-clear rod that drinks magic. Use it to wrap yourself in a ward " +
                "that soaks up the next 100 damage within 30 seconds. 6 charges.",
                new[] { "StaffSkeleton", "FineWood" }, FairyAbility.MagicMissile, null, 6, 5, "very rare",
                Mage, 1, "Crystal:6,Silver:3,Eitr:8"));
            Use(p => RodAbsorb(p));
            L.Add(Charged("RodOfRulership", "Rod of Rulership", "A golden rod tipped with a crown. Use it to command all foes within 20 " +
                "metres: they are charmed and obey for 60 seconds. 3 charges.",
                new[] { "StaffSkeleton", "FineWood" }, FairyAbility.MagicMissile, null, 3, 6, "rare",
                Forge, 3, "Silver:6,Ruby:2,Crystal:2"));
            Use(p => CharmAround(p, 20f, 60f, false));
            L.Add(Charged("RodOfResurrection", "Rod of Resurrection", "A rod of unicorn horn that hums with life. Use it next to a Downed ally (or when " +
                "you are Downed yourself) to bring them back at full health. 5 charges.",
                new[] { "StaffShield", "FineWood" }, FairyAbility.MagicMissile, null, 5, 6, "legendary",
                Mage, 1, "FEF_SRD_UnicornHorn:1,Silver:4,Eitr:10"));
            Use(p => RodResurrect(p));
            L.Add(Charged("ImmovableRod", "Immovable Rod", "A flat iron bar with a button. Use it to fix the rod in the air where you " +
                "look: nothing will move it. Use it again beside the rod to take it back (free). " +
                "3 charges.",
                new[] { "StaffSkeleton", "FineWood" }, FairyAbility.MagicMissile, null, 3, 3, "uncommon",
                Forge, 2, "Iron:6,Bronze:2,Resin:1"));
            Use(p => ImmovableRodUse(p));
        }

        // --- the effects ---

        private static List<Character> Foes(Player p, float range, bool animalsOnly = false)
        {
            List<Character> list = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if (UnityEngine.Vector3.Distance(c.transform.position, p.transform.position) > range) continue;
                if (!BaseAI.IsEnemy(p, c)) continue;
                if (animalsOnly)
                {
                    CreatureType? t = FefCreatures.Of(c)?.Type;
                    if (t != CreatureType.Beast && t != CreatureType.Monstrosity) continue;
                }
                list.Add(c);
            }
            return list.OrderBy(c => UnityEngine.Vector3.Distance(c.transform.position, p.transform.position)).ToList();
        }

        private static Character FrontFoe(Player p, float range)
        {
            // A dot product above 0.7 keeps foes within about 45 degrees of the look direction.
            // The angle is measured from the eye to the target's centre, while range is measured
            // between transforms. Because Foes is sorted, the nearest foe in that cone wins.
            UnityEngine.Vector3 look = p.GetLookDir();
            return Foes(p, range).FirstOrDefault(c =>
                UnityEngine.Vector3.Dot(look, (c.GetCenterPoint() - p.GetEyePoint()).normalized) > 0.7f);
        }

        /// <summary>
        /// Deals one hit whose direction runs from the player to the target. The player is set as
        /// attacker, and no skill is tied to the hit.
        /// </summary>
        private static void Hit(Player p, Character c, HitData.DamageTypes dmg, float push)
        {
            HitData h = new HitData();
            h.m_damage = dmg;
            h.m_point = c.GetCenterPoint();
            h.m_dir = (c.transform.position - p.transform.position).normalized;
            h.m_pushForce = push;
            h.SetAttacker(p);
            h.m_skill = Skills.SkillType.None;
            c.Damage(h);
        }

        /// <summary>
        /// Shared failure path: shows the "no target" message and returns false so the use is
        /// reported as having failed.
        /// </summary>
        private static bool Nothing(Player p, string what)
        {
            p.Message(MessageHud.MessageType.Center, FefLoc.L(what + ": no target in front of you."));
            return false;
        }

        /// <summary>
        /// Hits the nearest foe in front within 12 m with 60 blunt damage.
        /// </summary>
        public static bool StaffStrike(Player p)
        {
            Character c = FrontFoe(p, 12f);
            if (c == null) return Nothing(p, "Staff of Striking");
            Hit(p, c, new HitData.DamageTypes { m_blunt = 60f }, SpyglassRange);
            LastTarget = c;
            return true;
        }

        public static bool StaffPython(Player p)
        {
            UnityEngine.Vector3 look = p.GetLookDir();
            // A dot product above 0.3 gives a wider cone than FrontFoe, about 72 degrees either
            // side of the look direction. Every foe in that cone within 8 m is restrained for 10
            // seconds, not only the nearest.
            List<Character> foes = Foes(p, 8f).Where(c =>
                UnityEngine.Vector3.Dot(look, (c.GetCenterPoint() - p.GetEyePoint()).normalized) > 0.3f).ToList();
            if (foes.Count == 0) return Nothing(p, "Staff of the Python");
            foreach (Character c in foes)
                FairyStatusEffects.Apply(c, FairyStatusEffects.Restrained, 10f);
            LastAffected = foes.Count;
            return true;
        }

        public static bool StaffWither(Player p)
        {
            Character c = FrontFoe(p, 4f);
            if (c == null) return Nothing(p, "Staff of Withering");
            // Damage goes in the generic m_damage field. The Weakened effect follows only if the
            // hit did not kill the target, using the caster's spell save DC.
            Hit(p, c, new HitData.DamageTypes { m_damage = StaffWitherDamage }, 0f);
            if (!c.IsDead())
                FefBestiary.SendEffect(c, "Weakened", FifthEd.SpellSaveDC(p), "Staff of Withering");
            LastTarget = c;
            return true;
        }

        public static bool CharmFront(Player p, float seconds)
        {
            Character c = FrontFoe(p, 12f);
            if (c == null) return Nothing(p, "Staff of Charming");
            // If the charm does not take, the same "no target" message is shown and the use fails.
            if (!FefCond.Apply(c, Cond.Charmed, seconds)) return Nothing(p, "Staff of Charming");
            LastTarget = c;
            return true;
        }

        public static bool CharmAround(Player p, float range, float seconds, bool animalsOnly)
        {
            // Counts only foes the charm actually took on. The use succeeds only if at least one
            // did.
            int n = 0;
            foreach (Character c in Foes(p, range, animalsOnly))
                if (FefCond.Apply(c, Cond.Charmed, seconds)) n++;
            LastAffected = n;
            if (n == 0) p.Message(MessageHud.MessageType.Center, FefLoc.L("Nothing within reach to charm."));
            return n > 0;
        }

        /// <summary>
        /// Both rods only put a timed status effect on the user and always report success.
        /// </summary>
        public static bool RodLordlyMight(Player p)
        {
            FairyStatusEffects.Apply(p, FairyStatusEffects.LordlyMight, 60f);
            return true;
        }

        public static bool RodAbsorb(Player p)
        {
            FairyStatusEffects.Apply(p, FairyStatusEffects.RodWard, 30f);
            return true;
        }

        public static bool RodResurrect(Player p)
        {
            // Looks for Downed, living players within 6 m, the user included. OrderBy puts other
            // players before the user, so the user is picked only when nobody else qualifies;
            // among others, the nearest wins.
            Player target = Player.GetAllPlayers()
                .Where(o => o != null && !o.IsDead() && FifthEdDowned.IsDowned(o)
                    && UnityEngine.Vector3.Distance(o.transform.position, p.transform.position) <= 6f)
                .OrderBy(o => o == p ? 1 : 0)
                .ThenBy(o => UnityEngine.Vector3.Distance(o.transform.position, p.transform.position)).FirstOrDefault();
            if (target == null)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Rod of Resurrection: nobody is Downed within reach."));
                return false;
            }
            // The user's health is set straight to maximum. Another player is healed by their
            // maximum health instead.
            if (target == p) target.SetHealth(target.GetMaxHealth()); else target.Heal(target.GetMaxHealth());
            LastRodTarget = target;
            return true;
        }

        public static bool RingStars(Player p)
        {
            // Strikes up to the three nearest foes within 25 m, each with StarDamage lightning and
            // a push of 20.
            List<Character> foes = Foes(p, 25f).Take(3).ToList();
            if (foes.Count == 0) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Ring of Shooting Stars: no foe within 25 m.")); return false; }
            foreach (Character c in foes) Hit(p, c, new HitData.DamageTypes { m_lightning = StarDamage }, 20f);
            LastAffected = foes.Count;
            return true;
        }

        public static bool RingPull(Player p)
        {
            int n = 0;
            foreach (ItemDrop item in UnityEngine.Object.FindObjectsOfType<ItemDrop>())   // loose drops only; the ItemStand is not one
            {
                if (item == null || UnityEngine.Vector3.Distance(item.transform.position, p.transform.position) > 20f) continue;
                if (item.transform.position.y < -1000f) continue;          // dropped into the void already
                ZNetView nv = item.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();   // take it from a remote or absent owner
                Rigidbody rb = item.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.velocity = UnityEngine.Vector3.zero;
                    // The body and the transform are both moved to a spot 0.8 m in front of the
                    // player and 0.5 m up, and the old velocity is cleared so the item does not
                    // keep falling.
                    rb.position = p.transform.position + p.transform.forward * 0.8f + UnityEngine.Vector3.up * 0.5f;
                }
                item.transform.position = p.transform.position + p.transform.forward * 0.8f + UnityEngine.Vector3.up * 0.5f;
                n++;
            }
            // Counts every item moved. The use fails only when nothing was within 20 m.
            LastAffected = n;
            if (n == 0) p.Message(MessageHud.MessageType.Center, FefLoc.L("Ring of Telekinesis: nothing to pull."));
            return n > 0;
        }

        public static bool RingWish(Player p)
        {
            // Downed state is read before healing only to choose the message. Health, stamina and
            // eitr are each topped up fully.
            bool wasDowned = FifthEdDowned.IsDowned(p);
            p.SetHealth(p.GetMaxHealth());
            p.AddStamina(p.GetMaxStamina());
            p.AddEitr(p.GetMaxEitr());
            p.Message(MessageHud.MessageType.Center, FefLoc.L(wasDowned ? "Your wish stands you on your feet." : "Your wish makes you whole."));
            return true;
        }

        // --- Immovable Rod: plant a physical rod where you point; the next use picks it up ---

        public static bool ImmovableRodUse(Player p)
        {
            // Removes entries whose object has been destroyed; Unity's == treats destroyed objects
            // as null. This runs before the distance check, which reads each rod's transform.
            PlacedRods.RemoveAll(r => r == null);
            // pick up a rod within reach (free return)
            UnityEngine.GameObject near = PlacedRods.FirstOrDefault(r => UnityEngine.Vector3.Distance(r.transform.position, p.transform.position) < 4f);
            // A rod within 4 m is taken back before any new one is placed. Returning false marks
            // the pickup as not using a charge.
            if (near != null)
            {
                PlacedRods.Remove(near);
                UnityEngine.Object.Destroy(near);
                p.Message(MessageHud.MessageType.Center, FefLoc.L("You take the Immovable Rod back."));
                return false;  // no charge
            }
            // plant where you point, anchored so nothing can push it away
            UnityEngine.Vector3 pos = p.GetEyePoint() + p.GetLookDir() * 2f;
            RaycastHit hit;
            if (Physics.Raycast(p.GetEyePoint(), p.GetLookDir(), out hit, 2f,
                LayerMask.GetMask("terrain", "Default", "static_solid", "piece")))
                pos = hit.point + hit.normal * 0.3f;
            GameObject rod = GameObject.CreatePrimitive(PrimitiveType.Cylinder); // anchored bar
            rod.name = "FEF_ImmovableRod";
            rod.transform.position = pos;
            // The cylinder's long axis is local Y. The X rotation turns that axis to Z, and
            // LookRotation then points Z along the player's right, so the bar lies level across
            // the view.
            rod.transform.rotation = Quaternion.LookRotation(p.transform.right, Vector3.up) * Quaternion.Euler(90f, 0f, 0f);
            // A Unity cylinder is 1 unit wide and 2 tall, so this makes a bar 0.12 m thick and 1.2
            // m long.
            rod.transform.localScale = new Vector3(0.12f, 0.6f, 0.12f);
            rod.layer = LayerMask.NameToLayer("static_solid");
            // Kinematic with all motion frozen, so physics never moves it. Together with the
            // static_solid layer, this is what holds the rod in place.
            Rigidbody rbr = rod.AddComponent<Rigidbody>();
            rbr.isKinematic = true;
            rbr.constraints = RigidbodyConstraints.FreezeAll;
            Renderer rr = rod.GetComponent<Renderer>();
            if (rr != null) rr.material.color = new Color(0.35f, 0.36f, 0.4f);
            // Each placed rod is tracked here so a later use can find it and pick it up.
            PlacedRods.Add(rod);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("The rod hangs fixed in the air."));
            return true;
        }
    }
}
