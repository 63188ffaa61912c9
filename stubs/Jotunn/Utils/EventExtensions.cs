// Stand-in for Jotunn, written for this plug-in: raising an event so that one failing handler does not stop the others.
using System;

namespace Jotunn.Utils
{
    internal static class EventExtensions
    {
        public static void SafeInvoke(this Action events)
        {
            if (events == null) return;
            foreach (Action handler in events.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Logger.LogError("Exception thrown at event " + handler.Method.DeclaringType?.Name + "." + handler.Method.Name + ": " + e); }
            }
        }
    }
}
