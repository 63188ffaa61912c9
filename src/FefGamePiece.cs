/*
 * Registers a buildable gaming table for the Hammer once the vanilla prefabs are available, and
 * gives it a procedurally built look. Register runs once: it clones the vanilla round table and
 * attaches FefGameTable. It then calls DressTable, which measures the clone's visible meshes with
 * VisualBounds, hides the vanilla renderers and adds a child model from TableMesh sized to those
 * bounds. The piece and its English strings are added last. Registered and ModelReport are public
 * statics that record how the process ended.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public static class FefGamePiece
    {
        public const string PrefabName = "FEF_GamingTable";
        /// <summary>
        /// Set true only after the piece and its strings are added. It stays false when the option
        /// is off, when the clone has no prefab, or when any exception reaches the outer catch.
        /// </summary>
        public static bool Registered;
        /// <summary>
        /// Empty until DressTable runs. It then holds a one-line summary of the measured bounds, or
        /// the message from a failed model build.
        /// </summary>
        public static string ModelReport = "";

        public static void Init()
        {
            // Must be called before the event fires; Register does the actual work when it does.
            PrefabManager.OnVanillaPrefabsAvailable += new Action(Register);
        }

        private static void Register()
        {
            // Unsubscribing keeps the piece from being registered again if the event fires more
            // than once. A freshly created delegate still removes the handler, because delegate
            // equality compares target and method.
            PrefabManager.OnVanillaPrefabsAvailable -= new Action(Register);
            try
            {
                // A missing option counts as enabled. Only an explicit false skips registration,
                // and Registered then stays false.
                if (FefGames.BuildableTable != null && !FefGames.BuildableTable.Value)
                {
                    return;
                }
                PieceConfig config = new PieceConfig();
                config.Name = "$fef_gamingtable";
                config.Description = "$fef_gamingtable_desc";
                config.PieceTable = "Hammer";
                config.Category = "Furniture";
                // In Jotunn the last argument marks whether the item is given back when the piece
                // is deconstructed; the wood is returned and the coins are not.
                config.Requirements = new RequirementConfig[]
                {
                    new RequirementConfig("FineWood", 6, 0, true),
                    new RequirementConfig("Wood", 4, 0, true),
                    new RequirementConfig("Coins", 10, 0, false)
                };
                // Clones the vanilla piece_table_round prefab under PrefabName. PiecePrefab is
                // null when that prefab cannot be found, and the piece is then dropped.
                CustomPiece piece = new CustomPiece(PrefabName, "piece_table_round", config);
                if (piece.PiecePrefab == null)
                {
                    Jotunn.Logger.LogWarning("Gaming table piece: no piece_table_round");
                    return;
                }
                // The component goes on the prefab itself, so every placed copy carries it with
                // Built and Title already set.
                FefGameTable table = piece.PiecePrefab.AddComponent<FefGameTable>();
                table.Built = true;
                table.Title = "Gaming table";
                // The model's size is measured off the prefab.
                try
                {
                    // This has its own try, so a failed model is logged and kept in ModelReport
                    // while the piece is still added and registered.
                    DressTable(piece.PiecePrefab);
                }
                catch (Exception ex)
                {
                    ModelReport = "gaming table model failed: " + ex.Message;
                    Jotunn.Logger.LogWarning("Gaming table model: " + ex);
                }
                PieceManager.Instance.AddPiece(piece);
                // Supplies the English text for the $ tokens used in config.Name and
                // config.Description.
                FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), new Dictionary<string, string>
            {
                { "fef_gamingtable", "Gaming table" },
                { "fef_gamingtable_desc", "A round table for cards and dice. Press E to play Hold'em, Draw, Blackjack, Liar's Dice and more for coins - with friends, or with the NPC players who sit down. Put chairs round it to sit." }
            });
                Registered = true;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Gaming table piece: " + ex);
            }
        }

        // The bounds of the visible meshes, in the prefab's own space. Inactive objects and the worn,
        // broken and destructed variants are left out.
        private static Bounds VisualBounds(GameObject prefab)
        {
            Transform root = prefab.transform;
            bool any = false;
            Bounds bounds = default(Bounds);
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                // Meshes without a renderer, with a disabled renderer, or with no mesh do not
                // count.
                if (renderer == null || !renderer.enabled || filter.sharedMesh == null) continue;

                bool active = true;
                string path = "";
                // Walks up from the mesh to the prefab root, but not including it. Each level's
                // lower-cased name is appended, and the mesh is marked inactive if any level is
                // inactive. For example, a mesh "Top" under "Worn" gives the path "top/worn/".
                for (Transform t = filter.transform; t != null && t != root; t = t.parent)
                {
                    if (!t.gameObject.activeSelf) active = false;
                    path = path + t.name.ToLowerInvariant() + "/";
                }
                // The words are matched as substrings anywhere in the path, so one ancestor named
                // like that excludes every mesh below it.
                if (!active || path.Contains("worn") || path.Contains("broken") || path.Contains("destruct")) continue;

                Bounds meshBounds = filter.sharedMesh.bounds;
                // Each of the 8 corners of the mesh's local box is carried into root space, so
                // rotations and scales on the way are taken into account. The result is an
                // axis-aligned box that can be larger than the mesh itself.
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of corner choose the sign on x, y and z. For example, corner
                    // 5 (binary 101) gives (+1, -1, +1).
                    Vector3 sign = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
                    Vector3 cornerPoint = meshBounds.center + Vector3.Scale(meshBounds.extents, sign);
                    // Converts from mesh space to world space, and then into the prefab root's
                    // local space.
                    Vector3 local = root.InverseTransformPoint(filter.transform.TransformPoint(cornerPoint));
                    // The first corner seeds a zero-size box. This keeps the default Bounds at the
                    // origin from being pulled into the result.
                    if (!any)
                    {
                        bounds = new Bounds(local, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(local);
                    }
                }
            }
            if (!any)
            {
                // When no mesh qualifies, the fallback is a 2 by 0.8 by 2 box resting on y = 0.
                // DressTable then gets a radius of 1 and a height of 0.8.
                return new Bounds(new Vector3(0f, 0.4f, 0f), new Vector3(2f, 0.8f, 2f));
            }
            return bounds;
        }

        // Hides every vanilla renderer and puts the generated model in their place, sized to the vanilla bounds.
        public static void DressTable(GameObject prefab)
        {
            Bounds bounds = VisualBounds(prefab);
            // The smaller horizontal half-extent is used so the round top fits both ways; extents
            // of 1.1 in x and 1.0 in z give a radius of 1.0. The top of the bounds becomes the
            // height of the table surface.
            float radius = Mathf.Min(bounds.extents.x, bounds.extents.z);
            float height = bounds.max.y;
            GearMesh tableMesh = TableMesh(radius, height);

            // The template is shared through GearMaterials. When it is unset, the first
            // non-particle material with a _Color property is copied and stored, so later calls
            // reuse it. If none is found, a null template is passed on to Materials.
            Material template = GearMaterials.Template;
            if (template == null)
            {
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (!(renderer is ParticleSystemRenderer) && renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty("_Color"))
                    {
                        GearMaterials.Template = new Material(renderer.sharedMaterial);
                        template = GearMaterials.Template;
                        break;
                    }
                }
            }

            // Inactive children are included in this search. Particle renderers stay on, and every
            // other renderer is disabled and counted for the report.
            int hidden = 0;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue;
                renderer.enabled = false;
                hidden++;
            }

            GameObject model = new GameObject("fef_gamingtable_model");
            model.transform.SetParent(prefab.transform, false);
            // The model is centred horizontally over the measured bounds but kept at y 0.
            // TableMesh places its heights from the prefab origin, using H as the surface.
            model.transform.localPosition = new Vector3(bounds.center.x, 0f, bounds.center.z);
            Vector3 scale = prefab.transform.lossyScale;
            // Inverts the prefab's world scale so the model is drawn at unit scale. A zero scale
            // component is clamped to 0.001, which gives a factor of 1000 instead of a division by
            // zero.
            model.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, scale.x), 1f / Mathf.Max(0.001f, scale.y), 1f / Mathf.Max(0.001f, scale.z));
            model.layer = prefab.layer;
            Mesh built = tableMesh.Build("fef_gamingtable");
            model.AddComponent<MeshFilter>().sharedMesh = built;
            model.AddComponent<MeshRenderer>().sharedMaterials = tableMesh.Materials(template);

            // The triangle count is the total index count of the built mesh divided by 3.
            ModelReport = "gaming table built: vanilla bounds centre " + bounds.center.ToString("F2")
                + " size " + bounds.size.ToString("F2")
                + ", radius " + radius.ToString("F2")
                + " height " + height.ToString("F2")
                + ", " + hidden + " vanilla renderers hidden, "
                + (built.triangles.Length / 3) + " tris";
        }

        // The table top of planks on a round frame, a turned pedestal with four feet, and the things lying
        // on it: a draughts board, dice, cards, two tankards and stacks of coins.
        public static GearMesh TableMesh(float R, float H)
        {
            GearMesh mesh = new GearMesh();
            GearMat lightWood = PlainWood(new Color(0.47f, 0.31f, 0.18f));
            GearMat midWood = PlainWood(new Color(0.4f, 0.26f, 0.15f));
            GearMat darkWood = PlainWood(new Color(0.22f, 0.14f, 0.08f));
            GearMat iron = GearMat.Metal_(new Color(0.26f, 0.26f, 0.28f), 0.45f);
            GearMat brass = GearMat.Metal_(new Color(0.72f, 0.55f, 0.28f), 0.6f);
            float fullTurn = 2f * Mathf.PI;

            // The thickness is 6% of R, clamped to the range 0.04–0.07, so R = 1 gives 0.06. The
            // planks hang down from the surface height H by that thickness.
            float thickness = Mathf.Clamp(R * 0.06f, 0.04f, 0.07f);
            float surface = H;
            float underside = surface - thickness;
            int plankCount = 7;
            // Seven planks span the full diameter; for R = 1 each is about 0.286 wide.
            float plankWidth = 2f * R / plankCount;
            float gap = 0.006f;

            // A thin dark square board, slightly less than the diameter across, sits inside the
            // plank layer.
            mesh.Box(new Vector3(0f, underside + thickness * 0.3f, 0f), new Vector3(R * 1.9f, thickness * 0.5f, R * 1.9f) * 0.999f, darkWood);
            for (int plank = 0; plank < plankCount; plank++)
            {
                // Plank centres run from -R + w/2 in steps of w, so the middle plank (plank 3)
                // sits at x = 0.
                float x = -R + plankWidth * (plank + 0.5f);
                // For off-centre planks, offset is the distance to the plank's outer edge. The
                // middle plank, with |x| at most half a width, keeps its centre distance of 0.
                float offset = Mathf.Abs(x) + plankWidth * 0.5f * (Mathf.Abs(x) > plankWidth * 0.5f ? 1f : 0f);
                // Half-chord of the circle at the outer edge. The Max keeps the root from going
                // negative at the rim: for the edge plank at R = 1, offset is 1.0 and this gives
                // 0.01.
                float outerHalf = Mathf.Sqrt(Mathf.Max(0.0001f, R * R - Mathf.Pow(offset, 2f)));
                float centreHalf = Mathf.Sqrt(Mathf.Max(0.0001f, R * R - x * x));
                // The length averages the chords at the edge and at the centre. Plank 0 at R = 1:
                // x = -0.857, the centre half-chord is 0.515, the mean is 0.263, so the length is
                // about 0.53. The middle plank gets the full 2R.
                float halfLength = (outerHalf + centreHalf) * 0.5f;
                mesh.Box(new Vector3(x, underside + thickness * 0.5f, 0f), new Vector3(plankWidth - gap, thickness, halfLength * 2f), plank % 2 == 0 ? lightWood : midWood);
            }

            // Iron band round the edge, with its rivets.
            mesh.Torus(new Vector3(0f, underside + thickness * 0.5f, 0f), Vector3.right * R * 0.995f, Vector3.forward * R * 0.995f, thickness * 0.55f, iron, 48, 6, 0f, fullTurn, 1f);
            // Sixteen rivets spaced π/8 (22.5°) apart around the rim, with x from the sine and z
            // from the cosine.
            for (int rivet = 0; rivet < 16; rivet++)
            {
                float angle = rivet * Mathf.PI / 8f;
                mesh.Ball(new Vector3(Mathf.Sin(angle) * R, underside + thickness * 0.5f, Mathf.Cos(angle) * R), thickness * 0.18f, iron, 6);
            }
            // A thinner dark ring at 72% of R, set just below the underside of the top.
            mesh.Torus(new Vector3(0f, underside - thickness * 0.6f, 0f), Vector3.right * R * 0.72f, Vector3.forward * R * 0.72f, 0.025f, darkWood, 32, 6, 0f, fullTurn, 2.2f);

            // Pedestal and feet.
            float post = R * 0.13f;
            // Each profile point is a radius scaled by post or R paired with a height scaled by
            // underside. The profile rises from 0.1 up to just under the top, flares to R/2 there
            // and closes at radius 0. For R = 1, post is 0.13.
            mesh.Lathe(Vector3.zero, Vector3.up, new List<Vector2>
            {
                new Vector2(0f, 0.1f),
                new Vector2(post * 1.5f, 0.1f),
                new Vector2(post * 1.6f, 0.16f),
                new Vector2(post, 0.22f),
                new Vector2(post * 0.8f, underside * 0.45f),
                new Vector2(post * 1.15f, underside * 0.55f),
                new Vector2(post * 0.75f, underside * 0.7f),
                new Vector2(post * 0.9f, underside - 0.12f),
                new Vector2(post * 1.8f, underside - 0.05f),
                new Vector2(R * 0.5f, underside - 0.01f),
                new Vector2(0f, underside - 0.01f)
            }, midWood, 16, 1f, 1f);
            for (int foot = 0; foot < 4; foot++)
            {
                // Four feet at 45°, 135°, 225° and 315°. Each runs from the post at height 0.16
                // out to 0.62R at height 0.045, through a midpoint raised 0.03, and tapers from
                // 0.07 to 0.045 with a ball at the toe.
                float angle = Mathf.PI / 4f + foot * Mathf.PI * 0.5f;
                Vector3 direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                Vector3 start = direction * post * 0.8f + Vector3.up * 0.16f;
                Vector3 end = direction * R * 0.62f + Vector3.up * 0.045f;
                mesh.Path(new List<Vector3> { start, (start + end) * 0.5f + Vector3.up * 0.03f, end },
                    s => Mathf.Lerp(0.07f, 0.045f, s), lightWood, 8, true, 0.7f);
                mesh.Ball(end + direction * 0.02f - Vector3.up * 0.005f, 0.05f, darkWood, 8);
            }

            // Draughts board with pieces.
            float boardSize = Mathf.Min(R * 0.62f, 0.62f);
            // The board is capped at 0.62, so larger tables keep the same board. R = 1 gives 0.62
            // with squares of 0.0775.
            float square = boardSize / 8f;
            Vector3 board = new Vector3(-R * 0.12f, surface, -R * 0.08f);
            mesh.Box(board + Vector3.up * 0.008f, new Vector3(boardSize + 0.04f, 0.016f, boardSize + 0.04f), darkWood);
            GearMat lightSquare = PlainWood(new Color(0.8f, 0.68f, 0.48f));
            GearMat darkSquare = PlainWood(new Color(0.16f, 0.1f, 0.07f));
            for (int col = 0; col < 8; col++)
            {
                for (int row = 0; row < 8; row++)
                {
                    // Offsets of (index - 3.5) squares centre the 8×8 grid on the board. Even col
                    // + row is dark, so square (0, 0) is dark.
                    mesh.Box(board + new Vector3((col - 3.5f) * square, 0.0175f, (row - 3.5f) * square), new Vector3(square * 0.98f, 0.003f, square * 0.98f), (col + row) % 2 == 0 ? darkSquare : lightSquare);
                }
            }
            GearMat redPiece = PlainWood(new Color(0.58f, 0.12f, 0.08f));
            GearMat whitePiece = PlainWood(new Color(0.88f, 0.84f, 0.72f));
            // Each entry is {col, row}. Rows 0–2 hold 8 red pieces and rows 5–7 hold 8 white
            // pieces, chosen by row < 4 below. Their base at 0.019 is the top of the square boxes
            // (0.0175 + 0.0015).
            int[,] pieces =
            {
                { 0, 0 }, { 2, 0 }, { 4, 0 }, { 6, 0 }, { 1, 1 }, { 3, 1 }, { 7, 1 }, { 2, 2 },
                { 5, 5 }, { 1, 7 }, { 3, 7 }, { 5, 7 }, { 7, 7 }, { 0, 6 }, { 4, 6 }, { 6, 6 }
            };
            for (int p = 0; p < pieces.GetLength(0); p++)
            {
                int col = pieces[p, 0];
                int row = pieces[p, 1];
                Vector3 at = board + new Vector3((col - 3.5f) * square, 0.019f, (row - 3.5f) * square);
                mesh.Lathe(at, Vector3.up, new List<Vector2>
                {
                    new Vector2(0f, 0f),
                    new Vector2(square * 0.38f, 0f),
                    new Vector2(square * 0.4f, 0.012f),
                    new Vector2(square * 0.32f, 0.018f),
                    new Vector2(0f, 0.018f)
                }, row < 4 ? redPiece : whitePiece, 12, 1f, 1f);
            }

            // Dice.
            GearMat bone = GearMat.Stone(new Color(0.9f, 0.86f, 0.76f));
            GearMat pipColour = GearMat.Stone(new Color(0.1f, 0.08f, 0.07f));
            float die = 0.032f;
            Vector3[] dicePositions = { new Vector3(R * 0.42f, 0f, -R * 0.3f), new Vector3(R * 0.5f, 0f, -R * 0.2f), new Vector3(R * 0.36f, 0f, -R * 0.15f) };
            int[] diceFaces = { 5, 3, 6 };
            float[] diceTurns = { 15f, -30f, 50f };
            for (int d = 0; d < 3; d++)
            {
                // Push sets a frame at the die's centre, turned about y, and the matching Pop
                // below restores the previous one. The centre is lifted by half the edge so the
                // die rests on the surface.
                mesh.Push(dicePositions[d] + Vector3.up * (surface + die * 0.5f), Quaternion.Euler(0f, diceTurns[d], 0f));
                mesh.Box(Vector3.zero, Vector3.one * die, bone);
                foreach (Vector2 pip in Pips(diceFaces[d]))
                {
                    // Pips lie just above the top face, spaced 0.28 of the edge, so the faces
                    // showing upwards are 5, 3 and 6.
                    mesh.Box(new Vector3(pip.x * die * 0.28f, die * 0.5f + 0.0008f, pip.y * die * 0.28f), new Vector3(die * 0.16f, 0.0016f, die * 0.16f), pipColour);
                }
                mesh.Pop();
            }

            // A fan of cards and a deck.
            GearMat cardFace = GearMat.Cloth(new Color(0.93f, 0.9f, 0.82f), "linen");
            GearMat cardBack = GearMat.Cloth(new Color(0.45f, 0.1f, 0.1f), "weave");
            Vector3 fan = new Vector3(R * 0.18f, surface, R * 0.52f);
            for (int card = 0; card < 5; card++)
            {
                // Five cards fanned from -30° to +30° in 15° steps, each 0.0012 higher than the
                // last to match card thickness. The 0.05 z offset swings them about one end.
                mesh.Push(fan + Vector3.up * (0.002f + card * 0.0012f), Quaternion.Euler(0f, -30f + card * 15f, 0f));
                mesh.Box(new Vector3(0f, 0f, 0.05f), new Vector3(0.065f, 0.0012f, 0.095f), cardFace);
                mesh.Box(new Vector3(0.018f, 0.0008f, 0.085f), new Vector3(0.012f, 0.0006f, 0.012f), card % 2 == 0 ? redPiece : darkSquare);
                mesh.Pop();
            }
            // The deck is a 0.024-high box of card faces with a back-coloured sheet laid on its
            // top.
            mesh.Push(new Vector3(-R * 0.3f, surface, R * 0.5f), Quaternion.Euler(0f, 20f, 0f));
            mesh.Box(new Vector3(0f, 0.012f, 0f), new Vector3(0.066f, 0.024f, 0.096f), cardFace);
            mesh.Box(new Vector3(0f, 0.0245f, 0f), new Vector3(0.062f, 0.0012f, 0.092f), cardBack);
            mesh.Pop();

            // Two tankards.
            foreach (Vector3 spot in new[] { new Vector3(R * 0.62f, 0f, R * 0.18f), new Vector3(-R * 0.6f, 0f, -R * 0.42f) })
            {
                Vector3 baseAt = spot + Vector3.up * surface;
                float mugRadius = 0.045f;
                float mugHeight = 0.13f;
                mesh.Lathe(baseAt, Vector3.up, new List<Vector2>
                {
                    new Vector2(0f, 0f),
                    new Vector2(mugRadius, 0f),
                    new Vector2(mugRadius * 1.06f, mugHeight * 0.5f),
                    new Vector2(mugRadius * 0.98f, mugHeight),
                    new Vector2(mugRadius * 0.85f, mugHeight),
                    new Vector2(mugRadius * 0.85f, mugHeight * 0.9f),
                    new Vector2(0f, mugHeight * 0.9f)
                }, lightWood, 14, 1f, 1f);
                mesh.Torus(baseAt + Vector3.up * mugHeight * 0.18f, Vector3.right * mugRadius * 1.04f, Vector3.forward * mugRadius * 1.04f, 0.004f, iron, 20, 5, 0f, fullTurn, 1f);
                mesh.Torus(baseAt + Vector3.up * mugHeight * 0.82f, Vector3.right * mugRadius * 1.04f, Vector3.forward * mugRadius * 1.04f, 0.004f, iron, 20, 5, 0f, fullTurn, 1f);
                mesh.Lathe(baseAt + Vector3.up * mugHeight * 0.9f, Vector3.up, new List<Vector2>
                {
                    new Vector2(mugRadius * 0.85f, 0f),
                    new Vector2(mugRadius * 0.8f, 0.012f),
                    new Vector2(mugRadius * 0.4f, 0.02f),
                    new Vector2(0f, 0.022f)
                }, GearMat.Cloth(new Color(0.95f, 0.92f, 0.8f), "linen"), 14, 1f, 1f);
                // side is perpendicular to the direction from the tankard towards the table
                // centre, so each handle sticks out sideways along the rim.
                Vector3 inward = (-spot).normalized;
                Vector3 side = Vector3.Cross(Vector3.up, inward);
                mesh.Path(new List<Vector3>
                {
                    baseAt + side * mugRadius * 0.95f + Vector3.up * mugHeight * 0.78f,
                    baseAt + side * mugRadius * 1.7f + Vector3.up * mugHeight * 0.6f,
                    baseAt + side * mugRadius * 1.7f + Vector3.up * mugHeight * 0.35f,
                    baseAt + side * mugRadius * 0.95f + Vector3.up * mugHeight * 0.22f
                }, s => 0.009f, darkWood, 6, true, 1f);
            }

            // Stacks of coins: x, z and the number of coins.
            GearMat gold = GearMat.Metal_(new Color(0.85f, 0.66f, 0.25f), 0.7f);
            // Each Vector4 holds x, an unused 0, z, and the coin count in w.
            foreach (Vector4 stack in new[]
            {
                new Vector4(-R * 0.02f, 0f, R * 0.32f, 5f),
                new Vector4(R * 0.08f, 0f, R * 0.36f, 3f),
                new Vector4(R * 0.55f, 0f, -R * 0.5f, 7f),
                new Vector4(-R * 0.58f, 0f, R * 0.12f, 4f)
            })
            {
                // Each coin sits 0.0045 above the previous one and is 0.004 thick. Odd coins are
                // nudged 0.002 in x, and every third coin (coin % 3 == 2) is brass.
                for (int coin = 0; coin < (int)stack.w; coin++)
                {
                    mesh.Lathe(new Vector3(stack.x + coin % 2 * 0.002f, surface + coin * 0.0045f, stack.z), Vector3.up, new List<Vector2>
                    {
                        new Vector2(0f, 0f),
                        new Vector2(0.016f, 0f),
                        new Vector2(0.016f, 0.004f),
                        new Vector2(0f, 0.004f)
                    }, coin % 3 == 2 ? brass : gold, 10, 1f, 1f);
                }
            }
            return mesh;
        }

        private static GearMat PlainWood(Color c)
        {
            // The given colour is brightened by a factor of 1.25.
            return new GearMat(c * 1.25f, 0f, 0.3f, 0f, null);
        }

        // Pip positions on a die face, in units of the pip spacing.
        private static IEnumerable<Vector2> Pips(int n)
        {
            // Odd counts get the centre pip. Two or more add one diagonal pair, four or more add
            // the other, and six adds the middle pair. So 5 gives the centre plus four corners,
            // and 3 gives the centre plus one diagonal.
            if (n % 2 == 1)
            {
                yield return Vector2.zero;
            }
            if (n >= 2)
            {
                yield return new Vector2(-1f, -1f);
                yield return new Vector2(1f, 1f);
            }
            if (n >= 4)
            {
                yield return new Vector2(-1f, 1f);
                yield return new Vector2(1f, -1f);
            }
            if (n == 6)
            {
                yield return new Vector2(-1f, 0f);
                yield return new Vector2(1f, 0f);
            }
        }
    }
}
