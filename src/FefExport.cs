/*
 * Console command fefexport calls FefExport.WriteAll, which creates an export folder under
 * FefSpellData.ConfigDir and writes spells, classes, feats, backgrounds and races as
 * pretty-printed JSON through FefJson, one file per set. Each row is a Dictionary<string,object>
 * built from the registry lookups, so FefJson emits it as a JSON object. The command prints the
 * returned summary, or on any exception prints the exception message instead; files written before
 * a failure stay on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Entities;

namespace FairyRace
{
    /// <summary>Console command: fefexport. Dumps the full registered content set to
    /// BepInEx/config/FifthEditionFantasy/export/*.json at runtime, so the wiki and planner
    /// pages are generated from the exact source of truth instead of hand-maintained tables.</summary>
    public class FefExportCommand : ConsoleCommand
    {
        public override string Name => "fefexport";
        public override string Help => "Writes every spell, race, class, subclass, feat and background to BepInEx/config/FifthEditionFantasy/export/*.json (for the wiki, planner and bot).";
        public override void Run(string[] args)
        {
            // Console.instance is null-checked, so with no console the files are still written but
            // nothing is shown.
            try { Console.instance?.Print(FefLoc.L("fefexport: " + FefExport.WriteAll())); }
            catch (Exception e) { Console.instance?.Print(FefLoc.L("fefexport failed: " + e.Message)); }
        }
    }

    /// <summary>Writes the registered catalog as JSON by walking the built-in
    /// tables, so it keeps working when content is added without re-describing anything.</summary>
    public static class FefExport
    {
        public static string WriteAll()
        {
            string dir = Path.Combine(FefSpellData.ConfigDir, "export");
            // CreateDirectory does nothing when the folder already exists, so repeated runs reuse
            // it and each WriteAllText replaces the earlier file.
            Directory.CreateDirectory(dir);

            var spells = new List<object>();
            foreach (var def in FairySpellDefs.All)
            {
                // The targeting lookup supplies both the shape and range columns below, so the two
                // always come from the same result.
                var tg = FairyTraits.Targeting(def.Id);
                spells.Add(new Dictionary<string, object>
                {
                    ["id"] = def.Id.ToString(),
                    ["name"] = Localization.instance.Localize(def.DisplayNameToken),
                    ["level"] = SpellAccess.SpellLevel(def.Id),
                    ["classes"] = SpellAccess.ClassesFor(def.Id).Cast<object>().ToList(),
                    ["damageType"] = FefDamage.SpellType(def.Id).ToString(),
                    ["save"] = FefSaves.SpellSave(def.Id)?.ToString(),
                    ["shape"] = tg.shape.ToString(),
                    ["range"] = tg.range,
                    ["icon"] = def.IconName,
                    ["desc"] = Localization.instance.Localize(def.DescriptionToken)
                });
            }
            File.WriteAllText(Path.Combine(dir, "spells.json"), FefJson.Write(spells, true));

            // Subclasses nest as a list of objects, which FefJson breaks onto separate indented
            // lines, while the plain string lists for saves and skills print on one line.
            var classes = ClassDefs.All.Select(c => (object)new Dictionary<string, object>
            {
                ["id"] = c.Id,
                ["hitDie"] = FifthEd.HitDie(c.Id),
                ["saves"] = FifthEd.SaveProficiencies(c.Id).Select(a => a.ToString()).ToList(),
                ["skills"] = FefSkills.ClassList(c.Id).Select(s => s.ToString()).ToList(),
                ["skillPicks"] = FefSkills.ClassPickCount(c.Id),
                ["abilities"] = FairyClassAbilities.ClassAbilityDescription(c.Id),
                ["subclasses"] = SubclassDefs.ForClass(c.Id).Select(s => (object)new Dictionary<string, object>
                    { ["id"] = s.Id, ["name"] = s.Name, ["desc"] = s.Description }).ToList()
            }).ToList();
            File.WriteAllText(Path.Combine(dir, "classes.json"), FefJson.Write(classes, true));

            // Feats export only each enum member's name; no other data is looked up for them.
            var feats = Enum.GetValues(typeof(FairyFeat)).Cast<FairyFeat>()
                .Select(f => (object)new Dictionary<string, object> { ["id"] = f.ToString() }).ToList();
            File.WriteAllText(Path.Combine(dir, "feats.json"), FefJson.Write(feats, true));

            var backgrounds = FairyBackgrounds.All.Select(b => (object)new Dictionary<string, object>
            {
                // A missing feature is written as an empty string rather than JSON null.
                ["id"] = b.Id, ["name"] = b.Name, ["desc"] = b.Desc,
                ["feature"] = b.Feature ?? "",
                ["skills"] = FefSkills.BackgroundSkills(b.Id).Select(s => s.ToString()).ToList()
            }).ToList();
            File.WriteAllText(Path.Combine(dir, "backgrounds.json"), FefJson.Write(backgrounds, true));

            var races = FefRaceTraits.ExportRows();
            File.WriteAllText(Path.Combine(dir, "races.json"), FefJson.Write(races, true));

            // The summary counts spells, classes and races only; feats and backgrounds are written
            // but not counted.
            return dir + " (" + spells.Count + " spells, " + classes.Count + " classes, " + races.Count + " races)";
        }
    }
}
