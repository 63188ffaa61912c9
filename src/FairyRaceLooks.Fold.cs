using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public partial class FairyRaceLooks : MonoBehaviour
    {
        /// <summary>
        /// The fold frames of a built (model) bird wing: frame k is the wing at fold k/FoldSteps,
        /// that is opened 1 - k/FoldSteps, mirrored like the built mesh. Null when the wing does not
        /// have the vertex count of the built mesh. Made once per part and side.
        /// </summary>
        static Fold WingFoldFrames(LookPart p, bool mirrored, int vertexCount)
        {
            var cache = s_wingFolds[mirrored ? 1 : 0];
            if (cache.TryGetValue(p, out Fold f) && (f == null || f.V[0].Count == vertexCount)) return f;
            f = new Fold { V = new List<Vector3>[FoldSteps + 1], U = new List<Vector2>[FoldSteps + 1], N = new List<Vector3>[FoldSteps + 1] };
            for (int k = 0; k <= FoldSteps && f != null; k++)
            {
                var g = new GearMesh();
                FefWingModels.Bird(g, p.Len, p.Wid, p.Count, 1f - (float)k / FoldSteps);
                if (g.V.Count != vertexCount) { f = null; break; }
                var v = new List<Vector3>(g.V);
                var n = new List<Vector3>(g.N);
                if (mirrored)
                    for (int i = 0; i < v.Count; i++)
                    {
                        v[i] = new Vector3(-v[i].x, v[i].y, v[i].z);
                        n[i] = new Vector3(-n[i].x, n[i].y, n[i].z);
                    }
                f.V[k] = v;
                f.N[k] = n;
                f.U[k] = new List<Vector2>(g.UV);
            }
            cache[p] = f;
            return f;
        }

        /// <summary>
        /// The fold frames of a sheet bird wing from LookMesh.BirdWing: frame k at fold
        /// k/FoldSteps, mirrored like the built mesh. Null when the vertex count differs.
        /// </summary>
        static Fold FoldFrames(LookPart p, bool mirrored, int vertexCount)
        {
            var cache = s_folds[mirrored ? 1 : 0];
            if (cache.TryGetValue(p, out Fold f) && (f == null || f.V[0].Count == vertexCount)) return f;
            f = new Fold { V = new List<Vector3>[FoldSteps + 1], U = new List<Vector2>[FoldSteps + 1] };
            for (int k = 0; k <= FoldSteps && f != null; k++)
            {
                var b = new LookMesh.B();
                LookMesh.BirdWing(b, p, (float)k / FoldSteps);
                if (b.V.Count != vertexCount) { f = null; break; }
                var v = new List<Vector3>(b.V);
                if (mirrored)
                    for (int i = 0; i < v.Count; i++) v[i] = new Vector3(-v[i].x, v[i].y, v[i].z);
                f.V[k] = v;
                f.U[k] = new List<Vector2>(b.U);
            }
            cache[p] = f;
            return f;
        }
    }
}
