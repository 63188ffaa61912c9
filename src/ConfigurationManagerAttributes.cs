namespace FairyRace
{
    /// <summary>
    /// Tags a setting for the configuration manager. IsAdminOnly marks a server setting: the same for
    /// everyone on a server, and only the host or an admin may change it.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }
}
