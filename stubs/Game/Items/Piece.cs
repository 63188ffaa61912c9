// Stand-in for the game, written for this plug-in: Piece.
using System;
using System.Collections.Generic;
using UnityEngine;
using Splatform;

public class Piece : MonoBehaviour
{
    public static List<Piece> s_allPieces = new List<Piece>();
    public static int s_ghostLayer = LayerMask.NameToLayer("ghost");

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public bool m_canRotate = true;
    public bool m_randomInitBuildRotation;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_cultivatedGroundOnly;
    public Heightmap.Biome m_onlyInBiome;
    public int m_comfort;
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
    public Requirement[] m_resources = new Requirement[0];
    public ZNetView m_nview;
    public long m_creator;

    public void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    public void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    /// <summary>The builder, kept on the piece's network object too, where wards and chests read it.</summary>
    public void SetCreator(long uid, PlatformUserID platformUserID)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    public long GetCreator()
    {
        return m_creator;
    }

    public bool IsPlacedByPlayer()
    {
        return GetCreator() != 0L;
    }

    /// <summary>The world key that, once set, lets this piece be built for free.</summary>
    public string FreeBuildKey()
    {
        return "freebuild_" + m_name.TrimStart('$');
    }

    /// <summary>The children named "_snappoint", where pieces snap together.</summary>
    public void GetSnapPoints(List<Transform> points)
    {
        foreach (Transform child in transform)
        {
            // Besides the "snappoint" tag that the game checks, this stub also accepts children
            // whose names start with "_snappoint".
            if (child.CompareTag("snappoint") || child.name.StartsWith("_snappoint", StringComparison.Ordinal))
            {
                points.Add(child);
            }
        }
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && piece.gameObject.layer != s_ghostLayer && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }

    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && piece.m_comfort > 0 && piece.gameObject.layer != s_ghostLayer && Vector3.Distance(p, piece.transform.position) < radius)
            {
                pieces.Add(piece);
            }
        }
    }

    public enum PieceCategory
    {
        Misc = 0,
    }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0,
        NoAutoPickup = 1,
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// <summary>Amount needed to build (quality 1) or to upgrade to the given quality.</summary>
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }
}
