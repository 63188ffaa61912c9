/*
 * Draws the spell quickbar, rules meters and ability tiles beside the vanilla hotkey bar, and
 * implements the Druidcraft, Faerie Fire and Enlarge/Reduce casts, the targeting and movement
 * helpers they use, and a cantrip cooldown ledger. OnGUI decides what to draw and hands the
 * known-spell list to the quickbar, rules-HUD and tile methods. Each of those calls
 * RefreshHotkeyBarAnchor first and positions itself from the bar's cached corner values, so the
 * three layouts must keep the same offsets to line up. Casts pass through TryStartCantripCooldown
 * or SpellReady, which read and write the per-ability ready time and total wait.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Splatform;
using Jotunn.Extensions;
using Jotunn.Entities;
using Jotunn.Managers;

namespace FairyRace
{
    public partial class FairyTraits : MonoBehaviour
    {
        /// <summary>
        /// Returns at once for a zero or negative fraction. With the radial material, the fraction
        /// goes in as _FillAmount; without it, a flat dark tint covers the whole rect. The seconds
        /// are rounded up, so 2.3 s left prints "3".
        /// </summary>
        private static void DrawCooldownOverlay(Rect rect, float fraction, float remainingSeconds)
        {
            if (fraction <= 0f) return;
            Material radial = GetCooldownRadialMaterial();
            if (radial != null)
            {
                radial.SetFloat("_FillAmount", fraction);
                Graphics.DrawTexture(rect, Texture2D.whiteTexture, radial);
            }
            else
            {
                // GUI.color is shared GUI state, so it is restored to keep the tint off every
                // later GUI draw.
                Color prev = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, ReduceMultiplier);
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = prev;
            }
            // The label style is built once, on the first overlay drawn inside a GUI call, and
            // then reused.
            if (s_cooldownTextStyle == null)
            {
                s_cooldownTextStyle = new GUIStyle(GUI.skin.label);
                s_cooldownTextStyle.alignment = TextAnchor.MiddleCenter;
                s_cooldownTextStyle.fontStyle = FontStyle.Bold;
                s_cooldownTextStyle.normal.textColor = Color.white;
            }
            // Text height follows the rect: 42% of its height, never under 9. A 64 px rect gives
            // 27; a 16 px rect gives 7, raised to 9.
            s_cooldownTextStyle.fontSize = Mathf.Max(9, Mathf.RoundToInt(rect.height * 0.42f));
            GUI.Label(rect, FefLoc.L(Mathf.CeilToInt(remainingSeconds).ToString()), s_cooldownTextStyle);
        }

        /// <summary>
        /// Lays out one horizontal row: icon, then text. A missing icon leaves IconSize + 4 px of
        /// space, so text lines up across rows.
        /// </summary>
        private static void DrawSpellLine(string iconName, string text, GUIStyle textStyle, float cooldownFraction, float cooldownRemaining)
        {
            GUILayout.BeginHorizontal();
            Texture2D tex = GetIconTexture(iconName);
            if (tex != null)
            {
                GUILayout.Label(FefLoc.L(tex), GUILayout.Width(IconSize), GUILayout.Height(IconSize));
                if (cooldownFraction > 0f)
                {
                    // GetLastRect returns the rect of the layout element just drawn, so this must
                    // follow the icon label directly.
                    DrawCooldownOverlay(GUILayoutUtility.GetLastRect(), cooldownFraction, cooldownRemaining);
                }
            }
            else
            {
                GUILayout.Space(IconSize + 4f);
            }
            GUILayout.Label(FefLoc.L(text), textStyle);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Looks up the vanilla HotkeyBar while none is cached, at most once every 2 s of unscaled
        /// time, so the throttle works while game time is paused. Once found, the reference is kept
        /// and its corners are re-read on every call, so the HUD follows the bar if it moves or
        /// resizes. Callers must check s_hotkeyBarAnchorValid before using the other anchor fields.
        /// </summary>
        private static void RefreshHotkeyBarAnchor()
        {
            if (s_hotkeyBar == null)
            {
                if (Time.unscaledTime < s_nextHotkeyBarLookup) return;
                s_nextHotkeyBarLookup = Time.unscaledTime + 2f;
                // This scans the scene for the component, which is why it is throttled and not run
                // on every repaint.
                s_hotkeyBar = UnityEngine.Object.FindFirstObjectByType<HotkeyBar>();
                if (s_hotkeyBar == null)
                {
                    s_hotkeyBarAnchorValid = false;
                    return;
                }
            }
            RectTransform rt = s_hotkeyBar.transform as RectTransform;
            if (rt == null)
            {
                s_hotkeyBarAnchorValid = false;
                return;
            }
            // World corners: [0]=bottom-left [1]=top-left [2]=top-right.
            rt.GetWorldCorners(s_anchorCorners);
            // Callers treat these world values as screen pixels with Y up, and flip them with
            // Screen.height into GUI coordinates, whose Y runs down.
            s_hotkeyBarRightX = s_anchorCorners[2].x;
            s_hotkeyBarTopWorldY = s_anchorCorners[1].y;
            s_hotkeyBarBottomWorldY = s_anchorCorners[0].y;
            s_hotkeyBarAnchorValid = true;
        }

        /// <summary>
        /// The icon is inset by 8% of the width on every side and scaled to fit. A 50 px slot gives
        /// a 4 px pad and a 42 px inner square. The overlay covers only the inset icon. Without a
        /// texture only the empty box draws, even while cooling.
        /// </summary>
        private static void DrawQuickbarSlot(Rect rect, Texture2D tex, float cooldownFraction = 0f, float cooldownRemaining = 0f)
        {
            GUI.Box(rect, GUIContent.none, s_quickbarSlotStyle);
            if (tex != null)
            {
                float pad = rect.width * 0.08f;
                Rect inner = new Rect(rect.x + pad, rect.y + pad, rect.width - pad * 2f, rect.height - pad * 2f);
                GUI.DrawTexture(inner, tex, ScaleMode.ScaleToFit);
                if (cooldownFraction > 0f)
                    DrawCooldownOverlay(inner, cooldownFraction, cooldownRemaining);
            }
        }

        /// <summary>
        /// Gives the quickbar one per-definition entry point to the sweep fraction, looked up by
        /// the spell's id.
        /// </summary>
        private float CooldownFractionFor(FairySpellDef def)
        {
            return GetCantripCooldownFraction(def.Id);
        }

        /// <summary>
        /// Rules meters (slot summary, resources, short-rest progress) below the
        /// vanilla hotkey bar. Skipped under FEF and when there's nothing to show.
        /// </summary>
        private void DrawRulesHud()
        {
            if (FefHotbar.On) return;
            RefreshHotkeyBarAnchor();
            if (!s_hotkeyBarAnchorValid) return;
            // Slot height is the bar's top minus its bottom. Under 4 px the bar is treated as not
            // laid out yet, and nothing draws.
            float slotPx = s_hotkeyBarTopWorldY - s_hotkeyBarBottomWorldY;              // world == screen px
            if (slotPx < 4f) return;
            // Font is 30% of slot height, clamped to 14–40. A 64 px slot gives 19; a 40 px slot
            // gives 12, raised to 14.
            int fontPx = Mathf.Clamp(Mathf.RoundToInt(slotPx * 0.3f), 14, 40);
            string visible = FifthEd.SlotSummary(_player, compact: true);
            string resources = FifthEd.ResourceSummary(_player);
            // Three spaces go in only between non-empty parts, so an empty slot summary with
            // resources "X" yields just "X".
            if (resources.Length > 0) visible = visible + (visible.Length > 0 ? "   " : "") + resources;
            FifthEdRestTracker tracker = _player.GetComponent<FifthEdRestTracker>();
            if (tracker != null && tracker.ShortRestProgress > 0f)
                visible += (visible.Length > 0 ? "   " : "") + "Short rest " + Mathf.RoundToInt(tracker.ShortRestProgress * 100f) + "%";
            if (visible.Length == 0) return;
            // The meters start 16 px right of the bar's right edge, the same x as the
            // selected-spell slot.
            float top = s_hotkeyBarRightX + 16f;
            // Converts the bar's top to GUI Y, then moves down one slot plus 4 px. With a 1080 px
            // screen, top 100 and a 64 px slot: 1080 − 100 + 64 + 4 = 1048.
            float screenY = Screen.height - s_hotkeyBarTopWorldY + slotPx + 4f;
            // Under a boss bar the meters move down, clear of it.
            if (EnemyHud.instance != null && EnemyHud.instance.GetActiveBoss() != null)
                screenY += fontPx * 3.6f;
            // The 1600 px width leaves room for a long line; the height is 1.6× the font size.
            FifthEdHud.DrawShadowed(
                new Rect(top, screenY, 1600f, fontPx * 1.6f), visible,
                fontPx);
        }

        /// <summary>
        /// Spell quickbar: the selected spell's icon right of the vanilla hotkey
        /// bar, the next spells in a small stack beside it, and the rules meters.
        /// </summary>
        private void DrawSpellQuickbar(List<FairySpellDef> known)
        {
            // OnGUI calls this only with a non-empty list and an index already clamped to Count −
            // 1. The Max with 0 covers a negative index. The main cell is one slot square, its top
            // aligned with the bar's top.
            RefreshHotkeyBarAnchor();
            if (!s_hotkeyBarAnchorValid) return;
            float slotPx = s_hotkeyBarTopWorldY - s_hotkeyBarBottomWorldY;
            if (slotPx < 4f) return;
            float screenY = Screen.height - s_hotkeyBarTopWorldY;
            float cell = slotPx;
            // Two stack cells plus their 8 px gap fill one slot height. A 64 px slot gives (64 −
            // 8) × 0.5 = 28, and 28 + 8 + 28 = 64.
            float stackCell = (cell - 8f) * 0.5f;
            float x = s_hotkeyBarRightX + 16f;
            int index = Mathf.Max(_spellCycleIndex, 0);
            DrawQuickbarSlot(new Rect(x, screenY, cell, cell), GetIconTexture(known[index].IconName), CooldownFractionFor(known[index]), GetCantripCooldownRemaining(known[index].Id));
            // The rules meters are drawn from here when spells are known; OnGUI draws them
            // directly when none are.
            DrawRulesHud();
            // Next-up spells ride a small vertical stack past the selected slot.
            if (known.Count > 1)
            {
                float stackX = x + cell + 8f;
                // Shows at most the next two spells after the selected one, wrapping with modulo.
                // Three spells at index 2 show 0 then 1. Two spells at index 1 show only 0.
                int stackCount = Mathf.Min(2, known.Count - 1);
                for (int k = 0; k < stackCount; k++)
                {
                    int i = (index + 1 + k) % known.Count;
                    DrawQuickbarSlot(new Rect(stackX, screenY + k * (stackCell + 8f), stackCell, stackCell), GetIconTexture(known[i].IconName), CooldownFractionFor(known[i]), GetCantripCooldownRemaining(known[i].Id));
                }
            }
        }

        /// <summary>
        /// Draws only for the local player and only outside clean-screen mode. Every event but
        /// Repaint returns at once, so each draw helper runs once per paint pass.
        /// </summary>
        private void OnGUI()
        {
            if (_player == null || _player != Player.m_localPlayer || FefTrailerRec.CleanScreen) return;
            Event e = Event.current;
            if (e == null || e.type != EventType.Repaint) return;

            List<FairySpellDef> known = HudKnownSpells();
            if (known.Count == 0)
            {
                // The rules HUD and the ability tiles still show with no spell known.
                DrawRulesHud();
                DrawAbilityTilesAtBar(0);
                return;
            }
            // Clamps a stale index after the known list shrinks, keeping known[index] in range for
            // the quickbar.
            if (_spellCycleIndex >= known.Count) _spellCycleIndex = known.Count - 1;

            // The spell HUD styles are prepared before the quickbar and picker draw.
            EnsureSpellHudStyles();

            // Quickbar slot art beside the vanilla row, aligned with its top.
            if (known.Count > 0 && !FefHotbar.On) DrawSpellQuickbar(known);
            // The count tells the tile row how far right the quickbar and its stack reach.
            DrawAbilityTilesAtBar(known.Count);
            if (SpellPickerOpen) DrawSpellPicker(known);
        }

        /// <summary>
        /// The ability tiles ride the vanilla hotbar, starting right past the
        /// spell quickbar and its stack.
        /// </summary>
        private void DrawAbilityTilesAtBar(int knownCount)
        {
            // A null ShowTiles setting counts as on; only an explicit false hides the tiles.
            if (FefAbilityCd.ShowTiles != null && !FefAbilityCd.ShowTiles.Value) return;
            if (FefHotbar.On) return;
            RefreshHotkeyBarAnchor();
            if (!s_hotkeyBarAnchorValid) return;
            float slotPx = s_hotkeyBarTopWorldY - s_hotkeyBarBottomWorldY;
            if (slotPx < 4f) return;
            // Mirrors the quickbar layout: 16 px past the bar, then past the main cell and 8 px if
            // any spell is known, then past the stack column and 8 px if more than one is. A 64 px
            // slot with three spells gives R + 16 + 72 + 36, plus the gap: R + 132.
            float stackCell = (slotPx - 8f) * 0.5f;
            float left = s_hotkeyBarRightX + 16f;
            if (knownCount > 0) left += slotPx + 8f;
            if (knownCount > 1) left += stackCell + 8f;
            float gap = 8f; // one step between the spell stack and the tiles
            // Tiles align with the bar's top and are one slot tall.
            DrawAbilityTiles(left + gap, Screen.height - s_hotkeyBarTopWorldY, slotPx);
        }

        /// <summary>
        /// A linear scan returns the first definition whose Id matches, or null; callers must
        /// handle null.
        /// </summary>
        private static FairySpellDef FindSpellDef(FairyAbility ability)
        {
            foreach (FairySpellDef def in FairySpellDefs.All)
            {
                if (def.Id == ability) return def;
            }
            return null;
        }

        public static Sprite IconSpriteFor(string iconName) { return GetIconSprite(iconName); }

        // Prefers the embedded spell icons; falls back to the FairyVfx bundle.
        // Results are cached per icon name.
        private static Sprite GetIconSprite(string iconName)
        {
            // A null or empty name returns null without touching the cache.
            if (string.IsNullOrEmpty(iconName)) return null;
            // TryGetValue also succeeds for a cached null, so a name the bundle lacked is not
            // looked up again.
            if (s_iconSpriteCache.TryGetValue(iconName, out Sprite cached)) return cached;
            // An embedded name whose sprite comes back null falls through to the bundle.
            if (FairyEmbeddedIcons.Has(iconName))
            {
                Sprite own = FairyEmbeddedIcons.GetSprite(iconName);
                if (own != null)
                {
                    s_iconSpriteCache[iconName] = own;
                    return own;
                }
            }
            // Nothing is cached while the bundle is absent, so the lookup is retried after it
            // loads.
            if (FairyVfx.Bundle == null) return null;
            // AssetBundle.LoadAsset returns null for a missing asset, and that null is cached too.
            return s_iconSpriteCache[iconName] = FairyVfx.Bundle.LoadAsset<Sprite>(iconName);
        }

        /// <summary>
        /// Builds a fresh status-effect instance on each call, named after the ability and carrying
        /// the spell's name and description tokens, icon and duration, then adds it to the player.
        /// No player, or no definition for the ability, means no effect.
        /// </summary>
        private void ApplyTimedBuffVisual(FairyAbility ability, float duration)
        {
            if (_player == null) return;
            FairySpellDef def = FindSpellDef(ability);
            if (def == null) return;

            SE_FairySpellBuff se = ScriptableObject.CreateInstance<SE_FairySpellBuff>();
            se.name = "SE_FairySpellBuff_" + ability.ToString();
            se.m_name = def.DisplayNameToken;
            se.m_tooltip = def.DescriptionToken;
            se.m_icon = GetIconSprite(def.IconName);
            se.m_ttl = duration;
            _player.GetSEMan()?.AddStatusEffect(se, true, 1, 0f, 0);
        }

        public static bool DruidcraftShouldSnuff(float now, float lastLightTime) {
            // True only when a light is on record (−1 marks none) and at most 20 s have passed,
            // inclusive. With lastLightTime 100: now 115 gives true, now 121 false, and −1 always
            // gives false.
            return lastLightTime >= 0f && (now - lastLightTime) <= 20f;
        }

        public void CastDruidcraft()
        {
            // Wild shape blocks the cast first. The gate uses the spell's own cooldown, or the
            // fallback of 0 when none is declared.
            if (WildShapeBlocksCasting(_player)) return;
            if (!TryStartCantripCooldown(FairyAbility.Druidcraft, 0f)) return;

            Vector3 pos = _player.transform.position;
            // One object can own several colliders, so the sets keep each fire and pickable to one
            // visit.
            HashSet<Fireplace> seenFires = new HashSet<Fireplace>();
            HashSet<Pickable> seenPickables = new HashSet<Pickable>();
            List<ZDO> firesInRange = new List<ZDO>();
            foreach (Collider c in Physics.OverlapSphere(pos, 10f))
            {
                Component comp = c;
                Fireplace fire = comp.GetComponentInParent<Fireplace>();
                if (fire != null && !seenFires.Contains(fire) && fire.m_nview != null && fire.m_nview.IsValid())
                {
                    seenFires.Add(fire);
                    firesInRange.Add(fire.m_nview.GetZDO());
                }

                Pickable fruit = comp.GetComponentInParent<Pickable>();
                if (fruit != null && !seenPickables.Contains(fruit) && fruit.m_nview != null && fruit.m_nview.IsValid())
                {
                    seenPickables.Add(fruit);

                    ZDO pickZdo = fruit.m_nview.GetZDO();
                    // Pickables in the 10 m sphere are reset to unpicked at once, fire or no fire.
                    pickZdo.Set("picked", false);
                }
            }

            if (firesInRange.Count > 0)
            {
                // One decision covers every fire in range: all are snuffed, or all are lit.
                bool snuff = DruidcraftShouldSnuff(Time.time, LastDruidcraftLightTime);

                foreach (ZDO fireZdo in firesInRange)
                {
                    // Snuffing sets fuel to 0. Lighting raises fuel to at least 1 and keeps any
                    // larger amount: 0 becomes 1, 3.5 stays 3.5.
                    fireZdo.Set("fuel", snuff ? 0f : Mathf.Max(1f, fireZdo.GetFloat("fuel", 0f)));
                }

                // Only a cast that finds fires moves the timestamp. A snuff clears it, so the next
                // cast lights again. A cast with no fires leaves the 20 s window open.
                LastDruidcraftLightTime = snuff ? -1f : Time.time;
                LastDruidcraftFires = (snuff ? "snuffed " : "lit ") + firesInRange.Count;
                _player.Message(
                    MessageHud.MessageType.TopLeft,
                    FefLoc.L((snuff
                        ? "Druidcraft snuffs "
                        : "Druidcraft lights ") + firesInRange.Count + (firesInRange.Count == 1 ? " fire" : " fires") + (snuff ? "" : " (cast again within " + 20 + "s to snuff them)")));
            }
            else
            {
                LastDruidcraftFires = "none";
            }

            // Report the current environment.
            EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
            ((Character)_player).Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_weather_reads: " + env.m_name));
        }

        /// <summary>
        /// Order matters: the unlock check comes first, then targets are gathered, and eitr is
        /// spent only when at least one target exists, so an empty cast costs nothing. Targets are
        /// non-player characters within 15 m of the eye whose centre lies within 45° of the look
        /// direction. Each one rolls a DEX save and, on a failure, gains the effect and an outline.
        /// </summary>
        public void CastFaerieFire()
        {
            if (WildShapeBlocksCasting(_player)) return;
            if (!CheckSpellUnlocked(FairyAbility.FaerieFire, "Faerie Fire")) return;
            Vector3 origin = _player.GetEyePoint();
            Vector3 lookDir = _player.GetLookDir();

            List<Character> targets = new List<Character>();
            HashSet<Character> inspected = new HashSet<Character>();
            foreach (Collider c in Physics.OverlapSphere(origin, 15f))
            {
                Character ch = c.GetComponentInParent<Character>();
                // IsPlayer excludes every player, not just the caster; the set keeps
                // multi-collider characters to one entry.
                if (ch == null || ch == _player || ch.IsPlayer() || inspected.Contains(ch)) continue;
                inspected.Add(ch);

                Vector3 toTarget = (ch.GetCenterPoint() - origin).normalized;
                if (Vector3.Angle(lookDir, toTarget) > 45f) continue;

                targets.Add(ch);
            }

            if (targets.Count == 0)
            {
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("Faerie Fire: nothing in front of you to outline"));
                return;
            }

            // A false result ends the cast before any save or effect.
            if (!TrySpend(FairyAbility.FaerieFire, FaerieFireEitr)) return;

            int saved = 0;
            foreach (Character target in targets)
            {
                if (FefSaves.SpellSave(target, Abil.DEX, null))
                {
                    saved++;
                    continue;
                }
                StatusEffect se = target.GetSEMan().AddStatusEffect(StringExtensionMethods.GetStableHashCode("SE_FaerieFire"), false, 0, 0f, -1);
                // The effect's lifetime is set to 30 s on the returned instance. When that
                // instance is null the outline still spawns.
                if (se != null) se.m_ttl = 30f;
                FairyVfx.SpawnOutline(target);
            }

            // With four targets and one save, this reads "outlines 3 creatures (1 saved)".
            _player.Message(MessageHud.MessageType.Center,
                FefLoc.L("Faerie Fire outlines " + (targets.Count - saved) + ((targets.Count - saved) == 1 ? " creature" : " creatures") + (saved > 0 ? " (" + saved + " saved)" : "")));
        }

        /// <summary>
        /// Passes during a free cast or when the spell is known. Otherwise it reports why and
        /// returns false: an unlock level of int.MaxValue means the race or class never gets the
        /// spell; any other value is the level to reach.
        /// </summary>
        private bool CheckSpellUnlocked(FairyAbility ability, string displayName)
        {
            // A free cast (a scroll read) needs no race or class.
            if (FreeCastInProgress || SpellAccess.Knows(_player, ability)) return true;
            int level = SpellAccess.UnlockLevel(_player, ability);
            _player.Message(MessageHud.MessageType.Center,
                level == int.MaxValue
                    ? FefLoc.L(displayName + " isn't available to your race or class.")
                    : FefLoc.L(displayName + " unlocks at character level " + level + "."));
            return false;
        }

        /// <summary>
        /// Works as a toggle. If already enlarged or reduced, any call returns to normal size
        /// whatever the argument, with no unlock check or cost. Otherwise it checks the unlock and
        /// spends 30 before resizing, and it sets at most one of the two flags.
        /// </summary>
        public void ToggleEnlarge(bool enlarge)
        {
            if (WildShapeBlocksCasting(_player)) return;
            if (Enlarged || Reduced)
            {
                SetScale(1f);
                Enlarged = Reduced = false;
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_normal_size"));
                return;
            }

            if (!CheckSpellUnlocked(FairyAbility.EnlargeReduce, "Enlarge/Reduce")) return;
            if (!TrySpend(FairyAbility.EnlargeReduce, 30f)) return;

            if (enlarge)
            {
                Enlarged = true;
                SetScale(EnlargeMultiplier);
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_enlarged"));
            }
            else
            {
                Reduced = true;
                SetScale(ReduceMultiplier);
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_reduced"));
            }
        }

        /// <summary>
        /// Target scale is race base × multiplier × race height factor. Base 1, multiplier 1.5 and
        /// height 0.9 give 1.35. Multiplier 1 therefore still includes the race sizing.
        /// </summary>
        private void SetScale(float multiplier)
        {
            // The race height factor multiplies in over the base scale.
            float faerie = FefRaceShape.HeightFor(_player);
            float target = RaceBaseScale() * multiplier * faerie;
            FefRaceShape.NoteApplied(_player, faerie);
            CurrentScale = target;
            Transform visual = _player.transform.Find("Visual");
            if (visual != null) visual.localScale = Vector3.one * target;

            CapsuleCollider col = _player.m_collider;
            if (col != null)
            {
                // The collider scales from fixed values, and its centre sits at half the height so
                // its bottom stays at the transform origin.
                col.height = 1.8f * target;
                col.radius = 0.3f * target;
                col.center = new Vector3(0f, col.height * 0.5f, 0f);
            }

            if (_player.m_eye != null)
            {
                _player.m_eye.localPosition = new Vector3(0f, 1.6f * target, 0f);
            }
        }

        private float RaceBaseScale()
        {
            // Fairies use the small baseline; other races use their definition's multiplier, or 1
            // when none is found.
            if (Race.IsFairy(_player)) return FairySmallBaseline;
            RaceDef def = RaceDefs.Get(Race.Get(_player));
            return def != null ? def.ScaleMultiplier : 1f;
        }

        // ---- spell casting ----

        internal static bool Charmable(Character c, CreatureType? only)
        {
            // No players, dead, tamed, bosses, player-faction creatures or summons;
            // optionally only creatures of the given type.
            if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || c.IsBoss()) return false;
            if (c.m_faction == Character.Faction.Players) return false;
            if (FefSummons.IsSummon(c)) return false;
            // With a type filter, a creature that has no FefCreatures record compares null against
            // the filter and is rejected.
            if (only.HasValue && FefCreatures.Of(c)?.Type != only.Value) return false;
            return true;
        }

        // Best-aligned character in the look cone that passes the filter.
        internal Character FindInCone(float range, float coneDegrees, Func<Character, bool> ok)
        {
            Vector3 origin = _player.GetEyePoint();
            Vector3 lookDir = _player.GetLookDir();
            HashSet<Character> seen = new HashSet<Character>();
            Character best = null;
            float bestDot = -1f;
            foreach (Collider c in Physics.OverlapSphere(origin, range))
            {
                Character ch = c.GetComponentInParent<Character>();
                // HashSet.Add returns false for a repeat, so one test both skips duplicates and
                // records the character. The filter runs before the angle test.
                if (ch == null || ch == _player || !seen.Add(ch) || !ok(ch)) continue;
                Vector3 dir = (ch.GetCenterPoint() - origin).normalized;
                if (Vector3.Angle(lookDir, dir) > coneDegrees) continue;
                // Picks the highest dot, meaning the smallest angle to the look direction, not the
                // nearest body. The −1 start lets any character in the cone win. Returns null when
                // none qualifies.
                float dot = Vector3.Dot(lookDir, dir);
                if (dot > bestDot) { bestDot = dot; best = ch; }
            }
            return best;
        }

        /// <summary>
        /// Chooses by alignment, like FindInCone; distance counts only through the sphere range.
        /// Players are skipped unless includePlayers is set.
        /// </summary>
        private Character FindNearestInCone(float range, float coneDegrees, bool includePlayers = false)
        {
            Vector3 origin = _player.GetEyePoint();
            Vector3 lookDir = _player.GetLookDir();
            HashSet<Character> inspected = new HashSet<Character>();
            Character best = null;
            float bestDot = -1f;
            foreach (Collider c in Physics.OverlapSphere(origin, range))
            {
                Character ch = c.GetComponentInParent<Character>();
                if (ch == null || ch == _player || inspected.Contains(ch)) continue;
                inspected.Add(ch);
                if (!includePlayers && ch.IsPlayer()) continue;
                Vector3 dir = (ch.GetCenterPoint() - origin).normalized;
                if (Vector3.Angle(lookDir, dir) > coneDegrees) continue;
                float dot = Vector3.Dot(lookDir, dir);
                if (dot > bestDot) { bestDot = dot; best = ch; }
            }
            return best;
        }

        /// <summary>
        /// Picks the other player within range (measured between positions) whose direction from
        /// the eye has a dot above 0.6, about 53°, taking the best-aligned one. Falls back to the
        /// caster.
        /// </summary>
        private Player FindAllyInFrontOrSelf(float range)
        {
            Vector3 origin = _player.GetEyePoint();
            Vector3 lookDir = _player.GetLookDir();
            Player best = null;
            float bestDot = 0.6f; // must be reasonably ahead
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == _player) continue;
                if (Vector3.Distance(p.transform.position, _player.transform.position) > range) continue;
                Vector3 dir = (p.transform.position - origin).normalized;
                float dot = Vector3.Dot(lookDir, dir);
                if (dot > bestDot) { bestDot = dot; best = p; }
            }
            return best != null ? best : _player;
        }

        /// <summary>
        /// The push points along the full offset from caster to target, vertical part included,
        /// plus the separate upward force. A target without a Rigidbody is not pushed.
        /// </summary>
        private void PushAwayFromCaster(Character target, float horizontalForce, float upForce)
        {
            Rigidbody rb = target.GetComponent<Rigidbody>();
            if (rb == null) return;
            Vector3 dir = (target.transform.position - _player.transform.position).normalized;
            FefForcedMove.Push(rb, dir * horizontalForce + Vector3.up * upForce);
        }

        private void FireSpellProjectile(float speed, float lifetime, float hitRadius, float visualScale, Color tint, HitData.DamageTypes damage, Action<Character> onHitCharacter = null, float pushForce = 0f, float staggerMultiplier = 1f, string spriteKey = null)
        {
            // The projectile spawns 3 m ahead of the eye and flies along the look direction, with
            // the caster passed as its owner.
            Vector3 spawnPos = _player.GetEyePoint() + _player.GetLookDir() * 3f;
            Vector3 forward = _player.GetLookDir();
            FairySpellProjectile.Spawn(spawnPos, forward, speed, lifetime, hitRadius, visualScale, tint, damage, _player, onHitCharacter, pushForce, staggerMultiplier, spriteKey);
        }

        private void TeleportSelfForward(float range, string messageToken)
        {
            Vector3 origin = _player.GetEyePoint();
            Vector3 forward = _player.GetLookDir();
            float dist = range;
            RaycastHit hit;
            // On a hit the caster stops 0.5 m short of it, never closer than 0.5 m from the eye.
            // With range 10 and a hit at 4 the move is 3.5; a hit at 0.7 gives 0.5.
            if (Physics.Raycast(origin, forward, out hit, range))
            {
                dist = Mathf.Max(0.5f, hit.distance - 0.5f);
            }
            Vector3 dest = origin + forward * dist;

            // The Rigidbody is read through a reflected field; when the field or body is missing,
            // only the transform moves.
            Rigidbody body = CharacterBodyField?.GetValue(_player) as Rigidbody;
            if (body != null)
            {
                // Setting the body as well as the transform keeps the physics body in step with
                // the new position.
                body.position = dest;
                body.rotation = _player.transform.rotation;
            }

            _player.transform.SetPositionAndRotation(dest, _player.transform.rotation);
            // Zeroing velocity stops carried momentum after the jump.
            _player.SetVelocity(Vector3.zero);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L(messageToken));
        }

        #region Cooldown ledger (behavioral + HUD, one dict each)

        /// <summary>
        /// Effective behavioral cooldown for a cantrip: the spell's own time, or the
        /// caller's fallback where none is declared; Spellshaper applies x0.7.
        /// </summary>
        public float CantripCooldownFor(FairyAbility ability, float fallback)
        {
            // Computes the same wait TryStartCantripCooldown would start, without starting it. A
            // spell with no cooldown, fallback 6 and Spellshaper gives 6 × FairySmallBaseline.
            float cd = SpellCooldown(ability);
            if (cd <= 0f) cd = fallback;
            if (FeatsExtra.Has(_player, FairyFeat.Spellshaper)) cd *= FairySmallBaseline;
            return cd;
        }

        /// <summary>
        /// The single gate + cooldown start for enrolled cantrips. False = gated;
        /// during a free cast it neither gates nor starts the cooldown.
        /// </summary>
        internal bool TryStartCantripCooldown(FairyAbility ability, float cooldown)
        {
            // The readiness check comes before the Quickened test, so Quickened skips the new wait
            // but cannot bypass one already running.
            if (FreeCastInProgress) return true;
            if (!SpellReady(ability)) return false;
            // Quickened metamagic: the cast starts no recast wait.
            if (FefClassFeatures.ArmedMeta == "Quickened") return true;
            float cd = SpellCooldown(ability);
            if (cd <= 0f) cd = cooldown;
            if (FeatsExtra.Has(_player, FairyFeat.Spellshaper)) cd *= FairySmallBaseline;
            // Stores the absolute ready time alongside the total, so the remaining fraction can be
            // worked out later.
            _cantripReadyAt[ability] = Time.time + cd;
            _cantripCooldownTotal[ability] = cd;
            return true;
        }

        private bool SpellReady(FairyAbility ability)
        {
            // An ability with no entry reads as ready at time 0, so it is always ready.
            float readyAt = _cantripReadyAt.TryGetValue(ability, out float r) ? r : 0f;
            if (Time.time >= readyAt) return true;
            // The recharge message repeats at most every 0.75 s. With 1.2 s left it reads "(2s)".
            if (Time.time >= _nextCooldownMessage)
            {
                _nextCooldownMessage = Time.time + 0.75f;
                _player.Message(MessageHud.MessageType.TopLeft, FefLoc.L(SpellDisplayName(ability) + " is recharging (" + Mathf.CeilToInt(readyAt - Time.time) + "s)"));
            }
            return false;
        }

        /// <summary>Test hook: clear one ability's wait.</summary>
        public void ResetSpellCooldownForTest(FairyAbility ability) => _cantripReadyAt.Remove(ability);

        /// <summary>
        /// Unlike TryStartCantripCooldown, this checks no readiness, uses no fallback and applies
        /// no Spellshaper reduction.
        /// </summary>
        private void StartSpellCooldown(FairyAbility ability)
        {
            float cd = SpellCooldown(ability);
            // A zero cooldown writes nothing, so that ability never shows a sweep; nor does a
            // Quickened cast.
            if (cd <= 0f || FefClassFeatures.ArmedMeta == "Quickened") return;
            _cantripReadyAt[ability] = Time.time + cd;
            _cantripCooldownTotal[ability] = cd;
        }

        private static string SpellDisplayName(FairyAbility a)
        {
            foreach (FairySpellDef def in FairySpellDefs.All)
            {
                // Localizes the display token when Localization exists, otherwise uses the enum
                // name. An id with no definition also gives the enum name.
                if (def.Id == a) return Localization.instance != null ? Localization.instance.Localize(def.DisplayNameToken) : a.ToString();
            }
            return a.ToString();
        }

        /// <summary>
        /// Levelled spells recharge in at most 2 s; a zero cooldown stays zero.
        /// </summary>
        public static float SpellCooldown(FairyAbility a)
        {
            float c = SpellCooldownBase(a);
            // A base of 5 on a levelled spell gives 2 and 1.5 stays 1.5, while a level-0 spell
            // keeps its full base.
            if (SpellAccess.SpellLevel(a) > 0) c = Mathf.Min(c, 2f);
            return c;
        }

        #endregion
    }
}
