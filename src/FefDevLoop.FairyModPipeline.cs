/*
 * Runs a developer command as a coroutine with two subcommands, reporting every outcome as a line
 * added to res rather than by throwing. "list" writes a tab-separated export of armour-slot items
 * from ObjectDB and of RaceModel rows to a file. "atk" starts an attack on the player, waits until
 * the attack animator state reaches a requested normalized time, then freezes Time.timeScale.
 * While frozen it reports the clip and hand height, takes Shoot captures and optionally a visual
 * dump. A finally block puts timeScale back to 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        static System.Collections.IEnumerator FmCmd(Player p, string[] a, System.Collections.Generic.List<string> res)
        {
            // Fairy Mod player pipeline: item/race inventory export and a frozen-attack check.
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            // With no subcommand, sub is empty, matches neither branch and falls through to the
            // usage line at the end.
            string sub = a.Length > 1 ? a[1] : "";
            if (sub == "list")
            {
                // Export every armour item and every race row, one tab-separated line each.
                string outFile = (a.Length > 2) ? a[2] : "fm-list.txt";
                var sb = new System.Text.StringBuilder();
                int n = 0;
                if (ObjectDB.instance != null)
                {
                    foreach (var go in ObjectDB.instance.m_items)
                    {
                        var itd = go != null ? go.GetComponent<ItemDrop>() : null;
                        if (itd == null) continue;
                        var sh = itd.m_itemData.m_shared;
                        // Only the four armour slot types pass; any other item type skips to the
                        // next prefab without being counted.
                        switch (sh.m_itemType)
                        {
                            case ItemDrop.ItemData.ItemType.Helmet:
                            case ItemDrop.ItemData.ItemType.Chest:
                            case ItemDrop.ItemData.ItemType.Legs:
                            case ItemDrop.ItemData.ItemType.Shoulder:
                                break;
                            default:
                                continue;
                        }
                        bool inDef = false;
                        // A lookup that throws is swallowed and leaves inDef false, so the item is
                        // reported as "vanilla".
                        try { inDef = Jotunn.Managers.ItemManager.Instance.GetItem(go.name) != null; }
                        catch { }
                        // Spaces in the set name and display name become underscores, so a
                        // whitespace-split reader keeps the columns aligned. Armour uses "0.#"
                        // with the invariant culture, so 12.0 prints "12" and 12.5 prints "12.5".
                        sb.Append("item\t").Append(go.name)
                          .Append('\t').Append(sh.m_itemType)
                          .Append('\t').Append(string.IsNullOrEmpty(sh.m_setName) ? "-" : sh.m_setName.Replace(' ', '_'))
                          .Append('\t').Append(sh.m_armor.ToString("0.#", ic))
                          .Append('\t').Append(inDef ? "ours" : "vanilla")
                          .Append('\t').Append((sh.m_name ?? "-").Replace(' ', '_'))
                          .Append('\n');
                        n++;
                    }
                }
                int races = 0;
                foreach (var m in RaceModel.Rows)
                {
                    // The final column is two characters built from Wears with 0 and 1, for
                    // example "mf", "m-" or "--".
                    sb.Append("race\t").Append(m.Race).Append('\t').Append(m.Male).Append('\t').Append(m.Female)
                      .Append('\t').Append(RaceModel.Wears(m.Race, 0) ? "m" : "-")
                      .Append(RaceModel.Wears(m.Race, 1) ? "f" : "-")
                      .Append('\n');
                    races++;
                }
                // Overwrites any existing file with the same name.
                System.IO.File.WriteAllText(outFile, sb.ToString());
                res.Add("ok fm list " + n + " armour item(s), " + races + " race row(s) -> " + outFile);
                yield break;
            }
            if (sub == "atk")
            {
                if (p == null) { res.Add("FAIL no local player"); yield break; }
                // float.Parse throws on text that is not a number; without an argument the target
                // defaults to 0.35 of the attack state.
                float at = (a.Length > 2) ? float.Parse(a[2], System.Globalization.CultureInfo.InvariantCulture) : 0.35f;
                string tag = (a.Length > 3) ? a[3] : "fmatk";
                string dump = (a.Length > 4) ? a[4] : null;
                // Clears a freeze left at 0 by an earlier run that never reached its finally.
                if (Time.timeScale == 0f) Time.timeScale = 1f;  // resume if a prior run stopped
                var anim = p.m_animator;
                if (anim == null) { res.Add("FAIL no player animator"); yield break; }
                if (p.GetCurrentWeapon() == null) { res.Add("FAIL no weapon equipped"); yield break; }

                // StartAttack may refuse; retry a few times before giving up.
                bool started = false;
                // Makes up to six tries with a 0.7 s wait after each refusal, including the last,
                // so a full refusal takes about 4.2 s.
                for (int att = 0; att < 6 && !started; att++)
                {
                    started = p.StartAttack(null, false);
                    if (!started) yield return new WaitForSeconds(0.7f);
                }
                if (!started) { res.Add("FAIL StartAttack refused"); yield break; }

                // Wait for the attack state to reach the requested normalized time;
                // a wallclock timeout bounds the wait.
                int atkHash = Animator.StringToHash("attack");
                float dl = Time.realtimeSinceStartup;
                float nt = 0f; bool reached = false;
                // realtimeSinceStartup ignores timeScale, so the 4 s limit still holds when game
                // time runs slowly.
                while (Time.realtimeSinceStartup - dl < 4.0f)
                {
                    yield return null;
                    var st = anim.GetCurrentAnimatorStateInfo(0);
                    // Frames outside an "attack"-tagged state, or inside a transition, are skipped
                    // because their normalizedTime belongs to some other state.
                    if (st.tagHash != atkHash || anim.IsInTransition(0)) continue;
                    nt = st.normalizedTime;
                    if (nt >= at) { reached = true; break; }
                }
                if (!reached)
                {
                    res.Add("FAIL attack state never reached t=" + at.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                        + " (last nt " + nt.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ")");
                    yield break;
                }
                var ai = anim.GetCurrentAnimatorClipInfo(0);
                string clip = ai.Length > 0 ? ai[0].clip.name : "?";
                // Freezing happens only after the target time is reached, so the pose stays at or
                // just past it.
                Time.timeScale = 0f;
                try
                {
                    // These yields let frames render the frozen pose before bones are read and
                    // captures are taken.
                    yield return new WaitForEndOfFrame();
                    yield return null;
                    yield return new WaitForEndOfFrame();

                    // Reports how far the right hand sits above the right shoulder at the frozen swing.
                    var fg = GearBody.Of(p.m_visEquipment);
                    Transform rs = FindBone(p, x => fg?.Bone(x), "RightShoulder"), rh = FindBone(p, x => fg?.Bone(x), "RightHand");
                    // The world-space Y difference is multiplied by 100, so a hand at 1.62 and a
                    // shoulder at 1.45 give 17.0; a negative value means the hand is below the
                    // shoulder.
                    string handCheck = (rs != null && rh != null)
                        ? " rightHand_above_rightShoulder_cm=" + ((rh.position.y - rs.position.y) * 100f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                        : "";
                    res.Add("ok fm atk clip=" + clip + " nt=" + nt.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " body=" + ActiveBodyName(p) + handCheck);
                    res.AddRange(Shoot(p, "fmw", tag, 1f).Where(x => !x.StartsWith("head framing")));

                    if (dump != null)
                    {
                        // The nested coroutine runs inside the try, so the dump also sees the
                        // frozen pose.
                        yield return VisDumpCmd(new string[] { "visdump", dump }, p, res);
                    }
                }
                finally
                {
                    // Runs when the branch finishes and also when the iterator is disposed while
                    // suspended inside the try.
                    Time.timeScale = 1f;
                }
                yield break;
            }
            res.Add("FAIL fm list <file> | fm atk <t> <tag> <dumpfile>");
        }
    }
}
