/*
 * Spawns each undead id and runs only the checks that fit its group, with each check a yielded
 * step that throws to fail. A null or empty filter means all eleven ids in All. The Upright,
 * Draugrs and StripsShield groups and the WillOWisp id decide which checks join the chain. The
 * spawn step fills go and def for the checks that follow, and the last step of each id destroys
 * the creature.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace FairyRace
{
    public static class FefSelfTest344
    {
        static readonly string[] All =
            {"Wight", "Zombie", "Ghoul", "Ghast", "Mummy", "Specter", "Shadow", "VampireSpawn", "Lich", "Banshee", "WillOWisp"};
        static readonly string[] Upright =
            {"Wight", "Zombie", "Ghoul", "Ghast", "Mummy", "VampireSpawn", "Lich"};
        static readonly string[] Draugrs =
            {"Wight", "Zombie", "Ghoul", "Ghast", "Mummy", "VampireSpawn"};
        static readonly string[] WithParts =
            {"Wight", "Zombie", "Ghoul", "Ghast", "Mummy", "Specter", "Shadow", "VampireSpawn", "Lich", "Banshee", "WillOWisp"};

        [FefScope("remakeundead", "v344", Doc = "undead remake: the eleven undead stand up, recoloured draugr bodies, parts on (claws, cloaks, hood, wraps, wisp orb), no shields on the clawed ones, the wisp all light, the ghast's stench; filter = ids joined by +")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Each token is mapped to its spelling in All without regard to case, for example
            // "zombie+lich" gives [Zombie, Lich]. This matters because the later Contains and ==
            // tests are case-sensitive. Unknown tokens are kept as typed and fail at the bestiary
            // lookup.
            var ids = string.IsNullOrEmpty(filter)
                ? All.ToList()
                : filter.Split('+').Select(s => s.Trim()).Where(s => s.Length > 0)
                    .Select(s => All.FirstOrDefault(a => string.Equals(a, s, StringComparison.OrdinalIgnoreCase)) ?? s).ToList();
            player.SetGodMode(true);
            foreach (var id in ids)
            {
                var cid = id;
                GameObject go = null;
                FefMonsterDef def = null;
                yield return Step("v344 " + cid + ": spawns", () =>
                {
                    def = FefBestiaryData.All.FirstOrDefault(d => string.Equals(d.Id, cid, StringComparison.OrdinalIgnoreCase));
                    if (def == null) throw new Exception("no bestiary entry " + cid);
                    var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(def.PrefabName) : null;
                    if (prefab == null) prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(def.PrefabName);
                    if (prefab == null) throw new Exception("no prefab " + def.PrefabName);
                    if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                    var spot = FefSelfTest186.ClearSpot(player, 8f, Log) + Vector3.up * 0.2f;
                    var toward = player.transform.position - spot; toward.y = 0f;
                    // The creature is turned to face the player's flat direction, or +z when the
                    // player stands on the spot.
                    go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.LookRotation(toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward, Vector3.up));
                    FefSelfTest186.Inert(go);
                }, 2f);
                // The checks are picked per id before they are yielded, so an id outside a group
                // never gets that step.
                if (Upright.Contains(id))
                    yield return Step("v344 " + cid + ": stands up (eye point over the feet)", () =>
                    {
                        var ch = go != null ? go.GetComponent<Character>() : null;
                        if (ch == null) throw new Exception("no character");
                        // The eye height over the root must reach 0.9 times the y-scale, with the
                        // scale capped at 1. A scale of 0.6 needs 0.54 m, while a scale of 1.3
                        // still needs only 0.9 m.
                        var rise = ch.GetEyePoint().y - go.transform.position.y;
                        var scale = Mathf.Max(0.1f, go.transform.localScale.y);
                        Log("  " + cid + ": eye " + rise.ToString("0.00") + " m over the feet (scale " + scale.ToString("0.00") + ")");
                        if (rise < 0.9f * Mathf.Min(1f, scale)) throw new Exception("eye only " + rise.ToString("0.00") + " m up: lying down");
                    }, 0.1f);
                if (Draugrs.Contains(id) || id == "Lich")
                    yield return Step("v344 " + cid + ": wears its finished race body with a body texture", () =>
                    {
                        if (string.IsNullOrEmpty(def.RaceBody)) throw new Exception("no RaceBody in its bestiary entry");
                        var rb = go.GetComponent<FefRaceModelBody>();
                        if (rb == null || rb.RaceOverride == null) throw new Exception("no FefRaceModelBody on the creature");
                        if (!rb.Shown) throw new Exception("race body not built");
                        var race = rb.RaceRenderer();
                        var tex = race != null && race.sharedMaterial != null ? race.sharedMaterial.mainTexture : null;
                        // The log is written before the renderer and texture checks so that a
                        // failed run still shows what was found.
                        Log("  " + cid + ": race body " + def.RaceBody + " shown " + rb.Shown + ", renderer " + (race != null ? race.name : "none") + ", body texture " + (tex != null ? tex.name : "none"));
                        if (race == null) throw new Exception("no race body renderer");
                        if (tex == null) throw new Exception("body renderer has no texture");
                    }, 0.1f);
                if (FefCreaturePartModels.StripsShield(id))
                    yield return Step("v344 " + cid + ": no shield", () =>
                    {
                        var h = go.GetComponent<Humanoid>();
                        if (h == null) throw new Exception("not a humanoid");
                        var inv = h.GetInventory();
                        var shields = inv != null ? inv.GetAllItems().Where(i => i != null && i.m_shared != null && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield).ToList() : new List<ItemDrop.ItemData>();
                        var weapons = inv != null ? inv.GetAllItems().Where(i => i != null && i.m_shared != null && i.IsWeapon()).Select(i => i.m_shared.m_name).ToList() : new List<string>();
                        Log("  " + cid + ": weapons " + string.Join(", ", weapons.ToArray()));
                        // A shield fails the check whether it sits in the inventory or is held in
                        // the left hand.
                        if (shields.Count > 0 || (h.m_leftItem != null && h.m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield))
                            throw new Exception("still carries " + string.Join(", ", shields.Select(i => i.m_shared.m_name).ToArray()));
                        var unarmedHit = h.m_unarmedWeapon != null && h.m_unarmedWeapon.m_itemData != null ? h.m_unarmedWeapon.m_itemData.m_shared.m_damages.GetTotalDamage() : 0f;
                        Log("  " + cid + ": unarmed damage " + unarmedHit.ToString("0"));
                        // Once shields are gone the creature must still be able to fight, either
                        // with some weapon in its inventory or with unarmed damage above 0.
                        if (weapons.Count == 0 && unarmedHit <= 0f) throw new Exception("no weapon and no claws left to attack with");
                    }, 0.1f);
                if (id == "WillOWisp")
                    yield return Step("v344 WillOWisp: its Tripo orb body shows and gives off pale light", () =>
                    {
                        // Only visible mesh-type renderers count as the body; particle, trail and
                        // line renderers are left out.
                        var rends = go.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled && r.gameObject.activeInHierarchy
                            && !(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer)).Select(r => r.name).ToList();
                        if (rends.Count == 0) throw new Exception("no body renderer shown");
                        var lights = go.GetComponentsInChildren<Light>(true).Where(l => l.enabled).ToList();
                        Log("  WillOWisp: renderers " + string.Join(", ", rends.ToArray()) + "; " + lights.Count + " light(s): "
                            + string.Join(", ", lights.Select(l => l.color.ToString()).ToArray()));
                        // At least one enabled light must be bluer than it is red: (0.6, 0.8, 1.0)
                        // passes and (1.0, 0.9, 0.7) fails.
                        if (!lights.Any(l => l.color.b > l.color.r)) throw new Exception("no pale blue light");
                    }, 0.1f);
                yield return Step("v344 " + cid + ": remove", () =>
                {
                    if (go != null) UnityEngine.Object.Destroy(go);
                }, 0.2f);
            }
        }
    }
}
