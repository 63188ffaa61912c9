/*
 * Keeps the rival faction's camp outside a place's gate in step with campaign state. A camp is
 * wanted while a campaign exists, the realm's rival flag reads "met" and no rival fight is active.
 * Tick reruns Refresh on every place only when the state serial or the fight flag changes, and
 * Refresh builds or destroys the "rival_camp" child to match. Build lays a fire pit and light, a
 * banner pole with an interactive FefRivalBanner, and the rival party facing the fire.
 */
using System;
using UnityEngine;

namespace FairyRace
{
    // The rival faction's camp at the gate, pitched once they've been met and taken down while the fight with them is on.
    // Approaching their banner talks terms.

    public static class FefRivalCamp
    {
        /// <summary>
        /// Count of camps built.
        /// </summary>
        public static int Built;

        public static bool Wanted(string key)                          // the rivals are due here: campaign on, met, not mid-fight
        {
            string at = FefRealmPlus.Get(key, "rival");
            return FefRealmPlus.Campaign != null && at == "met" && !FefRivalFight.Active;
        }

        // A free spot just outside the gate - rings outward until the ground's clear.
        public static Vector3 Spot(FefRealmBuild.Instance inst)
        {
            // Tries 24 points on a widening spiral around the entry. Each step turns 0.9 radians,
            // and the radius grows from 9 by 0.6, reaching 22.8 on the last try. The fallback at
            // (8, 4) from the entry isn't checked for clearance.
            double[] e = inst.Realm.Layout.Entry;
            for (int ring = 0; ring < 24; ring++)
            {
                float a = 0.7f + ring * 0.9f, r = 9f + ring * 0.6f;
                float x = (float)e[0] + Mathf.Cos(a) * r, z = (float)e[1] + Mathf.Sin(a) * r;
                if (FefRealmBuild.Clear(inst, x, z, 3f, null)) return inst.World(x, z, 0);
            }
            return inst.World(e[0] + 8, e[1] + 4, 0);
        }

        public static void Build(FefRealmBuild.Instance inst)
        {
            RCampaign c = FefRealmPlus.Campaign;
            // The existing "rival_camp" child stops a second camp from being built.
            if (inst == null || inst.Details == null || c == null || inst.Details.transform.Find("rival_camp") != null) return;
            Transform camp = new GameObject("rival_camp").transform;
            camp.SetParent(inst.Details.transform, false);
            Vector3 at = Spot(inst);
            camp.position = at;

            // Fire in the middle, banner off to one side, their party round about.
            RealmTpl pit = FefRealmBuild.Tpl("fire_pit", "Campfire");
            if (pit != null) FefRealmBuild.PlaceBase(pit, at, Quaternion.identity, Vector3.one, camp);
            GameObject light = new GameObject("rival_fire_light"); light.transform.SetParent(camp, false); light.transform.position = at + Vector3.up * 1.2f;
            Light lt = light.AddComponent<Light>(); lt.type = LightType.Point; lt.color = new Color(1f, 0.6f, 0.3f); lt.range = 9f; lt.intensity = 1.3f; lt.shadows = LightShadows.None;

            RealmTpl pole = FefRealmBuild.Tpl("wood_pole_log", "wood_pole"), cloth = FefRealmBuild.Tpl("piece_banner04", "piece_banner01", "piece_banner02");
            Vector3 bp = at + new Vector3(2.4f, 0, 0);
            // The pole's height scale aims at about 2.6 units, with template height floored at
            // 0.5: a height of 1.3 gives a scale of 2.
            if (pole != null) FefRealmBuild.PlaceBase(pole, bp, Quaternion.identity, new Vector3(0.8f, 2.6f / Mathf.Max(0.5f, pole.B.size.y), 0.8f), camp);
            if (cloth != null) FefRealmBuild.PlaceBase(cloth, bp + Vector3.up * 1.4f + Vector3.forward * 0.3f, Quaternion.identity, Vector3.one * 0.8f, camp);
            // A separate collider object carries the interaction, so it works whether or not the
            // pole and cloth templates were found.
            GameObject banner = new GameObject("rival_banner"); banner.transform.SetParent(camp, false); banner.transform.position = bp;
            BoxCollider bc = banner.AddComponent<BoxCollider>(); bc.size = new Vector3(0.8f, 2.8f, 0.8f); bc.center = new Vector3(0, 1.4f, 0);
            banner.AddComponent<FefRivalBanner>().Key = inst.Key;

            var party = FefRival.Party(c);
            for (int i = 0; i < party.Count; i++)
            {
                // Members stand 2.6 from the fire at 200, 250, 300 degrees and so on, dropped to
                // the ground height and turned to face the fire.
                float a = 200f + i * 50f;
                Vector3 p = at + Quaternion.Euler(0, a, 0) * Vector3.forward * 2.6f;
                p.y = inst.Anchor.y + inst.Ground(p.x - inst.Anchor.x, p.z - inst.Anchor.z);
                Quaternion rot = Quaternion.LookRotation(new Vector3(at.x - p.x, 0, at.z - p.z));
                // Race comes from the name's stable hash modulo 4, so a given name always gets the
                // same race; the first member is the leader.
                RNpc n = new RNpc { Name = party[i].Item1, Race = new[] { "Human", "Dwarf", "Elf", "Half-Elf" }[Mathf.Abs(party[i].Item1.GetStableHashCode()) % 4],
                    Role = party[i].Item2.ToLowerInvariant() + (i == 0 ? ", leader of " : " of ") + FefRival.Name(c),
                    Trait = i == 0 ? "sizes you up like a rival, not an enemy" : "keeps one hand near their weapon",
                    Want = i == 0 ? "wants to get there before you do" : "wants the prize, and a story to tell", Secret = "" };
                // NPC ids start at 950.
                FefStoryNpc.Spawn(inst, n, 950 + i, p, rot, camp);
            }
            Built++;
        }

