using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Experience mode. In the default Bosses mode a character gains a level
    /// for each boss or miniboss they help kill.
    ///
    /// In Experience mode, kill XP comes from each biome's table value. It is
    /// scaled by how tough the foe is for its biome and by a star bonus. Each
    /// biome has a soft cap. Past that cap, the biome's kills give only a
    /// trickle: Meadows 2, Black Forest 4, Swamp 5, Mountains 7, Plains 9,
    /// Mistlands 10, Ashlands 12, Deep North 20. Kills well below a biome's cap
    /// pay a bonus of up to x2. Bosses pay a share of a level. XP stops at the
    /// threshold of the top level.
    /// DM: fef xp give|set|reset.
    /// </summary>
    public static class FefXp
    {
        public const string XpKey = "fef_xp";
        private const string RpcName = "FEF_KillXp";

        // ----- options (client) -----------------------------------------

        public static ConfigEntry<string> Progression;
        public static ConfigEntry<float> Rate;
        public static ConfigEntry<bool> PartyShare;

        public static bool On
        {
            // Any other value, including Bosses and Milestone, leaves Experience mode off; the
            // comparison ignores case.
            get { return Progression != null && string.Equals(Progression.Value, "Experience", StringComparison.OrdinalIgnoreCase); }
        }

        public static void Init(ConfigFile cfg)
        {
            Progression = cfg.Bind("2 Leveling", "Progression", "Bosses",
                FairyRacePlugin.AdminOnly("How characters level up. "
                    + "Bosses: +1 level for each boss and miniboss you help kill (the original rule). "
                    + "Experience: kills give XP scaled by biome, with a soft level cap per biome "
                    + "(Meadows 2, Black Forest 4, Swamp 5, Mountains 7, Plains 9, Mistlands 10, "
                    + "Ashlands 12, Deep North 20) - past a biome's cap its kills give very little, "
                    + "and harder biomes level you faster. Bosses give a big XP reward. "
                    + "Milestone (1.3.5): levels come from the story - each won campaign chapter, "
                    + "and the DM's fef milestone <player>.",
                    new AcceptableValueList<string>("Bosses", "Experience", "Milestone")));
            Rate = cfg.Bind("2 Leveling", "ExperienceRate", 1f,
                FairyRacePlugin.AdminOnly("Experience mode: multiplies all XP (2 = level twice as fast, 0.5 = half as fast).",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            PartyShare = cfg.Bind("2 Leveling", "ExperiencePartyShare", true,
                FairyRacePlugin.AdminOnly("Experience mode: party members within 50 m of a kill get the same XP as the player who landed the killing blow."));
        }

        public static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            // A second registration of the same RPC name throws ArgumentException; it is swallowed
            // so calling Register again is harmless.
            try
            {
                ZRoutedRpc.instance.Register<int, int>(RpcName, (long sender, int xp, int tier) =>
                {
                    Player local = Player.m_localPlayer;
                    // The receiver always credits its own local player; a positive tier means the
                    // gain is soft-capped, tier 0 is not.
                    if (local != null) Gain(local, xp, tier, tier > 0);
                });
            }
            catch (ArgumentException) { }
        }

        // ----- storage ---------------------------------------------------

        /// <summary>A player's experience points.</summary>
        /// <remarks>Another client's player is read from the mirrored value.</remarks>
        public static int Xp(Player p)
        {
            if (p == null) return 0;
            // A player whose network view is valid and owned elsewhere is another client's; its
            // value is only read from the mirror, never written here.
            bool remote = p.m_nview != null && p.m_nview.IsValid() && !p.m_nview.IsOwner();
            string s = remote ? CD.ReadMirror(p, XpKey) : CD.Get(p, XpKey);
            if (string.IsNullOrEmpty(s))
            {
                // Missing: start from the threshold of the character's boss
                // level so levels are kept, and store it - but only for our
                // own character.
                if (remote) return 0;
                // The boss level is clamped to 1..MaxLevel so the index stays inside Threshold.
                // Example: boss level 3 starts the player at 900 XP.
                int startXp = Threshold[Mathf.Clamp(PlayerLevel.BossLevel(p), 1, PlayerLevel.MaxLevel)];
                SetXp(p, startXp);
                return startXp;
            }
            // An unparsable value reads as 0 without overwriting the stored text.
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int xp)) return 0;
            return Mathf.Max(0, xp);
        }

        /// <summary>Stores a player's XP and mirrors it for other clients.</summary>
        public static void SetXp(Player p, int xp)
        {
            if (p == null) return;
            // Negative totals are stored as 0; invariant culture keeps the text parseable on every
            // client.
            string s = Mathf.Max(0, xp).ToString(CultureInfo.InvariantCulture);
            CD.Set(p, XpKey, s);
            CD.Mirror(p, XpKey, s);
        }

        /// <summary>Level implied by a raw XP total (no level cap applied).</summary>
        public static int LevelFor(int xp)
        {
            int level = 1;
            // Thresholds rise with level, so the last one reached wins. Example: 2800 XP passes
            // 300, 900 and 2700, giving level 4.
            for (int L = 2; L < Threshold.Length; L++)
                if (xp >= Threshold[L]) level = L;
            return level;
        }

        /// <summary>Experience level implied by the stored XP.</summary>
        public static int XpLevel(Player p) { return LevelFor(Xp(p)); }

        /// <summary>XP still needed to reach the next level (0 at the top).</summary>
        public static int ToNext(Player p)
        {
            int level = XpLevel(p);
            // Example: 2800 XP at level 4 needs 6500 - 2800 = 3700 more for level 5.
            return level < PlayerLevel.MaxLevel ? Threshold[level + 1] - Xp(p) : 0;
        }

        // ----- kill XP ---------------------------------------------------

        /// <summary>Map a biome to its index in the tier tables below (Ocean
        /// counts as Swamp; unknown biomes as Meadows).</summary>
        public static int TierOfBiome(Heightmap.Biome b)
        {
            switch (b)
            {
                case Heightmap.Biome.Meadows: return 1;
                case Heightmap.Biome.BlackForest: return 2;
                case Heightmap.Biome.Swamp:
                case Heightmap.Biome.Ocean: return 3;
                case Heightmap.Biome.Mountain: return 4;
                case Heightmap.Biome.Plains: return 5;
                case Heightmap.Biome.Mistlands: return 6;
                case Heightmap.Biome.AshLands: return 7;
                case Heightmap.Biome.DeepNorth: return 8;
                default: return 1;
            }
        }

        /// <summary>Tier a level's kill XP counts as — the first tier whose soft
        /// cap covers the level, in cap order (Meadows, Black Forest, Swamp,
        /// Mountains, Plains, Mistlands, Ashlands, Deep North).</summary>
        public static int TierOfLevel(int level)
        {
            // Index 0 is skipped; caps rise with tier, so the first cap at or above the level is
            // the lowest matching tier.
            for (int T = 1; T < SoftCap.Length; T++)
                if (SoftCap[T] >= level) return T;
            return SoftCap.Length - 1; // past Deep North (20) — no tier is that high
        }

        /// <summary>Tier of a position: inside a realm the realm's level decides,
        /// elsewhere the world biome.</summary>
        public static int TierAt(Vector3 pos)
        {
            FefRealmBuild.Instance ri = FefRealm.InstanceAt(pos);
            // A realm's level outranks the world biome under it.
            if (ri != null && ri.Realm != null) return TierOfLevel(ri.Realm.Level);
            if (WorldGenerator.instance == null) return 1;
            return TierOfBiome(WorldGenerator.instance.GetBiome(pos));
        }

        /// <summary>XP for killing a non-player. Base is the biome table value,
        /// multiplied by how tough the foe is for its biome (its max HP
        /// against a typical member) and a star factor. Bosses get ten times
        /// as much.</summary>
        public static int KillXp(int tier, float maxHp, int stars, bool boss)
        {
            // The tier is clamped so any value, including 0, indexes the tables safely as 1..8.
            tier = Mathf.Clamp(tier, 1, TierXp.Length - 1);
            // Toughness is held to 0.25..4 times the tier's typical HP, so very weak or very
            // strong foes cannot swing XP past that range.
            float vs = Mathf.Clamp(maxHp / TypicalHp[tier], 0.25f, 4f);
            // One star or fewer adds nothing; each further star adds 50 %, up to x3 at five or
            // more stars.
            float starBonus = 1f + 0.5f * Mathf.Clamp(stars - 1, 0, 4);
            // Example: a Swamp (tier 3) foe with 300 HP and 2 stars gives 50 x 2 x 1.5 = 150 XP,
            // or 1500 if a boss.
            float xp = TierXp[tier] * vs * starBonus * (boss ? 10f : 1f);
            // Every kill pays at least 1 XP before any cap scaling.
            return Mathf.Max(1, Mathf.RoundToInt(xp));
        }

        /// <summary>Multiplier for a kill in a tier, at a character's level.
        /// At or past the tier's soft cap it pays a tenth, falling off with every
        /// further level; two or more levels below the cap it pays a bonus of
        /// 25 % per level, up to x2.</summary>
        public static float CapMultiplier(int level, int tier)
        {
            // A cap above the top level is lowered to MaxLevel so the top tier still tapers once
            // the player reaches the top.
            int cap = Mathf.Min(SoftCap[Mathf.Clamp(tier, 1, SoftCap.Length - 1)], PlayerLevel.MaxLevel);
            // Example: Meadows (cap 2) at level 4 pays 0.1 / 3, about 0.033.
            if (level >= cap) return 0.1f / (1 + (level - cap));
            // Example: Deep North (cap 20) at level 15 pays 1 + 0.25 x 4 = 2, the top bonus;
            // exactly one level below the cap pays x1.
            if (cap - level >= 2) return Mathf.Min(2f, 1f + 0.25f * (cap - level - 1));
            return 1f;
        }

        // ----- awarding ----------------------------------------------------

        /// <summary>Award XP for a kill to the player who landed it (or the
        /// owner of the hireling that did) and, with party share on, to living
        /// party members within 50 m.</summary>
        public static void OnDeath(Character victim)
        {
            if (!On || victim == null || victim.IsPlayer()) return;
            Character attacker = victim.m_lastHit?.GetAttacker();
            Player killer = attacker as Player;
            if (killer == null && attacker != null)
            {
                FefHireling hk = attacker.GetComponent<FefHireling>();
                if (hk != null)
                    killer = Player.GetAllPlayers().FirstOrDefault(pl => pl != null && pl.GetPlayerID() == hk.OwnerId);
            }
            if (killer == null) return;
            // Friendly victims give no XP, even when a player killed them.
            if (FefCombat.IsFriendly(victim)) return;
            int tier = TierAt(victim.transform.position);
            // The victim's level is used as its star count for the star bonus.
            int xp = KillXp(tier, victim.GetMaxHealth(), victim.GetLevel(), victim.IsBoss());
            // The killer is always first and only listed once; party members are added after.
            List<Player> targets = new List<Player> { killer };
            if (PartyShare.Value)
            {
                string party = FefParty.PartyOf(killer);
                if (party != null)
                    foreach (Player pl in Player.GetAllPlayers())
                    {
                        // Dead members and the killer are skipped so no one is credited twice.
                        if (pl == null || pl == killer || pl.IsDead()) continue;
                        if (FefParty.PartyOf(pl) != party) continue;
                        if (Vector3.Distance(pl.transform.position, victim.transform.position) > 50f) continue;
                        targets.Add(pl);
                    }
            }
            foreach (Player pl in targets) Send(pl, xp, tier);
        }

        private static void Send(Player p, int xp, int tier)
        {
            // The local player is credited right away; anyone else gets the award through an RPC
            // to the client that owns their ZDO.
            if (p == Player.m_localPlayer) { Gain(p, xp, tier, tier > 0); return; }
            ZDO zdo = p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
            // A player without a valid network object, or with no RPC instance, gets nothing for
            // this kill.
            if (zdo == null || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), RpcName, xp, tier);
        }

        /// <summary>Local credit. A capped gain is scaled by the tier's soft-cap
        /// multiplier; all gains by the XP rate. A fraction of a point pays one
        /// point by chance. XP stops at the top level's threshold; the surplus
        /// goes to the epic boons. Returns XP actually gained.</summary>
        public static int Gain(Player p, int baseXp, int tier, bool capped)
        {
            if (!On || p == null) return 0;
            int beforeLevel = PlayerLevel.Level(p);
            int xpLevel = XpLevel(p);
            float mult = (capped ? CapMultiplier(xpLevel, tier) : 1f) * (Rate != null ? Rate.Value : 1f);
            // Uncapped gains, such as boss shares and DM gifts, pay at least 1; capped gains can
            // round down to 0.
            int gain = Mathf.Max(capped ? 0 : 1, Mathf.RoundToInt(baseXp * mult));
            // A capped gain worth less than one point pays 1 with that chance. Example: a
            // multiplied value of 0.3 pays 1 XP 30 % of the time.
            if (gain <= 0 && UnityEngine.Random.value < baseXp * mult) gain = 1;
            if (gain <= 0) return 0;
            int capXp = Threshold[PlayerLevel.MaxLevel];
            // The surplus is the part of the new total past the top threshold; it is zero or
            // negative while the player is still below the cap.
            FefEpicBoons.OnXpPastCap(p, Xp(p) + gain - Mathf.Max(capXp, Xp(p)));
            // The stored total never goes past the top level's threshold.
            SetXp(p, Mathf.Min(capXp, Xp(p) + gain));
            int afterLevel = PlayerLevel.Level(p);
            if (!FairySelfTest.Running)
            {
                // The note appears only for capped gains made at or past the tier's soft cap.
                string note = capped && tier >= 1 && xpLevel >= SoftCap[tier] ? " (" + TierName[tier] + " has little left to teach you)" : "";
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("+" + gain + " XP" + note));
                if (afterLevel > beforeLevel)
                {
                    p.Message(MessageHud.MessageType.Center, FefLoc.L("Level up! You are now level " + afterLevel));
                    FefLevelUp.Notify(p, beforeLevel, afterLevel);
                }
            }
            return gain;
        }

        /// <summary>Boss kills in Experience mode pay a share of the current
        /// level's span: half for a main boss, about a third for the others.
        /// Credited on the owner's client only.</summary>
        public static void OnBossCredit(Player p, BossKey key)
        {
            if (!On || p == null || p != Player.m_localPlayer) return;
            // The listed bosses and every non-Boss kind pay the smaller share.
            bool loose = key == BossKey.Geirrhafa || key == BossKey.HildirShaman
                || key == BossKey.Brenna || key == BossKey.LordReto
                || BossLevelTable.Get(key).Kind != BossKind.Boss;
            // The level is clamped below MaxLevel so level + 1 stays inside Threshold; a top-level
            // player is paid by the span below the top.
            int level = Mathf.Clamp(XpLevel(p), 1, PlayerLevel.MaxLevel - 1);
            // Example: at level 5 the span is 14000 - 6500 = 7500, so a main boss pays 3750 and
            // the others 2550, before the rate.
            int span = Threshold[level + 1] - Threshold[level];
            // Tier 0 with capped false skips the soft-cap multiplier; the XP rate still applies.
            Gain(p, Mathf.RoundToInt(span * (loose ? 0.34f : 0.5f)),
                tier: 0, capped: false);
        }

        // ----- status / commands -----------------------------------------

        public static string Status(Player p)
        {
            // Milestone mode is checked first and takes over from the other modes.
            if (FefMilestone.On)
                return "Leveling: Milestone (level " + FefMilestone.Level(p) + "). Levels come from the story: "
                    + "each won campaign chapter, and the DM's fef milestone <player>.";
            if (!On)
                return "Leveling: Bosses (+1 level per boss or miniboss you help kill). "
                    + "Admins: [2 Leveling] Progression = Experience switches to XP.";
            int xpLevel = XpLevel(p), xp = Xp(p);
            int tier = p != null ? TierAt(p.transform.position) : 1;
            // Rate is read without a null check, so Init must run before Status is called in
            // Experience mode.
            float mult = CapMultiplier(xpLevel, tier) * Rate.Value;
            return "Leveling: Experience. " + xp.ToString("N0", CultureInfo.InvariantCulture)
                + " XP, level " + xpLevel
                + (xpLevel < PlayerLevel.MaxLevel
                    ? " (" + ToNext(p).ToString("N0", CultureInfo.InvariantCulture) + " to level " + (xpLevel + 1) + ")"
                    : "")
                + ".\nHere (" + TierName[tier] + ", soft cap level " + SoftCap[tier] + "): kills give x"
                + mult.ToString("0.##", CultureInfo.InvariantCulture) + " XP.";
        }

        public static void Commands()
        {
            FefAdmin.Add("xp", "Your experience, level and how much XP kills give where you stand.", admin: false)
                .Local = a => FefAdmin.Out(Status(Player.m_localPlayer));

            FefAdmin.Range(FefAdmin.With(FefAdmin.Add("xp give", "DM: give XP to a player (Experience mode). fef xp give <player> <amount>.", true),
                    FefArg.Player, "player", true, FefArg.Int, "amount", true), 1, 100000)
                .Apply = (p, a) =>
                {
                    if (!On) return "Experience mode is off ([2 Leveling] Progression = Bosses).";
                    // If parsing fails, amount stays 0, and Gain then still pays the 1-point
                    // minimum for uncapped gains.
                    int.TryParse(a[1], out int amount);
                    Gain(p, amount, 0, false);
                    return p.GetPlayerName() + ": " + Status(p);
                };
            FefAdmin.Range(FefAdmin.With(FefAdmin.Add("xp set", "DM: set a player's experience points (Experience mode). fef xp set <player> <amount>.", true),
                    FefArg.Player, "player", true, FefArg.Int, "amount", true), 0, 100000)
                .Apply = (p, a) =>
                {
                    if (!On) return "Experience mode is off ([2 Leveling] Progression = Bosses).";
                    int.TryParse(a[1], out int xp);
                    return Set(p, xp, "set");
                };
            FefAdmin.With(FefAdmin.Add("xp reset", "DM: reset a player's experience to 0 (level 1 in Experience mode). fef xp reset <player>.", true),
                    FefArg.Player, "player", true)
                .Apply = (p, a) => On ? Set(p, 0, "reset") : "Experience mode is off ([2 Leveling] Progression = Bosses).";
        }

        /// <summary>DM: set or reset a player's experience, announcing the new level.</summary>
        public static string Set(Player p, int xp, string how)
        {
            if (p == null) return "fef: no player.";
            int before = PlayerLevel.Level(p);
            // The stored value is clamped to 0..the top threshold, so set cannot go past the XP
            // cap.
            SetXp(p, Mathf.Clamp(xp, 0, Threshold[PlayerLevel.MaxLevel]));
            int after = PlayerLevel.Level(p);
            if (!FairySelfTest.Running)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("The DM " + (how == "reset" ? "reset" : "set") + " your experience: " + Xp(p).ToString("N0", CultureInfo.InvariantCulture) + " XP" + (after != before ? " - you are now level " + after : "")));
                // Level-up notices are sent only when the level went up; a set that lowers the
                // level just shows the message.
                if (after > before) FefLevelUp.Notify(p, before, after);
            }
            return p.GetPlayerName() + ": " + Status(p);
        }

        // ----- tables ----------------------------------------------------

        // XP needed to reach each level, indexed by level (index 0 unused).
        public static readonly int[] Threshold =
        {
            0, 0,
            300, 900, 2700, 6500, 14000, 23000,
            34000, 48000, 64000, 85000, 100000,
            120000, 140000, 165000, 195000, 225000,
            265000, 305000, 355000
        };

        // Base XP per kill, indexed by tier.
        public static readonly int[] TierXp = { 0, 10, 25, 50, 90, 150, 250, 400, 650 };

        // Rough maxHP of a typical member of each tier, used to read how tough
        // a foe is for its biome.
        public static readonly float[] TypicalHp = { 0, 40, 120, 150, 250, 350, 500, 800, 1300 };

        /// <summary>Soft level cap of each tier.</summary>
        public static readonly int[] SoftCap = { 0, 2, 4, 5, 7, 9, 10, 12, 20 };
        /// <summary>
        /// Indexed by tier like the tables above; index 0 is tier 0, used by boss and DM gains.
        /// </summary>
        public static readonly string[] TierName = { "", "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North" };
    }
}
