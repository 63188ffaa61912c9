// Stand-in for Jotunn, written for this plug-in: CustomPiece.
using System;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>
    /// A mod's build piece: its prefab (given, or cloned from a game prefab by name), its Piece and
    /// the build table (PieceTable: "Hammer", "Cultivator"...) that offers it.
    /// </summary>
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; set; }
        public Piece Piece { get; set; }
        public string PieceTable { get; set; }
        public bool FixReference { get; set; }

        internal PieceConfig Config;

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            FixReference = fixReference;
            Apply(pieceConfig);
        }

        /// <summary>Clones the game's prefab baseName; PiecePrefab stays null when there is none.</summary>
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
            : this(PrefabManager.Instance.CreateClonedPrefab(name, baseName), false, pieceConfig)
        {
        }

        private void Apply(PieceConfig config)
        {
            Config = config;
            PieceTable = config?.PieceTable;
            if (PiecePrefab == null) return;
            Piece = PiecePrefab.GetComponent<Piece>();
            if (Piece == null) Piece = PiecePrefab.AddComponent<Piece>();
            if (config == null) return;
            if (!string.IsNullOrEmpty(config.Name)) Piece.m_name = config.Name;
            if (!string.IsNullOrEmpty(config.Description)) Piece.m_description = config.Description;
            if (config.Icon != null) Piece.m_icon = config.Icon;
            if (!string.IsNullOrEmpty(config.Category) && Enum.TryParse(config.Category, true, out Piece.PieceCategory category))
                Piece.m_category = category;
        }
    }
}
