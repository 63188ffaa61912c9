/*
 * Builds six small ingredient props by appending primitives onto the GearMesh each method
 * receives: lathed profiles, tori, swept paths, balls, tubes, boxes and ellipsoids. Each builder
 * works in a local frame with the base at the origin and the y axis up, and places later pieces by
 * hand against the heights and radii of its main profile. Profiles go through the partial class's
 * Prof helper, and RadiusAt, Bottle, LabelBand and the shared Twine, Cork and Gold materials come
 * from there too. A separate predicate reports whether an ingredient id belongs to a fixed set of
 * twelve names.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Modelli 3D delle potion con ingrediente X2.
/// </summary>
public static partial class FefPotionModels
{
    // ---------- X2Fire -> fiamma ----------

    private static void X2Fire(GearMesh m)
    {
        // Flacone di terracotta con una piccola fiamma sopra il collo.
        var fiasc = new GearMat(new Color(0.58f, 0.31f, 0.17f), 0f, 0.30f, 0.12f, "plate");
        // The flat list holds an even count of numbers, and every second value climbs from 0 to
        // 0.083, the top of the flask; the widest entry is 0.044, reached at height 0.038.
        m.Lathe(Vector3.zero, Vector3.up, Prof(new[]{
            0.001f, 0f, 0.028f, 0.001f, 0.040f, 0.014f, 0.044f, 0.038f,
            0.037f, 0.058f, 0.024f, 0.068f, 0.021f, 0.074f,
            0.026f, 0.078f, 0.026f, 0.082f, 0.017f, 0.083f }), fiasc, 18);
        // colletto di tela intorno alla gola
        m.Torus(new Vector3(0f, 0.070f, 0f), Vector3.up, 0.0225f, 0.0022f, Twine, 18, 4);
        // cordicella che sale dal collo
        var tela = new GearMat(new Color(0.80f, 0.74f, 0.58f), 0f, 0.10f, 0.05f, "weave");
        // The cord starts at height 0.078, on the top of the flask profile, and ends at (0.012,
        // 0.104, 0.003), which is where the flame and its glow are anchored below.
        var no = new[]{ new Vector3(0f, 0.078f, 0f),
            new Vector3(0.004f, 0.094f, 0.001f), new Vector3(0.012f, 0.104f, 0.003f) };
        // The width lambda shrinks by 0.0015 per unit of u, so it gives 0.0045 at u = 0 and 0.003
        // at u = 1, tapering the cord toward the flame.
        m.Path(no, u => 0.0045f - u * 0.0015f, tela, 6);
        // la goccia di fiamma in cima alla cordicella
        var fi = new GearMat(new Color(1f, 0.55f, 0.12f), 0f, 0.9f, 1f);
        var body = new List<Vector2>();
        for (int i = 0; i <= 8; i++)
        {
            float t = i / 8f;
            // Radius follows a sine arch damped toward the tip. At t = 0 it is 0.011 × sin(0.12π)
            // ≈ 0.004; at t = 0.5 it is about 0.011 × 0.98 × 0.825 ≈ 0.0089; at t = 1 the sine is
            // zero and the Max clamp keeps the tip at 0.0008 instead of collapsing to a point.
            body.Add(new Vector2(Mathf.Max(0.0008f,
                0.011f * Mathf.Sin(Mathf.PI * (0.12f + t * 0.88f)) * (1f - t * 0.35f)),
                t * 0.036f));
        }
        // The flame base sits 0.001 below the end of the cord, so the two pieces overlap rather
        // than leaving a gap.
        m.Lathe(new Vector3(0.012f, 0.103f, 0.003f), Vector3.up, body, fi, 12);
        // il lampo di luce dentro la fiamma
        m.Ball(new Vector3(0.012f, 0.108f, 0.003f), 0.0045f, new GearMat(new Color(1f, 0.92f, 0.5f), 0f, 0.5f, 1f), 8);
        for (int i = 0; i < 3; i++)
        {
            float a = 0.5f + i * 2.1f;
            // Three embers sit at angles 0.5, 2.6 and 4.7 radians on a 0.0415 radius, close to the
            // flask's widest 0.044, and climb from height 0.020 to 0.028.
            m.Ball(new Vector3(Mathf.Cos(a) * 0.0415f, 0.02f + i * 0.004f, Mathf.Sin(a) * 0.0415f),
                0.0045f, new GearMat(new Color(1f, 0.45f, 0.10f), 0f, 0.7f, 0.9f), 6);
        }
    }

    // ---------- X2Acid -> acido ----------

    private static void X2Acid(GearMesh m)
    {
        // Fiasca dalla panza larga e collo corto, chiusa da un tappo di
        // sughero; nella panza uno sciame di scintille.
        var no = Prof(new[]{
            0.001f, 0f, 0.020f, 0.002f, 0.036f, 0.016f, 0.040f, 0.036f,
            0.034f, 0.054f, 0.016f, 0.070f, 0.011f, 0.082f,
            0.011f, 0.100f, 0.0145f, 0.102f, 0.0145f, 0.106f, 0.0100f, 0.107f });
        var acido = new GearMat(new Color(0.45f, 0.90f, 0.20f), 0f, 0.9f, 0.55f);
        // The 0.052 passed here is the same height used below to size the spark swarm.
        Bottle(m, no, 0.052f, acido, 18, 1f);
        // sciame di scintille nella panza
        var spark = GearMat.Gem(new Color(0.75f, 1f, 0.45f), 0.8f);
        // Scaling by 0.8 keeps the spark ring inside whatever radius RadiusAt returns for height
        // 0.052.
        float bulge = RadiusAt(no, 0.052f) * 0.8f;
        for (int i = 0; i < 7; i++)
        {
            float a = i * 2.4f;
            // i % 4 gives ring factors 0.2, 0.32, 0.44 and 0.56, so the outermost spark reaches
            // 0.56 × 0.8 ≈ 45% of the belly radius. i % 3 shifts the height by 0 to 0.004 and
            // shrinks the size from 0.0042 to 0.0026. The 2.4 radian steps scatter the seven
            // sparks around the axis.
            float r = bulge * (0.2f + 0.12f * (i % 4));
            m.Ball(new Vector3(Mathf.Cos(a) * r, 0.0525f + 0.002f * (i % 3), Mathf.Sin(a) * r),
                0.0042f - (i % 3) * 0.0008f, spark, 7);
        }
        m.Ball(new Vector3(0.006f, 0.066f, -0.004f), 0.0032f, spark, 6);
        m.Ball(new Vector3(-0.004f, 0.074f, 0.003f), 0.0024f, spark, 6);
        // tappo di sughero intorno al collo
        m.Tube(new Vector3(0f, 0.092f, 0f), new Vector3(0f, 0.112f, 0f), 0.0098f, 0.0112f, Cork, 12, true);
        // fascia dell'etichetta sulla panza
        LabelBand(m, 0.034f, 0.040f, 0.030f, 1f);
        // Adding 0.0042 to the body radius at the label height puts the drawing just in front of
        // the label band on the +z side. The ink and paper pieces below are placed at small
        // offsets from this value.
        float lab = RadiusAt(no, 0.034f) + 0.0042f;
        var carteggio = new GearMat(new Color(0.95f, 0.92f, 0.80f), 0f, 0.30f, 0.15f);
        var inchiostro = new GearMat(new Color(0.08f, 0.06f, 0.05f), 0f, 0.30f, 0f);
        // This stroke and the next run between the same two corners in opposite diagonals, forming
        // an X beneath the head.
        m.Tube(new Vector3(-0.011f, 0.026f, lab - 0.001f), new Vector3(0.011f, 0.036f, lab - 0.001f),
            0.0014f, 0.0014f, inchiostro, 5, true);
        m.Tube(new Vector3(-0.011f, 0.036f, lab - 0.001f), new Vector3(0.011f, 0.026f, lab - 0.001f),
            0.0014f, 0.0014f, inchiostro, 5, true);
        // sull'etichetta: croce d'inchiostro, testa chiara con mento e due occhi
        m.Ellipsoid(new Vector3(0f, 0.0385f, lab - 0.001f),
            Vector3.right * 0.0075f, Vector3.up * 0.0075f, Vector3.forward * 0.0028f,
            carteggio, 10, -Mathf.PI / 2f, Mathf.PI / 2f, 0);
        // The flat box under the half ellipsoid forms the chin, and the two ink balls at lab +
        // 0.0012 sit in front of the face as eyes.
        m.Box(new Vector3(0f, 0.0305f, lab - 0.0005f), new Vector3(0.008f, 0.004f, 0.004f), carteggio);
        m.Ball(new Vector3(-0.0027f, 0.0392f, lab + 0.0012f), 0.0017f, inchiostro, 6);
        m.Ball(new Vector3(0.0027f, 0.0392f, lab + 0.0012f), 0.0017f, inchiostro, 6);
    }

    // ---------- X2Spores -> spore ----------

    private static void X2Spores(GearMesh m)
    {
        // Bacile olivastro con orlo di foglie; dal bordo salgono gambi
        // sottili con cappelle di fungo.
        var leaf = new GearMat(new Color(0.42f, 0.50f, 0.30f), 0f, 0.55f, 0.05f, "plate");
        // The last pair steps the radius back in from 0.029 to 0.024 at the same height 0.072,
        // closing the rim inward.
        var bodyNo = Prof(new[]{
            0.001f, 0f, 0.030f, 0.001f, 0.040f, 0.014f, 0.042f, 0.036f,
            0.034f, 0.054f, 0.027f, 0.062f, 0.029f, 0.068f,
            0.029f, 0.072f, 0.024f, 0.072f });
        m.Lathe(Vector3.zero, Vector3.up, bodyNo, leaf, 18);
        // fascia di foglie attorno al bordo + fondo di muschio dentro
        m.Torus(new Vector3(0f, 0.070f, 0f), Vector3.up, 0.0285f, 0.003f, leaf, 18, 5);
        // The two-point profile runs from radius 0.025 at the base to 0.001 at height 0.004,
        // giving a low cone of moss inside the rim at y 0.066.
        m.Lathe(new Vector3(0f, 0.066f, 0f), Vector3.up, new[]{
            new Vector2(0.025f, 0f), new Vector2(0.001f, 0.004f) },
            new GearMat(new Color(0.2f, 0.28f, 0.1f), 0f, 0.2f, 0f, "weave"), 14);
        var twine = new GearMat(new Color(0.88f, 0.84f, 0.70f), 0f, 0.3f, 0.1f);
        // gambi dritti sottili + cappelle con un puntino chiaro
        var cord = new GearMat(new Color(0.65f, 0.25f, 0.18f), 0f, 0.4f, 0.1f);
        var specchio = new GearMat(new Color(0.96f, 0.92f, 0.80f), 0f, 0.3f, 0.15f);
        // Each Vector4 packs a stem's x and z offset, its height above the moss, and its cap size.
        foreach (var fg in new[]{
            new Vector4(0f, 0f, 0.052f, 0.018f), new Vector4(0.014f, 0.008f, 0.040f, 0.014f),
            new Vector4(-0.013f, 0.006f, 0.036f, 0.012f), new Vector4(0.005f, -0.014f, 0.030f, 0.010f) })
        {
            // For the first entry this gives fy = 0.066 + 0.052 = 0.118. Each stem starts at
            // 0.064, just below the moss surface.
            float fy = 0.066f + fg.z;
            m.Tube(new Vector3(fg.x, 0.064f, fg.y), new Vector3(fg.x, fy, fg.y),
                0.0032f, 0.0026f, twine, 7, true);
            // The cap is lowered 0.002 so it overlaps the stem top, and its height is 0.55 of its
            // width.
            m.Cabochon(new Vector3(fg.x, fy - 0.002f, fg.y), Vector3.up,
                fg.w, fg.w, fg.w * 0.55f, cord, 10);
            // The light dot is offset by fractions of the cap size, so it scales with each
            // mushroom; for w = 0.018 its radius is about 0.0025.
            m.Ball(new Vector3(fg.x + fg.w * 0.35f, fy + fg.w * 0.5f - 0.002f, fg.y + fg.w * 0.2f),
                fg.w * 0.14f, specchio, 5);
        }
        // piccole spore luminose sul fondo
        for (int i = 0; i < 5; i++)
        {
            float a = i * 1.3f;
            // A radius of 0.044 is slightly larger than the body profile near these heights (about
            // 0.037 to 0.040), so the spores sit on the outer wall. The angles step 1.3 radians
            // from 0 to 5.2.
            m.Ball(new Vector3(Mathf.Cos(a) * 0.044f, 0.010f + i * 0.001f, Mathf.Sin(a) * 0.044f),
                0.0028f, GearMat.Gem(new Color(0.7f, 0.9f, 0.4f), 0.6f), 5);
        }
    }

    // ---------- X2Sneeze -> starnuto ----------

    private static void X2Sneeze(GearMesh m)
    {
        // Tabacchiera con coperchio bombé, cordicella e sbuffo di polvere.
        var avorio = new GearMat(new Color(0.78f, 0.70f, 0.55f), 0f, 0.4f, 0.1f, "plate");
        // The profile ends at radius 0.014 and height 0.064, which matches the 0.0145 horizontal
        // radius of the lid dome set at 0.062.
        var no = Prof(new[]{
            0.001f, 0f, 0.020f, 0.001f, 0.027f, 0.010f, 0.027f, 0.040f,
            0.020f, 0.050f, 0.016f, 0.056f, 0.0185f, 0.059f, 0.0185f, 0.063f,
            0.014f, 0.064f });
        m.Lathe(Vector3.zero, Vector3.up, no, avorio, 16);
        // coperchio bombé
        var cupola = new GearMat(new Color(0.9f, 0.82f, 0.55f), 0f, 0.1f, 0.3f);
        m.Ellipsoid(new Vector3(0f, 0.062f, 0f), Vector3.right * 0.0145f, Vector3.up * 0.011f,
            Vector3.forward * 0.0145f, cupola, 10, 0f, Mathf.PI / 2f, 4);
        // cordicella intorno al bordo del coperchio, con un capo pendente
        m.Torus(new Vector3(0f, 0.054f, 0f), Vector3.up, 0.0175f, 0.0016f, Twine, 16, 4);
        // The hanging end starts at (0.0175, 0.054, 0), a point on the torus ring just above, and
        // falls to height 0.036.
        m.Path(new[]{ new Vector3(0.0175f, 0.054f, 0f),
            new Vector3(0.024f, 0.046f, 0.003f), new Vector3(0.025f, 0.036f, 0.005f) },
            u => 0.0013f, Twine, 4);
        // lo sbuffo di polvere sopra il coperchio
        var sughero = new GearMat(new Color(0.95f, 0.88f, 0.60f), 0f, 0.1f, 0.35f);
        // The four puffs rise from 0.082 to 0.100 while their radii shrink from 0.0085 to 0.0048,
        // narrowing the cloud toward the top.
        m.Ball(new Vector3(0.002f, 0.082f, 0f), 0.0085f, sughero, 8);
        m.Ball(new Vector3(0.011f, 0.090f, 0.004f), 0.0065f, sughero, 7);
        m.Ball(new Vector3(-0.008f, 0.092f, -0.003f), 0.006f, sughero, 7);
        m.Ball(new Vector3(0.003f, 0.100f, 0.001f), 0.0048f, sughero, 6);
        // fascia dell'etichetta
        LabelBand(m, 0.030f, 0.027f, 0.016f, 1f);
    }

    // ---------- X2Silk -> seta ----------

    private static void X2Silk(GearMesh m)
    {
        // Rocchetto ligneo con base, gambo e piatto; la seta bianca avvolta
        // intorno e due fili che scendono dall'orlo.
        var legno = new GearMat(new Color(0.50f, 0.34f, 0.18f), 0f, 0.25f, 0f, "woodgrain");
        var silk = new GearMat(new Color(0.96f, 0.96f, 0.98f), 0f, 0.35f, 0.3f, "weave");
        // This disc and the next are the base and top flanges, each 0.007 thick with radius 0.030.
        m.Tube(Vector3.zero, new Vector3(0f, 0.007f, 0f), 0.030f, 0.030f, legno, 20, true);
        m.Tube(new Vector3(0f, 0.063f, 0f), new Vector3(0f, 0.070f, 0f), 0.030f, 0.030f, legno, 20, true);
        // The core runs from 0.005 to 0.065, so it overlaps each flange by 0.002.
        m.Tube(new Vector3(0f, 0.005f, 0f), new Vector3(0f, 0.065f, 0f), 0.011f, 0.011f, legno, 10, true);
        // seta avvolta intorno al gambo
        m.Lathe(Vector3.zero, Vector3.up, new[]{
            new Vector2(0.011f, 0.006f), new Vector2(0.0245f, 0.009f),
            new Vector2(0.0265f, 0.035f), new Vector2(0.0245f, 0.061f),
            new Vector2(0.011f, 0.064f) }, silk, 18);
        // Five thin rings at heights 0.012 to 0.052 sit at radius 0.0262, near the 0.0265 bulge of
        // the silk profile, and suggest wound strands.
        for (int i = 0; i < 5; i++)
            m.Torus(new Vector3(0f, 0.012f + i * 0.010f, 0f), Vector3.up,
                0.0262f, 0.0009f, silk, 18, 3);
        // fili di seta che scendono dall'avvolgimento fino a terra
        m.Path(new[]{ new Vector3(0.026f, 0.050f, 0.002f), new Vector3(0.036f, 0.040f, 0.008f),
            new Vector3(0.050f, 0.012f, 0.016f), new Vector3(0.066f, 0.002f, 0.012f) },
            u => 0.0011f, silk, 4);
        // Both threads end at height 0.002, just above the ground plane, trailing out from the
        // winding.
        m.Path(new[]{ new Vector3(0.0255f, 0.044f, -0.004f), new Vector3(0.037f, 0.034f, -0.012f),
            new Vector3(0.052f, 0.010f, -0.020f), new Vector3(0.062f, 0.002f, -0.030f) },
            u => 0.0010f, silk, 4);
    }

    // ---------- X2Holy -> acqua santa ----------

    private static void X2Holy(GearMesh m)
    {
        // The body is a straight cylinder of radius 0.021 up to 0.075, then narrows to a 0.0105
        // neck and ends in a 0.0135 lip.
        var no = Prof(new[]{
            0.001f, 0f, 0.016f, 0.001f, 0.021f, 0.008f, 0.021f, 0.075f,
            0.012f, 0.085f, 0.0105f, 0.090f,
            0.0105f, 0.104f, 0.0135f, 0.106f, 0.0135f, 0.110f, 0.0095f, 0.111f });
        Bottle(m, no, 0.072f, new GearMat(new Color(0.88f, 0.96f, 1f), 0f, 0.95f, 0.75f), 18, 1f);
        // The cork uses the same tube as the acid flask, and the gold ring at 0.092 wraps the neck
        // just above it.
        m.Tube(new Vector3(0f, 0.088f, 0f), new Vector3(0f, 0.112f, 0f), 0.0098f, 0.0112f, Cork, 12, true);
        m.Torus(new Vector3(0f, 0.092f, 0f), Vector3.up, 0.0115f, 0.0014f, Gold, 14, 4);
        // piccola croce d'oro sulla panza
        float f = 0.0215f;
        // z = 0.0215 sits just outside the 0.021 body radius. The crossbar at 0.052 is above the
        // vertical bar's centre at 0.045, so the cross has a longer lower arm.
        m.Box(new Vector3(0f, 0.045f, f), new Vector3(0.005f, 0.030f, 0.003f), Gold);
        m.Box(new Vector3(0f, 0.052f, f), new Vector3(0.019f, 0.005f, 0.003f), Gold);
        // due gemme chiare nel vetro
        var diamond = GearMat.Gem(new Color(1f, 0.95f, 0.7f), 1f);
        // Both gems lie well inside the 0.021 body radius, so they appear suspended in the glass.
        m.Gem(new Vector3(-0.008f, 0.064f, 0.004f), Vector3.up, 0.0035f, diamond, 6, 0.45f, 0.9f, 0.55f, 1f);
        m.Gem(new Vector3(0.009f, 0.020f, -0.006f), Vector3.up, 0.0030f, diamond, 6, 0.45f, 0.9f, 0.55f, 1f);
    }

    // ---------- ingredienti extra ----------
    public static bool IsExtra3(string id)
    {
        // Matching is exact and case-sensitive against twelve ids. A null or unlisted id returns
        // false, because string equality does not throw on null.
        return id == "RatWhisker" || id == "FrogTongue" || id == "EssenceOfAir"
            || id == "StirgeProboscis" || id == "WyvernStinger" || id == "WhiteDragonScale" || id == "RedDragonScale"
            || id == "Ectoplasm" || id == "OozeResidue" || id == "OrcTusk"
            || id == "VenomGland" || id == "FigurineOnyxDog";
    }
}
