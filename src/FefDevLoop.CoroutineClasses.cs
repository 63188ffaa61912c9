/*
 * Hand-written coroutine state machines that carry out developer commands for the FefDevLoop class
 * and report back as text lines. piecelook spawns a prefab in front of the player, measures it and
 * photographs it from five angles. racedump writes the skinned meshes of the player's race body to
 * a text file. rprobe reports animator and leg-bone state at several points in one frame and the
 * next. Each class keeps an int step and a current yield object. MoveNext sets both and returns
 * true to suspend until Unity resumes it. The creator fills the public fields (p, a, res) before
 * the first MoveNext, and results are appended to res, with "FAIL" or "ok" prefixes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        private sealed partial class axn : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// The generic and non-generic Current both return pcr, so either view of the
            /// enumerator sees the same yielded value.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return pcr;
                }
            }
            /// <summary>
            /// Rewinding is not supported; running the sequence again needs a new instance.
            /// </summary>
            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }
            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return pcr;
                }
            }
        }

        /// <summary>
        /// piecelook coroutine with three steps. Step 0 spawns the prefab on the ground 5 m ahead
        /// of the player and waits 0.8 s. Step 1 optionally opens a container, measures the visible
        /// bounds, reports counts and sets up the cameras, then waits for end of frame. Step 2
        /// takes the photos and destroys the spawned piece.
        /// </summary>
        private sealed class axr : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Step counter: 0 starts the command, 1 resumes after the 0.8 s wait, 2 resumes after
            /// end of frame. It is set to -1 at the start of every step, so an early return leaves
            /// the enumerator finished.
            /// </summary>
            private int state;

            /// <summary>
            /// Yield instruction handed back to Unity through Current: a WaitForSeconds after step
            /// 0, a WaitForEndOfFrame after step 1.
            /// </summary>
            private object current;

            /// <summary>
            /// Player whose position and facing place the piece; if it is null the command fails at
            /// once.
            /// </summary>
            public Player p;

            /// <summary>
            /// Command words: a[1] is the prefab name, a[2] the photo file prefix, and an optional
            /// a[3] equal to "open". At least three entries are required.
            /// </summary>
            public string[] a;

            /// <summary>
            /// Output list supplied by the caller; every report, failure and photo path is appended
            /// here.
            /// </summary>
            public List<string> res;

            /// <summary>
            /// Number formats in the report use the invariant culture, so decimals always print
            /// with a dot.
            /// </summary>
            private CultureInfo culture;

            /// <summary>
            /// Player facing flattened onto the horizontal plane and normalised; it orients the
            /// piece and every camera.
            /// </summary>
            private Vector3 forward;

            /// <summary>
            /// Ground point the piece is spawned at; the far shot is also placed relative to it.
            /// </summary>
            private Vector3 spot;

            /// <summary>
            /// Ground height under the spot; the reported lowest point is measured against it.
            /// </summary>
            private float groundY;

            private GameObject piece;

            /// <summary>
            /// File name prefix for the five photos, taken from a[2].
            /// </summary>
            private string photoTag;

            private string photoDir;

            /// <summary>
            /// Centre of the combined renderer bounds; every camera except the far one is offset
            /// from it, and all five aim at it.
            /// </summary>
            private Vector3 center;

            /// <summary>
            /// Largest extent of the bounds on any axis, used to scale camera distance and height.
            /// </summary>
            private float size;

            /// <summary>
            /// Camera distance that fits the size inside a 32 degree view, plus 0.3 m of margin.
            /// </summary>
            private float distance;

            /// <summary>
            /// Horizontal vector at right angles to forward, used for the diagonal camera
            /// positions.
            /// </summary>
            private Vector3 side;

            /// <summary>
            /// The argument becomes the starting step; 0 runs the command from the beginning.
            /// </summary>
            [DebuggerHidden]
            public axr(int b)
            {
                state = b;
            }

            /// <summary>
            /// Nothing is held that needs releasing here.
            /// </summary>
            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            /// <summary>
            /// Advances one step per call and returns false once the command has finished or
            /// failed.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                int step = state;
                GameObject gameObject;
                switch (step)
                {
                    // Any step not listed, including -1 after completion, ends the enumeration.
                    default:
                        return false;
                    case 0:
                        state = -1;
                        culture = CultureInfo.InvariantCulture;
                        // Needs a player and at least a command word, prefab name and tag;
                        // otherwise it reports the usage text.
                        if (p == null || a.Length < 3)
                        {
                            res.Add("FAIL piecelook <prefab> <tag> [open]");
                            return false;
                        }
                        // With no ZNetScene instance the lookup yields null and takes the same "no
                        // prefab" failure as an unknown name.
                        gameObject = ((ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab(a[1]) : null);
                        if (gameObject == null)
                        {
                            res.Add("FAIL piecelook: no prefab " + a[1]);
                            return false;
                        }
                        Transform transform = p.transform;
                        FefDevLoop.axr axr = this;
                        // The y part is dropped before normalising, so looking up or down does not
                        // tilt the placement. Example: facing (0.6, -0.8, 0) becomes (0.6, 0, 0),
                        // then (1, 0, 0).
                        Vector3 vector = transform.forward;
                        vector = new Vector3(vector.x, 0f, vector.z);
                        axr.forward = vector.normalized;
                        // Spawn point 5 m ahead along the flattened facing, at first at the
                        // player's own height.
                        spot = transform.position + forward * 5f;
                        groundY = spot.y;
                        float
                            ground;
                        // If there is no ZoneSystem or no ground height is found, groundY keeps
                        // the player's height at the spot.
                        if (ZoneSystem.instance != null
                            && ZoneSystem.instance.GetGroundHeight(spot, out ground))
                        {
                            groundY = ground;
                        }
                        spot.y = groundY;
                        // Looking along -forward turns the piece's front back toward the player,
                        // which is the side the front camera sees.
                        piece = UnityEngine.Object.Instantiate<GameObject>(gameObject, spot, Quaternion.LookRotation(-forward, Vector3.up));
                        // Waits 0.8 s so the spawned object runs a few frames before its renderers
                        // and container are inspected.
                        current = new WaitForSeconds(0.8f);
                        state = 1;
                        return true;
                    case 1:
                        {
                            state = -1;
                            // With the "open" option, a container's open visual is shown and its
                            // closed visual hidden before measuring, so the photos show it opened.
                            if (a.Length > 3 && a[3] == "open")
                            {
                                Container container = piece.GetComponent<Container>();
                                if (container != null)
                                {
                                    // The bool cast is Unity's object existence test, so unset or
                                    // destroyed child objects are skipped.
                                    if ((bool)container.m_open)
                                    {
                                        container.m_open.SetActive(true);
                                    }
                                    if ((bool)container.m_closed)
                                    {
                                        container.m_closed.SetActive(false);
                                    }
                                }
                            }
                            // Only enabled renderers on active objects count, and particle
                            // renderers are left out so effects do not inflate the bounds.
                            UnityEngine.Renderer[] renderers = piece.GetComponentsInChildren<UnityEngine.Renderer>().Where((UnityEngine.Renderer r) => r.enabled && r.gameObject.activeInHierarchy && !(r is ParticleSystemRenderer)).ToArray();
                            // With nothing visible there is nothing to frame, so the piece is
                            // removed and the command fails.
                            if (renderers.Length == 0)
                            {
                                res.Add("FAIL piecelook: no visible renderer");
                                if (piece != null)
                                {
                                    ZNetScene.instance.Destroy(piece);
                                }
                                return false;
                            }
                            // Bounds start from the first renderer and grow to cover every
                            // renderer; including the first one twice changes nothing.
                            Bounds bounds = renderers[0].bounds;
                            UnityEngine.Renderer[] array = renderers;
                            for (int i = 0; i < array.Length; i++)
                            {
                                bounds.Encapsulate(array[i].bounds);
                            }
                            // Only enabled, non-trigger colliders are counted. Snap points are
                            // child transforms tagged "snappoint", including inactive ones.
                            int colliders = piece.GetComponentsInChildren<Collider>().Count((Collider c) => c.enabled && !c.isTrigger);
                            int snapPoints = piece.GetComponentsInChildren<Transform>(includeInactive: true).Count((UnityEngine.Transform t) => t.CompareTag("snappoint"));
                            List<string> list = res;
                            int rendererCount = renderers.Length;
                            // The lowest point is bounds.min.y minus groundY. Example: min.y 12.40
                            // over ground 12.25 is reported as "0.15 m over the ground"; a
                            // negative value means the piece sinks below it.
                            list.Add("ok piecelook " + a[1] + ": " + rendererCount.ToString() + " renderers, " + colliders + " colliders, " + snapPoints + " snap points, bounds " + bounds.size.ToString("F2") + ", lowest point " + (bounds.min.y - groundY).ToString("0.00", culture) + " m over the ground, ground " + groundY.ToString("0.00", culture));
                            photoTag = a[2];
                            photoDir = FefDevLoop.PhotoDir;
                            // Creating a directory that already exists does nothing, so repeated
                            // runs write into the same folder.
                            Directory.CreateDirectory(photoDir);
                            center = bounds.center;
                            size = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
                            // Half of a 32 degree view is 16 degrees (PI/360*32 radians), so
                            // distance = size / (2·tan 16°) + 0.3. Example: size 2 gives 2 /
                            // 0.5735 + 0.3 ≈ 3.79 m.
                            distance = size / (2f * Mathf.Tan((float)Math.PI / 360f * 32f)) + 0.3f;
                            // up × forward points to the player's right; for forward (0,0,1) it is
                            // (1,0,0).
                            side = Vector3.Cross(Vector3.up, forward);
                            // The shots are taken at end of frame, after the frame has finished
                            // rendering.
                            current = new WaitForEndOfFrame();
                            state = 2;
                            return true;
                        }
                    case 2:
                        {
                            state = -1;
                            // Front view from the piece's facing side, raised by 0.35 of its size
                            // and aimed at the centre with a 32 degree view.
                            FefSelfTest180.Shot(photoTag + "_front.jpg", center - forward * distance + Vector3.up * size * 0.35f, center, 32f, FefDevLoop.PhotoPx, photoDir);
                            // Three-quarter view from halfway between the front and the player's
                            // right side, at the same distance and height as the front view.
                            FefSelfTest180.Shot(photoTag + "_q34.jpg", center + (-forward * 0.7f + side * 0.7f).normalized * distance + Vector3.up * size * 0.35f, center, 32f, FefDevLoop.PhotoPx, photoDir);
                            // Top view from 1.05 × distance straight above the centre, nudged 0.05
                            // m toward the front; forward is passed as the extra argument.
                            FefSelfTest180.Shot(photoTag + "_top.jpg", center + Vector3.up * (distance * 1.05f) - forward * 0.05f, center, 32f, FefDevLoop.PhotoPx, photoDir, forward);
                            // Close view along a front-right diagonal weighted by ItemShotFill, at
                            // 0.55 of the distance and a higher 0.55 × size lift.
                            FefSelfTest180.Shot(photoTag + "_close.jpg", center + (-forward * ItemShotFill + side * ItemShotFill).normalized * distance * 0.55f + Vector3.up * size * 0.55f, center, 32f, FefDevLoop.PhotoPx, photoDir);
                            // Far view from 4 m back from the spawn point toward the player at 1.6
                            // m height, with a wider 55 degree view that shows the piece in its
                            // surroundings.
                            FefSelfTest180.Shot(photoTag + "_far.jpg", spot - forward * 4f + Vector3.up * 1.6f, center, 55f, FefDevLoop.PhotoPx, photoDir);
                            // These suffixes must match the file names passed to Shot above,
                            // because the reported paths are rebuilt from them rather than
                            // returned by Shot.
                            string[] array2 = new string[5] { "front", "q34", "top", "close", "far" };
                            foreach (string text in array2)
                            {
                                res.Add("photo " + Path.Combine(photoDir, photoTag + "_" + text + ".jpg"));
                            }
                            // The spawned piece is removed through ZNetScene once the photos are
                            // taken, ending the command.
                            if (piece != null)
                            {
                                ZNetScene.instance.Destroy(piece);
                            }
                            return false;
                        }
                }
            }

            /// <summary>
            /// Both Current accessors return the same current field, so either interface sees the
            /// pending yield instruction.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            /// <summary>
            /// Rewinding is not supported; a new instance is needed to run the command again.
            /// </summary>
            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// racedump coroutine. Step 0 checks the player and gathers the race body renderers, then
        /// waits for end of frame. Step 1 writes every renderer's bones, bind poses, rest and
        /// skinned vertices, weights and triangles into one text file.
        /// </summary>
        private sealed class axw : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Step counter: 0 starts, 1 resumes after end of frame, -1 while running or done.
            /// </summary>
            private int state;

            private object current;

            public Player p;

            public List<string> res;

            public string[] a;

            /// <summary>
            /// Formatting state passed by reference to gmm and gml; its ci is set to the invariant
            /// culture before any text is built.
            /// </summary>
            private FefDevLoop.ato format;

            /// <summary>
            /// Output file, a[1] when given, else "racedump.txt". A relative path is resolved
            /// against the process working directory.
            /// </summary>
            private string path;

            /// <summary>
            /// Body renderers found in step 0 and dumped in step 1.
            /// </summary>
            private List<SkinnedMeshRenderer> bodies;

            [DebuggerHidden]
            public axw(int b)
            {
                state = b;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            /// <summary>
            /// Returns true once to wait for end of frame, then writes the file and returns false.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                int step = state;
                switch (step)
                {
                    case 0:
                        state = -1;
                        if (p == null)
                        {
                            res.Add("FAIL no local player");
                            return false;
                        }
                        format.ci = CultureInfo.InvariantCulture;
                        // The file name is optional because only a.Length > 1 is checked.
                        path = ((a.Length > 1) ? a[1] : "racedump.txt");
                        // A body renderer must sit under a parent named "FEF_…Body" and have a
                        // mesh. Inactive children are included, so a hidden body is still dumped.
                        bodies = p.GetComponentsInChildren<SkinnedMeshRenderer>(includeInactive: true).Where((SkinnedMeshRenderer r) => r.transform.parent != null && r.transform.parent.name.StartsWith("FEF_") && r.transform.parent.name.EndsWith("Body") && r.sharedMesh != null).ToList();
                        if (bodies.Count == 0)
                        {
                            res.Add("FAIL no FEF_<race>Body renderer on the player (wear a race first)");
                            return false;
                        }
                        // The dump runs at end of frame so bone transforms and baked vertices
                        // reflect that frame's animation.
                        current = new WaitForEndOfFrame();
                        state = 1;
                        return true;
                    case 1:
                        {
                            state = -1;
                            StringBuilder c = new StringBuilder();
                            // Header line: player position and the short name hash of layer 0's
                            // current animator state, or "-" with no Animator.
                            c.Append("# racedump 1 player ").Append(FefDevLoop.gmm(p.transform.position, ref format)).Append(" anim ")
                                .Append((p.GetComponentInChildren<Animator>() != null) ? p.GetComponentInChildren<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash.ToString() : "-")
                                .Append('\n');
                            // For each body: a summary line, its local-to-world matrix, one line
                            // per bone, one per vertex, then its triangles.
                            foreach (SkinnedMeshRenderer item in bodies)
                            {
                                Mesh sharedMesh = item.sharedMesh;
                                Transform[] array = item.bones;
                                Matrix4x4[] array2 = sharedMesh.bindposes;
                                // Shows both the renderer's own skin quality and the global
                                // QualitySettings.skinWeights, since either may limit the bone
                                // influences used.
                                c.Append("renderer ").Append(item.name).Append(" parent ").Append(item.transform.parent.name)
                                    .Append(" bones ")
                                    .Append(array.Length)
                                    .Append(" bindposes ")
                                    .Append(array2.Length)
                                    .Append(" verts ")
                                    .Append(sharedMesh.vertexCount)
                                    .Append(" quality ")
                                    .Append(item.quality)
                                    .Append(" global ")
                                    .Append(QualitySettings.skinWeights)
                                    .Append('\n');
                                c.Append("l2w ").Append(FefDevLoop.gml(item.transform.localToWorldMatrix, ref format)).Append('\n');
                                // Bones and bind poses are listed side by side by index. A missing
                                // bone or a bind pose beyond the bind pose array prints "-"
                                // instead of failing.
                                for (int i = 0; i < array.Length; i++)
                                {
                                    c.Append("bone ").Append(i).Append(' ')
                                        .Append((array[i] != null) ? array[i].name : "-")
                                        .Append(" bind ")
                                        .Append((i < array2.Length) ? FefDevLoop.gml(array2[i], ref format) : "-")
                                        .Append(" l2w ")
                                        .Append((array[i] != null) ? FefDevLoop.gml(array[i].localToWorldMatrix, ref format) : "-")
                                        .Append('\n');
                                }
                                // Each vertex line pairs the mesh's rest position ("v") with the
                                // position after BakeMesh skins it for the current pose ("p").
                                Vector3[] vertices = sharedMesh.vertices;
                                Mesh mesh = new Mesh();
                                // The temporary mesh receives the pose skinned this frame, with
                                // the renderer's scale applied.
                                item.BakeMesh(mesh, useScale: true);
                                Vector3[] vertices2 = mesh.vertices;
                                BoneWeight[] boneWeights = sharedMesh.boneWeights;
                                for (int j = 0; j < vertices.Length; j++)
                                {
                                    c.Append("v ").Append(j).Append(' ')
                                        .Append(FefDevLoop.gmm(vertices[j], ref format))
                                        .Append(" p ")
                                        .Append((j < vertices2.Length) ? FefDevLoop.gmm(vertices2[j], ref format) : "-");
                                    // Weights are written only where the mesh has bone weights for
                                    // that vertex, as four index:weight pairs.
                                    if (j < boneWeights.Length)
                                    {
                                        // The "R" format prints each weight in a round-trip form,
                                        // so no precision is lost in the text.
                                        c.Append(" w ").Append(boneWeights[j].boneIndex0).Append(':')
                                            .Append(boneWeights[j].weight0.ToString("R", format.ci))
                                            .Append(' ')
                                            .Append(boneWeights[j].boneIndex1)
                                            .Append(':')
                                            .Append(boneWeights[j].weight1.ToString("R", format.ci))
                                            .Append(' ')
                                            .Append(boneWeights[j].boneIndex2)
                                            .Append(':')
                                            .Append(boneWeights[j].weight2.ToString("R", format.ci))
                                            .Append(' ')
                                            .Append(boneWeights[j].boneIndex3)
                                            .Append(':')
                                            .Append(boneWeights[j].weight3.ToString("R", format.ci));
                                    }
                                    c.Append('\n');
                                }
                                // Triangles are listed per submesh, each line starting with the
                                // submesh index.
                                for (int k = 0; k < sharedMesh.subMeshCount; k++)
                                {
                                    int[] triangles = sharedMesh.GetTriangles(k);
                                    // Stepping by three while l + 2 is in range writes only whole
                                    // triangles; leftover indices would be skipped.
                                    for (int l = 0; l + 2 < triangles.Length; l += 3)
                                    {
                                        c.Append("t ").Append(k).Append(' ')
                                            .Append(triangles[l])
                                            .Append(' ')
                                            .Append(triangles[l + 1])
                                            .Append(' ')
                                            .Append(triangles[l + 2])
                                            .Append('\n');
                                    }
                                }
                                // The baked mesh is a new asset per renderer, so it is destroyed
                                // after use.
                                UnityEngine.Object.Destroy(mesh);
                            }
                            // The file is replaced on each run, not appended to.
                            File.WriteAllText(path, c.ToString());
                            // Size is the character count divided by 1024 with integer division;
                            // 5000 characters reports as 4 KB.
                            res.Add("ok racedump " + bodies.Count + " renderer(s) -> " + path + " (" + c.Length / 1024 + " KB)");
                            return false;
                        }
                }
                // Any other step ends the enumeration without doing anything.
                return false;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// rprobe coroutine. Probes the player's humanoid leg bones at three moments: during the
        /// coroutine pass of one frame, at end of that frame, and in the following frame's
        /// coroutine pass. Between those it reports on each skinned renderer and where its
        /// left-foot vertices actually are.
        /// </summary>
        private sealed class axy : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Step counter: 0 starts, 1 resumes at end of frame, 2 resumes on the next frame, -1
            /// while running or done.
            /// </summary>
            private int state;

            private object current;

            public Player p;

            public List<string> res;

            /// <summary>
            /// Holds the player, culture and leg bones shared by all three steps; its ohu, oht and
            /// cached predicates do the per-call reporting.
            /// </summary>
            private FefDevLoop.atr probe;

            [DebuggerHidden]
            public axy(int a)
            {
                state = a;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            bool IEnumerator.MoveNext()
            {
                int step = state;
                Animator animator;
                AnimatorUpdateMode updateMode;
                AnimatorCullingMode cullingMode;
                bool flag;
                float speed;
                switch (step)
                {
                    default:
                        return false;
                    case 0:
                        state = -1;
                        // The probe is created fresh on every run, so nothing carries over from an
                        // earlier probe.
                        probe = new FefDevLoop.atr();
                        probe.p = p;
                        probe.ci = CultureInfo.InvariantCulture;
                        if (probe.p == null)
                        {
                            res.Add("FAIL rprobe: no local player");
                            return false;
                        }
                        animator = ((Character)probe.p).m_animator;
                        // GetBoneTransform only works on a humanoid rig, so a missing or non-human
                        // animator fails before any bone lookup.
                        if (animator == null || !animator.isHuman)
                        {
                            res.Add("FAIL rprobe: no human animator");
                            return false;
                        }
                        // Left upper leg, lower leg and foot are looked up once here and reused in
                        // the later steps.
                        probe.tL = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                        probe.sL = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
                        probe.fL = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
                        List<string>
                            cold = res;
                        // First report line: animator name, update mode, culling mode, enabled
                        // flag, speed, and the upper leg's name, instance id and parent.
                        string[] array = new string[16]
                        {
                            "rprobe animator ",
                            ((UnityEngine.Object)animator).name,
                            " update ",
                            null,
                            null,
                            null,
                            null,
                            null,
                            null,
                            null,
                            null,
                            null,
                            null,
                            null,
                            null,
                            null
                        };
                        updateMode = animator.updateMode;
                        array[3] = updateMode.ToString();
                        array[4] = " cull ";
                        cullingMode = animator.cullingMode;
                        array[5] = cullingMode.ToString();
                        array[6] = " enabled ";
                        flag = ((Behaviour)animator).enabled;
                        array[7] = flag.ToString();
                        array[8] = " speed ";
                        speed = animator.speed;
                        array[9] = speed.ToString("0.00", (IFormatProvider)probe.ci);
                        array[10] = "; LeftUpperLeg ";
                        array[11] = ((UnityEngine.Object)probe.tL).name;
                        array[12] = " #";
                        int
                            identifier
                            = ((UnityEngine.Object)probe.tL).GetInstanceID();
                        array[13] = identifier.ToString();
                        array[14] = " parent ";
                        array[15] = (((UnityEngine.Object)probe.tL.parent != (UnityEngine.Object)null) ? ((UnityEngine.Object)probe.tL.parent).name : "-");
                        cold.Add(string.Concat(array));
                        // One line per skinned renderer under the player, inactive ones included,
                        // to show whether it is bound to the animator's own leg transform.
                        SkinnedMeshRenderer[] componentsInChildren = ((Component)probe.p).GetComponentsInChildren<SkinnedMeshRenderer>(true);
                        foreach (SkinnedMeshRenderer skinnedMeshRenderer in componentsInChildren)
                        {
                            // A renderer with no bone array is treated as having none, so IndexOf
                            // returns -1 and the loop carries on.
                            Transform[] array2 = skinnedMeshRenderer.bones ?? new Transform[0];
                            // legIndex is -1 when this renderer is not skinned to the animator's
                            // exact upper-leg transform.
                            int legIndex = Array.IndexOf(array2, probe.tL);
                            // The predicate is built from ohv on first use and cached in ohr, so
                            // later renderers reuse the same delegate.
                            Transform transform = array2.FirstOrDefault(probe.ohr ?? (probe.ohr = probe.ohv));
                            List<string> list1 = res;
                            string[] array3 = new string[19];
                            array3[0] = "rprobe smr ";
                            array3[1] = ((UnityEngine.Object)skinnedMeshRenderer).name;
                            array3[2] = " parent ";
                            array3[3] = (((UnityEngine.Object)((Component)skinnedMeshRenderer).transform.parent != (UnityEngine.Object)null)
                                ? ((UnityEngine.Object)((Component)skinnedMeshRenderer).transform.parent).name
                                : "-");
                            array3[4] = " enabled ";
                            flag = ((UnityEngine.Renderer)skinnedMeshRenderer).enabled;
                            array3[5] = flag.ToString();
                            array3[6] = " active ";
                            flag = ((Component)skinnedMeshRenderer).gameObject.activeInHierarchy;
                            array3[7] = flag.ToString();
                            array3[8] = " visible ";
                            flag = ((UnityEngine.Renderer)skinnedMeshRenderer).isVisible;
                            array3[9] = flag.ToString();
                            array3[10] = " verts ";
                            array3[11] = ((skinnedMeshRenderer.sharedMesh != null) ? skinnedMeshRenderer.sharedMesh.vertexCount : 0).ToString();
                            array3[12] = " bones ";
                            array3[13] = array2.Length.ToString();
                            array3[14] = " root ";
                            array3[15] = ((skinnedMeshRenderer.rootBone != null) ? ((UnityEngine.Object)skinnedMeshRenderer.rootBone).name : "-");
                            array3[16] = " leg idx ";
                            array3[17] = legIndex.ToString();
                            // When the exact transform is missing but the predicate matched a
                            // bone, that bone's name, id and parent are added so the two can be
                            // told apart.
                            array3[18] = ((legIndex < 0 && (UnityEngine.Object)transform != (UnityEngine.Object)null)
                                ? (" (a bone named " + ((UnityEngine.Object)transform).name + " #" + ((UnityEngine.Object)transform).GetInstanceID().ToString() + " parent " + (((UnityEngine.Object)transform.parent != (UnityEngine.Object)null) ? ((UnityEngine.Object)transform.parent).name : "-") + ")")
                                : "");
                            list1.Add(string.Concat(array3));
                        }
                        // First ohu reading is taken in the coroutine pass, before the wait.
                        res.Add("rprobe in coroutine (after Update, before the animator): " + probe.ohu());
                        // Waits for end of frame so the second reading sees the state after
                        // animation and rendering.
                        current = new WaitForEndOfFrame();
                        state = 1;
                        return true;
                    case 1:
                        {
                            state = -1;
                            List<string> list2 = res;
                            // The end-of-frame reading is reported together with
                            // FefRiderLegs.LastApplied.
                            list2.Add("rprobe end of frame: " + probe.ohu() + "; " + FefRiderLegs.LastApplied);
                            SkinnedMeshRenderer[] skins = ((Component)probe.p).GetComponentsInChildren<SkinnedMeshRenderer>(true);
                            foreach (SkinnedMeshRenderer skin in skins)
                            {
                                // Only enabled renderers on active objects that have a mesh are
                                // baked.
                                if (!((UnityEngine.Object)skin == (UnityEngine.Object)null) && !((UnityEngine.Object)skin.sharedMesh == (UnityEngine.Object)null) && ((UnityEngine.Renderer)skin).enabled && ((Component)skin).gameObject.activeInHierarchy)
                                {
                                    Transform[] bones = skin.bones;
                                    // The foot bone is first looked up by exact transform; the
                                    // fallback below runs only when that fails.
                                    int footIndex = Array.IndexOf(bones, probe.fL);
                                    if (footIndex < 0)
                                    {
                                        // The fallback pairs each bone with its index and takes
                                        // the index of the first pair the cached ohs predicate
                                        // accepts. No match gives -1.
                                        int? found = bones.Select((Transform b, int i) => new af<Transform, int>(b, i)).FirstOrDefault(probe.ohs ?? (probe.ohs = probe.ohw))?.i;
                                        footIndex = (found.HasValue ? found.GetValueOrDefault() : (-1));
                                    }
                                    if (footIndex >= 0)
                                    {
                                        BoneWeight[] boneWeights = skin.sharedMesh.boneWeights;
                                        // An empty weight array is reported as an unreadable mesh
                                        // and that renderer is skipped.
                                        if (boneWeights == null || boneWeights.Length == 0)
                                        {
                                            res.Add("rprobe bake " + ((UnityEngine.Object)skin).name + ": mesh not readable");
                                        }
                                        else
                                        {
                                            // The current pose is baked and the vertices whose
                                            // main influence is the foot are averaged. The loop
                                            // stops at the shorter of the vertex and weight
                                            // arrays.
                                            Mesh mesh = new Mesh();
                                            skin.BakeMesh(mesh, useScale: true);
                                            Vector3[] vertices = mesh.vertices;
                                            Vector3 vector = Vector3.zero;
                                            int count = 0;
                                            for (int j = 0; j < vertices.Length && j < boneWeights.Length; j++)
                                            {
                                                // Only the first bone slot is checked, and its
                                                // weight must exceed ItemShotFill.
                                                if (boneWeights[j].boneIndex0 == footIndex && boneWeights[j].weight0 > ItemShotFill)
                                                {
                                                    vector += vertices[j];
                                                    count++;
                                                }
                                            }
                                            UnityEngine.Object.Destroy(mesh);
                                            if (count == 0)
                                            {
                                                res.Add("rprobe bake " + ((UnityEngine.Object)skin).name + ": no left-foot vertices");
                                            }
                                            else
                                            {
                                                // The average of the baked vertices is taken into
                                                // world space with the renderer's transform.
                                                // Example: two vertices at (0, 0, 0) and (0, 0.2, 0)
                                                // average to (0, 0.1, 0) before the transform.
                                                Vector3 vector2 = ((Component)skin).transform.TransformPoint(vector / count);
                                                Transform transform = bones[footIndex];
                                                List<string> list = res;
                                                string[] parts = new string[13];
                                                parts[0] = "rprobe bake ";
                                                parts[1] = ((UnityEngine.Object)skin).name;
                                                parts[2] = ": ";
                                                parts[3] = count.ToString();
                                                parts[4] = " left-foot vertices at ";
                                                // Both the vertex centroid and the foot bone are
                                                // expressed in the player's local axes, so readings
                                                // compare no matter which way the player faces.
                                                parts[5] = probe.oht(((Component)probe.p).transform.InverseTransformPoint(vector2));
                                                parts[6] = " vs bone ";
                                                parts[7] = ((UnityEngine.Object)transform).name;
                                                parts[8] = " at ";
                                                parts[9] = probe.oht(((Component)probe.p).transform.InverseTransformPoint(transform.position));
                                                parts[10] = " (rider axes, m): off ";
                                                // The offset is the world-space distance between the
                                                // centroid and the bone, printed to three decimals.
                                                float magnitude = (vector2 - transform.position).magnitude;
                                                parts[11] = magnitude.ToString("0.000", (IFormatProvider)probe.ci);
                                                parts[12] = " m";
                                                list.Add(string.Concat(parts));
                                            }
                                        }
                                    }
                                }
                            }
                            // Yielding null resumes the coroutine on the next frame.
                            current = null;
                            state = 2;
                            return true;
                        }
                    case 2:
                        // Third reading, taken on the following frame, ends the probe.
                        state = -1;
                        res.Add("rprobe next frame, coroutine: " + probe.ohu());
                        return false;
                }
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        private sealed partial class ayj : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// The constructor stores its argument here, in the same way the other enumerators
            /// store their starting step.
            /// </summary>
            private int pjb;

            private object pjc;

            /// <summary>
            /// Filled by the creator before the enumerator runs, like the command fields of the
            /// other enumerators.
            /// </summary>
            public string[] a;

            public List<string> res;

            private string pjd;

            private string pje;

            private string pjf;

            private string[] pjg;

            private float pjh;

            private Texture2D pji;

            private int pjj;

            private int pjk;

            private List<string> pjl;

            /// <summary>
            /// The argument becomes the starting value held in pjb.
            /// </summary>
            [DebuggerHidden]
            public ayj(int b)
            {
                pjb = b;
            }

            /// <summary>
            /// Nothing is held that needs releasing here.
            /// </summary>
            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }
        }
    }
}
