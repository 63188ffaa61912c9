using System;
using UnityEngine;

namespace FairyRace
{
    /// <summary>A slow drifting bob and turn about the place it started.</summary>
    public class FefDrift : MonoBehaviour
    {
        private Vector3 m_base;
        private float m_phase;

        private void Start() { m_base = transform.position; m_phase = UnityEngine.Random.value * 10f; }

        private void Update()
        {
            // A slow bob and sway about the start, turning as it goes
            float t = Time.time * 0.4f + m_phase;
            // The x and z swings use different rates from the bob, so the path never quite
            // repeats; the phase sets each drifter apart.
            transform.position = m_base + new Vector3(Mathf.Sin(t) * 2.5f, Mathf.Sin(t * 1.7f) * 0.3f,
                Mathf.Cos(t * 0.8f) * 2.5f);
            transform.Rotate(0f, 20f * Time.deltaTime, 0f);
        }
    }

    /// <summary>Riddle stones: a riddle legend or a trial carves one into a stone near its
    /// building; answer it and the answerer is Inspired with a pouch of coins from a hollow,
    /// answer wrong and the stone shrieks into your mind (`Damage` spirit, scaled by the stone's
    /// legend level) and falls silent, once.
    /// Not a key, not a consent: the honest payoff for finding the carving.</summary>
    public class FefRiddleStone : MonoBehaviour, Hoverable, Interactable
    {
        public string Key;
        public int Index;          // into the riddle list
        public int Level;          // the legend's level: the shriek's strength
        public static FefRiddleStone Open;
        public static string LastAnswer = "";

        public static readonly (string Q, string[] A, int Right)[] Riddles = new[]
        {
            ("I have roots that no one sees, I am taller than the trees; up, up I go, yet never grow. What am I?", new[]{ "A mountain", "An oak", "A cloud" }, 0),
            ("Alive without breath, cold as death; never thirsty, ever drinking, clad in mail, never clinking.", new[]{ "A ghost", "A fish", "A sword" }, 1),
            ("The more you take, the more you leave behind.", new[]{ "Gold", "Footsteps", "Years" }, 1),
            ("I am always hungry; I must always be fed. The finger I touch will soon turn red.", new[]{ "Fire", "A wolf", "Frost" }, 0),
            ("What has a neck but no head, and wears a cap?", new[]{ "A troll", "A bottle", "A draugr" }, 1),
            ("I speak without a mouth and hear without ears. I have no body, but I come alive with wind.", new[]{ "An echo", "A banner", "A spirit" }, 0),
            ("What can fill a hall, yet takes up no room at all?", new[]{ "Smoke", "Light", "A song" }, 1),
            ("The one who makes it sells it; the one who buys it never uses it; the one who uses it never knows.", new[]{ "A coffin", "A shield", "A crown" }, 0),
            ("What has keys but opens no locks?", new[]{ "A jailer", "A harp", "A chest" }, 1),
            ("Feed me and I live; give me drink and I die.", new[]{ "Fire", "A seed", "Iron" }, 0),
            ("What walks on four legs at dawn, two at noon and three at dusk?", new[]{ "A wolf", "A man", "A raven" }, 1),
            ("What breaks yet never falls, and what falls yet never breaks?", new[]{ "Day and night", "Ice and snow", "Glass and stone" }, 0),
        };

        /// <summary>
        /// A stone counts as done when the riddle key is present, or when it reads "0".
        /// </summary>
        private bool Done { get { return FefRealmPlus.Has(Key, "riddle") || FefRealmPlus.Get(Key, "riddle") == "0"; } }
        public string GetHoverText() { return FefLoc.L(FefRealmNpc.Loc("An old stone, carved with words\n" + (FefRealmPlus.Has(Key, "riddle") ? "(answered)" : Silenced ? "(silent)" : "[<color=yellow><b>$KEY_Use</b></color>] Read the riddle"))); }
        public string GetHoverName() { return FefLoc.L("Riddle stone"); }
        public float GetHoverOffset() { return 2f; }
        private bool Silenced { get { return FefRealmPlus.Get(Key, "riddle_wrong") == "1"; } }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player can use a stone, and holding the use key does nothing.
            if (hold || !(user is Player p) || p != Player.m_localPlayer) { return false; }
            if (FefRealmPlus.Has(Key, "riddle")) { p.Message(MessageHud.MessageType.Center, FefLoc.L("The stone's riddle has been answered.")); return true; }
            // A wrong answer silences the stone for everyone
            if (Silenced) { p.Message(MessageHud.MessageType.Center, FefLoc.L("The stone is silent.")); return true; }
            // A second use on the open stone keeps it open, and opening one stone closes any other
            // first, so input is blocked by one stone at a time.
            if (Open == this) { return true; }
            if (Open != null) { Open.Close(); }
            Open = this;
            try { Jotunn.Managers.GUIManager.BlockInput(true); } catch { }
            return true;
        }

