// Stand-in for Jotunn, written for this plug-in: SynchronizationMode.
using System;

namespace Jotunn.Utils
{
    /// <summary>Marks how strictly a plug-in's admin-only settings are enforced.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class SynchronizationMode : Attribute
    {
        public SynchronizationMode(AdminOnlyStrictness enforceAdminOnly)
        {
        }
    }
}
