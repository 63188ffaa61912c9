using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace;

/// <summary>Test admin: remove every terrain modification (digging, raising, levelling, hoeing) in the 64 m zone around a point, and let the game rebuild that zone's terrain. Use it to put a zone back to stock when a build test leaves it misshapen.</summary>
public static class FefTerrainReset
{
    public static void Commands()
    {
        FefAdmin.Add("terrain reset", "(testing) Undo every terrain edit (digging, raising, levelling, hoeing) in the 64 m zone at x z, or where you stand.", true)
            .With(FefArg.Number, "x", false, FefArg.Number, "z", false)
            .Local = a =>
            {
                var p = Player.m_localPlayer;
                Vector3 at;
                // Both coordinates must parse with the invariant culture, or the player's position
                // is used instead. The y value is ignored because zones are 2D.
                if (a.Length >= 2 && float.TryParse(a[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var ax)
                    && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var az))
                    at = new Vector3(ax, 0, az);
                else if (p != null) at = p.transform.position;
                else { FefAdmin.Out("fef: no position."); return; }
                var msg = Reset(at);
                FefAdmin.Out(msg);
                Jotunn.Logger.LogInfo("[terrain] " + msg);
            };
    }

    public static string Reset(Vector3 at)
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return "fef: no world loaded.";
        var zone = ZoneSystem.GetZone(at);
        // the zone's terrain compilers hold all of its terrain edits
        int prefab = StringExtensionMethods.GetStableHashCode("_TerrainCompiler");
        int n = 0;
        // The matches are copied to a list first, since destroying ZDOs changes m_objectsByID
        // during the loop.
        foreach (var z in ZDOMan.instance.m_objectsByID.Values.Where(z => z != null && z.GetPrefab() == prefab && ZoneSystem.GetZone(z.GetPosition()) == zone).ToList())
        {
            var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
            var net = view != null ? view.GetComponent<ZNetView>() : null;
            // A loaded instance is claimed and destroyed through its view. An unloaded one is
            // destroyed as a raw ZDO after taking ownership, since only the owner may destroy it.
            if (net != null && net.IsValid()) { net.ClaimOwnership(); net.Destroy(); }
            else { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
            n++;
        }
        // rebuild the zone's heightmaps so the removed modifications leave the terrain
        var hms = new List<Heightmap>();
        var zp = ZoneSystem.GetZonePos(zone);
        // A 48 m radius from the zone centre reaches past the 32 m half-width, so the heightmaps
        // at the zone edges are rebuilt too.
        Heightmap.FindHeightmap(zp, 48f, hms);
        foreach (var hm in hms) hm.Poke(2, false);
        return "Terrain in zone " + zone.x + "," + zone.y + " (around " + zp.x.ToString("0") + ", " + zp.z.ToString("0") + "): removed " + n + " terrain compiler" + (n == 1 ? "" : "s") + ", rebuilding " + hms.Count + " heightmaps.";
    }
}
