using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace {
    // What a folk shows: race/class/role strings plus the dressing that maps onto
    // MAIN-GAME equipment.
    public class FolkLook {
        public string Name="", Race="Human", Class="", Role="";
        public bool Female;
        // dressing - main-game item prefab names, or empty for nothing in that slot
        public string Chest="", Legs="", Helmet="", Cape="", Right="", Left="", Utility="", Focus="";
        public int LeftVariant;
        public string Hair="", Beard="BeardNone";
        public Vector3 Skin=new Vector3(0.8f,0.8f,0.8f), HairColor=new Vector3(0.3f,0.2f,0.1f);
    }

    // Per-instance driver for the folk's animator parameters.
    public class FefFolk : MonoBehaviour {
        public FolkLook Look;
        public bool Seated;
        public Animator Anim;
        float m_next;
        void Update() {
            if (Anim == null || Time.time < m_next) return;
            // The parameters are set at most every half second, not every frame.
            m_next = Time.time + 0.5f;
            try {
                // Any animator error is swallowed so Update keeps running. onGround is always
                // forced true, and attach_chair is only set, never cleared here.
                Anim.SetBool("onGround", true);
                if (Seated) Anim.SetBool("attach_chair", true);
            } catch {}
        }
    }
}
