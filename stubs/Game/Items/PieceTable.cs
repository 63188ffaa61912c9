// Stand-in for the game, written for this plug-in: PieceTable.
using System;
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public bool m_canRemovePieces = true;
    public bool m_canRemoveFeasts = true;
    public Skills.SkillType m_skill;
    public HashSet<Piece> m_availablePieces = new HashSet<Piece>();
    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();

    /// <summary>
    /// Rebuilds the pieces the build menu offers: the enabled pieces whose names are known, and
    /// with hideUnavailable only those the player's inventory can pay for (unless building is free).
    /// </summary>
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        m_availablePiecesByCategory.Clear();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled)
            {
                continue;
            }
            if (!noPlacementCost && knownRecipies != null && !knownRecipies.Contains(piece.m_name))
            {
                continue;
            }
            if (hideUnavailable && !noPlacementCost && !CanPay(piece, player))
            {
                continue;
            }
            m_availablePieces.Add(piece);
            int category = (int)piece.m_category;
            while (m_availablePiecesByCategory.Count <= category)
            {
                m_availablePiecesByCategory.Add(new List<Piece>());
            }
            m_availablePiecesByCategory[category].Add(piece);
        }
    }

    private static bool CanPay(Piece piece, Player player)
    {
        Inventory inventory = player != null ? player.GetInventory() : null;
        if (inventory == null)
        {
            return false;
        }
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem != null && inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(1))
            {
                return false;
            }
        }
        return true;
    }
}
