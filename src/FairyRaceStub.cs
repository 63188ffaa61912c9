/*
 * Applies status conditions to creature AI, perception, attacks, local player input and incoming
 * damage through Harmony patches, and runs a six-level exhaustion system. The exhaustion level is
 * stored as text in the player's m_customData; FefExhaustion.Set writes it, and Sync mirrors it
 * into a FefExhaustionSE status effect that shows the level and slows movement.
 * FefExhaustionTracker, a per-player component, raises the level after failed death saves, long
 * freezing or days without a long rest. FefConditionHud reads the same state each frame to darken
 * the screen, tint it and lower volume. A postfix on GetTotalFoodValue halves health at level 4
 * and above.
 */
using System;

namespace FairyRace
{
    /// <summary>
    /// Priority 600 puts this prefix ahead of prefixes with the default priority of 400; returning
    /// false skips the vanilla UpdateAI for that tick.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    public static class FefCond_MonsterAI_Patch
    {
        [HarmonyLib.HarmonyPriority(600)]
        static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            Character c = __instance.m_character;
            if (c == null) return true;
            SEMan sm = c.GetSEMan();
            // Creatures with no status effects cannot hold any condition, so they skip the
            // condition lookups and run the vanilla AI.
            if (sm == null || sm.m_statusEffects == null || sm.m_statusEffects.Count == 0) return true;

            // An incapacitated creature stops and reports the update as handled, so it does
            // nothing this tick.
            if (FefCond.Incapacitated(c))
            {
                __instance.StopMoving();
                __result = true;
                return false;
            }
            if (FefCond.Has(c, Cond.Turned))
            {
                // A turned creature flees from the closest player within 60 units; with none in
                // range it falls through to the charmed check and then the vanilla AI.
                Player fp = Player.GetClosestPlayer(c.transform.position, 60f);
                if (fp != null) { __instance.Flee(dt, fp.transform.position); __result = true; return false; }
            }
            // Tamed creatures keep their normal AI. An untamed charmed creature drops any player
            // target and only idles.
            if (FefCond.Has(c, Cond.Charmed) && !c.IsTamed())
            {
                if (__instance.m_targetCreature is Player) __instance.m_targetCreature = null;
                __instance.IdleMovement(dt);
                __result = true;
                return false;
            }
            return true;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(BaseAI), "CanSeeTarget", new Type[] { typeof(Character) })]
    public static class FefCond_CanSee_Patch
    {
        // This postfix can only turn true into false. A blinded viewer sees nothing, and an
        // invisible target stays visible only within 2 units (sqrMagnitude 4 = 2²); a target 3
        // units away gives 9 > 4 and is hidden.
        static void Postfix(BaseAI __instance, Character target, ref bool __result)
        {
            if (!__result) return;
            Character me = __instance.m_character;
            if (me != null && FefCond.Has(me, Cond.Blinded)) { __result = false; return; }
            if (target != null && target != me && FefCond.Has(target, Cond.Invisible) && me != null)
            {
                if ((target.transform.position - me.transform.position).sqrMagnitude > 4f) __result = false;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(BaseAI), "CanHearTarget", new Type[] { typeof(Character) })]
    public static class FefCond_CanHear_Patch
    {
        // A deafened listener hears nothing; a false result is left unchanged.
        static void Postfix(BaseAI __instance, ref bool __result)
        {
            if (__result && __instance.m_character != null && FefCond.Has(__instance.m_character, Cond.Deafened))
                __result = false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class FefCond_StartAttack_Patch
    {
        /// <summary>
        /// Returning false with __result false reports that no attack started, and the vanilla
        /// StartAttack is skipped.
        /// </summary>
        static bool Prefix(Humanoid __instance, ref bool __result)
        {
            if (FefCond.Incapacitated(__instance))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "SetControls")]
    public static class FefCond_SetControls_Patch
    {
        static void Prefix(Player __instance,
            ref UnityEngine.Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack,
            ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool dodge, ref bool run)
        {
            // Only the local player's input is filtered; calls for any other Player return
            // unchanged.
            if (__instance != Player.m_localPlayer) return;
            if (FefCond.Incapacitated(__instance))
            {
                movedir = UnityEngine.Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                block = blockHold = jump = dodge = run = false;
                return;
            }
            // CantMove clears movement, jump and dodge but leaves the attack, block and run inputs
            // alone.
            if (FefCond.CantMove(__instance))
            {
                movedir = UnityEngine.Vector3.zero;
                jump = false;
                dodge = false;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class FefCond_RpcDamage_Patch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            // Only the owner of the network view applies these effects, and players are excluded,
            // so only owned non-player characters are affected.
            if (__instance == null || hit == null || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
            if (__instance.IsPlayer()) return;
            // Petrified halves all damage types of the hit. Any hit then wakes an unconscious
            // creature and breaks the turned condition.
            if (FefCond.Has(__instance, Cond.Petrified)) hit.m_damage.Modify(0.5f);
            if (FefCond.Has(__instance, Cond.Unconscious)) __instance.GetSEMan()?.RemoveStatusEffect(FefCond.HashOf(Cond.Unconscious), true);
            if (FefCond.Has(__instance, Cond.Turned)) __instance.GetSEMan()?.RemoveStatusEffect(FefCond.HashOf(Cond.Turned), true);
        }
    }

    /// <summary>
    /// Must sit on the local player's GameObject; OnGUI and Update do nothing, apart from hiding
    /// the tint, when it is on another object.
    /// </summary>
    public class FefConditionHud : UnityEngine.MonoBehaviour
    {
        UnityEngine.GameObject _tintGo;
        UnityEngine.UI.Image _tintImg;
        /// <summary>
        /// _tintShown is the exhaustion level last drawn. _vol holds the listener volume saved
        /// before muffling, and -1 means nothing is saved.
        /// </summary>
        int _tintShown;
        float _vol = -1f;

        void OnGUI()
        {
            // Drawing only on Repaint avoids drawing the overlay again for each layout or input
            // event.
            if (UnityEngine.Event.current == null || UnityEngine.Event.current.type != UnityEngine.EventType.Repaint) return;
            Player p = Player.m_localPlayer;
            if (p == null || p.gameObject != gameObject) return;
            if (FefCond.Has(p, Cond.Blinded))
            {
                UnityEngine.Color prev = UnityEngine.GUI.color;
                UnityEngine.GUI.color = new UnityEngine.Color(0f, 0f, 0f, 0.82f);
                // Covers the whole screen in black at 82% opacity, then restores GUI.color so
                // later GUI code keeps its colour.
                UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(0f, 0f, UnityEngine.Screen.width, UnityEngine.Screen.height), FefImgui.White);
                UnityEngine.GUI.color = prev;
                FifthEdHud.DrawShadowed(new UnityEngine.Rect(UnityEngine.Screen.width / 2f - 60f, UnityEngine.Screen.height * 0.3f, 300f, 30f),
                    "Blinded", 22);
            }
        }

        void Start()
        {
            // Layout is switched off; the screen overlay here uses GUI.DrawTexture with a fixed
            // Rect.
            useGUILayout = false;
        }

        void SetTint(int exh)
        {
            // Skips unchanged levels, but a positive level still rebuilds the overlay if its
            // GameObject has been destroyed.
            if (exh == _tintShown && (exh <= 0 || _tintGo != null)) return;
            _tintShown = exh;
            if (exh <= 0)
            {
                if (_tintGo != null && _tintGo.activeSelf) _tintGo.SetActive(false);
                return;
            }
            if (_tintGo == null)
            {
                // A separate overlay canvas with sortingOrder 32000 draws above canvases with
                // lower orders. DontDestroyOnLoad keeps it across scene loads, and OnDestroy
                // removes it.
                _tintGo = new UnityEngine.GameObject("FEF_ExhaustionTint", typeof(UnityEngine.RectTransform));
                UnityEngine.Object.DontDestroyOnLoad(_tintGo);
                UnityEngine.Canvas canvas = _tintGo.AddComponent<UnityEngine.Canvas>();
                canvas.renderMode = UnityEngine.RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 32000;
                UnityEngine.GameObject tint = new UnityEngine.GameObject("Tint", typeof(UnityEngine.RectTransform));
                tint.transform.SetParent(_tintGo.transform, false);
                UnityEngine.RectTransform rt = (UnityEngine.RectTransform)tint.transform;
                // Anchors 0..1 with zero offsets stretch the tint to fill the canvas.
                rt.anchorMin = UnityEngine.Vector2.zero;
                rt.anchorMax = UnityEngine.Vector2.one;
                rt.offsetMin = UnityEngine.Vector2.zero;
                rt.offsetMax = UnityEngine.Vector2.zero;
                _tintImg = tint.AddComponent<UnityEngine.UI.Image>();
                // raycastTarget off lets clicks pass through the tint to the UI below.
                _tintImg.raycastTarget = false;
            }
            // Alpha grows by 0.08 per level: level 3 gives 0.24 and level 6 gives 0.48.
            _tintImg.color = new UnityEngine.Color(0.15f, 0.1f, 0.05f, 0.08f * exh);
            if (!_tintGo.activeSelf) _tintGo.SetActive(true);
        }

        void OnDisable()
        {
            if (_tintGo != null) _tintGo.SetActive(false);
            _tintShown = 0;
            // Restores the saved volume so a disabled HUD does not leave the game muffled.
            if (_vol >= 0f)
            {
                UnityEngine.AudioListener.volume = _vol;
                _vol = -1f;
            }
        }

        void OnDestroy()
        {
            if (_tintGo != null) UnityEngine.Object.Destroy(_tintGo);
        }

        void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.gameObject != gameObject)
            {
                SetTint(0);
                return;
            }
            SetTint(FefExhaustion.Level(p));
            bool deaf = FefCond.Has(p, Cond.Deafened);
            // The volume is saved once and set to 20%: 0.5 becomes 0.1, and 0.5 is restored when
            // deafness ends. The return skips the restore branch on that frame.
            if (deaf && _vol < 0f)
            {
                _vol = UnityEngine.AudioListener.volume;
                UnityEngine.AudioListener.volume = _vol * 0.2f;
                return;
            }
            if (!deaf && _vol >= 0f)
            {
                UnityEngine.AudioListener.volume = _vol;
                _vol = -1f;
            }
        }
    }

    /// <summary>
    /// ShownLevel is set by FefExhaustion.Sync and drives both the icon number and the speed
    /// penalty.
    /// </summary>
    public class FefExhaustionSE : SE_Stats
    {
        public int ShownLevel;

        public override string GetIconText()
        {
            return ShownLevel <= 0 ? "" : ShownLevel.ToString();
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, UnityEngine.Vector3 dir)
        {
            base.ModifySpeed(baseSpeed, ref speed, character, dir);
            // Level 5 and above keeps 15% of speed, and levels 2 to 4 keep half; a speed of 7
            // becomes 1.05 at level 5.
            if (ShownLevel >= 5) speed *= 0.15f;
            else if (ShownLevel >= 2) speed *= 0.5f;
        }
    }

    public static class FefExhaustion
    {
        /// <summary>
        /// Key holds the level as a decimal string in m_customData. The tracker reads and writes
        /// the literal "fef_exh_day", which equals DayKey.
        /// </summary>
        public const string Key = "fef_exh";
        public const string DayKey = "fef_exh_day";
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode("SE_FefExhaustion");
        public static BepInEx.Configuration.ConfigEntry<bool> Enabled;
        public static BepInEx.Configuration.ConfigEntry<bool> LethalAtSix;
        public static BepInEx.Configuration.ConfigEntry<float> FreezingSeconds;
        /// <summary>
        /// Until Init binds the entries they stay null. On then counts as enabled, lethality as on,
        /// and the tracker falls back to 60 freezing seconds.
        /// </summary>
        public static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            Enabled = cfg.Bind("2 House Rules", "Exhaustion", true, FairyRacePlugin.AdminOnly(
                "Six levels of exhaustion (2014 PHB): from getting up after failed death saves, freezing for a minute, or going more than a day without a long rest. A long rest removes one level."));
            LethalAtSix = cfg.Bind("2 House Rules", "ExhaustionLethal", true, FairyRacePlugin.AdminOnly(
                "Exhaustion level 6 kills (5e). Off: level 6 works like level 5."));
            FreezingSeconds = cfg.Bind("2 House Rules", "ExhaustionFreezingSeconds", 60f, FairyRacePlugin.AdminOnly(
                "Seconds of Freezing between Constitution saves against exhaustion."));
        }

        public static void Register()
        {
            FefExhaustionSE se = UnityEngine.ScriptableObject.CreateInstance<FefExhaustionSE>();
            se.name = "SE_FefExhaustion";
            se.m_name = FefLoc.L("Exhaustion");
            se.m_tooltip = "1: disadvantage on checks. 2: half speed. 3: disadvantage on attacks and saves. 4: half max health. " +
                "5: can barely move. 6: death. A long rest removes one level.";
            // A zero ttl keeps the effect from timing out; Sync removes it when the level reaches
            // 0.
            se.m_ttl = 0f;
            se.m_icon = FairyEmbeddedIcons.GetSprite("icon_cond_exhaustion") ?? FairyEmbeddedIcons.GetSprite("icon_spell_expretreat");
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
        }

        public static bool On => Enabled == null || Enabled.Value;

        public static int Level(Player p)
        {
            string s;
            // A missing key, disabled system or unparsable text reads as 0. Stored values are
            // clamped, so "9" reads as 6.
            if (!On || p == null || p.m_customData == null || !p.m_customData.TryGetValue(Key, out s)) return 0;
            int l;
            if (!int.TryParse(s, out l)) return 0;
            return UnityEngine.Mathf.Clamp(l, 0, 6);
        }

        /// <summary>
        /// Clamps to 0..6, and removes the key at 0 rather than storing "0". Messages go out only
        /// when the level changes, but Sync and the lethal check run on every call.
        /// </summary>
        public static void Set(Player p, int level, string why = null)
        {
            if (p == null || p.m_customData == null) return;
            int before = Level(p);
            level = UnityEngine.Mathf.Clamp(level, 0, 6);
            if (level == 0) p.m_customData.Remove(Key);
            else p.m_customData[Key] = level.ToString();
            if (level != before)
            {
                // A rise names the reason and the new effect, a drop to 0 announces recovery, and
                // any other drop states the new level.
                string msg = level > before
                    ? "Exhaustion " + level + (why != null ? " (" + why + ")" : "") + ": " + Effect(level)
                    : level == 0
                        ? "You are no longer exhausted."
                        : "Exhaustion eases to " + level + ".";
                p.Message(MessageHud.MessageType.Center, FefLoc.L(msg));
                FefDiceLog.Add(msg);
                FairyJournal.Log(p, msg);
            }
            Sync(p);
            // The self hit deals ten times max health. It repeats on any later Set at level 6
            // while the player is alive, even with no change in level.
            if (level >= 6 && (LethalAtSix == null || LethalAtSix.Value) && !p.IsDead())
            {
                HitData h = new HitData();
                h.m_damage.m_damage = p.GetMaxHealth() * 10f;
                h.m_hitType = HitData.HitType.Self;
                h.m_point = p.transform.position;
                p.Damage(h);
            }
        }

        public static void Add(Player p, int n, string why)
        {
            // Set clamps the sum, so adding past 6 stops at 6.
            if (On) Set(p, Level(p) + n, why);
        }

        public static void OnLongRest(Player p)
        {
            // Each long rest removes exactly one level.
            if (Level(p) > 0) Set(p, Level(p) - 1, "long rest");
        }

        public static string Effect(int l)
        {
            if (l == 1) return "disadvantage on ability checks";
            if (l == 2) return "speed halved";
            if (l == 3) return "disadvantage on attacks and saving throws";
            if (l == 4) return "max health halved";
            if (l == 5) return "you can barely move";
            if (l == 6) return "death";
            return "";
        }

        /// <summary>
        /// Keeps the status effect present exactly when the level is above 0 and updates the level
        /// it shows.
        /// </summary>
        public static void Sync(Player p)
        {
            SEMan se = p.GetSEMan();
            if (se == null) return;
            int l = Level(p);
            FefExhaustionSE cur = se.GetStatusEffect(Hash) as FefExhaustionSE;
            if (l <= 0)
            {
                if (cur != null) se.RemoveStatusEffect(Hash, true);
                return;
            }
            if (cur == null) cur = se.AddStatusEffect(Hash, false, 0, 0f) as FefExhaustionSE;
            if (cur != null) cur.ShownLevel = l;
        }
    }

    /// <summary>
    /// Only acts for the living local player. Death-save tracking runs every frame, and the
    /// freezing and rest checks run once per second.
    /// </summary>
    public class FefExhaustionTracker : UnityEngine.MonoBehaviour
    {
        Player _player;
        /// <summary>
        /// _freezing counts freezing seconds and _next is the time of the next one-second check.
        /// _downFails is the highest failure count seen while downed.
        /// </summary>
        float _freezing;
        float _next;
        float _lastAsleepAt = -100f;
        bool _wasDowned;
        int _downFails;

        void Awake()
        {
            _player = GetComponent<Player>();
        }

        void Update()
        {
            if (_player == null || _player != Player.m_localPlayer || !FefExhaustion.On || _player.IsDead()) return;
            if (_player.IsSleeping()) _lastAsleepAt = UnityEngine.Time.time;
            bool dn = FifthEdDowned.IsDowned(_player);
            // Keeps the highest failure count so the later recovery check still sees it after the
            // downed state clears.
            if (dn) _downFails = UnityEngine.Mathf.Max(_downFails, FifthEdDowned.CurrentFailures(_player));
            // Getting back up alive after at least one failed death save adds one level, once per
            // downed spell.
            if (_wasDowned && !dn && !_player.IsDead() && _downFails > 0)
                FefExhaustion.Add(_player, 1, "failed death saves");
            if (!dn) _downFails = 0;
            _wasDowned = dn;
            if (UnityEngine.Time.time < _next) return;
            _next = UnityEngine.Time.time + 1f;
            FefExhaustion.Sync(_player);

            SEMan se = _player.GetSEMan();
            if (se != null && se.HaveStatusEffect(SEMan.s_statusEffectFreezing))
            {
                // Each freezing second adds 1 and each warm second removes 2. With the default 60,
                // a minute of freezing calls for a save at DC 10 plus the level, up to 20: level 3
                // gives DC 13.
                _freezing++;
                float limit = FefExhaustion.FreezingSeconds != null ? FefExhaustion.FreezingSeconds.Value : 60f;
                if (_freezing >= limit)
                {
                    _freezing = 0f;
                    int dc = 10 + UnityEngine.Mathf.Min(10, FefExhaustion.Level(_player));
                    bool ok = FefSaves.PlayerSave(_player, Abil.CON, dc, false, "freezing", out string text);
                    _player.Message(MessageHud.MessageType.TopLeft, FefLoc.L((ok ? "You endure the cold: " : "The cold wears you down: ") + text));
                    if (!ok) FefExhaustion.Add(_player, 1, "freezing");
                }
            }
            else _freezing = UnityEngine.Mathf.Max(0f, _freezing - 2f);

            // A missing EnvMan counts as asleep, so the day check is skipped. Waiting 10 seconds
            // after sleep or a time skip keeps the day change from waking up from counting.
            bool asleepNow = _player.IsSleeping() || EnvMan.instance == null || EnvMan.instance.IsTimeSkipping();
            if (asleepNow) _lastAsleepAt = UnityEngine.Time.time;
            if (EnvMan.instance != null && !asleepNow && UnityEngine.Time.time - _lastAsleepAt > 10f)
            {
                int day = EnvMan.instance.GetDay();
                int last = FifthEd.GetState(_player).LastLongRestDay;
                // The last day checked defaults to -1 when it is missing or unparsable.
                int lastCheck = _player.m_customData != null && _player.m_customData.TryGetValue("fef_exh_day", out string v) && int.TryParse(v, out int cd) ? cd : -1;
                // Runs at most once per game day, once two or more days have passed since the last
                // long rest. The DC rises by 2 per extra day: 2 days gives 10 and 4 days gives 14.
                if (last >= 0 && day - last >= 2 && lastCheck != day)
                {
                    _player.m_customData["fef_exh_day"] = day.ToString();
                    int dcDay = 10 + (day - last - 2) * 2;
                    bool ok = FefSaves.PlayerSave(_player, Abil.CON, dcDay, false, "no long rest", out string text);
                    _player.Message(MessageHud.MessageType.TopLeft, FefLoc.L((ok ? "You push on without rest: " : "Days without real rest catch up with you: ") + text));
                    if (!ok) FefExhaustion.Add(_player, 1, "no long rest for " + (day - last) + " days");
                }
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    public static class FefExhaustion_MaxHealth_Patch
    {
        /// <summary>
        /// Priority.Last runs this postfix after other postfixes, so the halving applies to their
        /// adjusted value: 120 becomes 60 at level 4 or above.
        /// </summary>
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        static void Postfix(Player __instance, ref float hp)
        {
            if (FefExhaustion.Level(__instance) >= 4) hp *= 0.5f;
        }
    }
}
