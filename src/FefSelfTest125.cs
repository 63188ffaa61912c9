/*
 * Runs the v125 in-game self-tests as one sequence of named steps. Each step passes its checks to
 * E, which throws to fail the step. Steps depend on earlier ones: objects spawned in one step are
 * stored in captured locals (goblin, other) and later steps read them and destroy them. DropCoins
 * changes the shared coin multiplier for each sampling pass and always restores it. The hotkey and
 * live-preview steps also change shared game state and put it back before their sequence ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;

namespace FairyRace
{
    /// v125 self-tests. The closed-map hotkeys defer to a focused text box: Minimap.InTextInput() and FefKeys both see a
    /// focused map label. Every condition has the expected cached hash. The bestiary coin tables are lowered and scale with
    /// the coin drop multiplier. A player owned by another peer gets its local-only components disabled but keeps its looks.
    /// The live preview skin color applies to the local player only.
    public static class FefSelfTest125
    {
        /// <summary>
        /// Throws with the given message when ok is false; throwing is how a step reports failure.
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Wraps the Steps sequence as an IEnumerator so the caller can drive it as a coroutine,
        /// yielding exactly what each Step call returns.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var s in Steps(player, Step, Log)) yield return s;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // ------------------------------------------------------------------ hotkeys defer to a focused text box
            yield return Step("v125 keys: not typing", () =>
            {
                // Baseline check: if Typing is already true here, the later check that the map
                // label turns it on would prove nothing.
                E(!FefKeys.Typing, "Typing true with no text box open");
            });

            yield return Step("v125 keys: open the map, focus the pin label", () =>
            {
                // Opens the large map and forces its focus flag to act like a focused pin label,
                // instead of typing into a real text box.
                Minimap.instance.SetMapMode(Minimap.MapMode.Large);
                Minimap.instance.m_wasFocused = true;
            });
            yield return Step("v125 keys: map label blocks hotkeys", () =>
            {
                bool textInput = Minimap.InTextInput();
                Log("  Minimap.InTextInput " + textInput + ", FefKeys.Typing " + FefKeys.Typing);
                // Checks the setup first, so a failure here means the simulated focus had no
                // effect rather than a fault in FefKeys.
                E(textInput, "Minimap.InTextInput() false - test setup didn't take");
                E(FefKeys.Typing, "FefKeys.Typing false while the map label has focus");
                // Even with Typing true, a hotkey query must report false, so L is tested through
                // FefKeys.Down.
                E(!FefKeys.Down(KeyCode.L), "FefKeys.Down(L) true while typing");
            });
            yield return Step("v125 keys: close the map", () =>
            {
                // Clears the forced focus before shrinking the map so the next step sees a closed
                // map with no focused label.
                Minimap.instance.m_wasFocused = false;
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            });
            yield return Step("v125 keys: map closed, not typing", () =>
            {
                E(!FefKeys.Typing, "Typing still true after closing the map");
            });

            // ------------------------------------------------------------------ condition hashes cached, same values
            yield return Step("v125 hashes cached and correct", () =>
            {
                foreach (Cond c in Enum.GetValues(typeof(Cond)))
                {
                    // The expected hash is rebuilt from the prefix plus the enum member's name,
                    // using the same stable hash as the game.
                    int expect = ("SE_FefCond_" + c).GetStableHashCode();
                    // HashOf is called twice, so both the first lookup and a repeated lookup must
                    // equal the freshly computed value.
                    E(FefCond.HashOf(c) == expect && FefCond.HashOf(c) == expect, "HashOf(" + c + ") wrong");
                }
                E(FefMonsterSE.Hash("Charmed") == "SE_FefMonCharmed".GetStableHashCode(), "FefMonsterSE.Hash wrong");
                Log("  " + Enum.GetValues(typeof(Cond)).Length + " condition hashes ok");
            });

            // ------------------------------------------------------------------ bestiary coin tables lowered
            GameObject goblin = null;
            yield return Step("v125 coins: spawn a bestiary Goblin", () =>
            {
                var def = FefBestiary.ById("Goblin");
                E(def != null, "no Goblin def");
                // Checks for exact drop-table strings, so changing a Goblin or Hobgoblin coin
                // entry means updating these literals.
                E(def.Drops.Contains("Coins:4:12:60"), "Goblin coin table not lowered: " + string.Join(",", def.Drops));
                E(FefBestiary.ById("Hobgoblin").Drops.Contains("Coins:6:18:60"), "Hobgoblin coin table not lowered");
                var prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
                E(prefab != null, "no prefab " + def.PrefabName);
                // Spawns 30 units in front of the player and 2 units up.
                Vector3 pos = player.transform.position + player.transform.forward * 30f + Vector3.up * 2f;
                goblin = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                var ch = goblin.GetComponent<Character>();
                // Fixes the level at 1 so the measured drops are not affected by a higher level.
                if (ch != null) ch.SetLevel(1);
            }, 0.5f);

            yield return Step("v125 coins: averages", () =>
            {
                // Assumes the spawn step ran and set goblin.
                var drop = goblin.GetComponent<CharacterDrop>();
                E(drop != null, "Goblin has no CharacterDrop");
                // Each DropCoins call sets its own multiplier and restores the previous one, so
                // the three passes do not affect each other.
                float kept = DropCoins(1f, ref drop);
                float half = DropCoins(0.5f, ref drop);
                float zero = DropCoins(0f, ref drop);
                Log("  Goblin coins per kill: x1 " + kept.ToString("0.00") + ", x0.5 " + half.ToString("0.00") + ", x0 " + zero.ToString("0.00") + " (expected 4.8 / 2.4 / 0)");
                // The windows leave room for random spread around the logged expectations: 4 to
                // 5.6 around 4.8, and 1.9 to 2.9 around 2.4. At zero the result must be exactly 0.
                E(kept > 4f && kept < 5.6f, "x1 average " + kept);
                E(half > 1.9f && half < 2.9f, "x0.5 average " + half);
                E(zero == 0f, "x0 still drops coins");
                // DropCoins has already restored the configured value by this point. The check
                // fails only when that value is exactly 1.
                E(Mathf.Approximately(FefBestiary.CoinDropMultiplier.Value, 0.5f) || FefBestiary.CoinDropMultiplier.Value != 1f, "CoinDropMultiplier is 1 (default should be 0.5)");
            });
            yield return Step("v125 coins: clean up", () =>
            {
                if (goblin != null)
                {
                    var znv = goblin.GetComponent<ZNetView>();
                    // Uses the networked destroy when the object has a valid ZNetView, and plain
                    // Unity destruction otherwise.
                    if (znv != null && znv.IsValid()) znv.Destroy(); else UnityEngine.Object.Destroy(goblin);
                }
            }, 0.3f);

            // ------------------------------------------------------------------ a remote player gets the local-only components disabled
            GameObject other = null;
            yield return Step("v125 remote player: spawn one owned by another peer", () =>
            {
                var hud = player.GetComponent<FefVisualsHud>();
                E(hud != null && hud.enabled, "local FefVisualsHud not enabled");
                var chips = player.GetComponent<FefHotbarHud>();
                E(chips != null && chips.enabled, "local FefHotbarHud not enabled");
                var prefab = ZNetScene.instance.GetPrefab("Player");
                E(prefab != null, "no Player prefab");
                // Resets the shared counter so the count read in the next step comes only from the
                // player spawned here.
                FefLocalOnly.LastDisabled = 0;
                other = UnityEngine.Object.Instantiate(prefab, player.transform.position + player.transform.right * 4f, Quaternion.identity);
                var znv = other.GetComponent<ZNetView>();
                E(znv != null && znv.IsValid(), "spawned player has no ZDO");
                // Gives the ZDO an owner id other than the local peer's, so the copy counts as
                // owned by another peer.
                znv.GetZDO().SetOwner(987654321L);
            }, 0.5f);
            yield return Step("v125 remote player: HUD components off, looks on", () =>
            {
                Log("  disabled " + FefLocalOnly.LastDisabled + " local-only components");
                // Requires at least 20 disabled components from the spawned copy.
                E(FefLocalOnly.LastDisabled >= 20, "only " + FefLocalOnly.LastDisabled + " components disabled");
                foreach (var t in new[] { typeof(FefVisualsHud), typeof(FefHotbarHud), typeof(FairyCharacterSheetGui), typeof(FairyTraits), typeof(FairyFlight) })
                {
                    var c = other.GetComponent(t) as UnityEngine.Behaviour;
                    E(c != null && !c.enabled, t.Name + " still enabled on a remote player");
                }
                // ...but what a remote player looks like is still applied.
                foreach (var t in new[] { typeof(FairyRaceLooks), typeof(FairyAppearance), typeof(RemoteWildShapePuppet), typeof(FifthEdDowned) })
                {
                    var c = other.GetComponent(t) as UnityEngine.Behaviour;
                    E(c != null && c.enabled, t.Name + " disabled on a remote player (it draws their looks)");
                }
                // FefLocalOnly is expected to remove itself from the object once it has done its
                // disabling.
                E(other.GetComponent<FefLocalOnly>() == null, "FefLocalOnly didn't remove itself");
                // ...and the local player's own are intact.
                E(player.GetComponent<FefVisualsHud>().enabled && player.GetComponent<FefHotbarHud>().enabled, "local player's HUD got disabled");
            });

            // ------------------------------------------------------------------ the custom-creature preview override is the local player's own
            yield return Step("v125 remote player: no shared preview tint", () =>
            {
                var remote = other.GetComponent<Player>();
                // Sets a magenta live-preview override. The local player must report it, and the
                // remote copy must not.
                PlayerAppearanceCustom.SetLiveSkinForTest(new Color(1f, 0f, 1f));
                try
                {
                    var mine = PlayerAppearanceCustom.GetSkinColor(player);
                    var theirs = PlayerAppearanceCustom.GetSkinColor(remote);
                    Log("  live preview: mine " + mine + ", remote " + theirs);
                    E(mine == new Color(1f, 0f, 1f), "local player doesn't get its own live preview");
                    E(theirs != new Color(1f, 0f, 1f), "remote player took the local live preview color");
                }
                finally
                {
                    // Clears the override in finally so a failed check does not leave the test
                    // color applied.
                    PlayerAppearanceCustom.SetLiveSkinForTest(null);
                }
            });

            yield return Step("v125 remote player: clean up", () =>
            {
                if (other != null)
                {
                    var znv = other.GetComponent<ZNetView>();
                    // Ownership was handed to another peer id during spawning, so it is claimed
                    // back before the networked destroy.
                    if (znv != null && znv.IsValid()) { znv.ClaimOwnership(); znv.Destroy(); } else UnityEngine.Object.Destroy(other);
                }
                // Confirms that spawning and destroying a second Player prefab did not replace
                // Player.m_localPlayer.
                E(Player.m_localPlayer == player, "local player changed");
            }, 0.5f);
        }

        /// <summary>GenerateDropList's coin count averaged over 2000 rolls at this multiplier.</summary>
        static float DropCoins(float mult, ref CharacterDrop drop)
        {
            // Saves the current multiplier so the finally block can restore it even if
            // GenerateDropList throws.
            float prev = FefBestiary.CoinDropMultiplier.Value;
            FefBestiary.CoinDropMultiplier.Value = mult;
            long sum = 0;
            try
            {
                // Rolls the drop list 2000 times, adding up the counts of items named "Coins".
                int n = 2000;
                for (int i = 0; i < n; i++)
                    foreach (var kv in drop.GenerateDropList())
                        if (kv.Key != null && kv.Key.name == "Coins") sum += kv.Value;
                // Divides as float so fractional averages survive; 9600 coins over 2000 rolls
                // gives 4.8.
                return sum / (float)n;
            }
            finally
            {
                // Restores the saved multiplier, so callers and later steps see the configured
                // value again.
                FefBestiary.CoinDropMultiplier.Value = prev;
            }
        }
    }
}
