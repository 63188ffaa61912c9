// Stand-in for the game, written for this plug-in: DLCMan.
using UnityEngine;

/// <summary>Which downloadable content is installed: none is, here.</summary>
public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;

    public void Awake()
    {
        instance = this;
    }

    public bool IsDLCInstalled(string name)
    {
        return false;
    }
}
