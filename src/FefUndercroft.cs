/*
 * Adds a lower level beneath realms whose site id or name mentions crypt, barrow, tomb or mine.
 * Place puts a trapdoor on the surface while the realm is built. Descend builds the underground
 * room the first time, moves the player down, springs a once-per-realm trap and spawns a guardian
 * unless one is alive or already slain. Ascend moves the player back up beside the trapdoor.
 * Once-per-realm facts go through FefRealmPlus flags, and the guardian is tagged on its ZDO so
 * OnDeath can mark the realm slain.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// fef.undercroft - the dungeon beneath a barrow/crypt/mine realm: a trapdoor down in its
    /// room, a hand-built delve with a sprung trap and a scaled guardian, and a way back up.
    /// </summary>
    public static class FefUndercroft
    {
        public const float Depth = 34f;
        public const float Half = 7f;
        public const float Height = 5f;

        /// <summary>Crypts, barrows, tombs and mines get an undercroft; other realms don't.</summary>
        public static bool Fits(Realm r)
        {
            // A null realm or site gives just " ", which matches nothing.
            string sid = ((r?.Site?.Id + " " + r?.Site?.Name)).ToLowerInvariant();
            return sid.Contains("crypt") || sid.Contains("barrow") || sid.Contains("tomb") || sid.Contains("mine");
        }

        /// <summary>
        /// Counters of trapdoors placed and rooms built, only ever incremented.
        /// </summary>
        public static int Doors, Built;

        /// <summary>The undercroft's room sits Depth metres below the realm anchor.</summary>
        public static Vector3 RoomCentre(FefRealmBuild.Instance inst) => inst.Anchor + Vector3.down * Depth;

        public static void Place(FefRealmBuild.Instance inst, Transform parent)
        {
            if (!Fits(inst.Realm)) return;
            var r = inst.Realm;
            // Tries up to 30 spots on an outward spiral, with the angle growing 1.3 rad and the
            // radius growing from 0.15 R by 0.015 R per step (step 10 sits at 0.30 R). The first
            // clear spot gets the trapdoor; if none is clear, the realm has no trapdoor.
            for (int i = 0; i < 30; i++)
            {
                float a = i * 1.3f, rad = r.Layout.R * (0.15f + i * 0.015f);
                float x = Mathf.Cos(a) * rad, z = Mathf.Sin(a) * rad;
                if (!FefRealmBuild.Clear(inst, x, z, 1.2f)) continue;
                var d = GameObject.CreatePrimitive(PrimitiveType.Cube);
                d.name = "undercroft_trapdoor";
                d.transform.SetParent(parent, false);
                d.transform.position = inst.World(x, z, 0.05f);
                d.transform.localScale = new Vector3(1.4f, 0.12f, 1.4f);
                var mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("wood_floor", "wood_floor_1x1", "stone_floor_2x2"));
                if (mat != null) d.GetComponent<Renderer>().sharedMaterial = mat;
                // The key ties the trapdoor to its realm instance, for Descend and for Ascend's
                // lookup.
                d.AddComponent<FefTrapdoor>().Key = inst.Key;
                Doors++;
                return;
            }
        }

        /// <summary>The undercroft under the realm anchor (a child of Details), built on first use.</summary>
        public static Transform Room(FefRealmBuild.Instance inst)
        {
            // Reuses an existing "undercroft" child, so the dungeon is built only once per
            // instance.
            Transform x = inst.Details != null ? inst.Details.transform.Find("undercroft") : null;
            if (x != null) return x;
            var parent = new GameObject("undercroft").transform;
            parent.SetParent(inst.Details.transform, false);
            parent.position = RoomCentre(inst);
            FefUndercroftDungeon.Build(inst, parent);
            Built++;
            return parent;
        }

        /// <summary>Descend to the undercroft (local): the spring trap once, then the guardian.</summary>
        public static string Descend(Player p, string key)
        {
            FefRealmBuild.Instance inst = FefRealm.Find(key); if (p == null || inst == null) return "The trapdoor won't budge.";
            // The room is built before the move so there is floor to land on, 5 m along -x from
            // the centre and 0.3 m up.
            Room(inst); Move(p, RoomCentre(inst) + new Vector3(-5f, 0.3f, 0));
            int lvl = Mathf.Max(1, inst.Realm.Level);
            // The trap springs once per realm.
            if (!FefRealmPlus.Has(key, "undercroft_trap"))
            {
                FefRealmPlus.Send("set|" + key + "|undercroft_trap|1");
                // The trap is marked sprung before the save. The DC is 10 + level/2 (integer
                // division), so level 5 gives DC 12, and a failed save deals 6 + 4 per level
                // piercing damage (26 at level 5).
                bool saved = FefSaves.PlayerSave(p, Abil.DEX, 10 + lvl / 2, false, "Trap on the stairs", out string note);
                LastTrap = note + (saved ? " - you leap clear" : " - darts!");
                if (!saved) { var hit = new HitData(); hit.m_damage.m_pierce = 6f + 4f * lvl; hit.m_point = p.transform.position; p.Damage(hit); }
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Trap! " + LastTrap));
            }
            // A guardian spawns only when the realm is not marked slain and no living character
            // carries this realm's tag, so repeated descents do not stack guardians.
            bool dead = FefRealmPlus.Get(key, "undercroft") == "slain";
            bool alive = Character.GetAllCharacters().Any(c => c != null && !c.IsDead() && c.m_nview != null && c.m_nview.IsValid()
                                                               && c.m_nview.GetZDO().GetString("fef_undercroft", "") == key);
            if (!dead && !alive)
            {
                GameObject boss = FefUndercroftC1.BossPrefab(lvl);
                if (boss != null)
                {
                    var x = FefDm.SpawnOne(boss, FefUndercroftDungeon.GuardPos(inst), Quaternion.Euler(0, -90f, 0),
                                           Mathf.Clamp(1 + lvl / 4, 1, 3)).GetComponent<Character>();
                    if (x != null && x.m_nview != null && x.m_nview.IsValid()) x.m_nview.GetZDO().Set("fef_undercroft", key);
                    LastGuardian = x;
                }
            }
            return "You climb down into the dark." + (LastTrap.Length > 0 ? " " + LastTrap : "");
        }

        /// <summary>Climb back out to the surface above the trapdoor (local).</summary>
        public static string Ascend(Player p, string key)
        {
            // With no trapdoor found, the player goes to the realm entry instead.
            FefTrapdoor door = UnityEngine.Object.FindObjectsOfType<FefTrapdoor>().FirstOrDefault(t => t.Key == key);
            FefRealmBuild.Instance inst = FefRealm.Find(key);
            if (p == null || inst == null) return "";
            Move(p, door != null ? door.transform.position + Vector3.right * 1.5f + Vector3.up * 0.3f : inst.Entry);
            return "You climb back into the light.";
        }

        public static string LastTrap = "", LastLoot = "";
        public static Character LastGuardian;

        public static void Move(Player p, Vector3 to)
        {
            // Sets both the rigidbody and the transform and zeroes velocity. m_maxAirAltitude is
            // reset to the new height so the jump in height is not counted as a fall.
            if (p.m_body != null) { p.m_body.position = to; p.m_body.velocity = Vector3.zero; }
            p.transform.position = to;
            p.SetVelocity(Vector3.zero);
            p.m_maxAirAltitude = to.y;
        }

        /// <summary>A tagged guardian died - mark the undercroft slain.</summary>
        public static void OnDeath(Character c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return;
            string key = c.m_nview.GetZDO().GetString("fef_undercroft", "");
            // Characters without the undercroft tag are ignored.
            if (key.Length == 0) return;
            FefRealmPlus.Send("set|" + key + "|undercroft|slain");
            FefCampaign.Log("REALM", "The guardian of the undercroft falls.");
        }
    }
}