        public static void Refresh(FefRealmBuild.Instance inst)
        {
            if (inst == null || inst.Details == null) return;
            Transform c = inst.Details.transform.Find("rival_camp");
            bool want = Wanted(inst.Key);
            // Destroying the whole camp removes the banner and party with it.
            if (want && c == null) Build(inst);
            else if (!want && c != null) UnityEngine.Object.Destroy(c.gameObject);
        }

        private static int s_serial = -1;
        public static void Tick()
        {
            // The fight flag adds 100000, so starting or ending a fight triggers a refresh even
            // when the state serial stays the same.
            int st = FefRealmPlus.StateSerial + (FefRivalFight.Active ? 100000 : 0);
            if (s_serial == st) return;
            s_serial = st;
            foreach (FefRealmBuild.Instance inst in FefRealm.Instances.Values)
                try { Refresh(inst); } catch (Exception e) { Jotunn.Logger.LogWarning("fef rival camp: " + e.Message); }
        }
    }

    // Their banner at the gate: shows their leader and the score, and talks terms.
    public class FefRivalBanner : MonoBehaviour, Hoverable, Interactable
    {
        public string Key;
        public string GetHoverText()
        {
            RCampaign c = FefRealmPlus.Campaign;
            // Shows the faction, its leader and the current score.
            return c == null ? "" : FefLoc.L(FefRealmNpc.Loc(FefRival.FactionName(c) + "' camp - " + FefRival.Leader(c) + "\n<color=#c0c0c0>" + FefRival.Score() + "</color>\n[<color=yellow><b>$KEY_Use</b></color>] Talk terms"));
        }
        public string GetHoverName() { return FefRealmPlus.Campaign == null ? "" : FefLoc.L(FefRival.FactionName(FefRealmPlus.Campaign)); }
        public float GetHoverOffset() { return 2f; }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's tap works, and only while a campaign exists.
            if (hold || !(user is Player p) || p != Player.m_localPlayer || FefRealmPlus.Campaign == null) return false;
            string why = FefRival.Greeting(FefRealmPlus.Campaign) + "\nfef rival help | race | fight | ally";
            p.Message(MessageHud.MessageType.Center, FefLoc.L(why));
            // The greeting also goes to the dice log, flattened onto one line.
            FefDiceLog.Add(why.Replace("\n", " "));
            return true;
        }
    }
}
