/*
 * Builds helmet and weapon meshes by calling primitive builders on a GearMesh. Helm strips "Helm"
 * from an item id to pick one of five tier shapes. Each shape is an outer shell scaled a little
 * past the head radii, plus bands, rivets and trims. MailTex fills a greyscale texture with offset
 * rows of rings. F13Weapon maps weapon ids to builder methods and reports whether one applied, and
 * the private builders after it place grips, guards, hafts and heads at fixed coordinates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Armour and weapon models.
    /// </summary>
    public static partial class FefArmoryModels
    {
        #region armour
        /// <summary>
        /// Adds one helmet to m around hc. ex, ey and ez are the radii along x, y and z that each
        /// shell, band and rivet ring is scaled from, and k multiplies the vertical offsets, small
        /// sizes and lifts.
        /// </summary>
        public static void Helm( GearMesh m, string id, Vector3 hc, float ex, float ey, float ez, float k )
        {
            // Replace drops every "Helm" substring, so "HalfPlateHelm" gives "HalfPlate". Any tier
            // matching none of the four named ones, an unknown one included, falls through to the
            // great helm at the end. A null id throws here.
            string tier = id.Replace( "Helm", "" );
            // The tier material is fetched once and shared by the shells and flaps below; parts
            // needing another look pass Brass, DarkLeather, mail or their own colours instead.
            GearMat mat = SetMat( tier );
            if( tier == "StuddedLeather" )
            {
                // Boiled-leather cap with a neck flap and cheek guards.
                float s = 1.07f;
                // The cap is scaled by s = 1.07 so it sits outside the head radii, raised by
                // OathRecurve * k, and drawn in its own suede colour rather than mat.
                m.Ellipsoid( hc + Vector3.up * OathRecurve * k, Vector3.right * ex * s, Vector3.up * ey * s,
                             Vector3.forward * ez * s, GearMat.Suede( new Color( 0.36f, 0.22f, 0.13f ) ),
                             22, -0.1f, Mathf.PI * 0.5f, 8, 0f, Mathf.PI * 2, false );
                // Fourteen studs at steps of 2π/14 around the rim, 0.03k above hc and 2% outside
                // the shell radii.
                for( int i = 0; i < 14; i++ )
                {   // rivet studs
                    float ang = Mathf.PI * 2 * i / 14;
                    m.Ball( hc + new Vector3( Mathf.Cos( ang ) * ex * s * 1.02f, 0.03f * k,
                                              Mathf.Sin( ang ) * ez * s * 1.02f ), 0.006f * k, Brass, 6 );
                }
                // leather seams over the crown, front to back and side to side
                Vector3 seam = hc + Vector3.up * 0.01f * k;
                var seamFB = new List<Vector3>();
                var seamLR = new List<Vector3>();
                for( int i = 0; i <= 16; i++ )
                {
                    // Angles run from 0.12 to π − 0.12 over 17 points, so both arcs stop short of
                    // the rim at each end. The sine gives the height and the cosine the front/back
                    // or left/right offset, 1% outside the shell.
                    float ang = Mathf.Lerp( 0.12f, Mathf.PI - 0.12f, i / 16f );
                    seamFB.Add( seam + new Vector3( 0f, Mathf.Sin( ang ) * ey * s * 1.01f, Mathf.Cos( ang ) * ez * s * 1.01f ) );
                    seamLR.Add( seam + new Vector3( Mathf.Cos( ang ) * ex * s * 1.01f, Mathf.Sin( ang ) * ey * s * 1.01f, 0f ) );
                }
                m.Path( seamFB, _ => 0.004f * k, DarkLeather, 5, true, 1f );
                m.Path( seamLR, _ => 0.004f * k, DarkLeather, 5, true, 1f );
                // At 0.03k, the same height as the studs, and 0.5% outside the shell.
                m.Torus( hc + Vector3.up * 0.03f * k, Vector3.right * ex * s * 1.005f, Vector3.forward * ez * s * 1.005f,
                         0.0075f * k, DarkLeather, 40, 5, 0f, Mathf.PI * 2, 2.2f );   // headband
                // Neck flap: an outer and an inner layer.
                var flap = new List<GearMesh.Ring>();
                for( int i = 0; i <= 5; i++ )
                {
                    // Six rings with v from 0 to 1. Each ring steps down 0.031k and back 0.0024k
                    // while widening, so at v = 1 the flap's lower edge is 0.125k below hc with
                    // radii 1.18 ex·s and 1.14 ez·s.
                    float v = i / 5f;
                    flap.Add( new GearMesh.Ring( hc + Vector3.up * ( 0.03f - v * 0.155f ) * k - Vector3.forward * 0.012f * v * k,
                        Vector3.right * ex * s * ( 1.02f + 0.16f * v ), Vector3.forward * ez * s * ( 1.04f + 0.1f * v ), 0f ) );
                }
                // The two float constants here are repeated unchanged in the lining's Loft, so
                // both layers cover the same span.
                m.Loft( flap, mat, 20, false, false, 3.4086282f, 2.607522f, false, null );
                var lining = new List<GearMesh.Ring>();
                for( int i = 0; i <= 5; i++ )
                {
                    float v = i / 5f;
                    // Same centres as the flap but radii 0.03 smaller on both axes, so this is the
                    // inner layer. Its Loft call differs from the flap's only in the eighth
                    // argument.
                    lining.Add( new GearMesh.Ring( hc + Vector3.up * ( 0.03f - v * 0.155f ) * k - Vector3.forward * 0.012f * v * k,
                        Vector3.right * ex * s * ( 0.99f + 0.16f * v ), Vector3.forward * ez * s * ( 1.01f + 0.1f * v ), 0f ) );
                }
                m.Loft( lining, mat, 20, false, false, 3.4086282f, 2.607522f, true, null );
                // A second, thicker leather band at 0.036k, drawn over its own range arguments
                // instead of 0 to 2π.
                m.Torus( hc + Vector3.up * 0.036f * k, Vector3.right * ex * s * 1.01f, Vector3.forward * ez * s * 1.01f,
                         0.009f * k, DarkLeather, 24, 5, 0.62831855f, 2.5132742f, 2.4f );
                Cheeks( m, hc, ex, ez, k, s, mat, 0.03f, 0.1f, 0.05f, 0.62831855f );
                var thread = new GearMat( new Color( 0.85f, 0.78f, 0.6f ), 0f, 0.1f, 0f, null );
                // Thirty stitches at 2π/30 spacing, 7.5% outside the shell at 0.047k, just above
                // the 0.036k band.
                for( int i = 0; i < 30; i++ )
                {   // stitching around the rim
                    float ang = Mathf.PI * 2 * i / 30;
                    m.Ball( hc + new Vector3( Mathf.Cos( ang ) * ex * s * 1.075f, 0.047f * k,
                                              Mathf.Sin( ang ) * ez * s * 1.075f ), 0.0032f * k, thread, 5 );
                }
            }
            else if( tier == "ChainShirt" )
            {
                // Aventail: a hood of mail dropping to the shoulders.
                float s = 1.08f;
                // The hood shell is centred on hc itself with s = 1.08.
                m.Ellipsoid( hc, Vector3.right * ex * s, Vector3.up * ey * s, Vector3.forward * ez * s, mat,
                             24, 0.05f, Mathf.PI * 0.5f, 9, 0f, Mathf.PI * 2, false );
                var flare = new List<GearMesh.Ring>();
                for( int i = 0; i <= 5; i++ )
                {
                    // Six rings step down from 0.035k to −0.175k while the radius factor grows
                    // linearly from 1.0 to 1.25, for example 1.1 at v = 0.4. All rings share a
                    // fixed 0.005k backward shift.
                    float v = i / 5f;
                    float f = Mathf.Lerp( 1.0f, 1.25f, v );
                    flare.Add( new GearMesh.Ring( hc + Vector3.up * ( 0.035f - v * 0.21f ) * k - Vector3.forward * 0.005f * k,
                        Vector3.right * ex * s * f, Vector3.forward * ez * s * f, 0f ) );
                }
                m.Loft( flare, mat, 24, false, false, 2.261947f, 4.9008846f, false, null );
                m.Torus( hc + Vector3.up * 0.025f * k, Vector3.right * ex * s * 1.02f, Vector3.forward * ez * s * 1.02f,
                         0.007f * k, Strap, 40, 5, 0f, Mathf.PI * 2, 2.4f );   // strap binding
                // Borrows the Breastplate tier's material and sits 0.02k above the strap, 1%
                // further out.
                m.Torus( hc + Vector3.up * 0.045f * k, Vector3.right * ex * s * 1.03f, Vector3.forward * ez * s * 1.03f,
                         0.006f * k, SetMat( "Breastplate" ), 40, 5, 0f, Mathf.PI * 2, 2.2f );   // metal band above it
            }
            else if( tier == "Breastplate" )
            {
                // A steel skull cap over a flared brim.
                float s = 1.10f;
                // Shell raised 0.015k; the crest below adds the same lift so it follows this
                // surface.
                m.Ellipsoid( hc + Vector3.up * 0.015f * k, Vector3.right * ex * s, Vector3.up * ey * s,
                             Vector3.forward * ez * s, mat, 22, 0f, Mathf.PI * 0.5f, 8, 0f, Mathf.PI * 2, false );
                Vector3 band = hc + Vector3.up * 0.032f * k;
                // Profile in radius/height around the up axis. It runs from the shell radius out
                // to 1.55 and 1.58 times it, just under the band, then back to the shell radius
                // 0.006k above, giving a thin downward-sloping brim. ez / ex is the last argument,
                // as in the HalfPlate lathe.
                m.Lathe( band, Vector3.up, new[]{
                    new Vector2( ex * s, 0f ), new Vector2( ex * s * 1.55f, -0.030f * k ),
                    new Vector2( ex * s * 1.58f, -0.024f * k ), new Vector2( ex * s, 0.006f * k ) }, mat, 28, 1f, ez / ex );
                // The rim band sits 0.028k below the band centre with factor 1.565, between the
                // brim's 1.55 and 1.58 outer points and near their −0.030k and −0.024k heights.
                m.Torus( band - Vector3.up * 0.028f * k, Vector3.right * ex * s * 1.565f, Vector3.forward * ez * s * 1.565f,
                         0.0045f * k, mat, 48, 5, 0f, Mathf.PI * 2, 1f );     // rim band on the brim
                for( int i = 0; i < 16; i++ )           // brass brow studs
                {
                    float ang = Mathf.PI * 2 * i / 16;
                    // d is the horizontal outward direction for this stud: it places the stud 1%
                    // outside the shell and is also its facing.
                    Vector3 d = new Vector3( Mathf.Cos( ang ), 0f, Mathf.Sin( ang ) );
                    m.Cabochon( band + Vector3.up * 0.014f * k + new Vector3( d.x * ex * s, 0f, d.z * ez * s ) * 1.01f, d,
                                0.0045f * k, 0.0045f * k, 0.003f * k, Brass, 6 );
                }
                var crown = new List<Vector3>();
                for( int i = 0; i <= 14; i++ )          // crest running front to back over the cap
                {
                    // Fifteen points from 0.10 to π − 0.10 radians in the front/back plane, 1%
                    // outside the shell.
                    float ang = Mathf.Lerp( 0.10f, Mathf.PI - 0.10f, i / 14f );
                    crown.Add( hc + Vector3.up * 0.015f * k + new Vector3( 0f, Mathf.Sin( ang ) * ey * s * 1.01f,
                                                                           Mathf.Cos( ang ) * ez * s * 1.01f ) );
                }
                m.Path( crown, _ => 0.004f * k, mat, 6, true, 0.5f );
            }
            else if( tier == "HalfPlate" )
            {
                // Close helm: a domed barrel over a mail skirt.
                float s = 1.13f;
                var prof = new List<Vector2>();
                for( int i = 0; i <= 12; i++ )
                {
                    // Thirteen points trace a quarter ellipse whose top is raised by (1 + 0.3 t²).
                    // At t = 0 the radius is ex·s at height 0; at t = 0.5 both are about 0.76 of
                    // ex·s and ey·s; at t = 1 the height is 1.3 ey·s. Max(0, …) keeps Pow's base
                    // non-negative if cos(π/2) rounds below zero, and the outer Max leaves the
                    // apex a 0.001 radius.
                    float t = i / 12f;
                    prof.Add( new Vector2(
                        Mathf.Max( 0.001f, ex * s * Mathf.Pow( Mathf.Max( 0f, Mathf.Cos( t * Mathf.PI * 0.5f ) ), 0.8f ) ),
                        ey * s * Mathf.Sin( t * Mathf.PI * 0.5f ) * ( 1f + 0.3f * t * t ) ) );
                }
                m.Lathe( hc - Vector3.up * 0.010f * k, Vector3.up, prof, mat, 26, 1f, ez / ex );
                var hinge = new List<Vector3>();        // brass crest running over the dome front to back
                for( int side = -1; side <= 1; side += 2 )
                    for( int i = 0; i <= 12; i++ )
                    {
                        // The side −1 pass runs t from 0.02 up to 1, from the back (negative z) to
                        // the apex, and the side +1 pass runs t back down to the front. The 25
                        // points therefore form one curve. y and z reuse the profile formulas,
                        // with −0.010k matching the lathe's lowered centre and 1.03 lifting the
                        // crest off the shell.
                        float t = ( side < 0 ? i : 12 - i ) / 12f * 0.98f + 0.02f;
                        float y = ey * s * Mathf.Sin( t * Mathf.PI * 0.5f ) * ( 1f + 0.3f * t * t ) - 0.010f * k;
                        float z = side * ez * s * Mathf.Pow( Mathf.Max( 0f, Mathf.Cos( t * Mathf.PI * 0.5f ) ), 0.8f ) * 1.03f;
                        if( side > 0 && i == 0 )        // the apex is already in the list
                            continue;
                        hinge.Add( hc + new Vector3( 0f, y, z ) );
                    }
                m.Path( hinge, _ => 0.005f * k, Brass, 5, true, 1f );
                // Mail skirt at the lower edge.
                GearMat mail = SetMat( "ChainShirt" );
                var faulds = new List<GearMesh.Ring>();
                for( int i = 0; i <= 4; i++ )
                {
                    // Five mail rings from 0.01k down to −0.16k, with the radius factor going from
                    // 1.0 to 1.3. The Loft range constants match the ChainShirt flare.
                    float v = i / 4f;
                    float f = Mathf.Lerp( 1.0f, 1.3f, v );
                    faulds.Add( new GearMesh.Ring( hc + Vector3.up * ( 0.01f - v * 0.17f ) * k,
                        Vector3.right * ex * s * f, Vector3.forward * ez * s * f, 0f ) );
                }
                m.Loft( faulds, mail, 24, false, false, 2.261947f, 4.9008846f, false, null );
                // The trim band and the rivets below share this point 0.005k under hc. The rivets
                // sit 3% outside the shell radii, face outward along d and use the tier material.
                Vector3 skirt = hc - Vector3.up * 0.005f * k;
                m.Torus( skirt, Vector3.right * ex * s * 1.00f, Vector3.forward * ez * s * 1.00f,
                         0.006f * k, Brass, 40, 5, 0f, Mathf.PI * 2, 2.4f );     // brass trim band at the lower rim
                for( int i = 0; i < 18; i++ )     // rivets along the trim band
                {
                    float a = Mathf.PI * 2 * i / 18;
                    Vector3 d = new Vector3( Mathf.Cos( a ), 0f, Mathf.Sin( a ) );
                    m.Cabochon( skirt + new Vector3( d.x * ex * s, 0f, d.z * ez * s ) * 1.03f, d,
                                0.004f * k, 0.004f * k, 0.003f * k, mat, 6 );
                }
                // Vertical face ridge at the front.
                m.Box( hc + new Vector3( 0f, -0.005f * k, ez * s * 0.98f ),
                       new Vector3( 0.014f * k, 0.085f * k, 0.008f * k ), mat );
                m.Torus( hc + Vector3.up * 0.045f * k, Vector3.right * ex * s * 1.00f, Vector3.forward * ez * s * 1.00f,
                         0.006f * k, Brass, 40, 5, 0f, Mathf.PI * 2, 2.2f );  // brass brow band
                Cheeks( m, hc, ex, ez, k, s, mat, 0f, 0.12f, 0.06f, 0.75398225f );
                // side −1 and +1 give the left and right rivets, each facing straight out along x.
                for( int side = -1; side <= 1; side += 2 )   // brass rivets at the sides
                    m.Cabochon( hc + new Vector3( side * ex * s * 1.05f, -0.005f * k, 0.010f * k ),
                                new Vector3( side, 0f, 0f ), 0.005f * k, 0.005f * k, 0.004f * k, Brass, 6 );
            }
            else
            {
                // Great helm: a straight, slightly tapering wall rising into a rounded top.
                float s = 1.12f;
                var wall = new List<GearMesh.Ring>();
                // Heights are relative to hc. The wall starts 0.17k below it, and chestBand, equal
                // to ey·s here, sets the dome's scale.
                float bottom = -0.17f * k;
                float chestBand = ey * s;
                for( int i = 0; i <= 12; i++ )
                {
                    // For t ≤ 0.6 the wall rises linearly from bottom to 0.55 chestBand while its
                    // factor tapers from 1 to 0.9. Above that, a quarter turn a lifts it by 0.6
                    // chestBand·sin a, up to 1.15 chestBand, and shrinks the factor to 0.9
                    // cos(a)^0.8, floored at OathRecurve. Both pieces give 0.9 at t = 0.6, so the
                    // join has no step. At t = 0.8, a = π/4 and the factor is about 0.68 unless
                    // OathRecurve is larger.
                    float t = i / 12f;
                    float y, rr;
                    if( t <= 0.6f )
                    {   // straight wall
                        y = Mathf.Lerp( bottom, chestBand * 0.55f, t / 0.6f );
                        rr = 1f - 0.1f * ( t / 0.6f );
                    }
                    else
                    {   // rounded top
                        float a = ( t - 0.6f ) / 0.4f * Mathf.PI * 0.5f;
                        y = chestBand * 0.55f + Mathf.Sin( a ) * chestBand * 0.6f;
                        rr = Mathf.Max( OathRecurve, 0.9f * Mathf.Pow( Mathf.Cos( a ), 0.8f ) );
                    }
                    wall.Add( new GearMesh.Ring( hc + Vector3.up * y, Vector3.right * ex * s * rr,
                                                 Vector3.forward * ez * s * 1.05f * rr, 0f ) );
                }
                // Unlike the other lofts here, this one passes true as its fifth argument and the
                // range 0 to 2π.
                m.Loft( wall, mat, 28, false, true, 0f, Mathf.PI * 2, false, null );
                // From here chestBand holds the top height, 1.15 ey·s, which the plume uses, while
                // topY0 recovers ey·s for RR. Below 0.55 topY0, RR stays at 0.9 + OathRecurve.
                chestBand *= 1.15f;
                float topY0 = chestBand / 1.15f;
                // RR gives the top's radius factor from a height: 0.9 + OathRecurve at y = 0.55 *
                // topY0, and OathRecurve at y = topY0. The clamp keeps Pow's base from going
                // negative above the top or past 1 below the shoulder.
                Func<float, float> RR = y => 0.9f * Mathf.Pow( Mathf.Clamp01( 1f - ( y - topY0 * 0.55f ) / ( topY0 * 0.45f ) ), 0.8f ) + OathRecurve;
                // a point on the helm's surface at a height and angle, lifted off it
                Func<float, float, float, Vector3> onDome = ( y, ang, lift ) => hc + new Vector3(
                    Mathf.Cos( ang ) * ex * s * RR( y ), y, Mathf.Sin( ang ) * ez * s * 1.05f * RR( y ) ) +
                    Vector3.up * ( lift * k );
                // Near-black material shared by the eye slits and breathing holes.
                GearMat deep = new GearMat( new Color( 0.03f, 0.03f, 0.03f ), 0f, 0.1f, 0f, null );
                // In onDome, π/2 gives cos 0 and sin 1, so this angle points along +z.
                float front = Mathf.PI * 0.5f;   // facing forward
                // onDome adds its lift along Vector3.up times k, so recessed features are raised
                // vertically rather than pushed out along the surface.
                float recess = 0.006f;           // lift off the shell
                for( int side = -1; side <= 1; side += 2 )
                {
                    var slit = new List<Vector3>();
                    for( int i = 0; i <= 6; i++ )  // eye slits
                        slit.Add( onDome( -0.005f * k, front + side * Mathf.Lerp( 0.09f, 0.62f, i / 6f ), recess ) );
                    m.Path( slit, v => 0.004f * k, deep, 4, true, 1f );
                }
                var spineRun = new List<Vector3>();
                for( int i = 0; i <= 8; i++ )      // vertical strip down the face
                    spineRun.Add( onDome( Mathf.Lerp( 0.03f, -0.12f, i / 8f ) * k, front, recess ) );
                m.Path( spineRun, v => 0.004f * k, Brass, 4, true, 1f );
                var comb = new List<Vector3>();
                for( int i = 0; i <= 10; i++ )     // horizontal strip across the face
                    comb.Add( onDome( 0.025f * k, front + Mathf.Lerp( -0.66f, 0.66f, i / 10f ), recess ) );
                m.Path( comb, v => 0.004f * k, Brass, 4, true, 1f );
                // Breathing holes on both cheeks.
                for( int i = 0; i < 4; i++ )
                    for( int side = -1; side <= 1; side += 2 )
                    {
                        // Four holes per side at 0.5 radians off the front, stepping down 0.018k
                        // from −0.060k to −0.114k. Each faces horizontally outward and is lifted
                        // 0.004k rather than by recess.
                        float ang = front + side * 0.5f;
                        m.Cabochon( onDome( ( -0.060f - i * 0.018f ) * k, ang, 0.004f ),
                                    new Vector3( Mathf.Cos( ang ), 0f, Mathf.Sin( ang ) ),
                                    0.011f * k, 0.004f * k, 0.004f * k, deep, 6 );
                    }
                // Brass bands: one around the top's shoulder, one at the lower rim.
                m.Torus( hc + Vector3.up * ( topY0 * 0.55f ),
                       Vector3.right * ex * s * 0.91f, Vector3.forward * ez * s * 0.96f,
                       0.005f * k, Brass, 44, 5, 0f, Mathf.PI * 2, 2.2f );
                // 0.008k above the wall's bottom ring, 1% out on x, and 1.06 on z against the
                // wall's 1.05.
                m.Torus( hc + Vector3.up * ( bottom + 0.008f * k ),
                       Vector3.right * ex * s * 1.01f, Vector3.forward * ez * s * 1.06f,
                       0.006f * k, Brass, 44, 5, 0f, Mathf.PI * 2, 2.2f );
                for( int i = 0; i < 4; i++ )   // rivets down the vertical strip
                {
                    // Base heights −0.11k, −0.085k, −0.06k and −0.035k, each lifted a further
                    // 0.030k, against 0.006k for the strip itself.
                    Vector3 p = onDome( ( -0.11f + i * 0.025f ) * k, front, 0.030f );
                    m.Cabochon( p, Vector3.forward, 0.006f * k, 0.006f * k, 0.004f * k, Brass, 6 );
                }
                // Front neck guard.
                var rings = new List<GearMesh.Ring>();
                for( int i = 0; i <= 3; i++ )
                {
                    float v = i / 3f;
                    // Four rings from 0.045k down to −0.125k. Each is sized by RR at its height
                    // and set 4% past onDome's x factor and at 1.09 against its 1.05 on z, so the
                    // guard stands off the shell.
                    float y = ( 0.045f - v * 0.17f ) * k;
                    float f = RR( y );
                    rings.Add( new GearMesh.Ring( hc + Vector3.up * y,
                        Vector3.right * ex * s * 1.04f * f, Vector3.forward * ez * s * 1.09f * f, 0f ) );
                }
                m.Loft( rings, mat, 14, false, false, 0.5654867f, 2.0106194f, false, null );
                // collarY equals the last guard ring's height, and the torus reuses the loft's two
                // range constants with radii 0.5% larger, so the brass edge follows the guard's
                // bottom.
                float collarY = -0.125f * k;
                m.Torus( hc + Vector3.up * collarY,
                       Vector3.right * ex * s * 1.045f * RR( collarY ), Vector3.forward * ez * s * 1.095f * RR( collarY ),
                       0.004f * k, Brass, 30, 5, 0.5654867f, 2.0106194f, 2.2f );
                for( int side = -1; side <= 1; side += 2 )
                    m.Cabochon( hc + new Vector3( side * ex * s * 1.06f * RR( -0.01f * k ), -0.01f * k, 0.02f * k ),
                                new Vector3( side, 0f, 0f ), 0.006f * k, 0.006f * k, 0.004f * k, Brass, 6 );
                // Plume over the top.
                var fur = new GearMat( new Color( 0.7f, 0.1f, 0.1f ), 0f, 0.1f, 0f, "fur" );
                // With the clamp below, the plume radius is about 0.0039k at the front end
                // (0.025k·sin 0.05π), 0.025k at mid-length and zero at the back.
                var tail = new List<Vector3>();
                for( int i = 0; i <= 10; i++ )
                {
                    float v = i / 10f;
                    // Eleven points run from z = 0.5 ez to −1.5 ez, starting 0.01k under the top.
                    // They arch by 0.05k·sin(vπ) and sink 0.05k over the length, so v = 0.5 sits
                    // 0.015k above the top and v = 1 sits 0.06k below it.
                    tail.Add( hc + new Vector3( 0f, chestBand - 0.01f * k + Mathf.Sin( v * Mathf.PI ) * 0.05f * k - v * 0.05f * k,
                                                Mathf.Lerp( ez * 0.5f, -ez * 1.5f, v ) ) );
                }
                // Thickest mid-plume; the clamp leaves the front end a little width.
                m.Path( tail, v => 0.025f * k * Mathf.Sin( Mathf.Clamp( v, 0.05f, 1f ) * Mathf.PI ), fur, 8, true, 0.5f );
            }
        }
        /// <summary>
        /// Every id gets HiddenHat; the id argument is not read.
        /// </summary>
        public static ItemDrop.ItemData.HelmetHairType HelmHair( string id ) => ItemDrop.ItemData.HelmetHairType.HiddenHat;

        /// <summary>Grey mail texture: rows of small rings, dark between them.</summary>
        public static Texture2D MailTex()
        {
            Texture2D tex = GearTex.New( 64, 64, "mail" );
            // All 64×64 values are computed into px and written in one SetPixels call.
            Color[] px = new Color[64 * 64];
            for( int y = 0; y < 64; y++ )
                for( int x = 0; x < 64; x++ )
                {
                    // link cells 4px wide and 3px tall, every other row shifted by half a cell.
                    float lj = x / 4f, li = y / 3f;
                    // fi is the cell row. fi % 2 is 0 or 1, which shifts odd rows by half a cell.
                    // du and dv are the pixel's offsets from its cell centre, each between −0.5
                    // and 0.5.
                    float fi = Mathf.Floor( li ), fj = lj + ( fi % 2f ) * 0.5f;
                    float du = fj - Mathf.Floor( fj ) - 0.5f, dv = li - fi - 0.5f;
                    // A pixel is on a link when its distance from the cell centre, with dv²
                    // weighted by 1.6, is within 0.10 of 0.32. For example, x = 1, y = 1 gives du
                    // −0.25, dv about −0.167 and a distance of about 0.327, so it is a link. x =
                    // 0, y = 0 gives about 0.806, which is off the ring.
                    float link = Mathf.Abs( Mathf.Sqrt( du * du + dv * dv * 1.6f ) - 0.32f ) < 0.10f ? 1f : 0.35f;
                    // Link pixels become 1.0; others become Lerp(0.55, 1, 0.35), about 0.71 grey.
                    float v = Mathf.Lerp( 0.55f, 1f, link );
                    // Row-major index; Unity's SetPixels reads rows starting from the bottom.
                    px[y * 64 + x] = new Color( v, v, v, 1f );
                }
            tex.SetPixels( px );
            // SetPixels only changes the CPU copy; Apply uploads it so the texture shows the new
            // pixels.
            tex.Apply();
            return tex;
        }
        #endregion
        #region weapons
        /// <summary>Builds the reworked model for a weapon id; false when there is none.</summary>
        private static bool F13Weapon( string id, GearMesh m )
        {
            // Matching is exact and case-sensitive. A null or unlisted id reaches default and
            // returns false without adding to m.
            switch( id )
            {
                case "Greatsword": GreatswordB( m ); return true;
                case "Shortsword": ShortswordB( m ); return true;
                case "Flail": FlailR( m ); return true;
                case "Morningstar": MorningstarR( m ); return true;
                case "Handaxe": HandaxeR( m ); return true;
                case "Sickle": SickleB( m ); return true;
                case "WarPick": WarPickF13( m ); return true;
                case "LightHammer": LightHammerB( m ); return true;
                case "Javelin": JavelinB( m ); return true;
                case "Sling": SlingB( m ); return true;
                case "Dart": DartF13b( m ); return true;
                default: return false;
            }
        }
        /// <summary>
        /// Calls Wood again on every read.
        /// </summary>
        static GearMat Haft => Wood( 0.34f, 0.22f, 0.13f );
        private static void Greatsword( GearMesh m )
        {
            Grip( m, -0.26f, 0f, 0.016f, Leather( 0.16f,0.1f,0.08f ), Steel );
            m.Box( new Vector3( 0, 0.015f, 0 ), new Vector3( 0.026f, 0.02f, 0.26f ), DarkSteel );   // guard
            // The quillon balls sit at z ±0.13, half the guard's 0.26 along z, at the guard's
            // 0.015 height.
            m.Ball( new Vector3( 0, 0.015f, -0.13f ), 0.016f, DarkSteel, 8 );
            m.Ball( new Vector3( 0, 0.015f, 0.13f ), 0.016f, DarkSteel, 8 );                        // quillons
            Blade( m, 0.025f, 1.15f, 0.055f, OathRecurve, 0.011f, Steel, 0f, true );
        }
        private static void Shortsword( GearMesh m )
        {
            Grip( m, -0.10f, 0.02f, 0.014f, Leather( 0.30f,0.18f,0.10f ), Brass );
            m.Box( new Vector3( 0, 0.028f, 0 ), new Vector3( 0.020f, 0.014f, 0.10f ), Brass );
            Blade( m, 0.035f, 0.50f, 0.036f, 0.026f, 0.006f, Steel, 0f, true );
        }
        private static void SpikedBall( GearMesh m, Vector3 c, float r, int spikes, float len )
        {
            m.Ball( c, r, DarkSteel, 12 );
            for( int i = 0; i < spikes; i++ )
            {
                // A golden-angle spiral spreads the spikes: u steps evenly, so cos θ = 1 − 2u
                // covers equal areas, and φ grows by π(1 + √5) per spike, the golden angle taken
                // the other way round modulo 2π. With 14 spikes the first has cos θ = 1 − 1/14 ≈
                // 0.93, near the top.
                float u = ( i + 0.5f ) / spikes, th = Mathf.Acos( 1f - 2f * u ),
                      ph = Mathf.PI * ( 1f + Mathf.Sqrt( 5f ) ) * i;
                Vector3 dir = new Vector3( Mathf.Sin( th ) * Mathf.Cos( ph ), Mathf.Cos( th ),
                                           Mathf.Sin( th ) * Mathf.Sin( ph ) );
                // Each spike starts at 0.8r, inside the ball, and ends len past the surface; 0.28r
                // and 0.03r are passed as its two end radii.
                m.Tube( c + dir * ( r * 0.8f ), c + dir * ( r + len ), r * 0.28f, r * 0.03f, Steel, 6, true );
            }
        }
        private static void Flail( GearMesh m )
        {
            Grip( m, -0.12f, 0.20f, 0.017f, Leather( 0.2f, 0.13f, 0.09f ), Iron );
            m.Tube( new Vector3( 0, 0.2f, 0 ), new Vector3( 0, 0.34f, 0 ), 0.016f, 0.014f, Haft, 10, true );
            m.Torus( new Vector3( 0, 0.345f, 0 ), Vector3.right, 0.016f, 0.004f, Iron, 12, 5 );
            // a is the haft-top ring at 0.345; b is the chain end, 0.115 higher and 0.16 forward.
            Vector3 a = new Vector3( 0, 0.345f, 0 ), b = new Vector3( 0, 0.46f, 0.16f );
            for( int i = 1; i <= 7; i++ )
            {
                // Links at t = 1/8 to 7/8 leave gaps at both ends for the ring and the ball. Each
                // is lifted by 0.05·sin(tπ), most at t = 0.5, which gives (0, 0.4525, 0.08).
                // Alternate links switch their axis between right and forward so neighbours cross.
                float t = i / 8f;
                Vector3 c = Vector3.Lerp( a, b, t ) + Vector3.up * ( 0.05f * Mathf.Sin( t * Mathf.PI ) );
                m.Torus( c, i % 2 == 0 ? Vector3.right : Vector3.forward, 0.011f, 0.0028f, Iron, 10, 4 );
            }
            // The ball centre is moved its own radius, 0.045, past b along z so its surface meets
            // the chain end.
            SpikedBall( m, b + new Vector3( 0,0,0.045f ), 0.045f, 14, 0.028f );
        }
        private static void Morningstar( GearMesh m )
        {
            Grip( m, -0.14f, 0.10f, 0.018f, Leather( 0.2f, 0.13f, 0.09f ), Iron );
            m.Tube( new Vector3( 0, 0.1f, 0 ), new Vector3( 0, 0.5f, 0 ), 0.018f, 0.016f, Haft, 10, true );
            // The iron collar from 0.44 to 0.55 overlaps the haft top. The ball, radius 0.055 at
            // 0.6, reaches down to 0.545, inside the collar.
            m.Tube( new Vector3( 0, 0.44f, 0 ), new Vector3( 0, 0.55f, 0 ), 0.020f, 0.020f, Iron, 10, true );
            SpikedBall( m, new Vector3( 0, 0.6f, 0 ), 0.055f, 18, 0.032f );
            // The top spike starts at 0.62, inside the ball surface at 0.655, and ends at 0.7.
            m.Tube( new Vector3( 0, 0.62f, 0 ), new Vector3( 0, 0.7f, 0 ), 0.016f, 0.003f, Steel, 8, true );
        }
        private static void Handaxe( GearMesh m )
        {
            Grip( m, -0.12f, 0.10f, 0.0165f, Leather( 0.25f,0.15f,0.1f ), Iron );
            m.Tube( new Vector3( 0, 0.1f, 0 ), new Vector3( 0, 0.46f, 0 ), 0.0165f, 0.015f, Haft, 10, true );
            // Outline points as (x, y): x spans −0.055 at the back to 0.155 at the edge tip, and y
            // spans 0.40 to 0.55 around the haft's top.
            var blade = new List<Vector2>{
                new Vector2(-0.030f,0.400f), new Vector2(0.05f,0.400f), new Vector2(0.14f,0.455f),
                new Vector2(0.155f,0.50f), new Vector2(0.140f,0.55f), new Vector2(0.065f,0.520f),
                new Vector2(-0.030f,0.520f), new Vector2(-0.055f,0.49f), new Vector2(-0.055f,0.43f) };
            // Thickness falls linearly from 0.024 at x = −0.055 to 0.0022 at x ≥ 0.145; x = 0.05
            // gives about 0.0126.
            m.PlateT( blade, Vector3.zero, Vector3.forward, Vector3.up,
                p => Mathf.Lerp( 0.024f, 0.0022f, Mathf.Clamp01( ( p.x + 0.055f ) / 0.20f ) ), Steel );
            // The poll sits 0.045 behind the haft and covers the head's 0.40–0.52 height.
            m.Tube( new Vector3( 0, 0.395f,-0.045f ), new Vector3( 0, 0.525f,-0.045f ), 0.026f, 0.026f, Iron, 8, true );   // poll
            m.Tube( new Vector3( 0, 0.39f, 0 ), new Vector3( 0, 0.53f, 0 ), 0.024f, 0.024f, DarkSteel, 10, true );       // eye around the haft
            // Radius 0.0185 over the haft's 0.0165, wrapping it from 0.10 to 0.20.
            m.Tube( new Vector3( 0, 0.100f, 0 ), new Vector3( 0, 0.20f, 0 ), 0.0185f, 0.0185f, Leather( 0.25f,0.15f,0.1f ), 10, true ); // lower grip
        }
        #endregion
    }
}
