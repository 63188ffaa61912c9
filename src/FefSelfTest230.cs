/*
 * Checks sentient items in one ordered run of steps that share captured locals. Minds are first
 * rolled from seeds and decoded. A hand-written mind is then put on an iron sword, and the later
 * steps push its mood up and down through kills and deeds. The static test switches TestNoAi,
 * TestSave, TestLoot and TestStage steer these steps, and the cleanup step resets them. The prior
 * weapon and the artifact's stored name are saved up front, so cleanup can restore the player's
 * gear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Sentient items: minds are rolled from alignment and purpose tables, seeded so the same seed
    // makes the same mind. A wielded sentient item greets its wielder, is pleased by kills that
    // serve its purpose, is angered by deeds against its alignment and may win a contest of wills
    // and refuse, halving the damage of attacks made with it. Rare loot and artifacts may wake.
    public static class FefSelfTest230
    {
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var s in Steps(player, Step, Log)) yield return s;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            ItemDrop.ItemData before = null, sword = null, sword2 = null;
            ItemDrop.ItemData oldArt = null;
            string oldName = null;
            int lines0 = 0;

            yield return Step("v230 minds from the DMG's tables", () =>
            {
                // Boundary checks on the alignment table: 1 and 15 give LG, 16 gives NG, 73 gives
                // N and 100 gives CE.
                E(FefSentient.AlignFor(1) == "LG" && FefSentient.AlignFor(15) == "LG" && FefSentient.AlignFor(16) == "NG" &&
                  FefSentient.AlignFor(73) == "N" && FefSentient.AlignFor(100) == "CE", "the alignment table is off");
                var m = FefSentient.Make("seed one");
                var again = FefSentient.Make("seed one");
                // Equal Encode strings from the same seed show that Make is deterministic.
                E(m.Encode() == again.Encode(), "the same seed made two different minds");
                var tal = new Dictionary<string, int>();
                // Over the 300 seeds "s0" to "s299", Int and Cha must stay within 10–18, every
                // bane must name a foe, and at least 8 distinct purposes must turn up.
                for (int i = 0; i < 300; i++)
                {
                    var x = FefSentient.Make("s" + i);
                    tal[x.Purpose] = (tal.TryGetValue(x.Purpose, out int c) ? c : 0) + 1;
                    E(x.Int >= 10 && x.Int <= 18 && x.Cha >= 10 && x.Cha <= 18, "ability out of range");
                    E(x.Purpose != "bane" || x.Bane != null, "a bane with no foe");
                }
                Log("  purposes over 300: " + string.Join(", ", tal.Select(kv => kv.Key + " " + kv.Value)));
                E(tal.Count >= 8, "not every purpose turns up");
                // Round-trips a mind through Encode and Decode, expecting Talk and Senses to be
                // derived from the abilities: Int 8 gives empathy and Wis 16 gives darkvision.
                var back = SentientMind.Decode(new SentientMind { Name = "X", Align = "N", Purpose = "lore", Quirk = "q", Int = 8, Wis = 16, Cha = 10 }.Encode());
                E(back.Talk == "empathy" && back.Senses.Contains("darkvision"), "Int 8 should be empathy, Wis 16 darkvision");
                Log("  " + m.Name + ": " + m.Align + ", " + FefSentient.PurposeText(m) + ", " + m.Quirk + ", " + m.Talk + ", " + m.Senses);
            }, 0.2f);

            yield return Step("v230 a sentient sword greets its wielder", () =>
            {
                FefSentient.TestNoAi = true;
                before = player.GetCurrentWeapon();
                // The unarmed weapon counts as no weapon, so cleanup will not try to re-equip it.
                if (ReferenceEquals(before, player.m_unarmedWeapon?.m_itemData)) before = null;
                // The current artifact and its name are saved because cleanup writes the name back
                // under "fef_artifact" after a new artifact is bound later.
                oldArt = FefArtifact.Find(player);
                oldName = FefArtifact.NameOf(oldArt);
                sword = player.GetInventory().AddItem("SwordIron", 1, 1, 0, 0, "", false, false);
                // The encoded mind is stored under the "fef_sentient" custom-data key on the new
                // sword.
                sword.m_customData["fef_sentient"] = new SentientMind
                { Name = "Testbrand", Align = "LG", Purpose = "bane", Bane = "undead", Quirk = "boastful", Int = 14, Wis = 16, Cha = 14 }.Encode();
                // Mood starts at 0, so the mood numbers later steps expect follow from here: 0
                // plus one bane kill gives 1, and four deeds then give -3.
                FefSentient.SetMood(sword, 0);
                // Snapshot of the line counter; the next step requires it to grow after the equip,
                // with the last line starting with the mind's name.
                lines0 = FefSentient.Lines;
                player.EquipItem(sword, false);
            }, 2f);

            yield return Step("v230 ... it spoke", () =>
            {
                Log("  " + FefSentient.LastLine);
                Log("  " + FefSentient.Text(player));
                E(FefSentient.Lines > lines0 && FefSentient.LastLine.StartsWith("Testbrand"), "it didn't greet its wielder");
                E(ItemDrop.ItemData.GetTooltip(sword, 1, false, 0f, -1, false).Contains("Sentient: Testbrand"), "the tooltip doesn't show its mind");
            }, 0.2f);

            yield return Step("v230 a bane kill pleases it", () =>
            {
                var proto = ZNetScene.instance.GetPrefab("Skeleton");
                var sk = UnityEngine.Object.Instantiate(proto, player.transform.position + Vector3.up * 200f, Quaternion.identity);
                Character c = sk.GetComponent<Character>();
                // The skeleton must count as undead for a bane of undead, while the boar below
                // must not.
                E(FefSentient.ServesPurpose(FefSentient.Mind(sword), c), "a skeleton isn't undead to a bane of undead");
                FefSentient.OnKill(player, c);
                Log("  " + FefSentient.LastLine + " (mood " + FefSentient.Mood(sword) + ")");
                E(FefSentient.Mood(sword) == 1, "the kill didn't please it");
                // an animal doesn't count
                var boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), player.transform.position + Vector3.up * 205f, Quaternion.identity);
                E(!FefSentient.ServesPurpose(FefSentient.Mind(sword), boar.GetComponent<Character>()), "a boar shouldn't count for a bane of undead");
                ZNetScene.instance.Destroy(sk);
                ZNetScene.instance.Destroy(boar);
            }, 0.3f);

            yield return Step("v230 evil deeds anger it, and it wins the contest of wills", () =>
            {
                // TestSave is -1 here, where the item must win the contest. It is 1 in the
                // strong-will step, where the wielder must hold, and 0 afterwards.
                FefSentient.TestSave = -1;
                int conflicts0 = FefSentient.Conflicts;
                for (int i = 0; i < 4; i++) FefSentient.Deed(player, -1, -1, "a cruel deed");
                Log("  " + FefSentient.LastLine + "; " + FefSentient.LastSave + "; mood " + FefSentient.Mood(sword));
                E(FefSentient.Conflicts > conflicts0, "no contest of wills at mood -3");
                // RefuseUntil is a Time.time deadline; the item refuses while it lies in the
                // future.
                E(Time.time < FefSentient.RefuseUntil, "losing the save didn't make it refuse");
                // and an attack with it now does half damage
                var hit = new HitData(); hit.SetAttacker(player); hit.m_damage.m_slash = 20f;
                // The refuse patch's Prefix is called directly on a 20-slash hit attacked by the
                // player, and the hit must drop to 10.
                AccessTools.Method(typeof(FefSentient_Refuse_Patch), "Prefix").Invoke(null, new object[] { hit });
                E(Mathf.Abs(hit.m_damage.m_slash - 10f) < 0.01f, "a refusing item still hit for full damage");
            }, 0.3f);

            yield return Step("v230 serving its purpose mends it", () =>
            {
                var sk = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Skeleton"), player.transform.position + Vector3.up * 200f, Quaternion.identity);
                // Four bane kills from mood -3 must bring the mood back to 0 or above and end the
                // refusal.
                for (int i = 0; i < 4; i++) FefSentient.OnKill(player, sk.GetComponent<Character>());
                ZNetScene.instance.Destroy(sk);
                Log("  mood " + FefSentient.Mood(sword) + "; " + FefSentient.LastLine);
                E(FefSentient.Mood(sword) >= 0 && Time.time >= FefSentient.RefuseUntil, "it still sulks after kills for its purpose");
            }, 0.2f);

            yield return Step("v230 a strong will holds it", () =>
            {
                FefSentient.TestSave = 1;
                int refusals0 = FefSentient.Refusals;
                // From mood -2, one lawless deed with a held save must leave the mood at -2 and
                // the refusal count unchanged.
                FefSentient.SetMood(sword, -2);
                FefSentient.Deed(player, -1, 0, "a lawless deed");
                Log("  " + FefSentient.LastSave + "; " + FefSentient.LastLine + "; mood " + FefSentient.Mood(sword));
                E(FefSentient.Refusals == refusals0 && Time.time >= FefSentient.RefuseUntil && FefSentient.Mood(sword) == -2,
                    "a held save should calm it to -2 with no refusal");
                FefSentient.TestSave = 0;
            }, 0.2f);

            yield return Step("v230 rare loot wakes, artifacts wake", () =>
            {
                // rare loot
                FefSentient.TestLoot = true;
                ItemDrop.ItemData woke = null;
                // With TestLoot on, up to 300 rolls of RollLoot(6) are tried, stopping at the
                // first item that carries a mind; the switch is turned off afterwards.
                for (int i = 0; i < 300 && woke == null; i++)
                {
                    var it = FefSrdItems.RollLoot(6);
                    if (it != null && FefSentient.Mind(it) != null) woke = it;
                }
                FefSentient.TestLoot = false;
                E(woke != null, "no rare enchanted loot woke in 300 rolls");
                Log("  loot: " + Localization.instance.Localize(woke.m_shared.m_name) + " is " + FefSentient.Mind(woke).Name);
                // a true artifact: the quest's last stage
                player.UnequipItem(sword, false);
                sword2 = player.GetInventory().AddItem("SwordBronze", 1, 1, 0, 0, "", false, false);
                player.EquipItem(sword2, false);
                Log("  " + FefArtifact.Bind(player));
                FefArtifact.TestStage = 1;
            }, 2f);

            yield return Step("v230 ... the artifact has a mind", () =>
            {
                var m = FefSentient.Mind(sword2);
                Log("  " + (m != null ? FefSentient.Text(player) : "no mind"));
                E(m != null, "the awakened artifact didn't wake into a mind");
            }, 0.2f);

            yield return Step("v230 clean up", () =>
            {
                FefSentient.TestNoAi = false;
                FefSentient.TestSave = 0;
                // Setting RefuseUntil to -1 clears any refusal left by the contest steps.
                FefSentient.RefuseUntil = -1f;
                FefArtifact.TestStage = -1;
                foreach (var it in new[] { sword, sword2 })
                    if (it != null) { player.UnequipItem(it, false); player.GetInventory().RemoveItem(it); }
                // Restores the saved artifact name and re-equips the earlier weapon only if it is
                // still in the inventory.
                if (oldArt != null && oldName != null) oldArt.m_customData["fef_artifact"] = oldName;
                if (before != null && player.GetInventory().ContainsItem(before)) player.EquipItem(before, false);
            }, 0.3f);
        }
    }
}
