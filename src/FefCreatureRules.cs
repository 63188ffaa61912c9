/*
 * Binds two admin-only house-rule switches, mounts and creature foods, both defaulting to on. When
 * the mounts switch changes at runtime, saddle links and saddle recipes are re-pointed at once.
 */
using BepInEx.Configuration;

namespace FairyRace
{
    /// <summary>
    /// House rules for the beasts.
    /// </summary>
    public static class FefCreatureRules
    {
        public static ConfigEntry<bool> Mounts, Foods;

        public static void Init(ConfigFile cfg)
        {
            Mounts = cfg.Bind("2 House Rules", "CreatureMounts", true,
                FairyRacePlugin.AdminOnly("Giant boars, dire wolves, wild gryphons and other beasts can be tamed with their own foods, saddled and ridden. Off: they can't be tamed and their saddles can't be made."));
            Foods = cfg.Bind("2 House Rules", "CreatureFoods", true,
                FairyRacePlugin.AdminOnly("Beasts drop meat that cooks into new dishes. Off: no creature meat drops and the dishes can't be made."));

            // Until Init has run, FefMount.On reads a null Mounts entry as on.
            Mounts.SettingChanged += delegate { FefMount.LinkSaddles(); };
        }
    }
}