        /// <summary>The one rule for opening or walking off a stone, by use or by Esc: un-block
        /// the input too. Use used to clear it and Esc did not, and the game stayed sealed behind
        /// a menu that no longer existed, nothing clickable until a use was pressed (reported).</summary>
        public void Close()
        {
            // Only the open stone may close, so a stale call from another stone leaves input
            // blocked for the one still showing.
            if (Open != this) { return; }
            Open = null;
            try { Jotunn.Managers.GUIManager.BlockInput(false); } catch { }
        }

        /// <summary>
        /// A stone disabled while open would never reach its OnGUI close, so input is unblocked
        /// here too.
        /// </summary>
        private void OnDisable() { if (Open == this) { Close(); } }
        // The stone removed while it was open closes cleanly
        private void OnDestroy() { if (Open == this) { Close(); } }

        /// <summary>Items do nothing on a stone.</summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        /// <summary>Resolve a choice: inspiration and a small pouch if right, a stone shriek
        /// if not; the outcome is sent to the owner to save (set|). Returns the message shown.</summary>
        public string Answer(Player p, int choice)
        {
            // Index is not range-checked; it must lie within Riddles.
            var r = Riddles[Index];
            // Closed before any outcome so the window and input block end even if the reward or
            // damage fails.
            Close();
            if (choice == r.Right)
            {
                FefRealmPlus.Send("set|" + Key + "|riddle|1");
                FefDm.SetInspiration(p, true);
                // Level 0 or less still pays 30 coins; level 3 pays 50.
                int coins = 20 + 10 * Mathf.Max(1, Level);
                var cp = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                if (cp != null) { p.GetInventory().AddItem(cp, coins); }
                return LastAnswer = "\"" + r.A[choice] + ".\" The carving glows: Inspiration and " + coins + " coins spill from a hollow.";
            }
            // A wrong choice and the stone falls silent
            FefRealmPlus.Send("set|" + Key + "|riddle_wrong|1");
            var hit = new HitData { m_point = p.GetCenterPoint() };
            // Spirit damage grows with level: level 0 gives 6, level 3 gives 15.
            hit.m_damage.m_spirit = 6f + 3f * Level;
            hit.m_hitType = HitData.HitType.Undefined;
            // A self-test run records the outcome without harming the player.
            if (!FairySelfTest.Running) { p.Damage(hit); }
            return LastAnswer = "\"" + r.A[choice] + ".\" The stone shrieks in your mind, and falls silent.";
        }

        private void OnGUI()
        {
            if (Open != this) { return; }
            var p = Player.m_localPlayer;
            // Walking past 8 m, dying or pressing Esc closes the stone, with input unblocked
            // through Close.
            if (p == null || p.IsDead() || Vector3.Distance(p.transform.position, transform.position) > 8f
                || Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            FefImgui.Ensure();
            var old = FefImgui.Begin();
            GUILayout.BeginArea(new Rect(FefImgui.W / 2f - 280f, FefImgui.H / 2f - 150f, 560f, 300f), FefImgui.Panel);
            var r = Riddles[Index];
            GUILayout.Label(FefLoc.L("The stone asks:"), FefImgui.Title);
            GUILayout.Label(FefLoc.L(r.Q), FefImgui.Body);
            GUILayout.Space(10);
            for (int i = 0; i < r.A.Length; i++)
            {
                if (GUILayout.Button(FefLoc.L(r.A[i]), FefImgui.Button, GUILayout.Height(34f)))
                {
                    p.Message(MessageHud.MessageType.Center, FefLoc.L(Answer(p, i)));
                }
            }
            if (GUILayout.Button(FefLoc.L("Walk away"), FefImgui.Button, GUILayout.Height(28f))) { Close(); }
            GUILayout.EndArea();
            FefImgui.End(old);
        }
    }
}
