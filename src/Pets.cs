using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Beast Warden: a free animal of low enough CR and size bonds with the player as a
    /// companion. It follows or stays on command, fights at the player's side, is stronger with
    /// prof and level and has level x 10% more health. After it dies, a new bond has to wait.</summary>
    public static class FefBeastWarden
    {
        public const string SubclassId = "BeastWarden";

        static readonly int CompanionKey = "fef_bw_companion".GetStableHashCode();
        const string RebondKey = "fef_bw_rebond";                // game-time stamp player custom data
        public const float RebondSeconds = 10f * 60f;

        public static bool Is(Player p) { return Subclass.Is(p, SubclassId); }

        /// <summary>Bondable beasts: up to the warden CR (0.25 without a player), Tiny, Small or
        /// Medium - with a warden CR of 1 or more, Large too.</summary>
        public static List<SummonOption> Options(Player p = null)
        {
            // Without a player the CR falls back to 0.25, the base limit for a bond.
            float cr = p != null ? FefPetScaling.WardenCr(PlayerLevel.Level(p)) : 0.25f;
            return FefSummons.Beasts(cr)
                .Where(o => o.Size == "Tiny" || o.Size == "Small" || o.Size == "Medium"
                            || (cr >= 1f && o.Size == "Large"))
                .ToList();
        }

        /// <summary>Its companion, or null.</summary>
        public static Character Companion(Player p)
        {
            return FefSummons.Mine(p, "companion").FirstOrDefault();
        }

        /// <summary>Level x 10% more health on top of its own pool.</summary>
        public static float HealthMult(Player p)
        {
            return 1f + 0.1f * PlayerLevel.Level(p);
        }

        /// <summary>Its hits deal more damage (prof and level).</summary>
        public static float Power(Player p)
        {
            float f = 1f + 0.05f * FifthEd.ProficiencyBonus(p);
            // From level 11, the prof-based power is multiplied by 1.5. Example: prof 4 at level
            // 11 gives 1.2 x 1.5 = 1.8.
            if (PlayerLevel.Level(p) >= 11) f *= 1.5f;
            return f;
        }

        static double RebondAt(Player p)
        {
            string s;
            return p != null && p.m_customData != null && p.m_customData.TryGetValue(RebondKey, out s)
                && double.TryParse(s, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double t) ? t : 0;
        }

        /// <summary>The companion died: a period of mourning (game time) before a new bond.</summary>
        public static void MarkDied(Player p)
        {
            if (p == null || p.m_customData == null) return;
            p.m_customData[RebondKey] = (FefSummons.Now() + RebondSeconds)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
            SetCompanionId(p, ZDOID.None);
        }

        /// <summary>Released or otherwise gone: no mourning ahead of a new bond.</summary>
        public static void ClearRebond(Player p)
        {
            if (p == null) return;
            p.m_customData?.Remove(RebondKey);
        }

        /// <summary>The companion bonded with, as stored on the player.</summary>
        public static ZDOID CompanionId(Player p)
        {
            ZDO z = p != null && p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
            // The stored form is "UserID:ID". A missing, empty or malformed value gives
            // ZDOID.None.
            string[] f = (z != null ? z.GetString(CompanionKey, "") : "").Split(':');
            return f.Length == 2 && long.TryParse(f[0], out long u) && uint.TryParse(f[1], out uint i)
                ? new ZDOID(u, i) : ZDOID.None;
        }

        private static void SetCompanionId(Player p, ZDOID id)
        {
            // Only the owner of the player's ZDO writes to it. Anywhere else the call does
            // nothing.
            ZDO z = p != null && p.m_nview != null && p.m_nview.IsValid() && p.m_nview.IsOwner()
                ? p.m_nview.GetZDO() : null;
            if (z == null) return;
            z.Set(CompanionKey, id == ZDOID.None ? "" : id.UserID + ":" + id.ID);
        }

        /// <summary>The companion's commands, or the bond.</summary>
        public static void OnKey(Player p)
        {
            if (p == null || !Is(p)) return;
            Character c = Companion(p);
            if (c != null) { OpenCommands(p, c); return; }

            double wait = RebondAt(p) - FefSummons.Now();
            if (wait > 0)
            {
                p.Message(MessageHud.MessageType.Center,
                    FefLoc.L("You're still mourning your companion. You can bond with a new beast in "
                        + Mathf.CeilToInt((float)wait / 75f) + " in-game hour(s)."));
                return;
            }

            // A stored id with no companion nearby means the old one is out of range. Tick removes
            // it once the new bond has been stored.
            string swap = CompanionId(p) != ZDOID.None
                ? " Your old companion is far away - bonding with a new beast sends it home." : "";
            var opts = Options(p).Select(o => new FefPicker.Option
            {
                Label = o.Name,
                Caption = "CR " + o.Cr + ", " + o.Size.ToLowerInvariant(),
                Icon = FefSummons.IconFor(o),
                OnPick = () => Bond(p, o.Prefab),
            }).ToList();
            FefPicker.Open("Beast Warden - choose a companion",
                "A beast of CR 1/4 or lower, Medium or smaller, joins you for good. It follows you, fights at your side"
                + " and grows stronger with you." + swap, opts);
        }

        /// <summary>Spawn the companion.</summary>
        public static Character Bond(Player p, string prefab)
        {
            Character c = FefSummons.Spawn(p, prefab, 1, "companion", null, 0f, Power(p)).FirstOrDefault();
            if (c == null)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("No beast answers you."));
                return null;
            }
            // The spawned health is scaled once here. After that, Tick keeps it in line with the
            // prefab health and the level.
            float max = c.GetMaxHealth() * HealthMult(p);
            c.SetMaxHealth(max);
            c.SetHealth(max);
            SetCompanionId(p, c.m_nview.GetZDO().m_uid);
            // A successful bond always ends any mourning period.
            ClearRebond(p);
            HookDeath(c);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("A " + Localization.instance.Localize(c.m_name) + " becomes your companion!"));
            FairyJournal.Log(p, "Bonded with an animal companion");
            return c;
        }

        static void OpenCommands(Player p, Character c)
        {
            ZDO z = c.m_nview.GetZDO();
            bool stay = z.GetBool(FefSummons.StayKey);
            string name = Localization.instance.Localize(c.m_name);
            var opts = new List<FefPicker.Option>
            {
                new FefPicker.Option
                {
                    Label = stay ? "Follow me" : "Stay here",
                    Caption = stay ? "(staying)" : "(following)",
                    OnPick = () =>
                    {
                        FefSummons.SetStay(c, !stay);
                        p.Message(MessageHud.MessageType.Center, FefLoc.L(stay ? name + " follows you." : name + " stays here."));
                    },
                },
                new FefPicker.Option
                {
                    Label = "Release",
                    Caption = "set it free",
                    OnPick = () =>
                    {
                        FefSummons.Remove(c, true);
                        // Clearing the stored id lets a new bond happen right away, with no
                        // mourning, because MarkDied is never called here.
                        SetCompanionId(p, ZDOID.None);
                        p.Message(MessageHud.MessageType.Center, FefLoc.L(name + " returns to the wild."));
                    },
                },
            };
            FefPicker.Open("Your companion: " + name,
                "Health " + Mathf.CeilToInt(c.GetHealth()) + " / " + Mathf.CeilToInt(c.GetMaxHealth())
                + ". Its hits deal +" + Mathf.RoundToInt((Power(p) - 1f) * 100f) + "% damage.", opts);
        }

        static readonly HashSet<Character> s_hooked = new HashSet<Character>();

        static void HookDeath(Character c)
        {
            // Drop destroyed entries before hooking.
            s_hooked.RemoveWhere(x => x == null);
            // Add returns false when the character is already hooked, so the death handler is
            // attached only once even though Tick calls this every 3 seconds.
            if (!s_hooked.Add(c)) return;
            c.m_onDeath += () =>
            {
                Player local = Player.m_localPlayer;
                // Every client that hooks a companion receives the death event. Only its owner
                // starts mourning.
                if (local == null || FefSummons.OwnerOf(c) != local.GetPlayerID()) return;   // someone else's companion
                MarkDied(local);
                local.Message(MessageHud.MessageType.Center, FefLoc.L("Your companion has fallen..."));
            };
        }

        static float s_next;

        /// <summary>Upkeep on the local Warden every 3 seconds: drop summons that aren't the
        /// bonded companion, keep its power and health current.
        /// Called from a Player.Update postfix.</summary>
        public static void Tick(Player p)
        {
            if (p == null || Time.time < s_next) return;
            // This throttles the upkeep to one pass every 3 seconds. The s_next field is shared
            // across all players, which is fine because only the local player calls it.
            s_next = Time.time + 3f;

            foreach (Character c in FefSummons.Mine(p, "companion").ToList())
            {
                // Summons are removed when the player is no longer a Warden, or when a bonded id
                // exists and this summon doesn't match it. With no stored id, every companion is
                // kept.
                if (!Is(p) || (CompanionId(p) != ZDOID.None && c.m_nview.GetZDO().m_uid != CompanionId(p)))
                {
                    FefSummons.Remove(c, true);           // not our bonded companion (anymore)
                    continue;
                }
                HookDeath(c);

                // Only the ZDO owner writes power and health, so that clients do not fight over
                // the values.
                if (!c.m_nview.IsOwner()) continue;

                // Power.
                ZDO z = c.m_nview.GetZDO();
                float mult = Power(p);
                // This writes only on a real change, to avoid constant ZDO updates.
                if (Mathf.Abs(z.GetFloat(FefSummons.PowerKey, 1f) - mult) > 0.001f)
                    z.Set(FefSummons.PowerKey, mult);

                // Health: prefab health plus level x 10%, keeping the current fraction.
                GameObject prefab = ZNetScene.instance?.GetPrefab(Utils.GetPrefabName(c.gameObject));
                Character pc = prefab?.GetComponent<Character>();
                if (pc == null) continue;
                float max = pc.m_health * HealthMult(p);
                // Rescaling keeps the current health fraction. Example: 30/60 with a new max of 80
                // gives 40. The max of 1 guards against dividing by zero.
                if (Mathf.Abs(c.GetMaxHealth() - max) > 1f)
                {
                    float frac = c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth());
                    c.SetMaxHealth(max);
                    c.SetHealth(max * frac);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    public static class FefBeastWarden_Tick_Patch
    {
        static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
                FefBeastWarden.Tick(__instance);
        }
    }

    /// <summary>Owned summons deal damage multiplied by their stored power.</summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class FefSummons_Power_Patch
    {
        static void Prefix(HitData hit)
        {
            Character attacker = hit?.GetAttacker();
            if (attacker == null || attacker.IsPlayer() || attacker.m_nview == null || !attacker.m_nview.IsValid()) return;
            ZDO z = attacker.m_nview.GetZDO();
            // An owner id of 0 means the attacker is not an owned summon.
            if (z.GetLong(FefSummons.OwnerKey, 0L) == 0L) return;      // not an owned summon
            float mult = z.GetFloat(FefSummons.PowerKey, 1f);
            // Power of 1 or less never changes the hit, so these summons are never weakened.
            if (mult > 1.0_01f) hit.m_damage.Modify(mult);
        }
    }
}
