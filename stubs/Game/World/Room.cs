// Stand-in for the game, written for this plug-in: Room.
using UnityEngine;

/// <summary>A room of a generated dungeon.</summary>
public class Room : MonoBehaviour
{
}
