using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// The way home. Press E beside the realm's portal to leave the realm; while a travel job is
    /// open here, alt+E goes back to the one who gave it.
    public class FefRealmGate : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Realm key this gate belongs to; FefRealm.Find looks it up, and an unmatched key falls
        /// back to "this place" on the hover.
        /// </summary>
        public string Key;

        public string GetHoverText()
        {
            // An open job adds a free way back to its giver (alt+E), worded on the hover.
            string txt = "Way home\n[<color=yellow><b>$KEY_Use</b></color>] Leave " + (FefRealm.Find(Key)?.Realm.Name ?? "this place");
            // No local player yet means no job lookup, so the alt line is left off.
            RQuest job = Player.m_localPlayer != null ? FefQuestTravel.JobHere(Player.m_localPlayer) : null;
            if (job != null)
                txt += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Back to " + FefRealmPlus.RealmName(job.Giver) + " (free" + (job.Done ? " - collect your pay" : "") + ")";
            txt += "\n<size=13><color=#c0c0c0>The world map: fef realm worldmap</color></size>";
            return FefLoc.L(FefRealmNpc.Loc(txt));
        }
        public string GetHoverName() => FefLoc.L("Way home");
        public float GetHoverOffset() => 2f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's own press counts; a held press never acts.
            if (hold || !(user is Player p) || p != Player.m_localPlayer) return false;
            if (alt && FefQuestTravel.JobHere(p) != null)
            {
                string msg = FefQuestTravel.Return(p);
                FefAdmin.Out(msg);
                // Only the first line of the travel result goes to the top-left message; the full
                // text goes to the admin output.
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(msg.Split('\n')[0]));
                return true;
            }
            // Plain E, or alt with no job open here, always leaves for home.
            FefAdmin.Out(FefRealm.ReturnHome(p));
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
