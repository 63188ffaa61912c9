/*
 * A tavern brawl is run by the client that starts it. That client spawns two to four unarmed
 * companion bodies around an NPC, sets them on the starting player, checks both sides every tick,
 * and pays the pot when the regulars are all down. s_realm marks a brawl as active on this peer,
 * whether it started here or another peer reported it through Remote. While s_realm is set, Soften
 * scales down hits involving brawlers and stops players at 1 health. After a result the bodies
 * stay for six seconds; then this peer removes the ones it owns and announces the end.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The tavern brawl: the regulars around a table square up against the party.
    /// Fists only, nobody dies, and the last ones standing win the pot.
    /// </summary>
    public static class FefBrawl
    {
        /// <summary>
        /// Bodies spawned by this client. The list is empty on peers that only heard about the
        /// brawl, so their Tick does nothing.
        /// </summary>
        private static readonly List<Character> s_brawlers = new List<Character>();
        /// <summary>
        /// Realm key of the brawl. Null means no brawl, and it is the only thing Active and Soften
        /// check.
        /// </summary>
        private static string s_realm;
        private static float s_started;
        /// <summary>
        /// Zero while fighting. Once a result is in, it holds the time after which the bodies are
        /// removed.
        /// </summary>
        private static float s_endAt;

        /// <summary>§73 - who won the last brawl this client ran.</summary>
        public static string LastResult = "";

        public static bool Active => s_realm != null;
        public static bool InBrawl(Character c)
        {
            return s_realm != null && c != null && FefRealm.InstanceAt(c.transform.position)?.Key == s_realm;
        }
        public static bool IsBrawler(Character c)
        {
            FefHireling h = c != null ? c.GetComponent<FefHireling>() : null;
            return h != null && h.IsBrawler;
        }

        /// <summary>Start the tavern fight. Fists only, nobody dies, last one standing wins the pot.</summary>
        public static string Start(FefRealmNpc npc, Player p, string realm)
        {
            if (Active)
            {
                return "\"One brawl at a time!\"";
            }
            if (!FefHire.Ready)
            {
                return "\"Not tonight, friend.\" (companion bodies aren't available)";
            }
            // One regular for each living player in the realm, plus one, clamped to 2..4. A lone
            // player gets 2, and five players give 6, which is clamped to 4.
            int count = Mathf.Clamp(Player.GetAllPlayers().Count(x => x != null && !x.IsDead() && FefRealm.InstanceAt(x.transform.position)?.Key == realm) + 1, 2, 4);
            s_brawlers.Clear();
            string[] classes = {"Fighter", "Barbarian", "Monk"};
            for (int i = 0; i < count; i++)
            {
                // Bodies are spaced evenly on a circle of radius 2.5 around the NPC and raised by
                // 0.3. With 3 bodies they stand at 0, 120 and 240 degrees.
                Vector3 pos = npc.transform.position + (Quaternion.Euler(0, i * 360f / count, 0) * Vector3.forward) * 2.5f + Vector3.up * 0.3f;
                HireSpec spec = new HireSpec
                {
                    Name = i == 0 ? npc.Npc.Name : RandomName(i),
                    Race = "Human", Class = classes[i % classes.Length], Female = UnityEngine.Random.value < 0.3f
                };
                // A failed spawn is skipped, so fewer bodies than count may fight.
                Character c = FefHire.Spawn(p, spec, pos, pos);
                if (c == null)
                {
                    continue;
                }
                ZNetView nv = c.m_nview;
                if (nv != null && nv.IsValid())
                {
                    // The flag is stored on the body's ZDO, so it travels with the networked
                    // object.
                    nv.GetZDO().Set(FefHire.ZBrawler, true);
                    nv.GetZDO().Set(FefHire.ZOwner, 0L);   // nobody's - nobody can tell it to stand down halfway
                }
                if (c is Humanoid h)
                {
                    h.UnequipAllItems();
                    // ToList copies the item list so items can be removed while looping. Weapons
                    // and shields are removed; other gear stays in the inventory, unequipped.
                    foreach (ItemDrop.ItemData it in h.GetInventory().GetAllItems().ToList())
                    {
                        if (it.IsWeapon() || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                        {
                            h.GetInventory().RemoveItem(it);
                        }
                    }  // fists only
                }
                c.SetHealth(c.GetMaxHealth());
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    ai.SetFollowTarget(null);
                    // Each body stops following and targets the player who started the fight.
                    ai.m_targetCreature = p;
                    try
                    {
                        ai.SetAlerted(true);
                    }
                    catch
                    {
                    }
                }
                s_brawlers.Add(c);
            }
            // If nothing spawned, no state is set and no brawl starts.
            if (s_brawlers.Count == 0)
            {
                return "\"Bah, nobody's up for it.\"";
            }
            s_realm = realm;
            s_started = Time.time;
            s_endAt = 0;
            // Everyone else sees the fight too.
            FefCombatPlus.Send("brawl|" + realm + "|1");
            FefCampaign.Log("BRAWL", p.GetPlayerName() + " starts a tavern brawl in " + npc.Realm.Name + ".");
            return "\"You want a fight? You've got one!\" Chairs scrape back as " + s_brawlers.Count + " regulars roll up their sleeves. (Fists only - nobody dies; the last ones standing win.)";
        }
        private static string RandomName(int i)
        {
            // The index is offset by a random 0..4, so any of the five names can come up and two
            // regulars can share a name.
            return new[] {"Big Ulf", "Sigrun Ironjaw", "Torvald the Loud", "Mad Hilde", "Bjarke Nine-Teeth"}[(i + UnityEngine.Random.Range(0, 5)) % 5];
        }

        /// <summary>§73 - the brawl as another peer reports it.</summary>
        public static void Remote(string realm, bool on)
        {
            // Turning off always clears the brawl, even one started here. Turning on never
            // overwrites a realm that is already set.
            if (!on)
            {
                s_realm = null;
            }
            else if (s_realm == null)
            {
                s_realm = realm;
            }
        }

        public static void Tick()
        {
            if (s_realm == null || s_brawlers.Count == 0)
            {
                return;
            }
            // Cleanup phase: wait for s_endAt, then destroy only the bodies this peer owns and
            // announce the end with no realm.
            if (s_endAt > 0)
            {
                if (Time.time < s_endAt)
                {
                    return;
                }
                foreach (Character c in s_brawlers)
                {
                    if (c != null)
                    {
                        ZNetView nv = c.m_nview;
                        if (nv != null && nv.IsValid() && nv.IsOwner())
                        {
                            nv.Destroy();
                        }
                    }
                }
                s_brawlers.Clear();
                s_realm = null;
                FefCombatPlus.Send("brawl|-|0");
                return;
            }
            // A brawler counts as standing only if it is alive and not Downed. One without a
            // FefHireling counts as down through the ?? true.
            bool anyAlive = s_brawlers.Any(b => b != null && !b.IsDead() && !(b.GetComponent<FefHireling>()?.Downed ?? true));
            // The party is standing while any player in the brawl's realm instance is alive,
            // conscious and not downed.
            bool playerAlive = Player.GetAllPlayers().Where(x => x != null && FefRealm.InstanceAt(x.transform.position)?.Key == s_realm).ToList().Any(x => !x.IsDead() && !FefCond.Has(x, Cond.Unconscious) && !FifthEdDowned.IsDowned(x));
            if (!anyAlive || !playerAlive || Time.time - s_started > 300)
            {
                // The party wins only when every regular is down and a player still stands.
                // Reaching 300 seconds with both sides up counts as a loss.
                bool won = !anyAlive && playerAlive;
                // Example: three regulars make a pot of 45 coins, paid only to this client's local
                // player.
                int reward = 15 * s_brawlers.Count;
                Player me = Player.m_localPlayer;
                if (won && me != null)
                {
                    FefGames.GiveCoins(me, reward);
                }
                LastResult = won ? "won" : "lost";
                // And everyone in the party, with the result attached.
                FefRealmPlus.Send("brawl|" + s_realm + "|" + (won ? 1 : 0));
                FefCampaign.Log("BRAWL", won ? "The party wins the brawl and the pot (" + reward + " coins)." : "The regulars win the brawl.");
                if (me != null)
                {
                    me.Message(MessageHud.MessageType.Center, FefLoc.L(won ? "You win the brawl! The pot is yours (" + reward + " coins)." : "The regulars win the brawl. Somebody helps you up."));
                }
                foreach (Character c in s_brawlers)
                {
                    if (c != null && Chat.instance != null)
                    {
                        try
                        {
                            Chat.instance.SetNpcText(c.gameObject, Vector3.up * 2.2f, 15, 6, "", FefLoc.L(won ? "Ha! Good fight. Next round's on me." : "Get up, get up - no hard feelings!"), false);
                        }
                        catch
                        {
                        }
                    }
                }
                // s_realm stays set during these six seconds, so Soften keeps working until
                // cleanup.
                s_endAt = Time.time + 6;
            }
        }

        /// <summary>Brawl rules: fists only and nobody dies - knock people out instead.</summary>
        public static void Soften(Character victim, HitData hit)
        {
            if (s_realm == null || victim == null || hit == null)
            {
                return;
            }
            Character attacker = hit.GetAttacker();
            // Only hits where a brawler is the victim or the attacker are changed.
            if (!IsBrawler(victim) && !IsBrawler(attacker))
            {
                return;
            }
            // Damage is cut to 35 percent, so a hit of 40 becomes 14.
            hit.m_damage.Modify(0.35f);
            // Only players are capped here; brawlers take the full softened damage.
            if (victim is Player pl && hit.GetTotalDamage() >= pl.GetHealth() - 1)
            {
                // Rescales the hit so it leaves the player at 1 health. With 10 health and a 14
                // hit the factor is 9/14, so 9 damage lands. The 0.01 floor keeps the divisor
                // above zero.
                hit.m_damage.Modify(Mathf.Max(0, pl.GetHealth() - 1) / Mathf.Max(0.01f, hit.GetTotalDamage()));
                // Unconscious is applied with a duration argument of 8, which takes the player out
                // of the playerAlive check in Tick.
                FefCond.Apply(pl, Cond.Unconscious, 8);
                pl.Message(MessageHud.MessageType.Center, FefLoc.L("Knocked out cold!"));
            }
        }
    }
}
