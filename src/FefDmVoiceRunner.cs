/*
 * Drives FefDmVoice each frame and shuts it down when the app quits.
 */
using UnityEngine;
namespace FairyRace {
    public class FefDmVoiceRunner : MonoBehaviour {
        void Update() {
            // Errors are swallowed; if Update throws, FlushOut is skipped that frame.
            try { FefDmVoice.Update(); FefDmVoice.FlushOut(); } catch {}
        }
        void OnApplicationQuit() { FefDmVoice.Quit(); }
    }
}
