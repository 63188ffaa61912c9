// Stand-in for the game, written for this plug-in: SE_Rested.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Rested: lasts longer the more comfort there is around the player when it starts.</summary>
public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;
    public const float c_comfortRadius = 10f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        UpdateTTL();
    }

    public override void ResetTime()
    {
        base.ResetTime();
        UpdateTTL();
    }

    private void UpdateTTL()
    {
        Player player = m_character as Player;
        int comfort = player != null ? CalculateComfortLevel(player) : 1;
        m_ttl = m_baseTTL + (comfort - 1) * m_TTLPerComfortLevel;
    }

    /// <summary>1 plus the comfort of the comfort pieces within reach of the player.</summary>
    public static int CalculateComfortLevel(Player player)
    {
        List<Piece> pieces = new List<Piece>();
        Piece.GetAllComfortPiecesInRadius(player.transform.position, c_comfortRadius, pieces);
        int comfort = 1;
        foreach (Piece piece in pieces)
        {
            comfort += piece.m_comfort;
        }
        return comfort;
    }
}
