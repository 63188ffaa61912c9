/*
 * Draws cooldown tiles beside the hotbar, tracks the single spell the player concentrates on and
 * tears it down, summons familiars and steeds, and copies Bless into the player's ZDO so other
 * clients can see it. It also holds the targeting, damage and projectile helpers that spell casts
 * use, plus the switch that routes an ability to its cast method. Most effects are stored as a
 * Time.time deadline: an effect is live while Time.time is below its field, and writing 0 ends it
 * at once. A cast calls AfterCast to record concentration. ConcentrationTick forgets a hold whose
 * effect has lapsed, ConcentrationCheck rolls a save on damage, and EndConcentration zeroes the
 * matching deadline.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;

namespace FairyRace;

public partial class FairyTraits : MonoBehaviour
{
    // Key and name styles, cached at configured size
    private static GUIStyle s_tileKey;
    private static GUIStyle s_tileName;
    private static GUIStyle s_tileState;
    /// <summary>
    /// Time.time before which MirrorBless returns at once, which limits ZDO writes to one pass per
    /// second.
    /// </summary>
    private float _nextBlessMirror;
    /// <summary>
    /// Each Until field is a Time.time deadline; the effect runs while Time.time is below it, and
    /// EndConcentration sets it to 0 to stop it early.
    /// </summary>
    private float _shieldUntil;
    private float _blurUntil;
    private float _stoneskinUntil;
    private float _hasteUntil;
    private float _flyUntil;
    private float _greaterInvisUntil;
    private float _blessUntil;
    private float _aidUntil;
    private float _shillelaghUntil;
    private float _smiteArmedUntil;
    private float _spiritGuardiansUntil;
    private float _spiritGuardiansNextTick;
    private float _callLightningUntil;
    private float _callLightningNextTick;
    private float _spiritualWeaponUntil;
    private float _spiritualWeaponNextTick;
    private float _moonbeamUntil;
    private float _moonbeamNextTick;
    private Vector3 _moonbeamPos;
    // Produce Flame holds (D&D: up to 10 minutes)
    public const float ProduceFlameHoldSeconds = 600f;
    public const float FireballRadius = 6f;

    // HUD styles
    private static GUIStyle s_wheelLabel, s_wheelTitle;

    private const string MoldEarthRaiseName = "FairyMoldEarthRaise";
    private const string MoldEarthDigName = "FairyMoldEarthDig";
    private static ObjectDB _moldEarthRegisteredFor;
    private static TerrainOp.Settings _moldEarthRaiseSettings;
    private static TerrainOp.Settings _moldEarthDigSettings;
    /// <summary>
    /// Player this component acts for; the cast helpers below dereference it without a null check,
    /// and only MirrorBless tests it first.
    /// </summary>
    private Player _player;
    public const float FaerieFireEitr = 40f;

    public const float EnlargeEitr = 30f;

    // size tuning
    public const float FairySmallBaseline = 0.7f;
    public const float EnlargeMultiplier  = 1.35f;
    public const float ReduceMultiplier   = 0.55f;
    public const float NormalMultiplier   = 1.0f;

    // ---------------- 5e portfolio ----------------
    // Cantrips cost no Eitr but start a 4s cooldown.
    private const float CantripCooldown = 4f;

    private const float BladeWardCooldown = 12f;
    private float _bladeWardExpiresAt;
    private float _mageArmorExpiresAt;
    private float _passWithoutTraceExpiresAt;
    private float _invisibleExpiresAt;
    private float _jumpBlessExpiresAt;
    private float _expeditiousExpiresAt;
    private float _longstriderExpiresAt;
    private float _featherFallExpiresAt;

    /// <summary>
    /// Starts at -1, and Time.time is never negative, so a now-before-this test reads false until
    /// something sets a real time.
    /// </summary>
    public float JumpLandingSafeUntil = -1f;

    private float _charmCleanupNextAt;

    static GUIStyle s_pickerCell, s_pickerCellSel, s_pickerHeader, s_pickerRowLabel, s_pickerTitle;

    private static bool s_pickerLatched;
    private const float PickerHoldSeconds = 0.30f;

    static GUIStyle s_spellHudBoxStyle, s_spellHudLineStyle, s_spellHudSelectedStyle, s_spellHudHeaderStyle;

    private const float IconSize = 18f;
    private static bool s_iconsUnavailableLogged;
    private const string GoodberrySpellIconName = "icon_spell_goodberry";

    private static Material s_cooldownRadialMat;
    private static bool s_cooldownRadialMatMissingLogged;

    public const float DruidcraftSnuffWindow = 20f;

    static GUIStyle s_cooldownTextStyle;

    static HotkeyBar s_hotkeyBar;
    static bool s_hotkeyBarAnchorValid;
    static float s_hotkeyBarRightX, s_hotkeyBarTopWorldY, s_hotkeyBarBottomWorldY;
    static float s_nextHotkeyBarLookup;
    static GUIStyle s_quickbarSlotStyle;

    private float _nextCooldownMessage;

    public const float SlotModeRecast = 2f;
    List<FairySpellDef> _hudKnown;
    float _hudKnownUntil;
    private const float MistyStepEitr = 15f;
    private const float PassWithoutTraceEitr = 20f;
    private const float SpeakWithAnimalsEitr = 10f;
    private const float InvisibilityEitr = 25f;
    private const float MageArmorEitr = 15f;
    private const float JumpEitr = 8f;
    private const float ExpeditiousRetreatEitr = 12f;
    private const float LongstriderEitr = 10f;
    private const float FeatherFallEitr = 8f;
    private const float CureWoundsEitr = 12f;
    private const float CureWoundsHeal = 30f;
    private const float GoodberrySpellEitr = 10f;
    private const int GoodberryCount = 4;
    private const float CharmPersonEitr = 25f;
    public static float TimeStopUntil;
    private static int s_weatherStep;
    public static int RegenerateTicksDone;

    // --- ability cooldown tiles ---

    private void DrawAbilityTiles(float x, float top, float barHeight)
    {
        // A null config entry counts as enabled; tiles are also hidden while the other hotbar is
        // on or while the inventory or map is open.
        if (FefAbilityCd.ShowTiles != null && !FefAbilityCd.ShowTiles.Value)
            return;
        if (FefHotbar.On)
            return;
        if (InventoryGui.IsVisible() || Minimap.IsOpen())
            return;

        FefAbilityCd.CheckOwner(_player);
        // Slot key to ability name for this player; an empty map means there are no tiles to draw.
        Dictionary<string, string> names = FefAbilityCd.Names(_player);
        if (names.Count == 0)
            return;

        // Two rows share the bar height with a 6 px gap. For barHeight 66: tileHeight 30,
        // tileWidth max(126, 150) = 150, fontSize round(12.6) = 13, inside the 11 to 28 clamp.
        float tileHeight = (barHeight - 6f) * 0.5f;
        float tileWidth = Mathf.Max(tileHeight * 4.2f, 150f);
        int fontSize = Mathf.Clamp(Mathf.RoundToInt(tileHeight * 0.42f), 11, 28);

        // All three styles are rebuilt together, only when the computed font size changes, so a
        // resized bar refreshes them; the state style copies the name style, then right-aligns it
        // and makes it bold.
        if (s_tileKey == null || s_tileKey.fontSize != fontSize)
        {
            Font font = FifthEdHud.ValheimFont();
            s_tileKey = new GUIStyle(GUI.skin.label)
            {
                fontSize = fontSize,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Clip
            };
            s_tileKey.normal.textColor = new Color(1f, 0.82f, 0.45f);
            s_tileName = new GUIStyle(GUI.skin.label)
            {
                fontSize = fontSize,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip,
                wordWrap = false
            };
            s_tileName.normal.textColor = new Color(0.95f, 0.92f, 0.85f);
            s_tileState = new GUIStyle(s_tileName)
            {
                alignment = TextAnchor.MiddleRight,
                fontStyle = FontStyle.Bold
            };
            // With no Valheim font the styles keep the default skin font.
            if (font != null)
            {
                s_tileKey.font = FefLoc.Font(font);
                s_tileName.font = FefLoc.Font(font);
                s_tileState.font = FefLoc.Font(font);
            }
        }

        // TileOrder is read as two groups of two slots at index group*2+row. Each group is one
        // column with its rows stacked. The column only advances when a group drew something, so
        // if group 0 has no names, group 1 draws at x with no gap.
        int column = 0;
        for (int group = 0; group < 2; group++)
        {
            bool any = false;
            for (int row = 0; row < 2; row++)
            {
                string slot = TileOrder[group * 2 + row];
                if (names.TryGetValue(slot, out string name))
                {
                    any = true;
                    Rect rect = new Rect(x + column * (tileWidth + 6f), top + row * (tileHeight + 6f), tileWidth, tileHeight);
                    DrawAbilityTile(rect, slot, name, this);
                }
            }
            if (any)
                column++;
        }
    }

    /// <summary>
    /// Draws one tile: a dark backing, a 1 px border, a shade that grows left to right with the
    /// cooldown fraction, then the key label, the ability name and an optional state text on the
    /// right.
    /// </summary>
    private void DrawAbilityTile(Rect r, string slot, string name, FairyTraits traits)
    {
        float fraction = FefAbilityCd.Fraction(slot);
        float remaining = FefAbilityCd.Remaining(slot);
        // For a fairy, slots R1 and R2 show the Druidcraft and Faerie Fire cantrip cooldowns in
        // place of the shared ability timer.
        if (Race.IsFairy(_player))
        {
            if (slot == "R1" || slot == "R2")
            {
                FairyAbility cantrip = slot == "R1" ? FairyAbility.Druidcraft : FairyAbility.FaerieFire;
                fraction = traits.GetCantripCooldownFraction(cantrip);
                remaining = traits.GetCantripCooldownRemaining(cantrip);
            }
        }

        string state = "";
        bool dim = false;
        // A slot with a resource whose max is above zero shows "left/max" and dims at 0 left. A
        // running cooldown over 0.05 s replaces that text: 12.3 s shows "13s", 4.27 s shows
        // "4.3s".
        string resource = FefAbilityCd.Resource(slot);
        if (resource != null && FifthEd.ResourceMax(_player, resource) > 0)
        {
            int left = FifthEd.ResourceLeft(_player, resource);
            state = left.ToString() + "/" + FifthEd.ResourceMax(_player, resource).ToString();
            dim = left <= 0;
        }
        if (remaining > 0.05f)
        {
            state = remaining >= 10f ? Mathf.CeilToInt(remaining).ToString() + "s" : remaining.ToString("0.0") + "s";
            dim = true;
        }

        // GUI.color is global IMGUI state, so it is saved here and put back at the end so the tint
        // does not leak into later drawing.
        Color oldColor = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.55f);
        GUI.DrawTexture(r, FefImgui.White);
        GUI.color = new Color(0.55f, 0.42f, 0.25f, 0.9f);
        GUI.DrawTexture(new Rect(r.x, r.y, r.width, 1f), FefImgui.White);
        GUI.DrawTexture(new Rect(r.x, r.yMax - 1f, r.width, 1f), FefImgui.White);
        GUI.DrawTexture(new Rect(r.x, r.y, 1f, r.height), FefImgui.White);
        GUI.DrawTexture(new Rect(r.xMax - 1f, r.y, 1f, r.height), FefImgui.White);
        // The shade covers the inner width times the fraction; on a 150 px tile, a fraction of 0.5
        // shades 74 px.
        if (fraction > 0f)
        {
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(new Rect(r.x + 1f, r.y + 1f, (r.width - 2f) * fraction, r.height - 2f), FefImgui.White);
        }

        // A dimmed tile draws its labels at 55% alpha.
        GUI.color = dim ? new Color(1f, 1f, 1f, 0.55f) : Color.white;
        float keyWidth = r.height * 1.25f;
        GUI.Label(new Rect(r.x + 2f, r.y, keyWidth, r.height), FefLoc.L(FefAbilityCd.KeyLabel(slot)), s_tileKey);
        // The state column is 1.6 times the tile height and exists only when there is text;
        // otherwise the name gets all width past the key, less 8 px.
        float stateWidth = state.Length > 0 ? r.height * 1.6f : 0f;
        GUI.Label(new Rect(r.x + keyWidth + 2f, r.y, r.width - keyWidth - stateWidth - 8f, r.height), FefLoc.L(name), s_tileName);
        if (state.Length > 0)
            GUI.Label(new Rect(r.xMax - stateWidth - 6f, r.y, stateWidth, r.height), FefLoc.L(state), s_tileState);
        GUI.color = oldColor;
    }

    // ---------------- concentration ----------------

    public FairyAbility? Concentrating { get; private set; }
    // The held concentration was cast with Careful metamagic: advantage on its concentration saves.
    internal bool CarefulConcentration;

    /// <summary>
    /// Reads the live effect, not Concentrating. Most spells compare their own deadline; Hex counts
    /// while any hexed target is unexpired; the three conjurations count while summons for that
    /// spell exist; every other ability asks FefSpellData.
    /// </summary>
    private bool ConcentrationActive(FairyAbility ability)
    {
        float now = Time.time;
        switch (ability)
        {
            case FairyAbility.Bless:
                return now < _blessUntil;
            case FairyAbility.Hex:
                return _hexedUntil.Values.Any(t => now < t);
            case FairyAbility.Moonbeam:
                return now < _moonbeamUntil;
            case FairyAbility.SpiritGuardians:
                return now < _spiritGuardiansUntil;
            case FairyAbility.CallLightning:
                return now < _callLightningUntil;
            case FairyAbility.Fly:
                return now < _flyUntil;
            case FairyAbility.Haste:
                return now < _hasteUntil;
            case FairyAbility.Blur:
                return now < _blurUntil;
            case FairyAbility.GreaterInvisibility:
                return now < _greaterInvisUntil;
            case FairyAbility.Stoneskin:
                return now < _stoneskinUntil;
            case FairyAbility.ConjureAnimals:
            case FairyAbility.ConjureMinorElementals:
            case FairyAbility.ConjureElemental:
                return FefSummons.AnyForSpell(_player, ability);
            default:
                return FefSpellData.ConcentrationActive(_player, ability);
        }
    }

    /// <summary>
    /// Does nothing when no spell is held. Concentrating is cleared before the teardown, so a
    /// nested call made during it finds nothing held and returns. Hex drops every hexed target, and
    /// the default branch both stops the data spell and removes its buff.
    /// </summary>
    public void EndConcentration(bool message)
    {
        if (!Concentrating.HasValue)
            return;

        FairyAbility ability = Concentrating.Value;
        Concentrating = null;
        switch (ability)
        {
            case FairyAbility.Bless:
                _blessUntil = 0f;
                break;
            case FairyAbility.Hex:
                _hexedUntil.Clear();
                break;
            case FairyAbility.Moonbeam:
                _moonbeamUntil = 0f;
                break;
            case FairyAbility.SpiritGuardians:
                _spiritGuardiansUntil = 0f;
                break;
            case FairyAbility.CallLightning:
                _callLightningUntil = 0f;
                break;
            case FairyAbility.Fly:
                _flyUntil = 0f;
                break;
            case FairyAbility.Haste:
                _hasteUntil = 0f;
                break;
            case FairyAbility.Blur:
                _blurUntil = 0f;
                break;
            case FairyAbility.GreaterInvisibility:
                _greaterInvisUntil = 0f;
                break;
            case FairyAbility.Stoneskin:
                _stoneskinUntil = 0f;
                break;
            case FairyAbility.ConjureAnimals:
            case FairyAbility.ConjureMinorElementals:
            case FairyAbility.ConjureElemental:
                FefSummons.EndSpell(_player, ability);
                break;
            default:
                FefSpellData.StopConcentration(ability);
                FefBuffs.Remove(_player, ability.ToString());
                break;
        }

        // Runs after every branch. The effect ID is the stable hash of the prefix plus the enum
        // name, such as SE_FairySpellBuff_Bless for Bless.
        _player.GetSEMan()?.RemoveStatusEffect(StringExtensionMethods.GetStableHashCode("SE_FairySpellBuff_" + ability.ToString()), true);
        if (message)
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("You lose concentration on " + SpellDisplayName(ability) + "!"), 0, null, false);
    }

    /// <summary>
    /// Takes effect only for concentration spells whose effect is live after the cast. Recasting
    /// the held spell while it was already active keeps the current state, including the Careful
    /// flag. Casting a different concentration spell ends the old one silently before the new one
    /// is recorded.
    /// </summary>
    internal void AfterCast(FairyAbility cast, bool wasActiveBefore)
    {
        if (!ConcentrationSpells.Contains(cast))
            return;
        if (!ConcentrationActive(cast))
            return;
        if (wasActiveBefore && Concentrating == cast)
            return;

        if (Concentrating.HasValue && Concentrating.Value != cast)
            EndConcentration(false);
        Concentrating = cast;
        // Captured at the moment concentration starts, from the metamagic armed for this cast.
        CarefulConcentration = FefClassFeatures.ArmedMeta == "Careful";
    }

    internal bool IsConcentrationSpellActive(FairyAbility ability)
    {
        return ConcentrationActive(ability);
    }

    /// <summary>
    /// Player-chosen ending: a top-left note when nothing is held, otherwise a silent
    /// EndConcentration followed by its own center message.
    /// </summary>
    public void EndConcentrationByChoice()
    {
        if (!Concentrating.HasValue)
        {
            _player.Message(MessageHud.MessageType.TopLeft, FefLoc.L("You aren't concentrating on a spell."), 0, null, false);
            return;
        }
        FairyAbility ability = Concentrating.Value;
        EndConcentration(false);
        _player.Message(MessageHud.MessageType.Center, FefLoc.L("You end your concentration on " + SpellDisplayName(ability) + "."), 0, null, false);
    }

    /// <summary>
    /// Only forgets a hold whose effect has already lapsed; it does not call EndConcentration, so
    /// no message is shown and no status effect is removed.
    /// </summary>
    internal void ConcentrationTick()
    {
        if (Concentrating.HasValue && !ConcentrationActive(Concentrating.Value))
            Concentrating = null;
    }

    internal void ConcentrationCheck(float damage)
    {
        // Hits under 8 damage never force a save, nor does a conjuration held with Focused
        // Conjuration. The DC comes from the house rules and a failed CON save ends concentration
        // with a message.
        if (!Concentrating.HasValue || damage < 8f || FefSubclassLadder.FocusedConjuration(_player, Concentrating.Value))
            return;

        // The DC comes from the damage taken, and the CON save's result text is returned in
        // detail.
        int dc = FefHouseRules.ConcentrationDc(damage);
        if (!FefSaves.PlayerSave(_player, Abil.CON, dc, false, "concentration", out string detail, null))
        {
            // EndConcentration shows its own center message, and the save detail then goes to the
            // top-left.
            EndConcentration(true);
            _player.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Concentration: " + detail), 0, null, false);
        }
    }

    // ---------------- familiar & steeds ----------------

    private void CastFindFamiliar()
    {
        // Casting while a familiar is out dismisses it and spends nothing.
        if (FairyFamiliar.Has(_player))
        {
            FairyFamiliar.Set(_player, false);
            Say("Your familiar fades away.");
            return;
        }
        // When a ritual finishes, the form picked before the ritual started is summoned without
        // opening the picker again, once the ritual's spend has used up the components.
        if (FefRitual.Completing)
        {
            if (Spend(FairyAbility.FindFamiliar))
                SummonFamiliar(_pendingFamiliarForm);
            return;
        }

        // Worked out once when the picker opens and captured by every option, so the state at
        // opening time decides whether the pick is free.
        bool free = PickerCastFree();
        List<FefPicker.Option> options = new List<FefPicker.Option>();
        foreach (FairyFamiliar.FormDef def in FairyFamiliar.Forms)
        {
            // Forms marked Chain are offered only to a player whose pact is "Chain".
            if (def.Chain && FefClassFeatures.Pact(_player) != "Chain")
                continue;
            // Each OnPick lambda captures its own copy of the form key.
            string form = def.Key;
            options.Add(new FefPicker.Option
            {
                Label = def.Name,
                Caption = def.Blurb,
                Icon = FairyFamiliar.IconFor(form),
                OnPick = () =>
                {
                    // Stored before the spend, so the ritual-completion branch above can later
                    // summon this same form without reopening the picker.
                    _pendingFamiliarForm = form;
                    if (SpendDeferred(FairyAbility.FindFamiliar, free))
                        SummonFamiliar(form);
                }
            });
        }
        FefPicker.Open("Find Familiar", "Choose your familiar's form. Every familiar scouts for you, marking nearby enemies on your map.", options, null);
    }

    /// <summary>
    /// Sets the form before enabling the familiar, then announces it and writes a journal entry.
    /// </summary>
    private void SummonFamiliar(string form)
    {
        FairyFamiliar.SetForm(_player, form);
        FairyFamiliar.Set(_player, true);
        Say("A spirit " + FairyFamiliar.NameOf(form).ToLowerInvariant() + " answers your call!");
        FairyJournal.Log(_player, "Called a familiar");
    }

    /// <summary>
    /// Works as a toggle: if one of this player's steeds is dismissed, the cast ends there and
    /// spends nothing. Otherwise it spends first, and the message appears only when Summon reports
    /// success.
    /// </summary>
    private void CastFindSteed()
    {
        if (FairySteed.DismissMine(_player))
        {
            Say("Your steed returns to the spirit realm.");
            return;
        }
        if (!Spend(FairyAbility.FindSteed))
            return;
        if (FairySteed.Summon(_player))
            Say("A spectral steed appears, saddled and ready.");
    }

    /// <summary>
    /// Same toggle and spend order as CastFindSteed, but it summons the flying steed prefab under
    /// the name Gryphon.
    /// </summary>
    private void CastFindGreaterSteed()
    {
        if (FairySteed.DismissMine(_player))
        {
            Say("Your steed returns to the spirit realm.");
            return;
        }
        if (!Spend(FairyAbility.FindGreaterSteed))
            return;
        if (FairySteed.Summon(_player, FefFlyingSteed.PrefabName, "Gryphon", 1e9f))
            Say("A gryphon lands beside you, saddled and ready. Hold Ascend to fly.");
    }

    public void RestoreFreeCasts()
    {
        // Only _spent is cleared; cantrip cooldowns and effect deadlines are left as they are.
        _spent.Clear();
    }

    // ---------------- bless mirroring ----------------

    internal void MirrorBless()
    {
        // Only the owning client with a valid view writes, and at most once per second.
        if (Time.time < _nextBlessMirror || _player?.m_nview == null || !_player.m_nview.IsValid() || !_player.m_nview.IsOwner())
            return;

        _nextBlessMirror = Time.time + 1f;
        // Turns local time left into a network timestamp: with network time 1000 and 12 s left,
        // until is 1012; an inactive Bless writes 0.
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        float until = BlessActive ? (float)(now + (_blessUntil - Time.time)) : 0f;
        ZDO zdo = _player.m_nview.GetZDO();
        // A write is made only when the stored value is more than 0.5 s off, so small drift
        // between clocks does not cause a write every second.
        if (Mathf.Abs(zdo.GetFloat(BlessZdo, 0f) - until) > 0.5f)
            zdo.Set(BlessZdo, until);
    }

    /// <summary>
    /// Compares the mirrored network timestamp with the current network time, so any client can
    /// check another caster; a missing view or ZDO reads as false.
    /// </summary>
    internal static bool RemoteBlessActive(Player caster)
    {
        ZDO zdo = caster != null && caster.m_nview != null && caster.m_nview.IsValid() ? caster.m_nview.GetZDO() : null;
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        return zdo != null && zdo.GetFloat(BlessZdo, 0f) > now;
    }

    // ---------------- active effects ----------------

    public bool ShieldActive => Time.time < _shieldUntil;
    public bool BlurActive => Time.time < _blurUntil;
    public bool StoneskinActive => Time.time < _stoneskinUntil;
    public bool HasteActive => Time.time < _hasteUntil;
    public bool FlyActive => Time.time < _flyUntil;
    public bool GreaterInvisibilityActive => Time.time < _greaterInvisUntil;
    public bool BlessActive => Time.time < _blessUntil;
    public bool ShillelaghActive => Time.time < _shillelaghUntil;

    /// <summary>
    /// Each target has its own deadline; a target absent from the map is not hexed.
    /// </summary>
    public bool IsHexed(Character c)
    {
        return c != null && _hexedUntil.TryGetValue(c, out float until) && Time.time < until;
    }

    public static bool FlySpellActive(Player p)
    {
        FairyTraits traits = p != null ? p.GetComponent<FairyTraits>() : null;
        return traits != null && traits.FlyActive;
    }

    /// <summary>
    /// True when any listed player has Bless active within 12 units, and that includes p itself
    /// when it is in the list. This reads each component's local deadline, not the ZDO mirror.
    /// </summary>
    public static bool BlessedBy(Player p)
    {
        foreach (Player other in Player.GetAllPlayers())
        {
            FairyTraits traits = other.GetComponent<FairyTraits>();
            if (traits != null && traits.BlessActive && Vector3.Distance(other.transform.position, p.transform.position) <= 12f)
                return true;
        }
        return false;
    }

    // ---------------- casting helpers ----------------

    private float SpellEitr(int spellLevel)
    {
        // Levelled spells cost 8 + 7 per level: level 1 costs 15, level 3 costs 29 and level 9
        // costs 71. Cantrips, and any level of 0 or less, cost 0.
        if (spellLevel > 0)
            return 8f + spellLevel * 7f;
        return 0f;
    }

    private void Say(string text)
    {
        _player.Message(MessageHud.MessageType.Center, FefLoc.L(text), 0, null, false);
    }

    /// <summary>
    /// Works on a ToList snapshot, so characters added or removed while the caller is hitting them
    /// do not disturb the loop. Players, the dead, tamed creatures and the Players faction are
    /// skipped.
    /// </summary>
    private IEnumerable<Character> Enemies(Vector3 pos, float radius)
    {
        foreach (Character c in Character.GetAllCharacters().ToList())
        {
            if (c == null || c == _player || c.IsPlayer() || c.IsDead() || c.IsTamed() || c.m_faction == Character.Faction.Players)
                continue;
            // The target's radius is added so a large creature counts when its edge is inside.
            // With radius 6 and a creature of radius 1, centres within 7 units pass, compared as
            // squared distances.
            float reach = radius + c.GetRadius();
            if ((c.transform.position - pos).sqrMagnitude > reach * reach)
                continue;
            yield return c;
        }
    }

    /// <summary>
    /// First takes a sphere of the full range around the player's feet, then keeps targets whose
    /// centre lies within halfAngle of the look direction, measured from the eye.
    /// </summary>
    private IEnumerable<Character> EnemiesInCone(float range, float halfAngle)
    {
        Vector3 origin = _player.GetEyePoint();
        Vector3 forward = _player.GetLookDir();
        foreach (Character c in Enemies(_player.transform.position, range).ToList())
        {
            Vector3 toTarget = c.GetCenterPoint() - origin;
            if (Vector3.Angle(forward, toTarget) <= halfAngle)
                yield return c;
        }
    }

    /// <summary>
    /// First takes a sphere centred at the middle of the line with radius half the length plus the
    /// width; for length 20 and width 1, that is 10 units ahead with radius 11. Targets then need a
    /// projection between 0 and the length, and a perpendicular distance of at most width + 0.5.
    /// </summary>
    private IEnumerable<Character> EnemiesInLine(float length, float width)
    {
        Vector3 origin = _player.GetEyePoint();
        Vector3 forward = _player.GetLookDir();
        foreach (Character c in Enemies(origin + forward * (length * 0.5f), length * 0.5f + width).ToList())
        {
            Vector3 toTarget = c.GetCenterPoint() - origin;
            float along = Vector3.Dot(toTarget, forward);
            if (along < 0f || along > length)
                continue;
            if ((toTarget - forward * along).magnitude <= width + 0.5f)
                yield return c;
        }
    }

    private Vector3 TargetPoint(float range)
    {
        Vector3 eye = _player.GetEyePoint();
        Vector3 dir = _player.GetLookDir();
        int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "character", "character_net", "character_ghost");
        // The ray starts 1 unit out from the eye, and character layers are in the mask.
        if (Physics.Raycast(eye + dir * 1f, dir, out RaycastHit hit, range, mask))
            return hit.point;

        // On a miss, the point at full range is dropped 30 units but never below the ground, and
        // is raised to the ground if it is under it. Aim y 50 over ground 10 gives 20; over ground
        // 40 it gives 40; aim y 5 over ground 10 gives 10.
        Vector3 point = eye + dir * range;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float ground))
            point.y = Mathf.Max(ground, point.y - 30f);
        return point;
    }

    private void Hit(Character c, HitData.DamageTypes dmg, float push = 0f, float stagger = 1f)
    {
        // Null or dead targets are ignored, so callers can pass stale references from the enemy
        // queries.
        if (c == null || c.IsDead())
            return;

        HitData hit = new HitData
        {
            m_damage = dmg,
            m_point = c.GetCenterPoint(),
            m_pushForce = push,
            m_staggerMultiplier = stagger
        };
        // Knockback points from the caster to the target, and the attacker ID is set only when the
        // caster has a valid network view.
        hit.m_dir = (c.transform.position - _player.transform.position).normalized;
        if (_player.m_nview != null && _player.m_nview.IsValid())
            hit.m_attacker = _player.m_nview.GetZDO().m_uid;

        // Subclass scaling applies only when a FairySubclassState component is present. Evocation
        // and Siegesmith multiply every damage type by 1.25; Draconic at level 6 or higher
        // multiplies only fire, so 20 fire becomes 25.
        if (_player.GetComponent<FairySubclassState>() != null)
        {
            string subclass = Subclass.Get(_player);
            if (subclass == "Evocation" || subclass == "Siegesmith")
                SubclassMechanics.ScaleAll(ref hit.m_damage, 1.25f);
            else if (subclass == "Draconic" && PlayerLevel.Level(_player) >= 6)
                hit.m_damage.m_fire *= 1.25f;
        }
        c.Damage(hit);
    }

    private void Bolt(float dmgSpeed, float lifetime, Color tint, HitData.DamageTypes dmg, string sprite = null,
        Action<Character> onHit = null, float push = 0f, float stagger = 1f,
        Vector3? direction = null, Vector3? fireFrom = null, Action<Vector3> onLand = null)
    {
        // The aim defaults to the look direction, and the projectile starts 2 units along it from
        // the eye unless fireFrom is given.
        Vector3 dir = direction ?? _player.GetLookDir();
        FairySpellProjectile projectile = FairySpellProjectile.Spawn(fireFrom ?? _player.GetEyePoint() + dir * 2f, dir,
            dmgSpeed, lifetime, 0.35f, 0.3f, tint, dmg, _player, onHit, push, stagger, sprite);
        // OnLand is attached only when Spawn returned a projectile.
        if (projectile != null && onLand != null)
            projectile.OnLand = onLand;
    }

    /// <summary>
    /// Every spell listed here returns true whether or not its cast succeeds; any other ability
    /// goes to CastDataSpell, and that method's result is returned.
    /// </summary>
    private bool CastExtraSpell(FairyAbility ability)
    {
        switch (ability)
        {
            case FairyAbility.SacredFlame: CastSacredFlame(); return true;
            case FairyAbility.ShockingGrasp: CastShockingGrasp(); return true;
            case FairyAbility.WildClaws: CastWildClaws(); return true;
            case FairyAbility.ChillTouch: CastChillTouch(); return true;
            case FairyAbility.RimeTouch: CastFrostbite(); return true;
            case FairyAbility.DeathKnell: CastTollTheDead(); return true;
            case FairyAbility.RadiantBurst: CastWordOfRadiance(); return true;
            case FairyAbility.ProduceFlame: CastProduceFlame(); return true;
            case FairyAbility.Shillelagh: CastShillelagh(); return true;
            case FairyAbility.AcidSplash: CastAcidSplash(); return true;
            case FairyAbility.MagicMissile: CastMagicMissile(); return true;
            case FairyAbility.BurningHands: CastBurningHands(); return true;
            case FairyAbility.Thunderwave: CastThunderwave(); return true;
            case FairyAbility.HealingWord: CastHealingWord(); return true;
            case FairyAbility.Shield: CastShield(); return true;
            case FairyAbility.GuidingBolt: CastGuidingBolt(); return true;
            case FairyAbility.Hex: CastHex(); return true;
            case FairyAbility.Bless: CastBless(); return true;
            case FairyAbility.ThunderStrike: CastThunderousSmite(); return true;
            case FairyAbility.IceKnife: CastIceKnife(); return true;
            case FairyAbility.ScorchingRay: CastScorchingRay(); return true;
            case FairyAbility.Shatter: CastShatter(); return true;
            case FairyAbility.Moonbeam: CastMoonbeam(); return true;
            case FairyAbility.SpiritualWeapon: CastSpiritualWeapon(); return true;
            case FairyAbility.Blur: CastBlur(); return true;
            case FairyAbility.LesserRestoration: CastLesserRestoration(); return true;
            case FairyAbility.Aid: CastAid(); return true;
            case FairyAbility.HoldPerson: CastHoldPerson(); return true;
            case FairyAbility.Fireball: CastFireball(); return true;
            case FairyAbility.LightningBolt: CastLightningBolt(); return true;
            case FairyAbility.Haste: CastHaste(); return true;
            case FairyAbility.Fly: CastFly(); return true;
            case FairyAbility.SpiritGuardians: CastSpiritGuardians(); return true;
            case FairyAbility.CallLightning: CastCallLightning(); return true;
            case FairyAbility.MassHealingWord: CastMassHealingWord(); return true;
            case FairyAbility.IceStorm: CastIceStorm(); return true;
            case FairyAbility.GreaterInvisibility: CastGreaterInvisibility(); return true;
            case FairyAbility.Stoneskin: CastStoneskin(); return true;
            case FairyAbility.ConeOfCold: CastConeOfCold(); return true;
            case FairyAbility.MassCureWounds: CastMassCureWounds(); return true;
            case FairyAbility.FlameStrike: CastFlameStrike(); return true;
            case FairyAbility.ChainLightning: CastChainLightning(); return true;
            case FairyAbility.HealSpell: CastHealSpell(); return true;
            case FairyAbility.Sunbeam: CastSunbeam(); return true;
            case FairyAbility.FindFamiliar: CastFindFamiliar(); return true;
            case FairyAbility.FindSteed: CastFindSteed(); return true;
            case FairyAbility.FindGreaterSteed: CastFindGreaterSteed(); return true;
            case FairyAbility.ConjureAnimals: CastConjureAnimals(); return true;
            case FairyAbility.ConjureMinorElementals: CastConjureMinorElementals(); return true;
            case FairyAbility.ConjureElemental: CastConjureElemental(); return true;
            case FairyAbility.PlanarBinding: CastPlanarBinding(); return true;
            default:
                return CastDataSpell(ability);
        }
    }

    private bool Spend(FairyAbility ability)
    {
        // The Eitr cost comes from the spell level through SpellEitr, so cantrips pass through
        // with a cost of 0.
        return TrySpend(ability, SpellEitr(SpellAccess.SpellLevel(ability)));
    }

    private bool Cantrip(FairyAbility ability)
    {
        // Cantrips spend no Eitr; the check is whether the 4 s cantrip cooldown can start.
        return TryStartCantripCooldown(ability, CantripCooldown);
    }
}
