using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // FolkHero — planting grid: placing one crop plants the rest of the grid around it
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    public static class FefFolkHero_GridPlace_Patch
    {
        /// <summary>
        /// Runs after the game's own placement, so the clicked crop already exists; only a
        /// successful placement fans out to the grid.
        /// </summary>
        private static void Postfix(Player __instance, Piece piece, bool __result)
        {
            try
            {
                if (!__result || piece == null || piece.GetComponent<Plant>() == null) return;
                if (__instance != Player.m_localPlayer || !FairyBackgrounds.Is(__instance, "FolkHero") || !FefBackgroundFeatures.GridOn(__instance)) return;
                // PlantRest plants the other cells and reports what it skipped through LastSkipped
                // and LastSkipText; the clicked crop is not counted, hence the +1 in the message.
                int extra = FefPlantGrid.PlantRest(__instance, piece, FefPlantGrid.LastOrigin, FefPlantGrid.LastRotation);
                string msg = "Planted " + (extra + 1) + " " + Localization.instance.Localize(piece.m_name);
                if (FefPlantGrid.LastSkipped > 0) msg += ", skipped " + FefPlantGrid.LastSkipped + " (" + FefPlantGrid.LastSkipText + ")";
                __instance.Message(MessageHud.MessageType.TopLeft, FefLoc.L(msg));
            }
            catch (Exception ex) { FefBgLog.Once("grid place", ex); }
        }
    }

    // Sage — Recipe Cache: while the crafting UI is open at a station, all of that
    // station's recipes are shown. Known recipes already come through the game's own
    // list; this adds the unknown ones.
    [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
    public static class FefSage_Recipes_Patch
    {
        private static void Postfix(Player __instance, ref List<Recipe> available)
        {
            try
            {
                if (__instance != Player.m_localPlayer || !FairyBackgrounds.Is(__instance, "Sage")) return;
                CraftingStation station = __instance.GetCurrentCraftingStation(); // only while the crafting UI is open
                if (station == null || ObjectDB.instance == null) return;
                // A set of what the game already lists, so a known recipe is never added twice.
                var have = new HashSet<Recipe>(available);
                foreach (Recipe r in ObjectDB.instance.m_recipes)
                {
                    if (r == null || !r.m_enabled || r.m_item == null || have.Contains(r)) continue;
                    // Matched by station name rather than reference, so a recipe pointing at the
                    // station prefab still matches the placed instance.
                    if (r.m_craftingStation == null || r.m_craftingStation.m_name != station.m_name) continue;
                    if (r.m_item.m_itemData.m_shared.m_dlc.Length > 0) continue;   // DLC-gated items stay out
                    available.Add(r);
                }
            }
            catch (Exception ex) { FefBgLog.Once("sage recipes", ex); }
        }
    }

    // Sage — Library of Runes: all materials count as known (crafting UI only)
    [HarmonyPatch(typeof(Player), "IsKnownMaterial")]
    public static class FefSage_KnownMaterial_Patch
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            // A result that is already true is left alone; this only widens knowledge while the
            // inventory UI is open at a station.
            if (__result || __instance != Player.m_localPlayer || !InventoryGui.IsVisible()) return;
            if (__instance.GetCurrentCraftingStation() != null && FairyBackgrounds.Is(__instance, "Sage")) __result = true;
        }
    }

    // Sage — Vegvisir Research: using a vegvisir also reveals a second site of the same kind —
    // the second nearest one to the stone. DiscoverLocation does the pinning.
    [HarmonyPatch(typeof(Vegvisir), "Interact")]
    public static class FefSage_Vegvisir_Patch
    {
        private static void Postfix(Vegvisir __instance, Humanoid character, bool hold, bool __result)
        {
            try
            {
                if (hold || !__result || !(character is Player p) || p != Player.m_localPlayer || !FairyBackgrounds.Is(p, "Sage")) return;
                if (ZoneSystem.instance == null || Minimap.instance == null) return;
                Vector3 me = __instance.transform.position;
                foreach (var loc in __instance.m_locations)
                {
                    // Sites flagged to reveal all of their kind are skipped, since a second pin
                    // would add nothing.
                    if (loc.m_discoverAll) continue;
                    var near = ZoneSystem.instance.GetLocationList()
                        .Where(li => li.m_location != null && li.m_location.m_prefabName == loc.m_locationName)
                        .OrderBy(li => Vector3.Distance(li.m_position, me))
                        .Take(2).ToList();
                    // Index 0 is the nearest site, the one the stone itself reveals; with fewer
                    // than two of a kind there is no second site to show.
                    if (near.Count < 2) continue;
                    if (Minimap.instance.DiscoverLocation(near[1].m_position, loc.m_pinType, loc.m_pinName, false))
                        p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Sage's Research: the stone speaks of a second place (map)."));
                }
            }
            catch (Exception ex) { FefBgLog.Once("vegvisir", ex); }
        }
    }

    // Outlander — Wayfinder: your map reveal radius is 50% larger (multiplier on the game's
    // own value)
    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    public static class FefOutlander_Explore_Patch
    {
        /// <summary>
        /// The game's unmodified radius, captured once on the first call; -1 marks it as not yet
        /// read.
        /// </summary>
        private static float s_base = -1f;
        private static void Prefix(Minimap __instance, Player player)
        {
            if (s_base < 0f) s_base = __instance.m_exploreRadius;
            // Always computed from the captured base, never from the current field, so repeated
            // frames do not compound: a base of 100 stays at 150, never 225.
            __instance.m_exploreRadius = FairyBackgrounds.Is(player, "Outlander") ? s_base * 1.5f : s_base;
        }
    }

    // Weather Forecast: the environment of the next weather period.
    // Replays the game's own weighted draw seeded with the period number, on a copy of the
    // pool and with the RNG state restored afterwards, so nothing about the world changes.
    public static class FefForecast
    {
        private static System.Reflection.FieldInfo s_biome;
        private static System.Reflection.MethodInfo s_avail;
        private static System.Reflection.MethodInfo s_select;

        public static string NextWeather(out float seconds)
        {
            seconds = 0f;
            EnvMan em = EnvMan.instance;
            if (em == null || ZNet.instance == null) return null;
            if (s_biome == null)
            {
                s_biome = AccessTools.Field(typeof(EnvMan), "m_currentBiome");
                s_avail = AccessTools.Method(typeof(EnvMan), "GetAvailableEnvironments");
                s_select = AccessTools.Method(typeof(EnvMan), "SelectWeightedEnvironment");
            }
            if (s_biome == null || s_avail == null || s_select == null) return null;
            // Clamped to at least 1 so the division below never divides by zero.
            long period = System.Math.Max(1L, em.m_environmentDuration);
            double now = ZNet.instance.GetTimeSeconds();
            // Index of the next period. Example: period 666 s and now 2000 s gives segment 4,
            // which starts at 2664, so seconds = 664.
            long segment = (long)(now / period) + 1;
            seconds = (float)(segment * period - now);

            // The pool belongs to the biome the game currently holds, so the forecast covers that
            // biome, not wherever the player heads next.
            var pool = s_avail.Invoke(em, new object[] { s_biome.GetValue(em) }) as System.Collections.Generic.List<EnvEntry>;
            if (pool == null || pool.Count == 0) return null;
            // fresh copy per draw: the game's selector can reorder the list in place
            pool = new System.Collections.Generic.List<EnvEntry>(pool);
            // Saved first because InitState reseeds Unity's global RNG; the finally block puts it
            // back even if the draw throws.
            UnityEngine.Random.State old = UnityEngine.Random.state;
            try
            {
                // Seeding with the segment index is what makes this draw repeat the game's choice
                // for that period.
                UnityEngine.Random.InitState((int)segment);
                var setup = s_select.Invoke(em, new object[] { pool });
                return setup == null ? null : (setup as EnvSetup)?.m_name;
            }
            finally { UnityEngine.Random.state = old; }
        }

        /// <summary>
        /// Order matters: "thunder" before "rain", "snowstorm" before "snow", "lightrain" before
        /// "rain", or the more specific names would never match.
        /// </summary>
        public static string Pretty(string env)
        {
            string n = (env ?? "").ToLowerInvariant();
            if (n.Contains("thunder")) return "a thunderstorm";
            if (n.Contains("snowstorm") || n.Contains("blizzard")) return "a blizzard";
            if (n.Contains("snow")) return "snow";
            if (n.Contains("ash")) return "ash rain";
            if (n.Contains("lightrain")) return "light rain";
            if (n.Contains("rain")) return "rain";
            if (n.Contains("mist") || n.Contains("fog")) return "mist";
            if (n.Contains("clear") || n.Contains("heath")) return "clear skies";
            // Unknown names are returned as given; null stays null.
            return env;
        }

        public static string Text()
        {
            string next = NextWeather(out float seconds);
            if (string.IsNullOrEmpty(next)) return null;
            string now = EnvMan.instance.GetCurrentEnvironment()?.m_name;
            string prettyNext = Pretty(next);
            // When the next period maps to the same wording as now, no countdown is shown.
            if (now != null && Pretty(now) == prettyNext) return "Weather: " + prettyNext + " holds";
            // Rounded up with a floor of one minute, so 30 s reads "1 min" and 61 s reads "2 min".
            int minutes = Mathf.Max(1, Mathf.CeilToInt(seconds / 60f));
            return "Weather: " + prettyNext + " in " + minutes + " min";
        }
    }

    // Criminal — Second-Story Work: a coin stash is tucked into a loot chest, a third of the
    // time, the first time you open it (kept on the ZDO per player).
    [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
    public static class FefCriminal_Open_Patch
    {
        private static void Postfix(Container __instance, bool granted)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (!granted || p == null || !FairyBackgrounds.Is(p, "Criminal")) return;
                // only chests that carry loot — a default item list
                if (__instance.m_defaultItems == null || __instance.m_defaultItems.m_drops == null || __instance.m_defaultItems.m_drops.Count == 0) return;
                ZNetView nv = __instance.m_nview;
                // Only the ZDO owner writes the mark, so the flag and the added coins come from
                // one client.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                string key = "fef_crim_" + p.GetPlayerID();
                // The mark is set before the roll, so a failed one-in-three roll still uses up
                // this chest for this player.
                if (nv.GetZDO().GetBool(key, false)) return;
                nv.GetZDO().Set(key, true);
                if (UnityEngine.Random.value >= 1f / 3f) return;
                GameObject coins = ObjectDB.instance?.GetItemPrefab("Coins");
                if (coins == null) return;
                // Range with int arguments excludes the upper bound, so this yields 10 to 30
                // coins.
                int amount = UnityEngine.Random.Range(10, 31);
                if (__instance.GetInventory().AddItem(coins, amount)) p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Second-Story Work: " + amount + " coins tucked away at the bottom."));
            }
            catch (Exception ex) { FefBgLog.Once("criminal", ex); }
        }
    }

    // Acolyte — the guardian power's cooldown is 20% swifter (knowledge of the ancestors
    // smooths the call): trimmed only when the activation actually started the cooldown
    [HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
    public static class FefAcolyte_GuardianPower_Patch
    {
        /// <summary>
        /// The cooldown before activation; a zero or negative value means the power was ready.
        /// </summary>
        private static void Prefix(Player __instance, out float __state) { __state = __instance.m_guardianPowerCooldown; }
        private static void Postfix(Player __instance, float __state)
        {
            // Trimmed only when the call moved the cooldown from ready to running, so a refused
            // activation, or one already on cooldown, is never shortened again.
            if (__state <= 0f && __instance.m_guardianPowerCooldown > 0f && FairyBackgrounds.Is(__instance, "Acolyte"))
                __instance.m_guardianPowerCooldown *= 0.8f;
        }
    }

    // Charlatan — Slippery Feet: once a pursuer has lost track of you, it forgets you faster
    // (an extra tick is added to its time since it last sensed you).
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    public static class FefCharlatan_Chase_Patch
    {
        private static void Postfix(MonsterAI __instance, float dt)
        {
            if (!(__instance.m_targetCreature is Player p)) return;
            // With the target still sensed the timer stays near zero; the 1.5 × dt margin absorbs
            // one frame's growth before the extra tick starts.
            if (__instance.m_timeSinceSensedTargetCreature <= dt * 1.5f) return; // not the lose-sight branch
            if (FairyBackgrounds.Is(p, "Charlatan"))
                __instance.m_timeSinceSensedTargetCreature += dt;
        }
    }

    // Perform: a dance that makes Rested last 20% longer for nearby players
    public static class FefPerform
    {
        public const float Cooldown = 300f;
        public const float Range = 15f;

        /// <summary>
        /// Rested effects that start before this time also get the boost, so one arriving after the
        /// dance is still covered.
        /// </summary>
        private static float s_boostUntil;
        /// <summary>
        /// The last boosted instance, so the same effect is never stretched twice.
        /// </summary>
        private static StatusEffect s_boosted;

        public static void Start(Player p)
        {
            if (FefAbilityCd.Remaining("B:Perform") > 0f) { p.Message(MessageHud.MessageType.Center, FefLoc.L("The crowd needs a breather (" + Mathf.CeilToInt(FefAbilityCd.Remaining("B:Perform")) + " s).")); return; }

            if (!p.StartEmote("dance", false))
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("You can't perform right now."));
                return;
            }
            // The slot is set only around Started so the cooldown lands under "B:Perform" and
            // later calls are not tagged with it.
            FefAbilityCd.Slot = "B:Perform"; FefAbilityCd.Started(Cooldown); FefAbilityCd.Slot = null;

            // Target 0 sends it to every peer; the performer's own copy is dropped in OnPerform.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, "FEF_Perform", p.transform.position, p.GetPlayerName());
            FairyJournal.Log(p, "Performed for a crowd");
        }

        public static void RegisterRpc()
        {
            ZRoutedRpc.instance?.Register<Vector3, string>("FEF_Perform", OnPerform);
        }

        private static void OnPerform(long sender, Vector3 pos, string who)
        {
            Player me = Player.m_localPlayer;
            // The performer gains nothing from their own dance.
            if (me == null || sender == ZNet.GetUID()) return;
            if (Vector3.Distance(me.transform.position, pos) > Range) return;
            // A ten-minute window in which any newly added Rested is stretched too.
            s_boostUntil = Time.time + 600f;
            var se = me.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);
            if (se != null) Boost(se);
            me.Message(MessageHud.MessageType.TopLeft, FefLoc.L(who + "'s performance lifts your spirits: Rested lasts 20% longer."));
        }

        public static void Boost(StatusEffect se)
        {
            if (se == null || se == s_boosted) return;
            s_boosted = se;
            // 20% longer: a 600 s Rested becomes 720 s.
            se.m_ttl *= 1.2f;
        }

        public static void OnRestedAdded(Player p, StatusEffect se)
        {
            if (p == Player.m_localPlayer && Time.time < s_boostUntil) Boost(se);
        }

        /// <summary>
        /// Sender -1 never equals a real UID, so the local player is not filtered out.
        /// </summary>
        public static void DebugReceive(Vector3 pos, string who) { OnPerform(-1, pos, who); }
    }

    /// <summary>
    /// Pinned to this overload's parameter list so Harmony patches the hash-based AddStatusEffect.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    public static class FefPerform_Rested_Patch
    {
        private static void Postfix(SEMan __instance, int nameHash, StatusEffect __result)
        {
            if (__result == null || nameHash != SEMan.s_statusEffectRested) return;
            if (__instance.m_character is Player p) FefPerform.OnRestedAdded(p, __result);
        }
    }

    /// <summary>
    /// The RPC is registered after ZRoutedRpc exists for the session.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    public static class FefBackgroundFeatures_GameStart_Patch { private static void Postfix() { FefPerform.RegisterRpc(); } }
}
