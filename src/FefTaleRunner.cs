using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Drives the tale from Unity's per-frame Update: re-registers RPCs whenever the routed RPC
    /// instance changes, then ticks server and client sides only once a network instance exists.
    /// </summary>
    public class FefTaleRunner : MonoBehaviour
    {
        private ZRoutedRpc m_rpc;

        private void Update()
        {
            try
            {
                // A new ZRoutedRpc instance means a fresh session, so the handlers must be
                // registered again on it; comparing against the cached one keeps this to once per
                // instance.
                if (ZRoutedRpc.instance != m_rpc)
                {
                    m_rpc = ZRoutedRpc.instance;
                    FefTale.RegisterRpcs();
                }
                // Registration above runs even without ZNet, so RPCs are ready before the world
                // finishes loading.
                if (ZNet.instance == null) return; // only act in a world/server
                FefTale.ServerTick();
                FefTaleWorld.ClientTick();

            }
            catch (System.Exception e)
            {
                // Any exception is logged and swallowed so one bad frame doesn't stop later Update
                // calls.
                Jotunn.Logger.LogWarning("fef tale: " + e.Message);
            }
        }
    }

    // while the party is away, hold the campaign in place: the held objective
    // counts as spawned for the length of the arrival.
    [HarmonyPatch(typeof(FefRealmPlus), "ServerArrive")]
    public static class FefTale_Arrive_Patch
    {
        /// <summary>
        /// __state carries the held objective from Prefix to Postfix; it stays null when nothing is
        /// held or HoldOnArrive throws, and Postfix then does nothing.
        /// </summary>
        static void Prefix(long sender, string realm, out RObjective __state)
        {
            __state = null;
            // Spawned is forced true only for the duration of ServerArrive, so the arrival logic
            // treats the held objective as already spawned.
            try { __state = FefTale.HoldOnArrive(sender, realm); if (__state != null) __state.Spawned = true; }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("fef tale: hold: " + e.Message); }
        }
        /// <summary>
        /// Always clears Spawned after the arrival, even if it was true beforehand.
        /// </summary>
        static void Postfix(RObjective __state) { if (__state != null) __state.Spawned = false; }
    }

    // a chapter just cleared: let the tale know.
    [HarmonyPatch(typeof(FefRealmPlus), "CompleteChapter")]
    public static class FefTale_Chapter_Patch
    {
        /// <summary>
        /// i is the index of the chapter just completed, passed through unchanged.
        /// </summary>
        static void Postfix(int i)
        {
            try { FefTale.OnChapterDone(i); } catch (System.Exception e) { Jotunn.Logger.LogWarning("fef tale: chapter: " + e.Message); }
        }
    }

    // the ending gets weight: the tale's own closing is added to the epilogue.
    [HarmonyPatch(typeof(FefStory), "Epilogue")]
    public static class FefTale_Epilogue_Patch
    {
        static void Postfix(RCampaign c, ref string __result)
        {
            try
            {
                // A null Consequences setting counts as enabled; only an explicit false skips the
                // closing text.
                if (c == null || (FefTale.Consequences != null && !FefTale.Consequences.Value)) return;
                // The tale's ending is appended after the existing epilogue with a single space
                // between them.
                __result += " " + FefTale.Ending(c);
            }
            catch { }
        }
    }

    // piggyback on FefRealmPlus's registration
    [HarmonyPatch(typeof(FefRealmPlus), "RegisterRpcs")]
    public static class FefTale_Rpc_Patch
    {
        /// <summary>
        /// Runs after FefRealmPlus registers its own RPCs, so tale and DM-talk handlers land on the
        /// same instance.
        /// </summary>
        static void Postfix()
        {
            try { FefTale.RegisterRpcs(); FefDmTalk.RegisterRpcs(); }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("fef tale rpc: " + e.Message); }
        }
    }
}
