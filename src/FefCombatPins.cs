/*
 * Mirrors the enemies of an active turn-based fight as tinted map pins, keyed by each combat order
 * entry's key. Tick must be called every frame. It forgets its pins when the Minimap instance
 * changes and removes them all when the fight ends or MapEnemies is off. Otherwise, every half
 * second, it resolves each enemy entry to its Character through ZNetScene, then drops pins whose
 * enemy is gone or dead, adds pins for new enemies and moves pins that have drifted. Pins are
 * registered and tinted through FefMapPins when added and untinted when removed, and the map is
 * asked to redraw only when something changed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// While a turn-based fight runs, every enemy in the order is a red pin on the map (setting
    /// Combat.MapEnemies); the pins follow the creatures and go when the fight ends.
    /// </summary>
    public static class FefCombatPins
    {
        /// <summary>
        /// Entry key to the pin this class added for it; only this class adds to or removes from
        /// it.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> s_pins = new Dictionary<string, Minimap.PinData>();
        /// <summary>
        /// The map the stored pins belong to, compared on every tick to spot a new map instance.
        /// </summary>
        private static Minimap s_map;
        /// <summary>
        /// The Time.time at which the next refresh is due; it throttles the work to twice a second.
        /// </summary>
        private static float s_next;

        /// <summary>How many enemy pins are on the map.</summary>
        public static int Count => s_pins.Count;

        /// <summary>Runs every frame from the combat runner; the pins are brought up to date every half second.</summary>
        public static void Tick()
        {
            Minimap map = Minimap.instance;
            // A new map has none of the old pins.
            if (map != s_map)
            {
                // The old pins belonged to the previous map, so they are only forgotten, with no
                // RemovePin call on the new one.
                s_pins.Clear();
                s_map = map;
            }
            if (map == null)
            {
                return;
            }
            // A null MapEnemies setting counts as on.
            bool on = FefCombat.Active && (FefCombat.MapEnemies == null || FefCombat.MapEnemies.Value);
            if (!on)
            {
                if (s_pins.Count > 0)
                {
                    Clear();
                }
                return;
            }
            if (Time.time < s_next)
            {
                return;
            }
            // Because of the throttle, a pin can lag up to half a second behind its creature or
            // its death.
            s_next = Time.time + 0.5f;

            var live = new Dictionary<string, Character>();
            foreach (FefCombat.Entry e in FefCombat.Order)
            {
                // Keys carry a two-character prefix before the id text. An entry whose id doesn't
                // parse is skipped, and so loses any pin it had.
                if (e.Gone || !e.IsEnemy || !FefFreeze.TryId(e.Key.Substring(2), out ZDOID id))
                {
                    continue;
                }
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                Character c = go != null ? go.GetComponent<Character>() : null;
                if (c != null && !c.IsDead())
                {
                    // Dead or unloaded creatures are left out of live, and that is what makes the
                    // loop below remove their pins.
                    live[e.Key] = c;
                }
            }
            bool moved = false;
            // The keys are copied with ToList first, because Remove edits s_pins while the loop
            // runs.
            foreach (string k in s_pins.Keys.Where(k => !live.ContainsKey(k)).ToList())
            {
                Remove(map, k);
                moved = true;
            }
            foreach (KeyValuePair<string, Character> kv in live)
            {
                string name = FefCombatPlus.Nm(kv.Value);
                // A stored null pin is treated like a missing one and replaced.
                if (!s_pins.TryGetValue(kv.Key, out Minimap.PinData pin) || pin == null)
                {
                    pin = map.AddPin(kv.Value.transform.position, Minimap.PinType.Icon3, name, false, false, 0L, default);
                    s_pins[kv.Key] = pin;
                    FefMapPins.Mine(pin);
                    FefMapPins.Tint(pin, FefMapPins.Enemy);
                    moved = true;
                }
                // 0.04 is a squared distance, so only moves over 0.2 m shift the pin; smaller
                // jitter causes no redraw request.
                if ((pin.m_pos - kv.Value.transform.position).sqrMagnitude > 0.04f)
                {
                    pin.m_pos = kv.Value.transform.position;
                    moved = true;
                }
            }
            if (moved)
            {
                // Set at most once per refresh, and only when a pin was added, removed or moved.
                map.m_pinUpdateRequired = true;
            }
        }

        private static void Remove(Minimap map, string key)
        {
            // The entry leaves the dictionary before the null check, so null entries are cleared
            // too.
            Minimap.PinData pin = s_pins[key];
            s_pins.Remove(key);
            if (pin == null)
            {
                return;
            }
            FefMapPins.Untint(pin);
            // During Clear with no Minimap instance, the pin is only untinted and forgotten.
            map?.RemovePin(pin);
        }

        public static void Clear()
        {
            // The keys are copied for the same reason as in Tick: Remove edits the dictionary.
            foreach (string k in s_pins.Keys.ToList())
            {
                Remove(Minimap.instance, k);
            }
            s_pins.Clear();
        }
    }
}
