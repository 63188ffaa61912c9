/*
 * Spawns creatures for a player and ties them to that player through values written on each
 * creature's networked object data (ZDO): owner id, kind, spell, expiry time, power, a stay flag
 * and a hostile flag. The choice lists build sorted summon options from three built-in beasts and
 * the bestiary definitions. Spawn and Bind write those keys. A Harmony postfix on the local
 * player's Update runs Tick at most once a second; Tick reapplies friendly or hostile state to
 * every owned creature, applies upkeep and removes summons that have expired or whose
 * concentration has lapsed. EndSpell removes a spell's conjured summons, or for ConjureElemental
 * turns them hostile for a while, and a second patch stops summons from dropping loot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace {
    // ===================================================================
    // Summoned creatures (#54) - FEF creatures join the battlefield.
    // ===================================================================
    public static class FefSummons {
        public const string KindConjured  = "conjured";
        public const string KindBound     = "bound";
        public const string KindCompanion = "companion";

        public const float Hour = 3600f;
        public const float Day = 1800f;
        /// <summary>
        /// Seconds an elemental released by EndSpell stays hostile before its expiry makes Tick
        /// remove it.
        /// </summary>
        public const float HostileSeconds = 120f;

        public static int TestForceRoll;

        /// <summary>
        /// Time.time before which Tick does nothing; each run moves it one second ahead, which
        /// limits Tick to once a second.
        /// </summary>
        static float s_next;

        /// <summary>
        /// Keys for the values stored on each summon's ZDO. An owner id of 0, the default when
        /// unset, marks a creature as not a summon, and an until time of 0 means it never expires.
        /// </summary>
        public static readonly int OwnerKey    = "fef_summon_owner".GetStableHashCode();
        public static readonly int UntilKey    = "fef_summon_until".GetStableHashCode();
        public static readonly int SpellKey    = "fef_summon_spell".GetStableHashCode();
        public static readonly int KindKey     = "fef_summon_kind".GetStableHashCode();
        public static readonly int HostileKey  = "fef_summon_hostile".GetStableHashCode();
        public static readonly int StayKey     = "fef_summon_stay".GetStableHashCode();
        public static readonly int PowerKey    = "fef_summon_power".GetStableHashCode();
        public static readonly int HpMultKey   = "fef_summon_hpmult".GetStableHashCode();
        public static readonly int LookKey     = "fef_summon_look".GetStableHashCode();

        /// <summary>
        /// Clock for expiry stamps: the network time when a network instance exists, else local
        /// Time.time, so Spawn and Tick read stamps from the same source.
        /// </summary>
        public static double Now() {
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        }

        // ---- choice lists ----------------------------------------------------
        public class SummonOption {
            public string Prefab;
            public string Name;
            public string Cr;       // "1/4"
            public string Kind;     // "Small beast (Shapechanger)"
            public string Trophy;   // harvest item, if any
            public float  CrV;
            // The first word of Kind ("Medium" when there is none).
            public string Size => string.IsNullOrEmpty(Kind) ? "Medium" : Kind.Split(' ')[0];
        }

        /// <summary>
        /// Built-in beasts that Beasts offers alongside bestiary entries; Finish writes CrV into
        /// these shared instances on every call.
        /// </summary>
        static readonly SummonOption[] VanillaBeasts = {
            new SummonOption { Prefab = "Wolf",  Name = "Wolf",       Cr = "1/4", Kind = "Medium beast", Trophy = "TrophyWolf" },
            new SummonOption { Prefab = "Boar",  Name = "Boar",       Cr = "1/4", Kind = "Medium beast", Trophy = "TrophyBoar" },
            new SummonOption { Prefab = "Bjorn", Name = "Brown Bear", Cr = "1",   Kind = "Large beast",  Trophy = "TrophyBjorn" },
        };

        /// <summary>
        /// Maps a base creature name to the trophy whose icon IconFor falls back to.
        /// </summary>
        static readonly Dictionary<string, string> BaseTrophies =
            new Dictionary<string, string> {
                { "Boar", "TrophyBoar" }, { "Wolf", "TrophyWolf" },
                { "Bjorn", "TrophyBjorn" }, { "Troll", "TrophyFrostTroll" },
                { "Surtling", "TrophySurtling" }, { "StoneGolem", "TrophySGolem" },
                { "Seeker", "TrophySeeker" }, { "Neck", "TrophyNeck" },
                { "Wraith", "TrophyWraith" }, { "Draugr", "TrophyDraugr" },
                { "Skeleton", "TrophySkeleton" }, { "Bat", "TrophyBat" },
                { "Deathsquito", "TrophyDeathsquito" }, { "Greydwarf", "TrophyGreydwarf" },
                { "Goblin", "TrophyGoblin" }, { "Fenring", "TrophyFenring" },
                { "Hatchling", "TrophyHatchling" }, { "Blob", "TrophyBlob" },
                { "Ghost", "TrophyGhost" },
            };

        /// <summary>
        /// Walks d.Bases in order and keeps the first base with a known trophy. TryGetValue writes
        /// null on a miss, so trophy is set only when the loop broke on a hit; Bases of [null,
        /// Troll] give TrophyFrostTroll.
        /// </summary>
        static SummonOption FromDef(FefMonsterDef d) {
            // inherit the trophy of the nearest vanilla BASE: Troll -> TrophyFrostTroll
            string trophy = null;
            if (d.Bases != null) foreach (var b in d.Bases) {
                if (b != null && BaseTrophies.TryGetValue(b, out trophy)) break;
            }
            return new SummonOption { Prefab = d.PrefabName, Name = d.Name,
                Cr = d.Cr, Kind = d.Kind, Trophy = trophy };
        }

        /// <summary>
        /// Fills in CrV from the Cr string, then sorts by that value and, where values are equal,
        /// by name, so lower-rated choices come first.
        /// </summary>
        static List<SummonOption> Finish(IEnumerable<SummonOption> list) {
            var all = list.ToList();
            foreach (var o in all) o.CrV = FefSrdItems.CrValue(o.Cr);
            return all.OrderBy(o => o.CrV).ThenBy(o => o.Name).ToList();
        }

        /// <summary>
        /// Case-insensitive substring test on Kind, so "Small beast (Shapechanger)" matches
        /// "beast"; a null Kind never matches.
        /// </summary>
        static bool IsType(FefMonsterDef d, string type) {
            return d.Kind != null && d.Kind.ToLowerInvariant().Contains(type);
        }

        public static List<SummonOption> Beasts(float maxCr) {
            var list = new List<SummonOption>();
            foreach (var b in VanillaBeasts) list.Add(b);
            foreach (var d in FefBestiaryData.All)
                if (IsType(d, "beast")) list.Add(FromDef(d));
            // The 0.001 slack keeps an option whose CrV equals maxCr from being dropped by float
            // rounding.
            return Finish(list).Where(o => o.CrV <= maxCr + 0.001f).ToList();
        }

        public static List<SummonOption> Elementals(float minCr, float maxCr) {
            // Only bestiary entries are considered here, and both bounds get the same 0.001 slack
            // as in Beasts.
            return Finish(FefBestiaryData.All.Where(d => IsType(d, "elemental")).Select(FromDef))
                .Where(o => o.CrV <= maxCr + 0.001f && o.CrV >= minCr - 0.001f).ToList();
        }

        /// <summary>
        /// Number of creatures one casting yields for a challenge rating: 0.25 or less gives 8, up
        /// to 0.5 gives 4, up to 1 gives 2 and anything higher gives 1, so cr 0.5 yields 4 and cr 2
        /// yields 1. The extra thousandth absorbs float rounding at each boundary.
        /// </summary>
        public static int CountForCr(float cr) {
            if (cr <= 0.251f) return 8;
            if (cr <= 0.501f) return 4;
            if (cr <= 1.001f) return 2;
            return 1;
        }

        // embedded sprites win when one exists, else the creature's
        // harvest trophy icon is the portrait.
        public static Sprite IconFor(SummonOption o) {
            if (o == null) return null;
            // Embedded-icon key built from the prefab name with "FEF_" removed and the rest
            // lowercased; prefab Wolf gives icon_mon_wolf.
            string ck = "icon_mon_" + o.Prefab.Replace("FEF_", "").ToLowerInvariant();
            if (FairyEmbeddedIcons.Has(ck)) return FairyEmbeddedIcons.GetSprite(ck);
            // Without an embedded sprite the trophy item's icon is used. The result is null when
            // neither exists or the object database is not loaded yet.
            if (!string.IsNullOrEmpty(o.Trophy) && ObjectDB.instance != null) {
                var tg = ObjectDB.instance.GetItemPrefab(o.Trophy);
                var td = tg != null ? tg.GetComponent<ItemDrop>() : null;
                if (td != null && td.m_itemData != null) return td.m_itemData.GetIcon();
            }
            return null;
        }

        // ---- ZDO accessors ---------------------------------------------------

        static ZDO Zdo(Character c) {
            // Returns the character's ZDO, or null when the character or its net view is missing
            // or the view is not valid; every accessor below treats null as "not a summon".
            return (c != null && c.m_nview != null && c.m_nview.IsValid()) ? c.m_nview.GetZDO() : null;
        }
        public static bool IsSummon(Character c) { var z = Zdo(c); return z != null && z.GetLong(OwnerKey, 0L) != 0L; }
        public static long OwnerOf(Character c) { var z = Zdo(c); return z == null ? 0L : z.GetLong(OwnerKey, 0L); }
        public static string KindOf(Character c) { var z = Zdo(c); return z == null ? "" : z.GetString(KindKey, ""); }
        public static bool IsHostile(Character c) { var z = Zdo(c); return z != null && z.GetBool(HostileKey, false); }
        /// <summary>
        /// The spell is stored as its int value, with -1 for none, so a negative or missing value
        /// gives null.
        /// </summary>
        public static FairyAbility? SpellOf(Character c) { var z = Zdo(c); int s = z == null ? -1 : z.GetInt(SpellKey, -1); return s < 0 ? (FairyAbility?)null : (FairyAbility)s; }

        // all summons of one kind owned by a player (null = every kind)
        public static List<Character> Mine(Player p, string kind = null) {
            // Scans every loaded character and keeps the living ones whose owner id matches.
            // Hostile summons still count because they keep their owner.
            var list = new List<Character>();
            if (p == null) return list;
            long id = p.GetPlayerID();
            foreach (var c in Character.GetAllCharacters()) {
                var z = Zdo(c); if (z == null) continue;
                if (z.GetLong(OwnerKey, 0L) != id || c.IsDead()) continue;
                if (kind != null && z.GetString(KindKey, "") != kind) continue;
                list.Add(c);
            }
            return list;
        }

        public static bool AnyForSpell(Player p, FairyAbility a) {
            // True when the player has a conjured summon from this spell that has not turned
            // hostile.
            return Mine(p, KindConjured).Any(c => { var s = SpellOf(c); return s == a && !IsHostile(c); });
        }

        // ---- spawning --------------------------------------------------------
        public static List<Character> Spawn(Player p, string prefabName, int count, string kind,
                                            FairyAbility? spell, float seconds, float power = 1f) {
            // Returns only the creatures actually created. The list is empty when the player or
            // prefab is missing, and shorter than count when an instance lacks a Character or a
            // valid ZDO.
            var list = new List<Character>();
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (p == null || prefab == null) return list;
            for (int i = 0; i < count; i++) {
                // Places creatures on a ring around the player's facing. A single creature goes 3
                // m straight ahead; otherwise they sit 360/count degrees apart at 2.5 + 0.25*count
                // metres, so 8 sit 45° apart at 4.5 m and 4 sit 90° apart at 3.5 m.
                float ang = count == 1 ? 0f : 360f * i / count;
                float dist = count == 1 ? 3f : 2.5f + 0.25f * count;
                var at = p.transform.position + Quaternion.Euler(0f, ang, 0f) * p.transform.forward * dist;
                float ground;
                // Puts the spot 0.3 m above the ground. When the ground is more than 1 m below the
                // player, the spot stays 0.7 m below the player's height instead.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out ground))
                    at.y = Mathf.Max(ground, at.y - 1f) + 0.3f;
                var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(p.transform.forward));
                var c = go.GetComponent<Character>();
                var z = Zdo(c);
                // Instances that cannot carry the summon keys are destroyed so no untracked copy
                // stays in the world.
                if (c == null || z == null) { if (go != null) UnityEngine.Object.Destroy(go); continue; }
                z.Set(OwnerKey, p.GetPlayerID());
                z.Set(KindKey, kind);
                z.Set(SpellKey, spell.HasValue ? (int)spell.Value : -1, false);
                // Expiry is an absolute clock time in whole seconds, or 0 (no limit) when seconds
                // is 0 or less.
                z.Set(UntilKey, seconds > 0f ? (long)(Now() + seconds) : 0L);
                z.Set(PowerKey, power);
                c.SetLevel(1);
                // Conjuration: conjured summons get 20% more power and 30% more health
                if (kind == KindConjured && Subclass.Is(p, "Conjuration")) {
                    z.Set(PowerKey, power * 1.2f);
                    FefSummonUpkeep.SetHealthMult(c, 1.3f);
                }
                // Called after the subclass bonus has already been written to the ZDO.
                if (kind == KindConjured) FefFeedback2.ApplyToConjured(c, p, z);
                // Friendly state is applied at once here, and Tick reapplies it every second
                // after.
                MakeFriendly(c, p);
                FairySpellFx.Flash(c.GetCenterPoint(), SummonColor(kind), 4f, 0.8f);
                list.Add(c);
            }
            return list;
        }

        static Color SummonColor(string kind) {
            // Companions flash green and every other kind flashes pale blue.
            return kind == KindCompanion ? new Color(0.55f, 1f, 0.55f) : new Color(0.7f, 0.85f, 1f);
        }

        /// <summary>
        /// Tick calls this every second on each client, so the Players faction is set locally each
        /// time. Taming and the follow target change only on the client that owns the net view. The
        /// summon follows its owner unless its stay flag is set or the owner is not loaded, in
        /// which case the follow target is cleared. The target is written only when it differs, so
        /// an unchanged target is not reset each second.
        /// </summary>
        static void MakeFriendly(Character c, Player owner) {
            c.m_faction = Character.Faction.Players;
            if (c.m_nview.IsOwner() && !c.IsTamed()) c.SetTamed(true);
            var ai = c.gameObject.GetComponent<MonsterAI>();
            if (ai != null) {
                ai.m_attackPlayerObjects = false;
                if (c.m_nview.IsOwner()) {
                    var z0 = Zdo(c);
                    bool stay = z0 != null && z0.GetBool(StayKey, false);
                    var follow = (stay || owner == null) ? null : owner.gameObject;
                    if (ai.GetFollowTarget() != follow) ai.SetFollowTarget(follow);
                }
            }
        }

        /// <summary>
        /// Restores the faction of the creature's prefab, looked up once per prefab name and
        /// cached. A prototype that is missing or in the Players faction falls back to Undead. Only
        /// the net-view owner untames the creature and clears its follow target.
        /// </summary>
        static void MakeHostile(Character c) {
            var n = Utils.GetPrefabName(c.gameObject);
            Character.Faction hostile;
            if (!s_prefabFaction.TryGetValue(n, out hostile)) {
                var proto = ZNetScene.instance?.GetPrefab(n)?.GetComponent<Character>();
                hostile = proto != null ? proto.m_faction : Character.Faction.Undead;
                if (hostile == Character.Faction.Players) hostile = Character.Faction.Undead;
                s_prefabFaction[n] = hostile;
            }
            c.m_faction = hostile;
            if (c.m_nview.IsOwner()) {
                if (c.IsTamed()) c.SetTamed(false);
                var ai = c.gameObject.GetComponent<MonsterAI>();
                if (ai != null && ai.GetFollowTarget() != null) ai.SetFollowTarget(null);
            }
        }

        /// <summary>
        /// Cache for MakeHostile, keyed by prefab name; entries are never removed.
        /// </summary>
        static readonly Dictionary<string, Character.Faction> s_prefabFaction = new Dictionary<string, Character.Faction>();

        /// <summary>
        /// Destroys a summon through its net view, with a flash first when vanish is set. This
        /// client takes ownership before the destroy so that the owner carries it out.
        /// </summary>
        public static void Remove(Character c, bool vanish = true) {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return;
            if (vanish) FairySpellFx.Flash(c.GetCenterPoint(), new Color(0.7f, 0.85f, 1f), 4f, 0.6f);
            if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
            c.m_nview.Destroy();
        }

        /// <summary>
        /// Writes to a summon's ZDO after making this client its owner; does nothing when the
        /// character has no valid ZDO.
        /// </summary>
        static void SetZ(Character c, Action<ZDO> set) {
            var z = Zdo(c);
            if (z == null) return;
            if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
            set(z);
        }

        /// <summary>
        /// Ends the non-hostile conjured summons that came from spell a. ConjureElemental summons
        /// turn hostile with an expiry HostileSeconds (120) ahead, after which Tick removes them;
        /// summons from any other spell are removed at once. The message appears only on the
        /// caster's own client.
        /// </summary>
        public static void EndSpell(Player p, FairyAbility a) {
            foreach (var c in Mine(p, KindConjured)) {
                var s = SpellOf(c);
                if (s != a || IsHostile(c)) continue;
                if (a == FairyAbility.ConjureElemental) {
                    SetZ(c, z => { z.Set(HostileKey, true); z.Set(UntilKey, (long)(Now() + HostileSeconds)); });
                    MakeHostile(c);
                    if (p == Player.m_localPlayer)
                        p.Message(MessageHud.MessageType.Center, FefLoc.L("The elemental breaks free of your control!"));
                } else Remove(c);
            }
        }

        /// <summary>
        /// Turns an existing creature into a bound summon of p. It clears the spell, hostile and
        /// stay flags, resets power to 1 and sets the expiry seconds ahead. Unlike Spawn, it
        /// applies no subclass bonus.
        /// </summary>
        public static void Bind(Player p, Character c, float seconds) {
            SetZ(c, z => {
                z.Set(OwnerKey, p.GetPlayerID());
                z.Set(KindKey, KindBound);
                z.Set(SpellKey, -1, false);
                z.Set(HostileKey, false);
                z.Set(StayKey, false);
                z.Set(UntilKey, (long)(Now() + seconds));
                z.Set(PowerKey, 1f);
            });
            MakeFriendly(c, p);
        }

        /// <summary>
        /// Stay stops following and sets a patrol point, and clearing stay resets it. Following the
        /// owner resumes on the next Tick because MakeFriendly reads the stored flag.
        /// </summary>
        public static void SetStay(Character c, bool stay) {
            SetZ(c, z => z.Set(StayKey, stay));
            var ai = c.gameObject.GetComponent<MonsterAI>();
            if (ai != null) {
                if (stay) { ai.SetFollowTarget(null); ai.SetPatrolPoint(); }
                else ai.ResetPatrolPoint();
            }
        }

        /// <summary>
        /// Handles every owned creature, not only the local player's, reapplying friendly or
        /// hostile state and upkeep. Only the net-view owner removes expired summons, so one client
        /// handles each removal.
        /// </summary>
        public static void Tick(Player local) {
            if (local == null || Time.time < s_next) return;
            s_next = Time.time + 1f;
            double now = Now();
            var fef = local.GetComponent<FairyTraits>();
            long me = local.GetPlayerID();
            // Iterates a copy because Remove destroys characters during the loop.
            foreach (var c in Character.GetAllCharacters().ToList()) {
                var z = Zdo(c);
                if (z == null || c.IsDead()) continue;
                long owner = z.GetLong(OwnerKey, 0L);
                if (owner == 0L) continue;
                if (z.GetBool(HostileKey, false)) MakeHostile(c);
                else MakeFriendly(c, FindPlayer(owner));
                FefSummonUpkeep.Apply(c, z);
                if (c.m_nview.IsOwner()) {
                    long until = z.GetLong(UntilKey, 0L);
                    if (until != 0L && until < now) { Remove(c); continue; }
                }

                // A conjured summon of the local player that has a spell vanishes once the player
                // stops concentrating on that spell, after 2 s of grace from the last conjuring. A
                // summon conjured at 10 s whose concentration is lost at 11 s stays until the
                // first tick after 12 s.
                if (owner == me && fef != null && z.GetString(KindKey, "") == KindConjured
                    && !z.GetBool(HostileKey, false)) {
                    int s0 = z.GetInt(SpellKey, -1);
                    if (s0 >= 0 && (fef.Concentrating != (FairyAbility)s0)
                        && Time.time - fef.LastConjureTime > 2f) {
                        Remove(c);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Linear search of loaded players. It returns null when the owner is not present, and the
        /// summon is then left with no follow target.
        /// </summary>
        static Player FindPlayer(long id) {
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id) return p;
            return null;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
    public static class FefSummons_Tick_Patch {
        /// <summary>
        /// Drives summon upkeep from the local player's update only; Tick then limits the work to
        /// once a second.
        /// </summary>
        static void Postfix(Player __instance) {
            if (__instance != Player.m_localPlayer) return;
            FefSummons.Tick(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
    public static class FefSummons_NoDrops_Patch {
        /// <summary>
        /// Returning false skips the original OnDeath for summons, so they drop nothing.
        /// </summary>
        static bool Prefix(CharacterDrop __instance) {
            return !FefSummons.IsSummon(__instance.GetComponent<Character>());
        }
    }
}
