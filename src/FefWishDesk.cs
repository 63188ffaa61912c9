/*
 * Runs a Wish spell for the local player through an IMGUI window. The player can either duplicate
 * any 1st to 8th level spell through FairyTraits, or pick a stronger boon at a cost. Open adds or
 * reuses the component on the player. Update closes the window when the player is no longer local,
 * is dead, or presses escape, and Draw closes it before running the chosen action. AskForMore runs
 * the boon, deals 9d10 damage and, on a one-in-three roll, sets the flag that Lost reads.
 * FefWishAim finds the nearest character other than the caster along the camera ray.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public class FefWish : MonoBehaviour
    {
        public class Boon
        {
            public string Id, Name, Text;
            /// <summary>
            /// Returns whether the boon had an effect; false is reported as nothing happened.
            /// </summary>
            public Func<Player, bool> Do;
        }

        public const string LostKey = "fef_wish_lost";
        /// <summary>
        /// Restoration heals every player within 30 m to full but strips conditions only from the
        /// caster. Renewal clears used slots from index 1 up, plus pact slots, and refills eitr
        /// where it applies. Unmaking looks 40 m ahead, refuses players and targets above 1000
        /// health, and deals health + 1 with FefSkipRoll.Next set true only around the Damage call.
        /// </summary>
        public static readonly Boon[] Boons = new[]
        {
            new Boon { Id = "heal", Name = "Restoration", Text = "you and every ally within 30 m are fully healed and freed of every condition",
                Do = p => { foreach (var x in Player.GetAllPlayers().Where(o => o != null && Vector3.Distance(o.transform.position, p.transform.position) <= 30f)) { x.Heal(x.GetMaxHealth()); if (x == p) foreach (var c in FefCond.Active(x).ToList()) FefCond.Remove(x, c); } return true; } },
            new Boon { Id = "slots", Name = "Renewal", Text = "every spell slot you have spent comes back",
                Do = p => { var s = FifthEd.GetState(p); for (int i = 1; i < s.SlotsUsed.Length; i++) s.SlotsUsed[i] = 0; s.PactUsed = 0; FifthEd.Save(p, s); if (FefEitrCasting.Uses(p)) FefEitrCasting.Fill(p); return true; } },
            new Boon { Id = "slay", Name = "Unmaking", Text = "the creature you're looking at dies if it has 1000 health or less",
                Do = p => { var t = p.GetComponent<FairyTraits>(); var tgt = FefWishAim.Target(p, 40f); if (tgt == null || tgt.IsPlayer() || tgt.GetHealth() > 1000f) { p.Message(MessageHud.MessageType.Center, FefLoc.L("The wish finds nothing it can unmake.")); return false; } var hit = new HitData { m_point = tgt.GetCenterPoint() }; hit.m_damage.m_damage = tgt.GetHealth() + 1f; hit.SetAttacker(p); FefSkipRoll.Next = true; tgt.Damage(hit); FefSkipRoll.Next = false; return true; } },
        };

        bool m_open;
        Rect m_rect = new Rect(0, 0, 560, 560);
        Vector2 m_scroll;
        /// <summary>
        /// Reflects the instance that last toggled its window.
        /// </summary>
        public static bool IsOpen => s_inst != null && s_inst.m_open;
        static FefWish s_inst;
        public static int Opened;
        static GUIStyle s_small;

        /// <summary>
        /// True only when the stored value is exactly "1".
        /// </summary>
        public static bool Lost(Player p) { return CD.Get(p, LostKey) == "1"; }

        // Spells of 1st to 8th level, Wish itself excluded.
        public static List<FairyAbility> Duplicable()
        {
            // Sorted by level from highest to lowest, then by name.
            return FairySpellDefs.All.Select(d => d.Id)
                .Where(a => a != FairyAbility.Wish && SpellAccess.SpellLevel(a) >= 1 && SpellAccess.SpellLevel(a) <= 8)
                .OrderByDescending(SpellAccess.SpellLevel).ThenBy(FairyTraits.SpellName).ToList();
        }

        public static void Open(Player p)
        {
            if (p == null) return;
            var ui = p.GetComponent<FefWish>() ?? p.gameObject.AddComponent<FefWish>();
            ui.SetOpen(true);
        }

        void SetOpen(bool open)
        {
            // Returns early when nothing changes, so BlockInput is called once per toggle. Any
            // exception from BlockInput is ignored.
            if (m_open == open) return;
            m_open = open;
            s_inst = this;
            try { Jotunn.Managers.GUIManager.BlockInput(open); } catch { }
            if (open)
            {
                // Centres the window each time it opens.
                m_rect.x = (Screen.width - m_rect.width) / 2f;
                m_rect.y = (Screen.height - m_rect.height) / 2f;
            }
        }

        void Update()
        {
            if (!m_open) return;
            var p = GetComponent<Player>();
            if (p == null || p != Player.m_localPlayer || p.IsDead()
                || FefEscGuard.Pressed()) SetOpen(false);
        }

        void OnGUI()
        {
            if (!m_open) return;
            FefImgui.Ensure();
            if (s_small == null) s_small = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true };
            var prev = FefImgui.Begin();
            m_rect = GUI.Window(1178949459, m_rect, Draw, "", FefImgui.Panel);
            FefImgui.End(prev);
        }

        void Draw(int id)
        {
            var p = GetComponent<Player>();
            GUILayout.Label(FefLoc.L("Wish"), FefImgui.Title);
            GUILayout.Label(FefLoc.L("Duplicate any spell of 8th level or lower, at no cost - or ask for more, and risk never wishing again."), s_small);
            GUILayout.Space(6);
            GUILayout.Label(FefLoc.L("Ask for more"), FefImgui.Header);
            foreach (var b in Boons)
            {
                // The window closes before the action runs, and the return ends this draw pass
                // once the action is done.
                if (GUILayout.Button(FefLoc.L(b.Name + " - " + b.Text), FefImgui.Button))
                {
                    SetOpen(false);
                    AskForMore(p, b);
                    return;
                }
            }

            GUILayout.Space(6);
            GUILayout.Label(FefLoc.L("Duplicate a spell"), FefImgui.Header);
            m_scroll = GUILayout.BeginScrollView(m_scroll, GUILayout.Height(300));
            foreach (var a in Duplicable())
            {
                if (GUILayout.Button(FefLoc.L(FifthEd.Ordinal(SpellAccess.SpellLevel(a)) + ": " + FairyTraits.SpellName(a)), FefImgui.Button))
                {
                    SetOpen(false);
                    Duplicate(p, a);
                    return;
                }
            }
            GUILayout.EndScrollView();
            if (GUILayout.Button(FefLoc.L("Close"), FefImgui.Button)) SetOpen(false);
            GUI.DragWindow();
        }

        public static bool Duplicate(Player p, FairyAbility a)
        {
            var t = p != null ? p.GetComponent<FairyTraits>() : null;
            if (t == null) return false;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Wish: " + FairyTraits.SpellName(a) + "!"));
            t.CastFromItem(a);
            return true;
        }

        public static bool AskForMore(Player p, Boon b, bool rollLoss = true)
        {
            if (p == null || b == null) return false;
            bool r = b.Do(p);
            int dmg = 0;
            for (int i = 0; i < 9; i++) dmg += UnityEngine.Random.Range(1, 11);
            var hit = new HitData { m_point = p.GetCenterPoint() };
            hit.m_damage.m_damage = dmg;
            p.Damage(hit);
            // Range(0, 3) returns 0, 1 or 2, so the loss chance is one in three.
            bool lost = rollLoss && UnityEngine.Random.Range(0, 3) == 0;
            if (lost) CD.Set(p, LostKey, "1");
            p.Message(MessageHud.MessageType.Center,
                FefLoc.L("Wish: " + b.Name + (r ? "" : " (nothing happened)") + ". The strain costs you " + dmg + " health" + (lost ? " - and you can never wish again." : ".")));
            FairyJournal.Log(p, "Wished for " + b.Name + "." + (lost ? " The strain took the power of wishing from you." : ""));
            return r;
        }
    }

    public static class FefWishAim
    {
        public static Character Target(Player p, float range)
        {
            if (p == null || GameCamera.instance == null) return null;
            var cam = GameCamera.instance.transform;
            // RaycastAll returns hits in no set order, so they are sorted by distance. The ray
            // reaches 5 m past range and ignores triggers.
            foreach (var h in Physics.RaycastAll(cam.position, cam.forward, range + 5f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                var c = h.collider.GetComponentInParent<Character>();
                // The first hit whose parent chain has a Character other than the caster wins.
                if (c != null && c != p) return c;
            }
            return null;
        }
    }
}
