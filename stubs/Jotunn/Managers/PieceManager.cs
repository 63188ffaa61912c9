// Stand-in for Jotunn, written for this plug-in: PieceManager.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// Mods' build pieces: once the game's ObjectDB and ZNetScene are awake each piece's prefab is
    /// in ZNetScene, its costs and station are looked up, and its build table offers it.
    /// </summary>
    public class PieceManager
    {
        private static PieceManager s_instance;
        public static PieceManager Instance => s_instance ?? (s_instance = new PieceManager());

        internal readonly List<CustomPiece> Pieces = new List<CustomPiece>();
        private ObjectDB m_registeredDB;

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || customPiece.Piece == null)
            {
                Logger.LogError("Can't add a piece without a prefab and a Piece");
                return false;
            }
            if (Pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Logger.LogWarning("Piece " + customPiece.PiecePrefab.name + " was already added");
                return false;
            }
            Pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, customPiece.FixReference));
            if (m_registeredDB != null && m_registeredDB == ObjectDB.instance) Register(m_registeredDB, customPiece);
            return true;
        }

        internal void RegisterAll(ObjectDB db)
        {
            m_registeredDB = db;
            foreach (CustomPiece piece in Pieces.ToList()) Register(db, piece);
        }

        private static void Register(ObjectDB db, CustomPiece customPiece)
        {
            if (customPiece.Config != null)
            {
                if (customPiece.Config.Requirements != null && customPiece.Config.Requirements.Length > 0)
                    customPiece.Piece.m_resources = ItemManager.Requirements(customPiece.Config.Requirements);
                if (!string.IsNullOrEmpty(customPiece.Config.CraftingStation))
                    customPiece.Piece.m_craftingStation = PrefabManager.Instance.GetPrefab(customPiece.Config.CraftingStation)?.GetComponent<CraftingStation>();
            }
            PieceTable table = FindPieceTable(db, customPiece.PieceTable);
            if (table == null)
            {
                Logger.LogWarning("Piece " + customPiece.PiecePrefab.name + ": there is no build table " + customPiece.PieceTable);
                return;
            }
            if (!table.m_pieces.Contains(customPiece.PiecePrefab)) table.m_pieces.Add(customPiece.PiecePrefab);
        }

        /// <summary>The build table of a tool ("Hammer") or by its own name ("_HammerPieceTable").</summary>
        private static PieceTable FindPieceTable(ObjectDB db, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (GameObject item in db.m_items)
            {
                PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
                if (table != null && (item.name == name || table.name == name || table.name == "_" + name + "PieceTable")) return table;
            }
            return null;
        }
    }
}
