/*
 * Implements the fairy's cantrip casts, the timed and toggled self-buff flags, and the spell
 * picker HUD, all on a component attached to a Player. Each Cast method first calls
 * TryStartCantripCooldown and stops when it returns false; otherwise it applies its effect and
 * posts a centre-screen message. Update runs only for the local player: it drives the picker state
 * (keyboard hold, tap and Ctrl-latch, then the gamepad hold and latch path), handles the
 * previous-spell and cast keys, and then calls MaintainActiveSpellEffects. The picker's open and
 * latched flags are static, so every instance shares them. DrawSpellPicker lays out known spells
 * in rows by level, and GetIconTexture and GetCooldownRadialMaterial load art lazily and cache it.
 */
using System;
using System.Collections.Generic;
using Jotunn;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{
    /// <summary>
    /// The fairy race's cantrips (Poison Spray, Mending, Mold Earth, Prestidigitation, Dancing
    /// Lights, Minor Illusion, Blade Ward), the timed self-buff state flags and the spell picker HUD.
    /// </summary>
    public partial class FairyTraits : MonoBehaviour
    {
        // ------------------------------------------------------------------
        // SPELLS
        // ------------------------------------------------------------------
        private void CastPoisonSpray()
        {
            // The cooldown check comes first, so a refused cast fires no projectile and shows no
            // message.
            if (!TryStartCantripCooldown(FairyAbility.PoisonSpray, 4f)) return;
            Color col = new Color(0.45f, 0.85f, 0.25f);
            // Poison damage is 10 times LevelScale(); for example, a scale of 1.5 gives 15 poison.
            HitData.DamageTypes dmg = new HitData.DamageTypes
            {
                m_poison = 10f * LevelScale()
            };
            // The lambda receives a target and adds the vanilla poison status effect through its
            // SEMan; the null-conditional skips a target whose GetSEMan returns null.
            FireSpellProjectile(15f, 0.5f, 0.4f, 0.3f, col, dmg, target =>
            {
                SEMan se = target.GetSEMan();
                se?.AddStatusEffect(VanillaPoisonHash, false);
            }, 0f, 1f, "poisonspray");
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_poisonspray_cast"));
        }

        private void CastMending()
        {
            Inventory inv = _player.GetInventory();
            if (inv == null) return;
            // This first pass only checks whether any equipped item is below max durability, so
            // the cooldown is not spent when nothing needs repair.
            bool anyDamaged = false;
            foreach (ItemDrop.ItemData item in inv.GetEquippedItems())
            {
                if (item.m_durability >= item.GetMaxDurability()) continue;
                anyDamaged = true;
                break;
            }
            if (!anyDamaged)
            {
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_mending_nothing"));
                return;
            }
            // The cooldown starts only after damage has been confirmed, which is why the equipped
            // items are walked twice.
            if (!TryStartCantripCooldown(FairyAbility.Mending, 4f)) return;
            int repaired = 0;
            foreach (ItemDrop.ItemData item in inv.GetEquippedItems())
            {
                if (item.m_durability >= item.GetMaxDurability()) continue;
                // Each damaged equipped item is set straight to its full GetMaxDurability value;
                // items already at full durability are skipped and not counted.
                item.m_durability = item.GetMaxDurability();
                repaired++;
            }
            _player.Message(MessageHud.MessageType.Center, FefLoc.L(repaired > 0 ? "$fairy_spell_mending_cast" : "$fairy_spell_mending_nothing"));
        }

        /// <summary>
        /// One-time-per-ObjectDB registration of the two TerrainOp templates (raise / dig) so
        /// <c>TerrainOp.Settings.Deserialize()</c>'s hash lookup resolves.
        /// </summary>
        private static void EnsureMoldEarthTerrainOpsRegistered(float radius)
        {
            // Registration is keyed on the ObjectDB instance. When ObjectDB.instance is replaced,
            // the stored reference no longer matches and both templates are built and registered
            // on the new one. With no ObjectDB nothing happens. The radius only matters on a
            // registering call; later calls reuse the stored settings whatever radius they pass.
            if (ObjectDB.instance == null || _moldEarthRegisteredFor == ObjectDB.instance) return;
            // The raise template is a round brush of the given radius that lifts terrain by 1 at
            // power 1.
            _moldEarthRaiseSettings = new TerrainOp.Settings
            {
                m_raise = true,
                m_raiseRadius = radius,
                m_raiseDelta = 1f,
                m_raisePower = 1f,
                m_square = false
            };
            // The dig template levels a round area of the given radius with an offset of -1.
            _moldEarthDigSettings = new TerrainOp.Settings
            {
                m_level = true,
                m_levelRadius = radius,
                m_levelOffset = -1f,
                m_square = false
            };
            RegisterMoldEarthTemplate(MoldEarthRaiseName, _moldEarthRaiseSettings);
            RegisterMoldEarthTemplate(MoldEarthDigName, _moldEarthDigSettings);
            // Storing the instance after both templates are added sets the marker that the
            // early-return check compares against.
            _moldEarthRegisteredFor = ObjectDB.instance;
            Jotunn.Logger.LogInfo("[MoldEarth] round 7: registered raise/dig TerrainOp templates with ObjectDB (m_terrainOps + m_terrainOpsByHash) so Settings.Deserialize's hash lookup resolves.");
        }

        private static void RegisterMoldEarthTemplate(string name, TerrainOp.Settings settings)
        {
            // The template object stays inactive, so its TerrainOp never runs Awake and changes no
            // terrain. DontDestroyOnLoad keeps it alive across scene loads for the ObjectDB lists
            // that hold it.
            GameObject go = new GameObject(name);
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            TerrainOp top = go.AddComponent<TerrainOp>();
            top.m_settings = settings;
            ObjectDB.instance.m_terrainOps.Add(top);
            // The key is the stable hash of the name. CastMoldEarth gives its live op object the
            // same name, so the live op and this template map to the same entry.
            ObjectDB.instance.m_terrainOpsByHash[name.GetStableHashCode()] = top;
        }

        /// <summary>
        /// Dig mode is chosen when the player is crouching or any crouch or block button, keyboard
        /// or gamepad, is held; otherwise the cast raises. An exception thrown by ZInput counts as
        /// not held.
        /// </summary>
        public bool ShapeSoilDigHeld()
        {
            if (_player.IsCrouching()) return true;
            try
            {
                return (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch")) ||
                       (ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock"));
            }
            catch
            {
                return false;
            }
        }

        private void CastMoldEarth()
        {
            // A 6 m ray from the eye along the look direction picks the target point, and any
            // collider it hits counts as the surface.
            Vector3 from = _player.GetEyePoint();
            Vector3 dir = _player.GetLookDir();
            if (!Physics.Raycast(from, dir, out RaycastHit hit, 6f))
            {
                Jotunn.Logger.LogInfo("[MoldEarth] raycast found no ground/surface within 6m - no target.");
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_no_target"));
                return;
            }

            // A ward covering the target point blocks the cast.
            foreach (PrivateArea area in PrivateArea.m_allAreas)
            {
                // The 1.75 passed to IsInside is the same value as the brush radius used below. A
                // matching ward flashes its shield and ends the cast before the cooldown starts.
                if (area == null || !area.IsEnabled() || !area.IsInside(hit.point, 1.75f)) continue;
                area.FlashShield(false);
                Jotunn.Logger.LogInfo("[MoldEarth] blocked - inside the ward at " + area.transform.position + ".");
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_moldearth_blocked"));
                return;
            }

            // This check comes after the target and ward tests, so a missed or blocked cast costs
            // no cooldown.
            if (!TryStartCantripCooldown(FairyAbility.ShapeSoil, 4f))
            {
                Jotunn.Logger.LogInfo("[MoldEarth] still on cooldown - cast suppressed.");
                return;
            }

            // The templates must be registered before the live op object is activated further
            // down.
            EnsureMoldEarthTerrainOpsRegistered(1.75f);
            bool dig = ShapeSoilDigHeld();
            string opName = dig ? MoldEarthDigName : MoldEarthRaiseName;
            // The settings object chosen here is the same one registered under opName, so the live
            // op and its template agree.
            TerrainOp.Settings settings = dig ? _moldEarthDigSettings : _moldEarthRaiseSettings;

            List<Heightmap> found = new List<Heightmap>();
            // Heightmaps within 1.75 of the hit point are gathered; a point near a chunk border
            // can return several, each with its own TerrainComp.
            Heightmap.FindHeightmap(hit.point, 1.75f, found);
            Jotunn.Logger.LogInfo(string.Format("[MoldEarth] diag: Heightmap.FindHeightmap found {0} heightmap(s) for point {1}, radius {2:0.00}.", found.Count, hit.point, 1.75f));
            List<Heightmap> heightmaps = new List<Heightmap>();
            List<TerrainComp> comps = new List<TerrainComp>();
            List<int> opsBefore = new List<int>();
            foreach (Heightmap hm in found)
            {
                // A heightmap whose compiler comes back null is logged and left out of the three
                // diagnostic lists.
                TerrainComp comp = hm.GetAndCreateTerrainCompiler();
                if (comp == null)
                {
                    Jotunn.Logger.LogInfo(string.Format("[MoldEarth] diag: heightmap \"{0}\" @ {1} -> GetAndCreateTerrainCompiler() returned NULL.", hm.name, hm.transform.position));
                    continue;
                }
                // The ZNetView is read through a reflected field; if that field handle is null,
                // the result is null and the missing-view branch logs it.
                ZNetView nview = TerrainCompNviewField?.GetValue(comp) as ZNetView;
                if (nview == null)
                {
                    Jotunn.Logger.LogInfo(string.Format("[MoldEarth] diag: heightmap \"{0}\" TerrainComp had a NULL m_nview via reflection.", hm.name));
                }
                else
                {
                    bool valid = nview.IsValid();
                    bool hasOwner = valid && nview.HasOwner();
                    bool isOwner = valid && nview.IsOwner();
                    Jotunn.Logger.LogInfo(string.Format("[MoldEarth] diag: heightmap \"{0}\" ZNetView valid={1}, hasOwner={2}, isOwner={3} BEFORE claim.", hm.name, valid, hasOwner, isOwner));
                    // Ownership is claimed on a valid view that is not owned locally, before the
                    // op is activated, so this client is the owner when the terrain change is
                    // applied.
                    if (valid && !isOwner)
                    {
                        nview.ClaimOwnership();
                        Jotunn.Logger.LogInfo(string.Format("[MoldEarth] diag: heightmap \"{0}\" ZNetView isOwner AFTER claim: {1}.", hm.name, nview.IsOwner()));
                    }
                }
                // -1 marks that the operations counter could not be read because the reflected
                // field is unavailable.
                int ops = TerrainCompOperationsField != null ? (int)TerrainCompOperationsField.GetValue(comp) : -1;
                // heightmaps, comps and opsBefore are filled together and stay aligned by index,
                // which the after-cast loop relies on.
                heightmaps.Add(hm);
                comps.Add(comp);
                opsBefore.Add(ops);
                Jotunn.Logger.LogInfo(string.Format("[MoldEarth] diag: heightmap \"{0}\" @ {1} -> TerrainComp found, m_operations={2} BEFORE cast.", hm.name, hm.transform.position, ops));
            }

            // The live op object is built inactive so its position and settings are in place
            // before activation. Activating it runs TerrainOp.Awake, and the try/catch below
            // records the result.
            GameObject opGo = new GameObject(opName);
            opGo.SetActive(false);
            opGo.transform.position = hit.point;
            opGo.AddComponent<TerrainOp>().m_settings = settings;
            Jotunn.Logger.LogInfo(string.Format("[MoldEarth] applying {0} (\"{1}\") at {2}, radius={3:0.00}, delta/offset={4:0.00}. Activating TerrainOp now.", dig ? "dig" : "raise", opName, hit.point, 1.75f, dig ? settings.m_levelOffset : settings.m_raiseDelta));
            try
            {
                // An exception from Awake is logged and not rethrown, so the outline and the
                // message still follow.
                opGo.SetActive(true);
                Jotunn.Logger.LogInfo("[MoldEarth] TerrainOp.Awake() returned without throwing.");
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("[MoldEarth] TerrainOp.Awake() threw: " + ex);
            }

            // Each TerrainComp's operations counter is read again and logged beside its before
            // value for the same index.
            for (int i = 0; i < comps.Count; i++)
            {
                int opsAfter = TerrainCompOperationsField != null ? (int)TerrainCompOperationsField.GetValue(comps[i]) : -1;
                Jotunn.Logger.LogInfo(string.Format("[MoldEarth] diag: heightmap \"{0}\" TerrainComp.m_operations AFTER cast: {1} (was {2}).", heightmaps[i].name, opsAfter, opsBefore[i]));
            }

            FairyVfx.SpawnOutline(_player);
            // Unity's Invoke calls ClearMoldEarthOutline by name on this component after 0.6 s,
            // removing the outline spawned just above.
            Invoke(nameof(ClearMoldEarthOutline), 0.6f);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L(dig ? "$fairy_spell_moldearth_dig" : "$fairy_spell_moldearth_raise"));
        }

        private void ClearMoldEarthOutline() => FairyVfx.ClearOutline(_player);

        private void CastPrestidigitation()
        {
            if (!TryStartCantripCooldown(FairyAbility.Prestidigitation, 4f)) return;
            // The cooldown applies to both directions of the toggle, so switching off also waits 4
            // s.
            PrestidigitationActive = !PrestidigitationActive;
            if (PrestidigitationActive)
            {
                FairyVfx.SpawnOutline(_player);
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_prestidigitation_on"));
            }
            else
            {
                FairyVfx.ClearOutline(_player);
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_prestidigitation_off"));
            }
        }

        private void CastDancingLights()
        {
            if (!TryStartCantripCooldown(FairyAbility.DancingLights, 4f)) return;
            // ToggleDancingLights returns the new on/off state, which selects the message.
            bool on = FefSpellFx167.ToggleDancingLights(_player);
            _player.Message(MessageHud.MessageType.Center,
                FefLoc.L(on ? "$fairy_spell_dancinglights_cast" : "The dancing lights wink out."));
        }

        private void CastMinorIllusion()
        {
            if (!TryStartCantripCooldown(FairyAbility.MinorIllusion, 4f)) return;
            // Like Prestidigitation, this is a plain toggle, and turning it on or off shares one 4
            // s cooldown.
            MinorIllusionActive = !MinorIllusionActive;
            if (MinorIllusionActive)
            {
                FairyVfx.SpawnOutline(_player);
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_minorillusion_on"));
            }
            else
            {
                FairyVfx.ClearOutline(_player);
                _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_minorillusion_off"));
            }
        }

        private void CastBladeWard()
        {
            if (!TryStartCantripCooldown(FairyAbility.BladeGuard, 12f)) return;
            // The ward lasts 10 × LevelScale() seconds, e.g. 15 s at a scale of 1.5, and uses a 12
            // s cooldown instead of the 4 s the other cantrips use.
            float duration = 10f * LevelScale();
            // The expiry is an absolute Time.time. BladeWardActive compares against it, so a
            // recast restarts the window rather than adding to what remains.
            _bladeWardExpiresAt = Time.time + duration;
            ApplyTimedBuffVisual(FairyAbility.BladeGuard, duration);
            _player.Message(MessageHud.MessageType.Center, FefLoc.L("$fairy_spell_bladeward_cast"));
        }

        public bool Enlarged { get; private set; }
        public bool Reduced { get; private set; }
        public bool PrestidigitationActive { get; private set; }
        public bool MinorIllusionActive { get; private set; }

        /// <summary>
        /// Each timed flag is true while Time.time is before its expiry stamp; a stamp at or before
        /// the current time reads as inactive.
        /// </summary>
        public bool BladeWardActive => Time.time < _bladeWardExpiresAt;
        public bool MageArmorActive => Time.time < _mageArmorExpiresAt;
        public bool PassWithoutTraceActive => Time.time < _passWithoutTraceExpiresAt;
        public bool InvisibleActive => Time.time < _invisibleExpiresAt;
        public bool JumpBlessActive => Time.time < _jumpBlessExpiresAt;
        public bool ExpeditiousRetreatActive => Time.time < _expeditiousExpiresAt;
        public bool LongstriderActive => Time.time < _longstriderExpiresAt;

        private void Awake()
        {
            // Setting useGUILayout to false makes Unity skip the GUILayout pass for this
            // component's OnGUI, so only fixed-rect GUI calls are usable.
            _player = GetComponent<Player>();
            useGUILayout = false;
        }

        private void OnDisable()
        {
            if (_player != null)
            {
                // Ghost mode is switched off whenever the component is disabled, so the player is
                // not left in it.
                _player.SetGhostMode(false);
            }
        }

        private void Update()
        {
            // Input and effects are handled only on the instance attached to the local player.
            if (_player == null || _player != Player.m_localPlayer) return;
            // While the bag search field has focus, key handling is skipped so that typed letters
            // don't cycle or cast; timed effects are still maintained.
            if (FairyBagOfHolding.SearchFocused)
            {
                MaintainActiveSpellEffects();
                return;
            }
            UpdateSpellPicker();
            // A missing or unbound previous-spell key is ignored, and cycling back is suppressed
            // while the inventory is open.
            if (FairyRacePlugin.PrevSpellKey != null &&
                FairyRacePlugin.PrevSpellKey.Value.MainKey != KeyCode.None &&
                FefKeys.Down(FairyRacePlugin.PrevSpellKey.Value.MainKey) && !InventoryGui.IsVisible())
            {
                CycleSpellBack();
            }
            if (FairyPad.Down(FairyPad.PrevSpell) && !InventoryGui.IsVisible())
            {
                CycleSpellBack();
            }
            // Casting is not gated on the inventory. A cast made from a latched picker closes it,
            // while a hold-opened picker stays open.
            if (FefKeys.Down(FairyRacePlugin.CastSpellKey.Value.MainKey) || FairyPad.Down(FairyPad.CastSpell))
            {
                CastSelectedSpell();
                if (_pickerLatched)
                {
                    SpellPickerOpen = false;
                    _pickerLatched = false;
                }
            }
            MaintainActiveSpellEffects();
        }

        // ------------------------------------------------------------------
        // Picker HUD (hold the cycle key, or Ctrl + cycle key to latch it open)
        // ------------------------------------------------------------------
        public static bool SpellPickerOpen { get; private set; }
        /// <summary>
        /// This instance property is backed by a static field, so the latched state is shared
        /// across instances in the same way as SpellPickerOpen.
        /// </summary>
        private bool _pickerLatched { get => s_pickerLatched; set => s_pickerLatched = value; }
        /// <summary>
        /// True only while the picker is both open and latched.
        /// </summary>
        public static bool SpellPickerLatched => SpellPickerOpen && s_pickerLatched;

        private void UpdateSpellPicker()
        {
            KeyCode cycleKey = FairyRacePlugin.CycleSpellKey.Value.MainKey;
            // Any open menu, chat, console or text input resets both hold timers and closes and
            // unlatches the picker, so a key held while typing cannot open it.
            if (InventoryGui.IsVisible() || Menu.IsVisible() ||
                (Chat.instance != null && Chat.instance.HasFocus()) ||
                global::Console.IsVisible() || TextInput.IsVisible())
            {
                _cycleKeyDownAt = -1f;
                _padCycleDownAt = -1f;
                SpellPickerOpen = false;
                _pickerLatched = false;
                return;
            }
            // The gamepad path runs first; when it returns true, the keyboard logic is skipped for
            // this frame.
            if (UpdatePadSpellPicker()) return;

            bool ctrlHeld = FefKeys.Held(KeyCode.LeftControl) || FefKeys.Held(KeyCode.RightControl);
            if (FefKeys.Down(cycleKey) && ctrlHeld)
            {
                // Ctrl plus the cycle key closes the picker when it is open and latched. Otherwise
                // it opens it latched, but only if at least one spell is known. The hold timer is
                // cleared so the key's release is not later taken as a tap.
                bool open = (!SpellPickerOpen || !_pickerLatched) && KnownSpells().Count > 0;
                SpellPickerOpen = open;
                _pickerLatched = open;
                _cycleKeyDownAt = -1f;
                // A negative index means nothing is selected, so opening the picker selects the
                // first spell.
                if (open && _spellCycleIndex < 0) _spellCycleIndex = 0;
                return;
            }
            // Esc closes only a latched picker; a hold-opened one closes by releasing the key.
            if (_pickerLatched && FefEscGuard.Pressed())
            {
                SpellPickerOpen = false;
                _pickerLatched = false;
                return;
            }
            // A hold-opened picker closes once the cycle key is no longer held. The GetKeyUp check
            // leaves it open on the release frame so the release branch below can handle it.
            if (SpellPickerOpen && !_pickerLatched && !Input.GetKey(cycleKey) && !Input.GetKeyUp(cycleKey))
            {
                SpellPickerOpen = false;
                _cycleKeyDownAt = -1f;
            }
            if (FefKeys.Down(cycleKey))
            {
                _cycleKeyDownAt = Time.time;
            }
            // Holding the key for PickerHoldSeconds opens the picker unlatched; a release before
            // that counts as a tap below.
            if (_cycleKeyDownAt >= 0f && FefKeys.Held(cycleKey) && !SpellPickerOpen &&
                Time.time - _cycleKeyDownAt >= PickerHoldSeconds && KnownSpells().Count > 0)
            {
                SpellPickerOpen = true;
                if (_spellCycleIndex < 0) _spellCycleIndex = 0;
            }
            if (SpellPickerOpen)
            {
                List<FairySpellDef> known = KnownSpells();
                // The known list can become empty while the picker is open, and in that case the
                // picker closes.
                if (known.Count == 0)
                {
                    SpellPickerOpen = false;
                    return;
                }
                float scroll = Input.mouseScrollDelta.y;
                if (scroll < -0.01f)
                {
                    // Scrolling down moves forward and wraps: with 5 spells, index 4 goes to 0.
                    // Scrolling up from 0 gives (0 - 1 + 5) % 5 = 4. The 0.01 dead zone ignores
                    // tiny deltas.
                    _spellCycleIndex = (_spellCycleIndex + 1) % known.Count;
                }
                else if (scroll > 0.01f)
                {
                    _spellCycleIndex = (_spellCycleIndex - 1 + known.Count) % known.Count;
                }
                // Number keys (top row or keypad) jump to the first spell of that level.
                for (int lvl = 0; lvl <= 9; lvl++)
                {
                    if (!FefKeys.Down(KeyCode.Alpha0 + lvl) && !FefKeys.Down(KeyCode.Keypad0 + lvl)) continue;
                    // FindIndex returns -1 when no known spell has that level, and the selection
                    // then stays unchanged; if several number keys go down in one frame, the
                    // highest level wins.
                    int first = known.FindIndex(d => SpellAccess.SpellLevel(d.Id) == lvl);
                    if (first >= 0) _spellCycleIndex = first;
                }
            }
            if (Input.GetKeyUp(cycleKey) && !_pickerLatched)
            {
                // A release counts as a tap only when the picker never opened and a press time was
                // recorded. After a hold-open, releasing just keeps the current selection. With
                // Shift held, the tap cycles backward.
                bool tapped = !SpellPickerOpen && _cycleKeyDownAt >= 0f;
                SpellPickerOpen = false;
                _cycleKeyDownAt = -1f;
                if (tapped)
                {
                    if (FefKeys.Held(KeyCode.LeftShift) || FefKeys.Held(KeyCode.RightShift))
                    {
                        CycleSpellBack();
                        return;
                    }
                    CycleSpell();
                }
            }
        }

        private bool UpdatePadSpellPicker()
        {
            // B closes the picker only when it is latched and the gamepad is the active device,
            // and it consumes the frame.
            if (SpellPickerOpen && _pickerLatched && FairyPad.GamepadActive() && ZInput.GetButtonDown("JoyButtonB"))
            {
                SpellPickerOpen = false;
                _pickerLatched = false;
                _padCycleDownAt = -1f;
                return true;
            }
            if (SpellPickerOpen && _pickerLatched && FairyPad.GamepadActive())
            {
                // While the picker is latched on a gamepad, WheelAim runs every frame, and a true
                // result from WheelStepLevel ends this frame's handling.
                WheelAim();
                if (WheelStepLevel()) return true;
            }
            if (FairyPad.Down(FairyPad.NextSpell))
            {
                _padCycleDownAt = Time.time;
            }
            // A pad hold opens the picker already latched. The timer is cleared so the release is
            // not a tap, and the frame is consumed even when no spells are known.
            if (_padCycleDownAt >= 0f && !SpellPickerOpen && FairyPad.Held(FairyPad.NextSpell) &&
                Time.time - _padCycleDownAt >= PickerHoldSeconds)
            {
                if (KnownSpells().Count > 0)
                {
                    SpellPickerOpen = true;
                    _pickerLatched = true;
                    if (_spellCycleIndex < 0) _spellCycleIndex = 0;
                }
                _padCycleDownAt = -1f;
                return true;
            }
            // A release counts as a tap only if the timer is still set, i.e. the hold threshold
            // was not reached; it consumes the frame either way.
            if (FairyPad.Up(FairyPad.NextSpell))
            {
                bool tapped = _padCycleDownAt >= 0f;
                _padCycleDownAt = -1f;
                if (tapped) CycleSpell();
                return true;
            }
            // False lets the keyboard logic in UpdateSpellPicker run.
            return false;
        }

        private void DrawSpellPicker(List<FairySpellDef> known)
        {
            // A latched picker on gamepad is drawn as a wheel instead of the grid.
            if (FairyPad.GamepadActive() && _pickerLatched)
            {
                DrawSpellWheel(known);
                return;
            }
            // GUI.skin is only usable inside OnGUI, so these styles are built on the first draw
            // and cached in statics.
            if (s_pickerCell == null)
            {
                s_pickerCell = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.LowerCenter, fontSize = 15, wordWrap = true, clipping = TextClipping.Clip };
                s_pickerCell.normal.textColor = new Color(0.9f, 0.9f, 0.9f);
                s_pickerCellSel = new GUIStyle(s_pickerCell) { fontStyle = FontStyle.Bold };
                s_pickerCellSel.normal.textColor = Color.yellow;
                s_pickerTitle = new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                s_pickerTitle.normal.textColor = new Color(0.91f, 0.69f, 0.29f);
                s_pickerHeader = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
                s_pickerHeader.normal.textColor = new Color(0.85f, 0.85f, 0.85f);
                s_pickerRowLabel = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                s_pickerRowLabel.normal.textColor = new Color(0.91f, 0.69f, 0.29f);
            }

            // Spell indices grouped by spell level (0 = cantrips), nine cells per row.
            SortedDictionary<int, List<int>> byLevel = new SortedDictionary<int, List<int>>();
            // Spell indices are grouped by level; SortedDictionary keeps the rows in ascending
            // level order, with cantrips first.
            for (int i = 0; i < known.Count; i++)
            {
                int level = SpellAccess.SpellLevel(known[i].Id);
                if (!byLevel.TryGetValue(level, out List<int> indices))
                {
                    byLevel[level] = indices = new List<int>();
                }
                indices.Add(i);
            }
            int rowCount = 0;
            foreach (List<int> levelIndices in byLevel.Values)
            {
                // This is ceiling division by 9 cells per row: 10 spells at one level give (10 +
                // 8) / 9 = 2 rows.
                rowCount += (levelIndices.Count + 9 - 1) / 9;
            }
            float width = 1236f;
            // Height is a 92 px header, plus 124 px per row, plus 20 px of padding; for example, 3
            // rows give 484.
            float height = 92f + rowCount * 124f + 20f;
            // Scale is the smallest of the resolution factor (at least 1, times the accessibility
            // scale) and the factors that fit the panel on screen with a 40 px margin. At
            // 1920×1080 with UiScale 1 and height 484, min(1, 2.15, 1.52) = 1.
            float scale = Mathf.Min(
                Mathf.Max(1f, Screen.height / 1080f) * FefAccessibility.UiScale,
                (Screen.height - 40f) / height,
                (Screen.width - 40f) / width);
            // The GUI matrix is saved here and restored at the end, so the scaling does not leak
            // into later GUI drawing.
            Matrix4x4 oldMatrix = GUI.matrix;
            GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), new Vector2(Screen.width / 2f, Screen.height / 2f));
            // The layout uses unscaled centred coordinates, and scaling around the screen centre
            // keeps the panel centred.
            float x = (Screen.width - width) / 2f;
            float y = (Screen.height - height) / 2f;
            GUI.Box(new Rect(x, y, width, height), GUIContent.none, s_spellHudBoxStyle);
            GUI.Box(new Rect(x, y, width, height), GUIContent.none, s_spellHudBoxStyle);
            GUI.Label(new Rect(x, y + 8f, width, 34f), FefLoc.L("Spellbook"), s_pickerTitle);
            string help = FairyPad.GamepadActive()
                ? FairyPad.Describe(FairyPad.PrevSpell) + " / " + FairyPad.Describe(FairyPad.NextSpell) + ": move    " + FairyPad.Describe(FairyPad.CastSpell) + ": cast    B: close"
                : "Mouse wheel: move    0-6: jump to cantrips / spell level    " + FairyKeybinds.Describe(FairyRacePlugin.CastSpellKey) + ": cast    " +
                  (_pickerLatched
                      ? "Ctrl+" + FairyKeybinds.Describe(FairyRacePlugin.CycleSpellKey) + " or Esc: close"
                      : "Release " + FairyKeybinds.Describe(FairyRacePlugin.CycleSpellKey) + ": keep selection");
            GUI.Label(new Rect(x, y + 46f, width, 24f), FefLoc.L(help), s_pickerHeader);

            float rowY = y + 84f;
            foreach (KeyValuePair<int, List<int>> entry in byLevel)
            {
                // Levels get ordinal labels such as "2nd" or "11th"; level 0 is labelled as
                // cantrips.
                string label = entry.Key == 0
                    ? "Cantrips\n(0)"
                    : (entry.Key == 1 ? "1st" : entry.Key == 2 ? "2nd" : entry.Key == 3 ? "3rd" : entry.Key + "th") + "\n(" + entry.Key + ")";
                GUI.Label(new Rect(x + 10f, rowY, 90f, 118f), FefLoc.L(label), s_pickerRowLabel);
                for (int r = 0; r < entry.Value.Count; r++)
                {
                    // Within one level, a new line of cells starts after every 9 spells.
                    if (r > 0 && r % 9 == 0) rowY += 124f;
                    int index = entry.Value[r];
                    FairySpellDef def = known[index];
                    bool selected = index == _spellCycleIndex;
                    // Columns are 124 px apart with 118 px cells, leaving a 6 px gap; the first
                    // column starts at x + 96, after the 90 px row label.
                    Rect cell = new Rect(x + 96f + r % 9 * 124f, rowY, 118f, 118f);
                    if (selected)
                    {
                        Color oldColor = GUI.color;
                        GUI.color = Color.yellow;
                        // The yellow box is 2 px larger on each side and drawn before the cell, so
                        // it shows as a border around the selection.
                        GUI.Box(new Rect(cell.x - 2f, cell.y - 2f, cell.width + 4f, cell.height + 4f), GUIContent.none);
                        GUI.color = oldColor;
                    }
                    GUI.Box(cell, FefLoc.L(Localization.instance.Localize(def.DisplayNameToken)), selected ? s_pickerCellSel : s_pickerCell);
                    Texture2D icon = GetIconTexture(def.IconName);
                    if (icon != null)
                    {
                        Rect iconRect = new Rect(cell.x + 24f, cell.y + 6f, 70f, 70f);
                        GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit);
                        // The cooldown overlay is drawn only when the icon exists and the
                        // remaining fraction is above zero.
                        float cooldown = CooldownFractionFor(def);
                        if (cooldown > 0f)
                        {
                            DrawCooldownOverlay(iconRect, cooldown, GetCantripCooldownRemaining(def.Id));
                        }
                    }
                }
                // After each level, rowY advances by one row, so the next level starts on a fresh
                // line.
                rowY += 124f;
            }
            GUI.matrix = oldMatrix;
        }

        private static void EnsureSpellHudStyles()
        {
            // One null check on the box style guards all five styles, since they are always
            // created together.
            if (s_spellHudBoxStyle != null) return;
            s_spellHudBoxStyle = new GUIStyle(UnityEngine.GUI.skin.box);
            s_spellHudHeaderStyle = new GUIStyle(UnityEngine.GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold };
            s_spellHudLineStyle = new GUIStyle(UnityEngine.GUI.skin.label) { fontSize = 13 };
            s_spellHudSelectedStyle = new GUIStyle(UnityEngine.GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = Color.yellow } };
            s_quickbarSlotStyle = new GUIStyle(UnityEngine.GUI.skin.box);
        }

        /// <summary>
        /// Resolves a spell icon by name: embedded icons first, then the Goodberry item's own
        /// icon, then the "fairyrace" AssetBundle. Returns null when none is available.
        /// </summary>
        private static Texture2D GetIconTexture(string iconName)
        {
            if (string.IsNullOrEmpty(iconName)) return null;
            // Bundle lookups cache null results too, so a missing sprite is not reloaded every
            // frame. A null from the embedded or Goodberry sources is not cached and falls through
            // to the bundle.
            if (s_iconTextureCache.TryGetValue(iconName, out Texture2D cached)) return cached;

            // Embedded icons are not in the AssetBundle, so they are checked before the bundle gate.
            if (FairyEmbeddedIcons.Has(iconName))
            {
                Texture2D embedded = FairyEmbeddedIcons.GetTexture(iconName);
                if (embedded != null)
                {
                    s_iconTextureCache[iconName] = embedded;
                    return embedded;
                }
            }

            // The Goodberry icon comes from the item itself, also ahead of the bundle gate.
            if (iconName == GoodberrySpellIconName)
            {
                Sprite goodberryIconSprite = FairyGoodberryItem.GetIcon();
                Texture2D goodberryIcon = goodberryIconSprite != null ? goodberryIconSprite.texture : null;
                if (goodberryIcon != null)
                {
                    s_iconTextureCache[iconName] = goodberryIcon;
                    return goodberryIcon;
                }
            }

            if (FairyVfx.Bundle == null)
            {
                // Nothing is cached while the bundle is missing, so the icons are retried once it
                // loads; the notice is logged only once.
                if (!s_iconsUnavailableLogged)
                {
                    s_iconsUnavailableLogged = true;
                    Jotunn.Logger.LogInfo("FairyTraits: \"fairyrace\" AssetBundle not loaded yet - spell HUD will show text only until it's built (Unity Editor \"Build Spell Icon Sprites\"/\"Build All\").");
                }
                return null;
            }
            Sprite sprite = FairyVfx.Bundle.LoadAsset<Sprite>(iconName);
            Texture2D result = sprite != null ? sprite.texture : null;
            s_iconTextureCache[iconName] = result;
            return result;
        }

        /// <summary>
        /// The "CooldownRadial" Material from the AssetBundle, or null when the bundle or the
        /// material isn't available.
        /// </summary>
        private static Material GetCooldownRadialMaterial()
        {
            // A missing material is not cached as null, so each call retries LoadAsset while the
            // bundle is loaded; the flag keeps the log to a single line.
            if (s_cooldownRadialMat != null) return s_cooldownRadialMat;
            if (FairyVfx.Bundle == null) return null;
            s_cooldownRadialMat = FairyVfx.Bundle.LoadAsset<Material>("CooldownRadial");
            if (s_cooldownRadialMat == null && !s_cooldownRadialMatMissingLogged)
            {
                s_cooldownRadialMatMissingLogged = true;
                Jotunn.Logger.LogInfo("FairyTraits: \"CooldownRadial\" Material not found in the \"fairyrace\" AssetBundle - cooldown overlays will show a flat dim + number only until it's built (Unity Editor \"Build Cooldown Radial Material\"/\"Build All\").");
            }
            return s_cooldownRadialMat;
        }
    }
}
