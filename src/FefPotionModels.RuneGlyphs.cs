/*
 * Builds a carved stone rune tablet into a GearMesh. PotionRune rejects ids that IsRune does not
 * accept. It takes an effect colour from RuneGlow using the name after the first four characters,
 * then picks one of four silhouettes: shield, armor, slayer or other. On that basis it adds a
 * strap, a wall, a top piece, trim, and on both faces a framed three-layer glyph with a gem. Glyph
 * strokes are 2D point arrays in roughly the -1..1 range, built by RP, RPT, RPW, RPCircle, RPArc
 * and RPScale; a trailing point with x of 90 or more is a width marker, not a position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace;

public static partial class FefPotionModels {
// === RUNE GLYPH LAYER (mod. 1.3.3, wand_models_v53) ==========================
private static bool PotionRune(GearMesh m, string id, Color c) {
    // Returns false before adding any geometry when the id is not a rune; true means the model was
    // added to m.
    if (!IsRune(id)) return false;
    // Детерминированный хэш id: разброс заклёпок и штрихов рун, чтобы модель не читалась зеркально.
    int rh = 17;
    // Polynomial hash starting at 17 with multiplier 31. Overflow wraps in C#'s default unchecked
    // context, and the mask clears the sign bit so rh is never negative. Equal ids give equal
    // rivet jitter and equal inputs to RuneStrokes.
    foreach (char ch in id) rh = rh * 31 + ch; rh &= 0x7fffffff;
    // Цвет ЭФФЕКТА берётся из RuneGlow по имени руны: материал рун светится именно им.
    string bare = id.Substring(4);
    // The incoming colour argument is replaced by the RuneGlow colour of the name that follows the
    // first four characters.
    c = RuneGlow(bare);
    // Силуэт по типу руны: щит, доспех, убийца или прочее.
    bool shieldSil = bare.StartsWith("Shield") || bare == "ArrowCatching" || bare == "Spellguard";
    bool armorSil = bare.StartsWith("Armor") || bare.StartsWith("Resist") || Array.IndexOf(new[] { "Adamantine","Mithral","ElvenChain","DwarvenPlate","DragonScale","EfreetiChain","Invulnerability" }, bare) >= 0;
    bool slayerSil = bare.Contains("Slayer");
    Func<Color, float, Color> sat = (col, k) => new Color(col.r * k, col.g * k, col.b * k, 1f);
    // The ternary order settles overlaps: the shield tone wins over armor, armor over slayer, and
    // everything else gets the blue-grey default.
    Color sil = shieldSil ? new Color(0.50f, 0.64f, 0.58f)
        : armorSil ? new Color(0.58f, 0.52f, 0.48f)
        : slayerSil ? new Color(0.62f, 0.42f, 0.40f)
        : new Color(0.52f, 0.58f, 0.68f);
    GearMat dark = GearMat.Stone(new Color(0.10f, 0.10f, 0.12f));
    GearMat body = GearMat.WeatheredStone(
        (shieldSil || armorSil) ? sil : sat(sil, 0.86f));    // корпус + закруглённые боковины
    GearMat edge = GearMat.WeatheredStone(sat(sil, 0.62f));  // рама глифа
    GearMat plat = GearMat.WeatheredStone(Color.Lerp(sil, Color.white, 0.6f));
    GearMat rim = GearMat.Stone(new Color(0.07f, 0.07f, 0.09f));
    // Глиф = hue эффекта (насыщенный, не бледный иней), ЯРКИЙ - рунный свет.
    Color.RGBToHSV(c.a > 0 ? c : new Color(0.5f, 0.7f, 1.0f), out float he, out float se, out _);
    // Saturation is boosted to se*1.8+0.25, clamped to 0..1, and value is forced to 1. For
    // example, FlameTongue (1, .15, .02) has saturation 0.98, which gives 2.01 and clamps to 1, so
    // the glyph is fully saturated at full brightness.
    GearMat glyph = GearMat.Shine(Color.HSVToRGB(he, Mathf.Clamp01(se * 1.8f + 0.25f), 1f), 1.5f);
    GearMat pit = GearMat.WeatheredStone(
        shieldSil ? sat(sil, 0.62f)
        : armorSil ? new Color(sil.r * 0.58f, sil.g * 0.72f, sil.b * 0.60f)
        : Color.Lerp(sil, Color.white, 0.28f));
    // Нижний слой глифа: тон корпуса с примесью цвета эффекта.
    GearMat pitR = GearMat.WeatheredStone(Color.Lerp(sat(sil, 0.8f), c.a > 0 ? c : new Color(0.5f, 0.7f, 1.0f), 0.30f));
    GearMat recess = GearMat.Shine(c.a > 0 ? c : new Color(0.5f, 0.7f, 1.0f), 1.30f);
    // Самоцвет = яркий камень цвета эффекта.
    GearMat jewel = GearMat.Gem(c.a > 0 ? c : new Color(0.5f, 0.7f, 1.0f), 0.9f);

    m.Box(V(0, 0.006f, 0), V(0.048f, StrapThickF78, 0.026f), body);                                 // ремешок
    // Стенка: корпус между ремешком и плечом.
    const float armBase = 0.0516f, armH = 0.0416f, wallBase = 0.008f, wallTop = armBase + armH * 0.62f;
    // wallTop = 0.0516 + 0.0416*0.62 = 0.077392, so the box is centred near y 0.0427 and is about
    // 0.0694 tall. armTopF78 below equals wallTop, so every top piece sits flush on this wall.
    m.Box(V(0, (wallBase+wallTop)*0.5f, 0), V(0.068f, wallTop - wallBase, 0.016f), body);
    GearMat mossM = GearMat.WeatheredStone(Color.Lerp(Color.Lerp(sil,new Color(0.72f,0.62f,0.52f),0.35f),Color.white,0.18f));
    // Боковые швы стенки и ремешка.
    foreach (float gz in new[] { -1f, 1f }) { m.Box(V(gz*0.0346f,(wallBase+wallTop)*0.5f,0),V(0.0012f,wallTop-wallBase,0.0144f),mossM);
        m.Box(V(gz*0.0245f,0.006f,0),V(0.001f,StrapThickF78,0.026f),mossM); }
    GearMat plateM = GearMat.WeatheredStone(Color.Lerp(sil, Color.white, 0.3f));
    // Four vertical posts stand at x ±0.034, z ±0.008 and run the wall height; the next loop joins
    // their bottoms front and back with horizontal rods.
    foreach (float gz in new[] { -1, 1f }) foreach (float gy in new[] { -1, 1f })
        m.Tube(V(gz*0.034f, wallBase+0.002f, gy*0.008f), V(gz*0.034f, wallTop, gy*0.008f), 0.0032f, 0.0032f, plateM, 5);
    foreach (float gy in new[] { -1, 1f })
        m.Tube(V(-0.034f, wallBase+0.002f, gy*0.008f), V(0.034f, wallBase+0.002f, gy*0.008f), 0.0028f, 0.0028f, plateM, 5);
    // Each of the four wall corners (fs front/back, ex left/right) gets two triangular gussets
    // with 0.0105 legs pointing inward: one at the bottom rising, one at the top hanging down.
    foreach (int fs in new[] { +1, -1 }) foreach (int ex in new[] { -1, 1 }) { float px = fs * 0.0085f;
        m.Plate(new List<Vector2> { new Vector2(0,0), new Vector2(-ex*0.0105f,0), new Vector2(0,0.0105f) }, V(ex*0.0336f, wallBase+0.0004f, px), Vector3.right, Vector3.up, 0.0012f, plateM, false, 6f);
        m.Plate(new List<Vector2> { new Vector2(0,0), new Vector2(-ex*0.0105f,0), new Vector2(0,-0.0105f) }, V(ex*0.0336f, wallTop-0.0004f, px), Vector3.right, Vector3.up, 0.0012f, plateM, false, 6f);
        // Заклёпки по краю стенки с разбросом по хэшу.
        for (int bi = 0; bi < 3; bi++) { float fy = Mathf.Lerp(wallBase+0.008f, wallTop-0.006f, (bi+0.5f+0.35f*Mathf.Sin(rh*0.37f+bi+ex))/3.2f);
            m.Ellipsoid(V(ex*0.0344f, fy, fs*0.0078f), V(0.0034f,0,0), V(0,0.0036f,0), V(0,0,0.0034f), dark, 6); }
    }
    // Заклёпки и скобы по низу стенки.
    for (int bi = 0; bi < 3; bi++) { float bx = Mathf.Lerp(-0.0238f, 0.0238f, (bi+0.5f+0.4f*Mathf.Sin(rh*0.53f+bi))/3.2f);
        m.Ellipsoid(V(bx, wallBase+0.0005f, 0.008f*(bi%2==0 ? 1f : -1f)*0.9f), V(0.0042f,0,0), V(0,0.0028f,0), V(0,0,0.0036f), dark, 6);
        m.Box(V(bx+0.006f, wallBase+0.0016f, 0.008f*(bi%2==0 ? 1.05f : -1.05f)), V(0.0036f,0.0022f,0.0014f), plateM); }
    const float armTopF78 = armBase + armH * 0.62f;
    // Shield gets a flat bar 0.0442 wide plus two pads at x ±0.02788. Armor gets the upper half of
    // an ellipsoid, 0.034 by 0.026 by 0.008. Any other rune gets a triangle.
    if (shieldSil) {
        // Щит: плоская планка + две боковые накладки.
        m.Box(V(0,armTopF78+0.009f,0),V(0.0442f,0.018f,0.016f),body);
        foreach (int ex2 in new[] { -1, 1 }) {
            m.Box(V(ex2*0.034f*0.82f,armTopF78+0.004f,0),V(0.01224f,0.008f,0.016f),body); }
    } else if (armorSil) { m.Ellipsoid(V(0,armTopF78,0), V(0.034f,0,0), V(0,0.026f,0), V(0,0,0.008f), body, 14, 0, Mathf.PI/2, 4, 0, 2*Mathf.PI); }
    else {                         // прочее: треугольное навершие
        // The triangle's base is 0.068 wide, matching the wall, and its apex is 0.02704 above;
        // extrusion 0.016 equals the wall depth.
        m.Plate(new List<Vector2> { new Vector2(-0.034f,0), new Vector2(0.034f,0), new Vector2(0,0.02704f) }, V(0,armTopF78,0), Vector3.right, Vector3.up, 0.016f, body, true, 12f); }
    if (!shieldSil && !armorSil) {
    // Планки вдоль скатов треугольного навершия.
    {
        // The slope is sqrt(0.034²+0.02704²) ≈ 0.0434 long at about 38.5°. Each bar is centred on
        // a slope midpoint, rotated by -sd times that angle so its x axis follows the slope, and
        // lifted 0.0006 along the rotated up axis. The extra 1.01 of length covers the ends.
        float rodHP = Mathf.Sqrt(0.034f * 0.034f + 0.02704f * 0.02704f);      // длина ската
        float rAng = Mathf.Atan2(0.02704f, 0.034f) * Mathf.Rad2Deg;
        foreach (float sd in new[] { -1f, 1f }) {
            Quaternion qa = Quaternion.Euler(0, 0, -sd * rAng);
            m.Push(V(sd * 0.034f * 0.5f, armTopF78 + 0.02704f * 0.5f, 0) + (qa * Vector3.up) * 0.0006f, qa);
            m.Box(Vector3.zero, new Vector3(rodHP * 1.01f, 0.0012f, 0.0164f), body);
            m.Pop();
        }
    }
    }
    if (slayerSil) {
        GearMat bd = GearMat.WeatheredStone(Color.Lerp(sil, Color.white, 0.20f));
        for (int fs = -1; fs <= 1; fs += 2) {
            // 4 шипа вдоль ската навершия, по нормали к скату
            Vector2 nrm = new Vector2(0.02704f*fs, 0.034f).normalized;
            // t takes the values 0.15, 0.37, 0.59 and 0.81, walking from the outer base corner
            // toward the apex. Each spike starts 0.002 inside the surface and reaches 0.011 out,
            // tapering from 0.0036 to 0.0004.
            for (int i = 0; i < 4; i++) { float t = 0.15f + i*0.22f; Vector3 bp = V(fs*0.034f*(1f-t), armTopF78+0.02704f*t, 0);
                m.Tube(bp - V(nrm.x,nrm.y,0)*0.002f, bp + V(nrm.x,nrm.y,0)*0.011f, 0.0036f, 0.0004f, bd, 4); }
            // Боковые шипы по стенке
            for (int i = 0; i < 3; i++) { float h = Mathf.Lerp(wallBase+0.008f, wallTop-0.004f, i/2f);
                // Three side spikes are spread evenly from wallBase+0.008 to wallTop-0.004, each
                // rising 0.003 as it leaves the wall.
                m.Tube(V(fs*0.032f, h, 0), V(fs*0.043f, h+0.003f, 0), 0.0036f, 0.0004f, bd, 4); }
        }
    }
    if (armorSil) {
        GearMat dd = GearMat.WeatheredStone(Color.Lerp(sil, Color.white, 0.45f));
        foreach (float ex in new[] { 1f, -1f }) { var dp = new List<Vector3>();
            // Thirteen points over angles 0..π trace a half-ellipse of radii 0.03162 by 0.02392
            // above the wall top on each face (z ±0.0086), following the armor dome.
            for (int i=0;i<=12;i++){ float a2=Mathf.PI*i/12f; dp.Add(V(Mathf.Cos(a2)*0.034f*0.93f,armTopF78+Mathf.Sin(a2)*0.052f*0.46f,ex*0.0086f)); }
            m.Path(dp, u=>0.0024f, dd, 4);
            // Заклёпки по дуге и по бокам стенки.
            for (int j=0;j<=6;j++){ float a3=Mathf.PI*j/6; m.Ball(V(Mathf.Cos(a3)*0.034f*0.93f,armTopF78+Mathf.Sin(a3)*0.052f*0.46f,ex*0.0098f),0.0034f,dd,5);}
            foreach (float sx in new[] { -1f, 1f }) {
                m.Ball(V(sx*0.034f*0.93f,wallBase+0.01f,ex*0.0098f),0.0034f,dd,5);
                m.Ball(V(sx*0.034f*0.93f,(wallBase+armTopF78)*0.5f,ex*0.0098f),0.0034f,dd,5);
            }
        }}

    // Рама глифа с обеих сторон.
    foreach (float ry in new[] { 1f, -1f }) { float oy = ry * 0.0086f;
        // The frame spans y 0.02768..0.07344 and x ±0.02652 and sits slightly inside the wall top.
        // The pit box below is 0.05168 wide, a little narrower than the rod centrelines.
        float rfB = 0.02768f, rfT = 0.07344f;
        m.Tube(V(-0.02652f,rfB,oy),V(-0.02652f,rfT,oy),0.0022f,0.0022f,edge,5);
        m.Tube(V(0.02652f,rfB,oy),V(0.02652f,rfT,oy),0.0022f,0.0022f,edge,5);
        m.Tube(V(-0.02652f,rfB,oy),V(0.02652f,rfB,oy),0.0022f,0.0022f,edge,5);
        m.Tube(V(-0.02652f,rfT,oy),V(0.02652f,rfT,oy),0.0022f,0.0022f,edge,5);
        // Самоцвет над рамой, гранями наружу.
        m.Gem(V(0, armTopF78 + 0.0105f, ry * 0.0076f),
              V(0f, 0, ry), 0.0087f, jewel, 6, 0.24f, 0.20f, 0.55f, 1.0f);
        // Подложка глифа внутри рамы.
        m.Box(V(0, (rfB+rfT)*0.5f, ry*0.0077f),
              V(0.05168f, rfT - rfB, 0.001f),
              pit);
        // Normalized stroke points map to x*0.0195 and y*0.0161 around the frame centre.
        float xMid = 0f;
        float yMid = (rfB + rfT) * 0.5f;
        float hRx = 0.0195f;
        float hRy = 0.0161f;
        float cz = ry * 0.0066f;
        // sg=-ry mirrors x on the second face so the glyph is not reversed when viewed from that
        // side.
        float sg = -ry;
        float stroke = 0.0028f;
        // Глиф: три слоя по глубине - нижний, тёмный средний и яркий верхний.
        foreach (var orig in RuneStrokes(bare, rh, shieldSil, armorSil)) {
            bool rw; float cr;
            var s2 = orig; float cmult = 1f; bool cw = false;
            // A trailing marker is read only on arrays of three or more points whose last x is at
            // least 90. An x of 99 or more (RPT) turns on tapering; otherwise (RPW) the width is
            // only scaled. In both cases y is the multiplier, and the marker is dropped before
            // drawing.
            if (orig.Length>=3 && orig[orig.Length-1].x >= 90f){ cw=orig[orig.Length-1].x>=99f; cmult=orig[orig.Length-1].y; s2=new Vector2[orig.Length-1]; System.Array.Copy(orig,s2,s2.Length); }
            // Skips one-point strokes; the Ball loop below divides by Count-1.
            if (s2.Length < 2) continue;
            cr = cmult; rw=cw;
            // With taper on, width is max(0.12, 1-0.88u) times 0.0028 times the multiplier. For
            // example, u=0 gives full width, u=0.5 gives 0.56, and u=1 gives the 0.12 floor.
            Func<float,float> w2 = u => (rw ? Mathf.Max(0.12f, 1f-0.88f*u) : 1f)*stroke*cr;
            foreach (int ly in new[] { 0, 1, 2 }) {
                // Layer 0 sits 0.0012 inward at 1.28x width; layer 1 is dark at the centre depth;
                // layer 2 is the bright glyph, 0.0026 outward at 0.70x. Each outer layer is
                // narrower, so darker rims show around the bright core.
                float fy = ly==0 ? -ry*0.0012f : (ly==1 ? 0f : ry*0.0026f);
                GearMat mat = ly==0 ? pitR : (ly==1 ? dark : glyph);
                float fk = ly==0 ? 1.28f : (ly==1 ? 1f : 0.70f);
                var dp2 = new List<Vector3>();
                foreach (var p in s2) dp2.Add(V(sg*(xMid+p.x*hRx), yMid+p.y*hRy, cz+fy));
                m.Path(dp2, u=>w2(u)*fk, mat, 6, true, 1f);
                // A ball at each point uses the path width at that fraction, rounding joints and
                // ends.
                for (int k = 0; k < dp2.Count; k++) m.Ball(dp2[k], w2((float)k/(dp2.Count-1))*fk, mat, 5);
            }
        }
    }

    return true;
}
/// <summary>
/// Exact names are matched first, then the Armor, Shield and Weapon prefixes, then a blue default.
/// So ResistFire gets its own colour, while an unlisted Armor name gets the prefix colour. Every
/// result has alpha 1.
/// </summary>
private static Color RuneGlow(string r) {
    Color K(float a, float b, float c) => new Color(a, b, c, 1f);
    switch (r) {
        // Оружейные: каждый хит-эффект = цвет урона.
        case "FlameTongue": return K(1f, .15f, .02f);
        case "Thunderbolts": return K(.6f, .5f, 1f);
        case "Lightning": return K(.35f, .85f, 1f);
        case "FrostBrand": return K(.6f, .9f, 1f);
        case "Venom": return K(.5f, 1f, .25f);
        case "HolyAvenger": return K(1f, .88f, .4f);
        case "Sharpness": return K(.75f, .85f, 1f);
        case "Smiting": return K(1f, .4f, .1f);
        case "Vorpal": return K(.85f, .1f, .3f);
        case "Wounding": return K(.95f, .12f, .15f);
        case "LifeStealing": return K(.9f, .05f, .2f);
        case "Disruption": return K(.8f, .4f, 1f);
        case "NineLives": return K(.3f, 1f, .8f);
        case "Berserker": return K(1f, .3f, .15f);
        case "Vicious": return K(.75f, .2f, .3f);
        case "DragonSlayer": return K(1f, .35f, .2f);
        case "GiantSlayer": return K(.95f, .3f, .05f);
        // Доспех: металл.
        case "Adamantine": return K(.65f, .45f, 1f);
        case "Mithral": return K(.6f, .85f, 1f);
        case "ElvenChain": return K(.4f, 1f, .5f);
        case "EfreetiChain": return K(1f, .1f, .08f);
        case "DwarvenPlate": return K(.8f, .3f, .1f);
        case "DragonScale": return K(.9f, .2f, .25f);
        case "Invulnerability": return K(1f, .88f, .4f);
        // Защита: резист тип урона.
        case "ResistFire": return K(1f, .12f, .05f);
        case "ResistCold": return K(.6f, .9f, 1f);
        case "ResistLightning": return K(.5f, .6f, 1f);
        case "ResistPoison": return K(.5f, 1f, .25f);
        case "ResistNecrotic": return K(.7f, .65f, .85f);
        case "ArrowCatching": return K(.55f, 1f, .62f);
        case "Spellguard": return K(.7f, .5f, 1f);
    }
    if (r.StartsWith("Armor")) return K(1f, .25f, .03f);
    if (r.StartsWith("Shield")) return K(.3f, .9f, .7f);
    if (r.StartsWith("Weapon")) return K(.3f, .88f, 1f);
    return K(0.5f, 0.7f, 1f);
}



/// <summary>
/// Pairs the flat values into points; integer division drops an odd trailing value.
/// </summary>
private static Vector2[] RP(params float[] v) { var o = new Vector2[v.Length/2]; for (int i=0;i<o.Length;i++) o[i]=new Vector2(v[i*2],v[i*2+1]); return o; }
// Tapering stroke: sentinel 99 with a width multiplier follows the points.
private static Vector2[] RPT(float root, params float[] v) { var pts = RP(v); var o = new Vector2[pts.Length + 1]; System.Array.Copy(pts, o, pts.Length); o[pts.Length] = new Vector2(99f, root); return o; }
/// <summary>
/// Appends marker x=98 with the multiplier: the stroke is widened or narrowed without tapering,
/// since PotionRune tapers only at 99 or above.
/// </summary>
private static Vector2[] RPW(float mult, params float[] v) { var pts = RP(v); var o = new Vector2[pts.Length + 1]; System.Array.Copy(pts, o, pts.Length); o[pts.Length] = new Vector2(98f, mult); return o; }
/// <summary>
/// Produces n+1 points with the last equal to the first, closing the loop.
/// </summary>
private static Vector2[] RPCircle(float cx,float cy,float rx,float ry,int n){var o=new Vector2[n+1];for(int i=0;i<=n;i++){float a=i*2f*Mathf.PI/n;o[i]=new Vector2(cx+Mathf.Cos(a)*rx,cy+Mathf.Sin(a)*ry);}return o;}
/// <summary>
/// Samples n segments from a0 to a1 inclusive; the arc stays open.
/// </summary>
private static Vector2[] RPArc(float cx,float cy,float rx,float ry,float a0,float a1,int n){var o=new Vector2[n+1];for(int i=0;i<=n;i++){float a=Mathf.Lerp(a0,a1,(float)i/n);o[i]=new Vector2(cx+Mathf.Cos(a)*rx,cy+Mathf.Sin(a)*ry);}return o;}
/// <summary>
/// Scales by k, then offsets. Marker points (x at or above 90) are copied unchanged so width rules
/// survive.
/// </summary>
private static Vector2[] RPScale(Vector2[] s,float k,float dx,float dy){var o=new Vector2[s.Length];for(int i=0;i<s.Length;i++)o[i]= s[i].x>=90f ? s[i] : new Vector2(s[i].x*k+dx,s[i].y*k+dy);return o;}

private static List<Vector2[]> Shield() {          // shield outline stroke in a ~1.3x1.9 box
    var L = new List<Vector2[]>();
    // Six points with the last repeating the first: a flat top, straight sides down to y -0.1, and
    // a point at the bottom.
    L.Add(RP(-.65f,.9f,.65f,.9f,.65f,-.1f,0f,-1f,-.65f,-.1f,-.65f,.9f));
    return L;
}
/// <summary>
/// The loop starts and ends at (0, -0.95), so it is drawn closed.
/// </summary>
private static Vector2[] FlameLoop() { // single closed tongue-loop stroke
    return RP(0f,-.95f,-.5f,-.55f,-.55f,-.05f,-.3f,.4f,-.15f,.95f,.05f,.45f,.2f,.25f,.45f,-.1f,.5f,-.5f,0f,-.95f);
}
private static Vector2[] BoltLine() {              // lightning: single slash stroke
    // Uses marker 98 with WandHeadScale as the width multiplier.
    return RPW(WandHeadScale, .3f,1f,-.45f,0f,.05f,0f,-.3f,-1f);
}

/// <summary>
/// An unknown kind returns an empty list.
/// </summary>
private static List<Vector2[]> GlyphKind(string kind){var L = new List<Vector2[]>();
    switch(kind){
    case "flame":L.Add(FlameLoop());break;
    case "bolt":L.Add(BoltLine());break;
    // Frost draws three diameters at 30°, 90° and 150°.
    case "frost":for(int i=0;i<3;i++){float a=i*Mathf.PI/3f+Mathf.PI/6f;L.Add(RP(-Mathf.Cos(a),-Mathf.Sin(a),Mathf.Cos(a),Mathf.Sin(a)));}
        // Six chevrons have their tips at radius 0.62 and arms reaching radius 0.86 at ±0.55 rad
        // around each tip's angle.
        for(int i=0;i<6;i++){float a=i*Mathf.PI/3f+Mathf.PI/6f;var t=new Vector2(Mathf.Cos(a),Mathf.Sin(a))*.62f;float a1=a+.55f,a2=a-.55f;
            L.Add(new[]{new Vector2(Mathf.Cos(a1),Mathf.Sin(a1))*.86f,t,new Vector2(Mathf.Cos(a2),Mathf.Sin(a2))*.86f});}break;
    case "asterisk":for(int i=0;i<3;i++){float a=i*Mathf.PI/3f+Mathf.PI/6f;L.Add(RP(-Mathf.Cos(a),-Mathf.Sin(a),Mathf.Cos(a),Mathf.Sin(a)));}break;
    case "drop":L.Add(RP(0f,1f,-.5f,-.2f,-.42f,-.7f,0f,-1f,.42f,-.7f,.5f,-.2f,0f,1f));break;
    // Sun is a 14-segment circle of radius 0.3 plus eight rays from radius 0.6 to 0.98.
    case "sun":L.Add(RPCircle(0,0,.3f,.3f,14));for(int i=0;i<8;i++){float a=i*Mathf.PI/4f;L.Add(RP(Mathf.Cos(a)*.6f,Mathf.Sin(a)*.6f,Mathf.Cos(a)*.98f,Mathf.Sin(a)*.98f));}break;
    // The hammer head bar is drawn 2.3x wide; the handle keeps the base width.
    case "hammer":L.Add(RPW(2.3f,-.55f,.62f,.55f,.62f));L.Add(RP(0f,.5f,0f,-.9f));break;
    // The skull outline is closed, returning to (-0.6, 0).
    case "skull":L.Add(RP(-.6f,0f,-.6f,.45f,-.3f,.8f,0f,.9f,.3f,.8f,.6f,.45f,.6f,0f,.4f,-.15f,.4f,-.6f,-.4f,-.6f,-.4f,-.15f,-.6f,0f));
        // The eyes are short, 2.2x wide strokes, mirrored across x.
        L.Add(RPW(2.2f,-.28f,.28f,-.22f,.22f));L.Add(RPW(2.2f,.28f,.28f,.22f,.22f));
        L.Add(RP(-.14f,-.6f,-.14f,-.35f));L.Add(RP(.14f,-.6f,.14f,-.35f));break;
    // The gskull outline is closed; a 12-segment circle, a jaw line and two teeth follow.
    case "gskull":L.Add(RP(-.72f,.1f,-.72f,.55f,-.42f,.9f,.42f,.9f,.72f,.55f,.72f,.1f,.46f,-.1f,.46f,-.75f,-.46f,-.75f,-.46f,-.1f,-.72f,.1f));
        L.Add(RPCircle(0f,.38f,.24f,.24f,12));
        L.Add(RP(-.46f,-.45f,.46f,-.45f));L.Add(RP(-.2f,-.75f,-.2f,-.45f));L.Add(RP(.2f,-.75f,.2f,-.45f));break;
    }
    return L;
}
}
