/*
 * Enumerations for gear slots, hire jobs and aggression levels, combat tactics and earth-rod
 * tools. The first member of each is its default.
 */
using HarmonyLib;

namespace FairyRace
{
    public enum GearSlot { Feet, Waist, Hands, Forearms, Ring, Neck, Head, Back, Held, Pouch, Ioun, Quiver, Wings, Chest, Legs }

    public enum HireJob { Follow, Farm, Base, Guard, Fetch, Earthwork }

    public enum HireAggro { Passive, Defensive, Aggressive }

    public enum FefTactic { Default, Pack, Brute, Cunning, Archer }

    public enum RodTool { Dig, Raise, Level, Slope, PaintDirt, PaintPaved, PaintCultivated, PaintGrass, Clear, Undo, Cancel }
}
