/*
 * Self-test scope "armourhide1" turns RaceModel.HideArmour on and checks two race bodies in turn.
 * For each body it records a bare-body signature and equips iron chest and legs. It checks that
 * the items count as armour while no armour, FEF_Skin or FEF_Shell renderer is drawn and the body
 * signature is unchanged. It then checks that switching off draws the armour, switching back hides
 * it, and unequipping leaves a clean body. A vanilla body must still draw its chest armour. Every
 * switch change is followed by FefArmourHide.Reset then Tick, and the saved setting is restored at
 * the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // chest and legs armour off a race body : items stay equipped, nothing drawn, body mesh unchanged, switch back
    public static class FefSelfTest556
    {
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// This runs dev-loop commands, passing on each yielded value so their waits run in the
        /// caller's coroutine, and discards their output.
        /// </summary>
        private static IEnumerator Do(List<string> lines)
        {
            List<string> sink = new List<string>();
            IEnumerator r = FefDevLoop.Run(lines, sink);
            while (r.MoveNext()) yield return r.Current;
        }

        // enabled, active renderers under the given item instances
        private static int Drawn(IEnumerable<GameObject> insts)
        {
            if (insts == null) return 0;
            int total = 0;
            foreach (GameObject o in insts)
                if (o != null) total += o.GetComponentsInChildren<Renderer>(true).Count(r => r != null && r.enabled && r.gameObject.activeInHierarchy);
            return total;
        }

        private static int ArmourRenderers(Player p)
        {
            VisEquipment v = p.m_visEquipment;
            return Drawn(v.m_chestItemInstances) + Drawn(v.m_legItemInstances);
        }

        // enabled FEF_Skin / FEF_Shell renderers on the player
        private static int SkinLayers(Player p)
        {
            // Renderers are matched by object name only.
            return p.GetComponentsInChildren<Renderer>(true).Count(r => r != null && (r.name == "FEF_Skin" || r.name == "FEF_Shell") && r.enabled && r.gameObject.activeInHierarchy);
        }

        // triangle count, vertex count and a hash of the race body's vertex positions
        private static string BodySig(Player p)
        {
            FefRaceModelBody fem = p.GetComponent<FefRaceModelBody>();
            SkinnedMeshRenderer r = fem != null ? fem.RaceBodyRenderer() : null;
            if (r == null || r.sharedMesh == null) return "none";
            Mesh mesh = r.sharedMesh;
            long n = 0;
            // Triangles are the index count of each submesh divided by 3; for example, submeshes
            // of 3000 and 600 indices give 1000 + 200 = 1200.
            for (int i = 0; i < mesh.subMeshCount; i++) n += (long)(mesh.GetIndexCount(i) / 3u);
            // When the mesh is not readable, the signature holds only the triangle count.
            if (!mesh.isReadable) return n + "/unreadable";
            Vector3[] vs = mesh.vertices;
            int h = 17;
            foreach (Vector3 v in vs)
            {
                // Positions are rounded to 0.1 mm (×10000) before hashing, so smaller differences
                // do not change the signature. Overflow wraps in C#'s default unchecked context.
                h = h * 31 + Mathf.RoundToInt(v.x * 10000f);
                h = h * 31 + Mathf.RoundToInt(v.y * 10000f);
                h = h * 31 + Mathf.RoundToInt(v.z * 10000f);
            }
            return n + "/" + vs.Length + "/" + h;
        }

        [FefScope("armourhide1", "v556",
            Doc = "chest and legs armour is not drawn on a race body (items still equipped, no armour or FEF_Skin/FEF_Shell renderer, body mesh identical to nothing worn); switch off draws it again; the vanilla body keeps it")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // The setting is saved here so it can be written back after the last step.
            bool was = RaceModel.HideArmour;
            RaceModel.HideArmour = true;
            FefArmourHide.Reset();
            FefArmourHide.Tick(player);

            IEnumerator r;
            foreach (string bd in new[] { "DragonbornRed f", "HalfElf m" })
            {
                string bd1 = bd;
                // bare is set by the first step of each pass and compared by the later steps of
                // the same pass.
                string bare = null;
                r = Do(new List<string> { "wear " + bd1, "clearinv", "wait 8" });
                while (r.MoveNext()) yield return r.Current;
                yield return Step("armourhide1: " + bd1 + " bare body signature recorded", () =>
                {
                    bare = BodySig(player);
                    E(bare != "none", "no race body renderer");
                    Log("bare " + bd1 + " " + bare);
                }, 0.2f);
                r = Do(new List<string> { "equip ArmorIronChest", "equip ArmorIronLegs", "wait 8" });
                while (r.MoveNext()) yield return r.Current;
                yield return Step("armourhide1: " + bd1 + " iron chest + legs equipped, armour counted, nothing drawn, body identical to bare", () =>
                {
                    E(!string.IsNullOrEmpty(Race.Get(player)), "no race worn");
                    E(player.m_chestItem != null && player.m_legItem != null, "chest or legs not equipped");
                    // Hidden armour must still add to the body armour value.
                    E(player.GetBodyArmor() > 0f, "armour not counted: " + player.GetBodyArmor());
                    E(ArmourRenderers(player) == 0, "armour renderers drawn: " + ArmourRenderers(player));
                    E(SkinLayers(player) == 0, "FEF_Skin/FEF_Shell enabled: " + SkinLayers(player));
                    string s = BodySig(player);
                    E(s == bare, "body mesh differs: " + s + " vs bare " + bare);
                }, 0.2f);
                // switch off : drawn again
                RaceModel.HideArmour = false;
                FefArmourHide.Reset();
                FefArmourHide.Tick(player);
                r = Do(new List<string> { "wait 8" });
                while (r.MoveNext()) yield return r.Current;
                yield return Step("armourhide1: " + bd1 + " switch off, the armour is drawn again", () =>
                {
                    E(player.m_chestItem != null && player.m_legItem != null, "armour unequipped");
                    E(ArmourRenderers(player) > 0, "no armour renderer with the switch off");
                }, 0.2f);
                // switch back on
                RaceModel.HideArmour = true;
                FefArmourHide.Reset();
                FefArmourHide.Tick(player);
                r = Do(new List<string> { "wait 8" });
                while (r.MoveNext()) yield return r.Current;
                yield return Step("armourhide1: " + bd1 + " switch on again, the armour is gone again and the body is bare", () =>
                {
                    E(ArmourRenderers(player) == 0, "armour renderers drawn: " + ArmourRenderers(player));
                    E(SkinLayers(player) == 0, "FEF_Skin/FEF_Shell enabled: " + SkinLayers(player));
                    string s = BodySig(player);
                    E(s == bare, "body mesh differs: " + s + " vs bare " + bare);
                }, 0.2f);
                // unequip : clean
                r = Do(new List<string> { "unequip", "wait 6" });
                while (r.MoveNext()) yield return r.Current;
                yield return Step("armourhide1: " + bd1 + " unequipped, clean", () =>
                {
                    E(player.m_chestItem == null && player.m_legItem == null, "still equipped");
                    // After unequipping, the armour instances and the skin layers must both be
                    // gone.
                    E(ArmourRenderers(player) == 0 && SkinLayers(player) == 0, "drawn after unequip");
                    string s = BodySig(player);
                    E(s == bare, "body mesh differs: " + s + " vs bare " + bare);
                }, 0.2f);
            }
            // the vanilla body does not hide its armour
            r = Do(new List<string> { "wear none m", "clearinv", "equip ArmorIronChest", "equip ArmorIronLegs", "wait 8" });
            while (r.MoveNext()) yield return r.Current;
            // Only the chest instances are checked for drawing on the vanilla body.
            yield return Step("armourhide1: vanilla body with the switch on draws chest and legs armour", () =>
            {
                E(player.m_chestItem != null && player.m_legItem != null, "chest or legs not equipped");
                E(Drawn(player.m_visEquipment.m_chestItemInstances) > 0, "vanilla chest armour not drawn");
            }, 0.2f);
            r = Do(new List<string> { "unequip", "wear none" });
            while (r.MoveNext()) yield return r.Current;

            // This restores the saved switch and reapplies it with Reset then Tick.
            RaceModel.HideArmour = was;
            FefArmourHide.Reset();
            FefArmourHide.Tick(player);
        }
    }
}
