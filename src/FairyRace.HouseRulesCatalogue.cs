namespace FairyRace
{
    // builds one catalogue row: the setting's key, its group, the 2014 rule, the table's and the 2014 setting.
    public static partial class FefHouseRules
    {
        /// <summary>
        /// Relies on the section and key matching the names used in cfg.Bind, or Entry finds
        /// nothing and the rule is silently left out of the comparisons.
        /// </summary>
        private static Rule R(string section, string key, Group g, string raw, string house, string rawValue) =>
            new Rule { DefKey = section + "." + key, G = g, Raw = raw, House = house, RawValue = rawValue };
    }
}
