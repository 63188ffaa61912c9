using Jotunn.Utils;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Component that ties an object to the <see cref="RodTool"/> it backs.
/// </summary>
public class FefRodPiece : MonoBehaviour
{
    /// <summary>The RodTool this piece backs.</summary>
    public RodTool Tool;
}
