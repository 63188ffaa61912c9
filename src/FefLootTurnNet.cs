/*
 * Broadcasts a party's fair-turn counter to all peers over a routed RPC and merges incoming
 * counters into the shared turn table in FefLoot. Send calls Ensure first, so a handler is
 * registered on the current ZRoutedRpc instance before anything goes out.
 */
using System;

namespace FairyRace
{
    /// <summary>
    /// Fair-turn rolls are announced to everyone over a routed RPC. One registration
    /// per ZRoutedRpc instance.
    /// </summary>
    public static class FefLootTurnNet
    {
        public const string Rpc = "FEF_LootTurn";
        /// <summary>
        /// The instance the handler was registered on; a different instance, such as a new session,
        /// gets a fresh registration.
        /// </summary>
        private static ZRoutedRpc s_for;
        public static int Received;

        public static void Ensure()
        {
            if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == s_for) return;
            s_for = ZRoutedRpc.instance;
            try
            {
                ZRoutedRpc.instance.Register<string, int>(Rpc, (long sender, string party, int t) =>
                {
                    Apply(party, t);
                });
            }
            catch (ArgumentException) { }   // already registered for this instance
        }

        public static void Apply(string party, int t)
        {
            if (string.IsNullOrEmpty(party)) return;
            int cur;
            FefLoot.s_turn.TryGetValue(party, out cur);
            // Turns only move forward: with a stored 3, an incoming 2 is ignored and a 5 replaces
            // it; an unknown party reads as 0, so only a positive turn creates an entry.
            if (t > cur) FefLoot.s_turn[party] = t;
            Received++;
        }

        public static void Send(string party, int t)
        {
            Ensure();
            if (ZRoutedRpc.instance == null || string.IsNullOrEmpty(party)) return;
            // Target 0 addresses every peer.
            try { ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, party, t); }
            catch { }
        }
    }
}
