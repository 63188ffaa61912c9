// Stand-in for Jotunn, written for this plug-in: AdminOnlyStrictness.
namespace Jotunn.Utils
{
    /// <summary>When a mod's admin-only settings are locked for players who are not admins.</summary>
    public enum AdminOnlyStrictness
    {
        IfOnServer = 0,
        Always = 1,
    }
}
