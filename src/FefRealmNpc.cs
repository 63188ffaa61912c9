/*
 * Gives a realm's people a talk panel and background chatter. Interact makes this NPC the single
 * static Open one, blocks game input and sets a greeting reply. While Open points here, OnGUI
 * redraws a window every frame, and each button writes its result into m_reply, which shows in the
 * body box. For the keeper of a realm with a tavern, the panel also sells drinks, meals, a room
 * and a dice game, paid through the coin helpers. Update separately drops an occasional speech
 * bubble when the player is close. Close is the one path that clears Open and unblocks input, and
 * the lifecycle hooks call it too.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// Talk to a realm's people. Press E on one for a panel: say hello, ask what's doing, and the keeper
    /// keeps a tavern (the realm's one, made by the same seed as its name and look) - menus with prices,
    /// a drink or a meal, a bed for the night, and a game of chance for a few coins. Everyone outside the
    /// keeper ramble their known line and their little wants.
    public class FefRealmNpc : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Index staggers bark timing and picks variant lines. Keeper turns on the tavern menu, the
        /// keeper greeting and the keeper barks.
        /// </summary>
        public RNpc Npc;
        public Realm Realm;
        public int Index;
        public bool Keeper;
        /// One panel at a time: reopening closes it (an OnGUI window left open would steal every click
        /// once you've walked away).
        public static FefRealmNpc Open;
        /// <summary>
        /// Filled in OnEnable and emptied in OnDisable; the Contains check keeps one entry per
        /// component.
        /// </summary>
        public static readonly List<FefRealmNpc> All = new List<FefRealmNpc>();
        public string Reply { get => m_reply; set => m_reply = value; }
        private string m_reply;
        /// <summary>
        /// Rotation counters, each taken modulo its list length so it cycles. m_drink and m_rumor
        /// advance on every use, and m_food only after a meal is paid for.
        /// </summary>
        private int m_drink, m_food, m_rumor;
        /// <summary>
        /// m_nextBark is the earliest Time.time for the next bubble attempt; m_bark counts bark
        /// lines given.
        /// </summary>
        private float m_nextBark;
        private int m_bark;

        void OnEnable() { if (!All.Contains(this)) All.Add(this); }

        /// Localize one string through the game's table if it exists.
        public static string Loc(string s) => Localization.instance != null ? Localization.instance.Localize(s) : s;

        public string GetHoverText() => FefLoc.L(Loc(Npc.Name + "\n<color=#c0c0c0>" +
            (Npc.Look != null ? FefTownsfolk.RaceName(Npc.Look.Race) + (Npc.Role == "regular" && !string.IsNullOrEmpty(Npc.Look.Class) ? " " + Npc.Look.Class.ToLowerInvariant() + ", a regular" : " " + Npc.Role) : Npc.Race + " " + Npc.Role) +
            "</color>\n[<color=yellow><b>$KEY_Use</b></color>] Talk" + (FefShop.Trades(this) ? " and trade" : "")));
        public string GetHoverName() => FefLoc.L(Npc.Name);
        public float GetHoverOffset() => 2.1f;
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's tap opens the panel; held presses are ignored.
            if (hold || user != Player.m_localPlayer) return false;
            // Pressing E on the NPC whose panel is open toggles it shut. Another NPC's panel is
            // closed first so its input block is released before this one takes over.
            if (Open == this) { Close(); return true; }
            if (Open != null) Open.Close();
            Open = this;
            GUIManager.BlockInput(true);
            m_reply = Greeting();
            FefCampaign.Log("NPC", Npc.Name, m_reply);
            // With the tale on, the dialogue tree opens on top of the greeting above.
            if (FefTale.On)
            {
                // If the dialogue tree throws, the plain greeting set above stays as the reply.
                try { m_reply = FefDialogue.Open(this, m_reply); }
                catch (Exception e) { Jotunn.Logger.LogWarning("fef dialogue: open: " + e); }
            }
            return true;
        }

        bool Regular => Npc.Role == "regular";
        /// <summary>
        /// Strips a leading "wants " prefix, so "wants a lost ring" becomes "a lost ring"; a null
        /// want becomes "".
        /// </summary>
        string Want => (Npc.Want ?? "").StartsWith("wants ") ? Npc.Want.Substring(6) : Npc.Want ?? "";

        string Greeting()
        {
            // Regulars are checked before the keeper. Other people choose by Index % 4: Index 6
            // gives case 2, the hazard line.
            if (Regular) return "(" + Cap(Npc.Trait) + ".) \"Pull up a stool, friend. Not many new faces in " + Realm.Name + ".\"";
            if (Keeper && Realm.Tavern != null) return "\"Welcome to " + Realm.Name + ". " + Realm.Tavern.Quality.Note + " What'll it be?\"";
            switch (Index % 4)
            {
                case 0: return "\"Welcome to " + Realm.Name + ", strangers. " + Realm.Amb.First + "\"";
                case 1: return "\"You're not from around here. Good. I could use someone who isn't.\"";
                case 2: return "\"Mind where you walk. " + Realm.Biome.Hazard + "\"";
                default: return "\"Another traveller. " + Realm.Time.Mood + "\"";
            }
        }

        string Story()
        {
            // The want sentence is added only when Want is non-empty.
            if (!Regular) return "\"I'm " + Npc.Name + ", the " + Npc.Role + " here.\" (" + Cap(Npc.Trait) + ".) " + (Want.Length > 0 ? "\"If you've a mind to help, I " + (Want.StartsWith("to ") ? "want " : "want ") + Want + ".\"" : "");
            return "\"Me? I'm " + Npc.Name + ". I've sat at this bench longer than the keeper's been alive.\"";
        }

        string News()
        {
            RTavern t = Realm.Tavern;
            // Tavern rumours take precedence and cycle in order; without any, the counter cycles
            // three realm lines instead. The post-increment means the first call shows entry 0.
            if (t != null && t.Rumors.Count > 0) { var r = t.Rumors[m_rumor++ % t.Rumors.Count]; return "\"" + r.T + "\""; }
            switch (m_rumor++ % 3)
            {
                case 0: return "\"" + Realm.Story.Hook + "\"";
                case 1: return Realm.Story.Factions.Count > 0 ? "\"Keep clear of " + Realm.Story.Factions[0].N + ". " + Realm.Story.Factions[0].D + "\"" : "\"Quiet times. Too quiet.\"";
                default: return "\"The " + Realm.Landmark + "? Folk go there and come back strange. If they come back.\"";
            }
        }

        /// Price in whole coins (the generator writes 40 cp, 8 sp, 25 gp; a coin is a unit, so they
        /// convert down - never to zero).
        public static int Coins(string price)
        {
            // A missing unit or an unparsable number costs 1 coin. The invariant culture parses
            // "2.5" the same on every locale.
            var parts = (price ?? "").Trim().Split(' ');
            float n; if (parts.Length < 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out n)) return 1;
            // Any unit other than cp or sp counts as gold. For example, "40 cp" becomes 0.4, "8
            // sp" becomes 0.8, and "25 gp" becomes 25.
            float gp = parts[1] == "cp" ? n / 100f : parts[1] == "sp" ? n / 10f : n;
            // Rounding up with a floor of 1 turns 0.4 and 0.8 into 1 coin, and "2.5 gp" into 3.
            return Mathf.Max(1, Mathf.CeilToInt(gp));
        }

        static bool Pay(Player p, int n, out string err)
        {
            err = null;
            // The purse is checked before anything is spent, so a short player loses nothing and
            // gets the error line instead.
            if (FenringTalk.CountCoins(p) < n) { err = "\"That's " + n + " coin" + (n == 1 ? "" : "s") + ", friend. Come back when your purse is heavier.\""; return false; }
            FenringTalk.SpendCoins(p, n);
            return true;
        }

        string BuyDrink(Player p)
        {
            RTavern t = Realm.Tavern;
            if (t == null || t.Drinks.Count == 0) return "\"Dry as a bone tonight.\"";
            // The drink shown on the panel button is the one bought here. The counter moves on at
            // this line, before payment is attempted.
            var d = t.Drinks[m_drink++ % t.Drinks.Count];
            int n = Coins(d.P);
            string err; if (!Pay(p, n, out err)) return err;
            p.Heal(10f, true);
            FefV135World.Cheer(p, d.N);
            FefDiceLog.Add(p.GetPlayerName() + " drinks " + d.N + " (" + n + " coin).");
            return "You drink the " + d.N + ". " + d.E + " (" + n + " coin" + (n == 1 ? "" : "s") + ")";
        }

        // A dish's name maps to a real food item: the first keyword found picks the first prefab that exists
        static readonly string[][] FoodItems = {
            new[]{"neck", "NeckTailGrilled", "CookedMeat"}, new[]{"wolf", "WolfMeatSkewer", "CookedWolfMeat"}, new[]{"lox", "CookedLoxMeat", "LoxPie"},
            new[]{"serpent", "SerpentMeatCooked", "SerpentStew"}, new[]{"eel", "FishAndBread", "FishCooked"}, new[]{"fish and", "FishAndBread", "FishCooked"}, new[]{"fish", "FishCooked"},
            new[]{"sausage", "Sausages", "BloodPudding"}, new[]{"blood", "BloodPudding", "Sausages"}, new[]{"mushroom", "MushroomOmelette", "MagicallyStuffedShroom", "MushroomYellow", "Mushroom"},
            new[]{"pie", "LoxPie", "PiquantPie"}, new[]{"carrot", "CarrotSoup"}, new[]{"onion soup", "OnionSoup"}, new[]{"soup", "CarrotSoup", "OnionSoup"},
            new[]{"deer", "DeerStew", "CookedDeerMeat"}, new[]{"stew", "TurnipStew", "DeerStew"}, new[]{"porridge", "YggdrasilPorridge", "Bread"}, new[]{"egg", "CookedEgg"},
            new[]{"cheese", "CookedEgg"}, new[]{"jerky", "BoarJerky"}, new[]{"jam", "QueensJam"}, new[]{"skewer", "CookedMeat"}, new[]{"bread", "Bread"}, new[]{"honey", "Honey"}, new[]{"meat", "CookedMeat"}
        };

        /// <summary>
        /// Rows are scanned in order and the first keyword found as a substring wins, so specific
        /// rows have to precede general ones ("fish and" before "fish", "onion soup" before
        /// "soup"). "Smoked eel pie" matches "eel" before "pie". If none of a matched row's prefabs
        /// exist, scanning continues with later rows.
        /// </summary>
        public static GameObject FoodFor(string dish)
        {
            // With no ObjectDB there is nothing to look up; BuyMeal then has no item to give.
            if (ObjectDB.instance == null) return null;
            string s = (dish ?? "").ToLowerInvariant();
            foreach (var row in FoodItems)
                if (s.Contains(row[0]))
                    for (int i = 1; i < row.Length; i++)
                    { var pf = ObjectDB.instance.GetItemPrefab(row[i]); if (pf != null) return pf; }
            return null;
        }

        static string ItemName(GameObject pf)
        {
            var item = pf != null ? pf.GetComponent<ItemDrop>() : null;
            // Returns the localized shared item name, or "" when the prefab has no ItemDrop.
            return item == null ? "" : (Localization.instance != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : item.m_itemData.m_shared.m_name);
        }

        string BuyMeal(Player p)
        {
            RTavern t = Realm.Tavern;
            if (t == null || t.Food.Count == 0) return "\"Kitchen's cold.\"";
            var dish = t.Food[m_food % t.Food.Count];
            int n = Coins(dish.P);
            // Dishes that match no keyword hand out Bread when it exists. The prefab is resolved
            // before payment so the message matches what was added.
            var pf = FoodFor(dish.N) ?? ObjectDB.instance?.GetItemPrefab("Bread");
            string err; if (!Pay(p, n, out err)) return err;
            // The menu advances only after a successful payment, so a failed purchase keeps
            // offering the same dish.
            m_food++;
            if (pf != null) p.GetInventory().AddItem(pf, 1);
            return "A steaming plate of " + dish.N.ToLowerInvariant() + " (" + n + " coin" + (n == 1 ? "" : "s") + "). " + (pf != null ? ItemName(pf) + " is in your pack." : "");
        }

        string RentRoom(Player p)
        {
            // Reached only from the keeper block of DrawWindow, which already requires a tavern.
            int n = Coins(Realm.Tavern.Quality.Room);
            string err; if (!Pay(p, n, out err)) return err;
            // The long rest: the "Rested" effect, a full rest, and exhaustion cleared for the day.
            try { p.GetSEMan().AddStatusEffect(StringExtensionMethods.GetStableHashCode("Rested"), true); } catch { }
            // The level is read before the long rest so the message can report cleared exhaustion
            // even if LongRest itself lowered it.
            int elevated = FefExhaustion.Level(p);
            try { FifthEd.LongRest(p); } catch (Exception e) { Jotunn.Logger.LogWarning("inn long rest: " + e.Message); }
            // The level is forced to 0 only if the long rest left any exhaustion.
            if (FefExhaustion.Level(p) > 0) FefExhaustion.Set(p, 0, "a night at the inn");
            // The current day number is saved under "fef_exh_day". Each step has its own try, so
            // one failure does not stop the rest.
            try { if (p.m_customData != null && EnvMan.instance != null) p.m_customData["fef_exh_day"] = EnvMan.instance.GetDay().ToString(); } catch { }
            return "You sleep in a real bed for once (" + n + " coin" + (n == 1 ? "" : "s") + "). You wake rested" + (elevated > 0 ? " and no longer exhausted" : "") + ".";
        }

        string PlayGame(Player p)
        {
            RGame g = Realm.Tavern.Game;
            // The 5-coin stake is paid up front.
            string err; if (!Pay(p, 5, out err)) return err;
            // The upper bound of the int Range is exclusive, so both rolls are 1..20.
            int mine = UnityEngine.Random.Range(1, 21), theirs = UnityEngine.Random.Range(1, 21);
            string msg = g.N + ": you roll " + mine + ", " + Npc.Name + " rolls " + theirs + ". ";
            // A win pays 10, for a net gain of 5. A draw returns the 5 staked, and a loss returns
            // nothing.
            if (mine > theirs) { var c = ObjectDB.instance?.GetItemPrefab("Coins"); if (c != null) p.GetInventory().AddItem(c, 10); msg += "You win " + 10 + " coins!"; }
            else if (mine == theirs) { var c = ObjectDB.instance?.GetItemPrefab("Coins"); if (c != null) p.GetInventory().AddItem(c, 5); msg += "A draw - your stake back."; }
            else msg += "The house wins your " + 5 + " coins.";
            FefDiceLog.Add(p.GetPlayerName() + " - " + msg);
            return msg + " (" + g.R + ")";
        }

        static string Cap(string s) => !string.IsNullOrEmpty(s) ? char.ToUpperInvariant(s[0]) + s.Substring(1) : s;

        // --- The soundscape: a speech bubble over the head now and then, when the player is in
        //     range - ambience, not a monologue.
        void Update()
        {
            if (Time.time < m_nextBark) return;
            // The next attempt is scheduled before any other check, so skipped or failed barks
            // still wait. Index 3 adds 2.1s, giving a gap of 10.1 to 18.1 seconds.
            m_nextBark = Time.time + UnityEngine.Random.Range(8f, 16f) + Index * 0.7f;  // stagger the crowd
            var p = Player.m_localPlayer;
            // No bubble appears over an NPC whose panel is open.
            if (p == null || Chat.instance == null || Open == this || Realm == null) return;
            if (Vector3.Distance(p.transform.position, transform.position) > 10f) return;
            // Half the attempts that pass the range check are dropped.
            if (UnityEngine.Random.value > 0.5f) return;  // not everyone, every time
            string line = Bark();
            // Bark can return null (a biome without sounds); that attempt is skipped.
            if (string.IsNullOrEmpty(line)) return;
            try { Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 15f, 7f, "", FefLoc.L(line), false); } catch { }
        }

        internal string Bark()
        {
            RTavern t = Realm.Tavern;
            // A per-NPC counter that picks the line. It keeps rising even when the bubble is never
            // shown.
            int n = m_bark++;
            if (Keeper && t != null)
                switch (n % 5)
                {
                    // The keeper cycles five lines. n / 5 moves to the next drink after each full
                    // cycle, so n = 5 shows drink 1.
                    case 0: var d = t.Drinks[(n / 5) % t.Drinks.Count]; return d.N + ", " + d.P + " a cup!";
                    case 1: var f = t.Food[(n / 5) % t.Food.Count]; return "There's " + f.N.ToLowerInvariant() + " if you're hungry.";
                    case 2: return "Beds upstairs, " + t.Quality.Room + " a night.";
                    case 3: return "Who's for " + t.Game.N + "?";
                    default: return "Mind the glasses, they're the only ones I've got.";
                }
            if (Regular && t != null)
                switch (n % 6)
                {
                    case 0: return "(sings) \"" + t.Song + "\"...";
                    // Adding Index offsets the rumour, so regulars at one table tend to mention
                    // different ones.
                    case 1: return t.Rumors.Count > 0 ? "I heard " + LowerFirst(t.Rumors[(Index + n) % t.Rumors.Count].T) : "Another round!";
                    case 2: return Index % 2 == 0 ? "Skål!" : "To absent friends.";
                    case 3: return "Keeper! Same again.";
                    case 4: return "Don't look now, but that one's been staring at you.";
                    default: return t.Patrons.Count > 0 ? "Keep an eye on " + t.Patrons[(Index + n) % t.Patrons.Count] + "." : "Quiet night.";
                }
            // Everyone else cycles six lines, offset by Index so neighbours are out of step.
            switch ((n + Index) % 6)
            {
                case 0: return Realm.Biome.Sounds != null && Realm.Biome.Sounds.Length > 0 ? "Hear that? " + Cap(Realm.Biome.Sounds[(n + Index) % Realm.Biome.Sounds.Length]) + "." : null;
                case 1: return "Stay clear of the " + Realm.Landmark + ".";
                case 2: return Realm.Weather.Name + " again. Typical.";
                case 3: return Want.Length > 0 ? "If only someone would help. I need " + Want.TrimEnd('.') + "." : "Busy, busy.";
                case 4: return Realm.Time.Night ? "Late to be wandering, stranger." : "Good day to you.";
                default: return "Welcome to " + Realm.Name + ".";
            }
        }

        static string LowerFirst(string s) => !string.IsNullOrEmpty(s) ? char.ToLowerInvariant(s[0]) + s.Substring(1) : s;

        public void Close()
        {
            // Only the NPC whose panel is open may close it, so a stray call cannot release
            // another NPC's input block.
            if (Open != this) return;
            Open = null;
            // The dialogue tree is closed only if it belongs to this NPC.
            if (FefDialogue.Npc == this) FefDialogue.Close();   // drop the dialogue tree's gui handlers too
            try { GUIManager.BlockInput(false); } catch { }
        }

        void OnDestroy() { if (Open == this) Close(); }
        /// <summary>
        /// Disabling removes the component from the registry and shuts its panel, so input is never
        /// left blocked.
        /// </summary>
        void OnDisable() { All.Remove(this); if (Open == this) Close(); }

        void OnGUI()
        {
            if (Open != this) return;
            var p = Player.m_localPlayer;
            // The panel closes itself if the player dies or walks more than 8 units away.
            if (p == null || p.IsDead() || Vector3.Distance(p.transform.position, transform.position) > 8f) { Close(); return; }
            // Escape is consumed so the game does not act on the same key press.
            if (Event.current != null && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { Close(); Event.current.Use(); return; }
            FefImguiSkin.Use();
            var __prev = FefImgui.Begin();
            bool wide = Keeper && Realm.Tavern != null;
            // The base size is 640 x 680. A keeper with a tavern makes it 820 tall, and the tale
            // adds 60 width and 120 height, so a keeper with the tale gets 700 x 940.
            float w = (FefTale.On ? 700f : 640f), h = (wide ? 820f : 680f) + (FefTale.On ? 120f : 0f);
            // Centred horizontally, with the bottom edge 90 pixels above the bottom of the screen.
            Rect r = new Rect((FefImgui.W - w) / 2f, FefImgui.H - h - 90f, w, h);
            // The instance id keeps each NPC's window id distinct.
            GUILayout.Window(GetInstanceID(), r, DrawWindow, GUIContent.none, FefImgui.Panel);
            FefImgui.End(__prev);
        }

        void DrawWindow(int id)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            GUILayout.Label(FefLoc.L(Npc.Name), FefImgui.Title, GUILayout.Height(40));
            GUILayout.Label(FefLoc.L(Npc.Race + " " + Npc.Role + "  -  " + Realm.Name), FefImgui.Small);
            GUILayout.Space(4);
            GUILayout.BeginVertical(FefImgui.Inset, GUILayout.MinHeight(130));
            GUILayout.Label(FefLoc.L(m_reply ?? ""), FefImgui.Body);
            GUILayout.EndVertical();
            GUILayout.Space(8);
            // The dialogue tree's options when it owns this panel, else the three classic questions.
            if (FefTale.On && FefDialogue.Npc == this)
            {
                string said = null;
                try { said = FefDialogue.DrawOptions(this, p); }
                catch (Exception e) { Jotunn.Logger.LogWarning("fef dialogue: " + e); }
                if (said != null) m_reply = said;
                // A topic may have closed this panel during drawing; returning stops drawing into
                // a window that is no longer open.
                if (Open != this) return;  // a tree topic handed us over (an encounter opened)
            }
            else
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(FefLoc.L("Who are you?"), FefImgui.Button, GUILayout.Height(40))) m_reply = Story();
                if (GUILayout.Button(FefLoc.L(Realm.Tavern != null ? "Any rumours?" : "What's the news?"), FefImgui.Button, GUILayout.Height(40))) m_reply = News();
                if (GUILayout.Button(FefLoc.L("The " + Realm.Landmark + "?"), FefImgui.Button, GUILayout.Height(40))) m_reply = "\"The " + Realm.Landmark + "? " + (Index % 2 == 0 ? "Stay away from it after dark." : "My gran swore there's something buried under it.") + "\"";
                GUILayout.EndHorizontal();
            }
            if (Keeper && Realm.Tavern != null)
            {
                RTavern t = Realm.Tavern;
                FefImgui.Divider();
                GUILayout.Label(FefLoc.L("Coins in your pack: " + FenringTalk.CountCoins(p)), FefImgui.Small);
                // The same indices BuyDrink and BuyMeal read next, so button labels and prices
                // match what is bought.
                RDrink d = t.Drinks[m_drink % t.Drinks.Count], f = t.Food[m_food % t.Food.Count];
                if (GUILayout.Button(FefLoc.L("Drink: " + d.N + " (" + Coins(d.P) + ")"), FefImgui.Button, GUILayout.Height(36)))
                    m_reply = BuyDrink(p);
                var fq = FoodFor(f.N);
                if (GUILayout.Button(FefLoc.L("Meal: " + f.N + " (" + Coins(f.P) + ")" + (fq != null ? "  ->  " + ItemName(fq) : "")), FefImgui.Button, GUILayout.Height(36)))
                    m_reply = BuyMeal(p);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(FefLoc.L("Rent a room (" + Coins(t.Quality.Room) + ")"), FefImgui.Button, GUILayout.Height(40))) m_reply = RentRoom(p);
                if (GUILayout.Button(FefLoc.L("Play " + t.Game.N + " (bet 5)"), FefImgui.Button, GUILayout.Height(40))) m_reply = PlayGame(p);
                GUILayout.EndHorizontal();
            }
            // The realm+ buttons for this character.
            try { var rp = FefRealmPlus.NpcButtons(this, p); if (rp != null) m_reply = rp; }
            catch (Exception e) { Jotunn.Logger.LogWarning("realm+ npc: " + e.Message); }
            GUILayout.FlexibleSpace();
            // Goodbye goes through Close, like every other exit, so input is unblocked.
            if (GUILayout.Button(FefLoc.L("Goodbye"), FefImgui.BigButton, GUILayout.Height(44))) Close();
        }
    }
}
