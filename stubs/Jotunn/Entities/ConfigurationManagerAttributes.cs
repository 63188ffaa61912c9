// Stand-in for Jotunn, written for this plug-in: ConfigurationManagerAttributes.
namespace Jotunn.Entities
{
    /// <summary>A tag for ConfigDescription: IsAdminOnly marks a setting only an admin may change.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }
}
