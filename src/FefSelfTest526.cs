/*
 * Checks RaceModel's squeeze-off lookup, which answers per body and armour piece whether squeezing
 * is switched off and reports the matching rule through its out string. Listed body and armour-set
 * pairs must return true. Other sets on a listed body, listed bodies without that set's row,
 * unlisted bodies and null inputs must return false. With the SqSetOn switch false the lookup must
 * return false even for a listed pair.
 */
using System.Collections;

namespace FairyRace
{
    /// Self-test steps 526: the squeeze-off table is per body and armour set (not per body alone):
    /// the rowed pairs are off, while the iron rows, the other sets and the unrowed bodies stay on.
    public static class FefSelfTest526
    {
        [FefScope("sqset", "v526", new string[] { },
            Doc = "squeeze-off table per body and armour set: rowed pairs off, other set / unrowed body on")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log, string filter)
        {
            yield return Step("sqset: rowed pairs return off", () =>
            {
                // The bronze chest on this body is a listed pair and must be off.
                if (!RaceModel.SqSetOff("MoonbloodHide_m", "ArmorBronzeChest", out string why))
                    throw new System.Exception("MoonbloodHide_m bronze not off");
                // A lowercase key with a space, "moonblood hide_m", must match the same row as
                // MoonbloodHide_m, and bronze legs count as the bronze set too.
                if (!RaceModel.SqSetOff("moonblood hide_m", "ArmorBronzeLegs", out why))
                    throw new System.Exception("MoonbloodHide_m bronze not off (key case/space)");
                // Logs the rule text from the last matched lookup.
                Log("  rule " + why);
            }, 0f);

            yield return Step("sqset: other set and unrowed body return on", () =>
            {
                if (RaceModel.SqSetOff("MoonbloodHide_m", "ArmorRootChest", out _))
                    throw new System.Exception("MoonbloodHide_m root should stay on");
                if (RaceModel.SqSetOff("MoonbloodHide_m", "ArmorCarapaceChest", out _))
                    throw new System.Exception("MoonbloodHide_m carapace should stay on");
                if (RaceModel.SqSetOff("Firbolg_m", "ArmorCarapaceChest", out _))
                    throw new System.Exception("Firbolg_m carapace should stay on");
                // Iron on this body must stay on. The message gives the visible result if it were
                // switched off.
                if (RaceModel.SqSetOff("MoonbloodHide_m", "ArmorIronChest", out _))
                    throw new System.Exception("MoonbloodHide_m iron row was dropped (bare belly band)");
                if (RaceModel.SqSetOff("Firbolg_m", "ArmorRootChest", out _))
                    throw new System.Exception("Firbolg_m root row was dropped (no gain)");
                if (RaceModel.SqSetOff("Goliath_m", "ArmorIronChest", out _))
                    throw new System.Exception("Goliath_m is not rowed");
                // A null body or a null armour name must both return on, not throw.
                if (RaceModel.SqSetOff(null, "ArmorIronChest", out _) || RaceModel.SqSetOff("MoonbloodHide_m", null, out _))
                    throw new System.Exception("null input must be on");
            }, 0f);

            yield return Step("sqset: dev switch off ignores the table", () =>
            {
                // The switch is saved and restored in finally, so a throw inside cannot leave the
                // table disabled for later tests.
                bool saved = RaceModel.SqSetOn;
                try
                {
                    RaceModel.SqSetOn = false;
                    if (RaceModel.SqSetOff("MoonbloodHide_m", "ArmorBronzeChest", out string why))
                        throw new System.Exception("table used while switched off");
                }
                finally { RaceModel.SqSetOn = saved; }
            }, 0f);
        }
    }
}
