/*
 * Dresses and shapes giant rigs and their ragdoll statue from the looks that FefGiantBody.Get
 * returns for an Id. Update does two jobs. Every fifteen frames the owner arms an unarmed giant.
 * Whenever FefGiantBody.Version differs from the version last applied, it writes race, model,
 * colors and clothing (owner only), skips the wake-up animation and rebuilds the bone scale list.
 * LateUpdate then runs after animation on every frame. It writes those bone scales, checks cloth
 * every thirty frames, scales weapon instances and sets animator speed. Dress is shared with a
 * Harmony postfix on Humanoid.SetupVisEquipment, so ragdolls get the same outfit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jotunn;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Giants als Dekor: frei stehende Rigs und die Ragdoll-Statue, ihr Aussehen
    /// kommt aus PelmezoGiantBody.
    ///
    /// Pro Instanz:
    ///  1. Modell, Farben und Kleidung setzen (nur der Owner),
    ///  2. Aufsteh-Animation ueberspringen,
    ///  3. Knochen jeden LateUpdate auf die Zielskalen setzen,
    ///  4. Cloth und Magica-Komponenten je nach Einstellung abschalten,
    ///  5. Waffen-Instanzen und Animationsgeschwindigkeit anpassen.
    /// </summary>
    public class FefGiantLook : MonoBehaviour
    {
        /// <summary>
        /// Key for FefGiantBody.Get; Update, LateUpdate and the SetupVisEquipment postfix all look
        /// the look up by it.
        /// </summary>
        public string Id;

        private Humanoid m_hum;
        private VisEquipment m_vis;
        private ZNetView m_nview;
        private Animator m_anim;
        /// <summary>
        /// Holds the PelmezoGiantBody.Version last applied and starts at -1, so the first Update
        /// that finds a look applies it. After that the look is applied again only when Version
        /// changes.
        /// </summary>
        private int m_applied = -1;
        /// <summary>
        /// Pairs of bone and target localScale, rebuilt on each apply and written every LateUpdate,
        /// because the animator would otherwise reset the scales.
        /// </summary>
        private readonly List<KeyValuePair<Transform, Vector3>> m_bones = new List<KeyValuePair<Transform, Vector3>>();

        private void Awake()
        {
            m_hum = GetComponent<Humanoid>();
            m_vis = GetComponent<VisEquipment>();
            m_nview = GetComponent<ZNetView>();
            // Adds FairyRaceLooks only when it is missing, so a rig gets at most one from here.
            if (GetComponent<FairyRaceLooks>() == null) gameObject.AddComponent<FairyRaceLooks>();
        }

        private void Update()
        {
            // Owner ohne Waffe in der rechten Hand: alle fuenfzehn Frames die erste
            // Waffe mit Dropprefab ausruesten, die keine Fackel ist.
            if (m_hum != null && m_vis != null && Time.frameCount % 15 == 0 && m_hum.RightItem == null && m_nview != null &&
                m_nview.IsValid() && m_nview.IsOwner())
            {
                // Both the weapon search and the ZDO writes below only run on the owner, so other
                // clients only see the result.
                Inventory inv2 = m_hum.GetInventory();
                if (inv2 != null)
                {
                    // fehlende Dropprefabs aus der Vanilla-Tabelle nachtragen
                    foreach (ItemDrop.ItemData it in inv2.GetAllItems())
                        if (it.m_dropPrefab == null && FefGiantBody.Vanilla.TryGetValue(it.m_shared.m_name ?? "", out GameObject vp)) it.m_dropPrefab = vp;
                }
                // Only items with a drop prefab qualify, which is why the loop above fills in
                // missing prefabs first.
                ItemDrop.ItemData stick = inv2?.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null &&
                    i.IsWeapon() && i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch);
                if (stick != null)
                {
                    // misslingt das Ausruesten, bleibt RightItem null und der Takt feuert
                    // naechste Runde erneut
                    try { m_hum.EquipItem(stick, false); } catch (Exception) { }
                }
            }

            // m_applied is set only after a look and a valid ZNetView exist, so a giant without a
            // look retries the lookup every frame.
            if (m_applied == FefGiantBody.Version) return;
            FefGiantBody.Look l = FefGiantBody.Get(Id);
            if (l == null || m_nview == null || !m_nview.IsValid()) return;
            m_applied = FefGiantBody.Version;

            // Non-owners skip the ZDO and VisEquipment writes but still skip the wake-up and build
            // their own bone list locally.
            if (m_nview.IsOwner())
            {
                // Race-ZDO vor dem Modell-Wechsel setzen
                m_nview.GetZDO().Set(FairyRaceLooks.ZdoRaceKey,
                    string.IsNullOrEmpty(l.Race) || l.Race == "Human" ? "" : l.Race);
                if (m_vis != null)
                {
                    // Model index 1 for female, 0 for male.
                    m_vis.SetModel(l.Female ? 1 : 0);
                    m_vis.SetSkinColor(l.Skin);
                    m_vis.SetHairColor(l.HairColor);
                    Dress(m_vis, l, false);
                }
            }
            // Looked up after the model change, so it reflects the current children.
            m_anim = GetComponentInChildren<Animator>();
            SkipWakeUp();

            // Drops the scales of the previous version before the new look's bones are collected.
            m_bones.Clear();
            if (m_anim != null)
            {
                // zuerst die Zielskalen je gefundenem Knochen sammeln
                Dictionary<Transform, Vector3> curve = new Dictionary<Transform, Vector3>();
                foreach (var kv in l.Bones)
                {
                    // Bone names not found under the animator are skipped silently.
                    Transform bt = Utils.FindChild(m_anim.transform, kv.Key);
                    if (bt != null) curve[bt] = kv.Value;
                }
                // bei lokalen Knochen die Skalierung an den direkten Kindern ausgleichen
                foreach (var kv in l.Bones)
                {
                    if (!l.Local.Contains(kv.Key)) continue;
                    Transform bt = Utils.FindChild(m_anim.transform, kv.Key);
                    if (bt == null) continue;
                    // Reciprocal of the parent's scale, clamped at 0.01 so a zero axis gives 100
                    // instead of infinity. For a local bone at (2,2,2), a child without its own
                    // entry gets (0.5,0.5,0.5) and keeps its original world size. A child with its
                    // own entry of 1.5 gets 0.75, so it is still 1.5 times its normal size.
                    Vector3 inv = new Vector3(1f / Mathf.Max(0.01f, kv.Value.x), 1f / Mathf.Max(0.01f, kv.Value.y),
                        1f / Mathf.Max(0.01f, kv.Value.z));
                    foreach (Transform ch in bt)
                    {
                        // Only direct children are compensated; grandchildren inherit the child's
                        // corrected scale.
                        Vector3 w = curve.TryGetValue(ch, out Vector3 c) ? c : Vector3.one;
                        curve[ch] = Vector3.Scale(w, inv);
                    }
                }
                foreach (var kv in curve) m_bones.Add(new KeyValuePair<Transform, Vector3>(kv.Key, kv.Value));
            }
        }

        /// <summary>
        /// Set once SkipWakeUp gets through without an exception; until then LateUpdate keeps
        /// retrying.
        /// </summary>
        public bool WokeUp;

        private void SkipWakeUp()
        {
            // Returning here leaves WokeUp false, so the next LateUpdate tries again.
            if (m_anim == null || !m_anim.isActiveAndEnabled) return;
            try
            {
                bool had = false;
                // Reads and clears "wakeup" only when the controller declares it as a bool
                // parameter.
                foreach (AnimatorControllerParameter p in m_anim.parameters)
                    if (p.name == "wakeup" && p.type == AnimatorControllerParameterType.Bool) { had = m_anim.GetBool("wakeup"); m_anim.SetBool("wakeup", false); }
                // laeuft der Aufsteh-Clip, wird er in die Stehpose vorgespult
                AnimatorClipInfo[] ci = m_anim.GetCurrentAnimatorClipInfo(0);
                // Looks only at the first clip on layer 0 and matches "Standing Up" anywhere in
                // its name, ignoring case.
                bool running = ci.Length > 0 && ci[0].clip != null &&
                    ci[0].clip.name.IndexOf("Standing Up", StringComparison.OrdinalIgnoreCase) >= 0;
                if (had || running)
                {
                    // Advances the animator by eight seconds of its own time in three manual
                    // steps.
                    m_anim.Update(6f); m_anim.Update(1f); m_anim.Update(1f);
                }
                // Also set when no wake-up was found, so the retries stop after the first clean
                // pass.
                WokeUp = true;
            }
            catch (Exception) { }
        }

        // Diagnose: Skin-Wert, Rasse und Material-/MPB-Farben
        public string SkinInfo()
        {
            try
            {
                // A null m_vis or body model throws inside the try, and the method returns the Id
                // with the exception message.
                StringBuilder sb = new StringBuilder(Id + " skin:");
                ZDO z = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
                if (z != null)
                    sb.Append(" zdoSkin=" + z.GetVec3(ZDOVars.s_skinColor, Vector3.one).ToString("F2") +
                        " race='" + z.GetString(FairyRaceLooks.ZdoRaceKey, "") + "'");
                sb.Append(" isPlayer=" + m_vis.m_isPlayer + " visSkin=" + m_vis.m_skinColor.ToString("F2"));
                Material[] mats = m_vis.m_bodyModel.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null) continue;
                    sb.Append(" | m" + i + " " + m.name + " sh=" + (m.shader != null ? m.shader.name : "?"));
                    if (m.HasProperty("_SkinColor")) sb.Append(" _SkinColor=" + m.GetColor("_SkinColor"));
                    if (m.HasProperty("_Color")) sb.Append(" _Color=" + m.GetColor("_Color"));
                    if (m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null)
                        sb.Append(" tex=" + m.GetTexture("_MainTex").name);
                }
                // The property block is reported only when the renderer has one that is not empty.
                MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                m_vis.m_bodyModel.GetPropertyBlock(mpb);
                if (!mpb.isEmpty)
                    sb.Append(" | mpb _Color=" + mpb.GetColor("_Color") + " _SkinColor=" + mpb.GetColor("_SkinColor"));
                return sb.ToString();
            }
            catch (Exception e) { return Id + " skin: " + e.Message; }
        }

        /// <summary>
        /// Called once per instance from LateUpdate, about three seconds of frame time after the
        /// first apply.
        /// </summary>
        private void LogSkin() { Jotunn.Logger.LogInfo("Giants: " + SkinInfo()); }

        /// <summary>
        /// Lists at most the first six scaled bones, with local scale and the x of the world scale.
        /// </summary>
        public string Diag()
        {
            StringBuilder sb = new StringBuilder(Id + " anim=" + (m_anim != null ? m_anim.name : "none") + " bones=" + m_bones.Count);
            foreach (var kv in m_bones.Take(6))
                if (kv.Key != null) sb.Append(" " + kv.Key.name + ":" + kv.Key.localScale.ToString("F2") + "/w" + kv.Key.lossyScale.x.ToString("F2"));
            return sb.ToString();
        }

        /// <summary>
        /// Name of the current clip on layer 0, or an empty string when there is no animator, no
        /// clip or an exception.
        /// </summary>
        public string Clip
        {
            get
            {
                try
                {
                    AnimatorClipInfo[] ci = m_anim != null ? m_anim.GetCurrentAnimatorClipInfo(0) : null;
                    return ci != null && ci.Length > 0 && ci[0].clip != null ? ci[0].clip.name : "";
                }
                catch (Exception) { return ""; }
            }
        }

        private void LateUpdate()
        {
            // solange das Aufstehen nicht uebersprungen wurde, erneut versuchen
            if (!WokeUp && m_anim != null) SkipWakeUp();
            // Timing starts only after a look has been applied and the body model exists.
            if (!m_skinLogged && m_applied >= 0 && m_vis != null && m_vis.m_bodyModel != null)
            {
                m_skinLogT += Time.deltaTime;
                if (m_skinLogT > 3f) { m_skinLogged = true; LogSkin(); }
            }
            // Knochenskalen nach der Animation jeden Frame setzen
            for (int i = 0; i < m_bones.Count; i++)
                if (m_bones[i].Key != null) m_bones[i].Key.localScale = m_bones[i].Value;
            // Cloth und Magica-Komponenten abschalten, ausser Cloth steht auf "on";
            // "destroy" entfernt die Magica-Komponenten ganz
            if (Time.frameCount % 30 == 0)
            {
                // With no look, cloth counts as "off", so cloth and Magica components are still
                // disabled.
                FefGiantBody.Look lk = FefGiantBody.Get(Id);
                string cloth = lk != null ? lk.Cloth : "off";
                foreach (Cloth c in GetComponentsInChildren<Cloth>())
                    if (c.enabled && cloth != "on") c.enabled = false;
                if (cloth != "on")
                    foreach (Behaviour mb in GetComponentsInChildren<Behaviour>())
                    {
                        // Matches any Behaviour whose type name starts with "Magica".
                        if (mb == null || !mb.GetType().Name.StartsWith("Magica")) continue;
                        // Destroyed components are not found again; disabled ones are looked at
                        // every thirty frames.
                        if (cloth == "destroy") GameObject.Destroy(mb);
                        else if (mb.enabled) mb.enabled = false;
                    }
            }
            // Waffen-Instanzen mit WScale skalieren
            if (m_vis != null)
            {
                FefGiantBody.Look lk = FefGiantBody.Get(Id);
                // Written every frame, so a missing look resets weapon instances to unit scale.
                float ws = lk != null ? lk.WScale : 1f;
                if (m_vis.m_rightItemInstance != null) m_vis.m_rightItemInstance.transform.localScale = Vector3.one * ws;
                if (m_vis.m_leftItemInstance != null) m_vis.m_leftItemInstance.transform.localScale = Vector3.one * ws;
            }
            // Animationsgeschwindigkeit ausserhalb von Angriffen
            if (m_anim != null)
            {
                FefGiantBody.Look lk = FefGiantBody.Get(Id);
                float want = lk != null ? lk.Anim : 1f;
                // Left alone during attacks; the 0.01 tolerance avoids rewriting speed every
                // frame.
                if (m_hum != null && !m_hum.InAttack() && Mathf.Abs(m_anim.speed - want) > 0.01f) m_anim.speed = want;
            }
        }

        private bool m_skinLogged;
        private float m_skinLogT;

        /// <summary>
        /// Warns about names that are not empty, not "-" and not in ObjectDB, then applies all
        /// slots anyway through FefGiantBody.Hash. For ragdolls it also sets model and colors,
        /// because Update does that only on the owner's living rig. The left hand is set only
        /// outside ragdolls and only when named.
        /// </summary>
        internal static void Dress(VisEquipment vis, FefGiantBody.Look l, bool ragdoll)
        {
            // unbekannte Prefabs als Warnung melden
            if (ObjectDB.instance != null)
                foreach (string nm in new[] { l.Hair, l.Beard, l.Chest, l.Legs, l.Helmet, l.Cape, l.Utility })
                    if (!string.IsNullOrEmpty(nm) && nm != "-" && ObjectDB.instance.GetItemPrefab(nm) == null)
                        Jotunn.Logger.LogWarning("Giants: " + l.Id + " unknown item " + nm);
            vis.SetHairItem(FefGiantBody.Hash(l.Hair));
            vis.SetBeardItem(FefGiantBody.Hash(l.Beard));
            vis.SetChestItem(FefGiantBody.Hash(l.Chest));
            vis.SetLegItem(FefGiantBody.Hash(l.Legs));
            vis.SetHelmetItem(FefGiantBody.Hash(l.Helmet));
            vis.SetShoulderItem(FefGiantBody.Hash(l.Cape), 0, 1);
            vis.SetUtilityItem(FefGiantBody.Hash(l.Utility));
            // linke Hand nur ausserhalb des Ragdolls; im Ragdoll Modell und Farben nachziehen
            if (!ragdoll && !string.IsNullOrEmpty(l.Left)) vis.SetLeftItem(FefGiantBody.Hash(l.Left), 0, 1);
            if (ragdoll) { vis.SetModel(l.Female ? 1 : 0); vis.SetSkinColor(l.Skin); vis.SetHairColor(l.HairColor); }
        }
    }

    /// <summary>
    /// Runs after SetupVisEquipment, so the giant's outfit replaces whatever that method set on the
    /// rig or its ragdoll.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    public static class FefGiantLook_Vis_Patch
    {
        private static void Postfix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
        {
            if (visEq == null) return;
            // Humanoids without FefGiantLook keep their normal equipment.
            FefGiantLook l = __instance.GetComponent<FefGiantLook>();
            if (l == null) return;
            FefGiantBody.Look v = FefGiantBody.Get(l.Id);
            if (v != null) FefGiantLook.Dress(visEq, v, isRagdoll);
        }
    }
}
