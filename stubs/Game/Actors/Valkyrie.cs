// Stand-in for the game, written for this plug-in: Valkyrie.
using UnityEngine;

/// <summary>The valkyrie that carries a new character in.</summary>
public class Valkyrie : MonoBehaviour
{
}
