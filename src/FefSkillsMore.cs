/*
 * Adds tabletop-style skill checks to the world. A component on each player acts only for the
 * local one. It runs recall checks on a creature hovered for a second, and it runs Perception
 * checks for hidden caches in the 3×3 zones around the player. Cache spots come from a hash of
 * zone coordinates and world seed, and a global key marks each one found. Treasure chests may be
 * locked, chosen per chest from their ZDO id; Container patches send use through lockpicking or
 * forcing and show the DC. Haggling stores a per-trader price multiplier for the day in player
 * data, and a store patch applies it to copied trade items.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FairyRace
{
    /// Lore on sight (recall checks) and hidden caches found by searching,
    /// passive Perception or True Seeing
    public class FefSkillsWorld : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// Creature under the crosshair; together with _lookStart it requires one second of
        /// continuous hovering before a recall check.
        /// </summary>
        private Character _looking;
        private float _lookStart;
        /// <summary>
        /// Prefab name mapped to the time before which no new recall check is made for that
        /// creature kind.
        /// </summary>
        private readonly Dictionary<string, float> _loreTried = new Dictionary<string, float>();
        /// <summary>
        /// Cache key plus "a" (active search) or "p" (passive) suffix, mapped to the earliest time
        /// that kind of check may run again for that cache.
        /// </summary>
        private readonly Dictionary<string, float> _cacheTried = new Dictionary<string, float>();
        /// <summary>
        /// Throttles the zone scan to once per second, while stillness tracking still runs every
        /// frame.
        /// </summary>
        private float _nextCacheScan;
        private Vector3 _lastPos;
        /// <summary>
        /// Time the player started standing still while crouched, or -1 while moving or standing
        /// up.
        /// </summary>
        private float _stillSince=-1f;

        private void Awake() { _player = GetComponent<Player>(); }

        private void Update()
        {
            // Every Player gets this component, but only the living local player's instance does
            // anything.
            if (_player == null || _player != Player.m_localPlayer || _player.IsDead()) return;
            // Lore and caches are guarded separately, so an exception in one still lets the other
            // run this frame.
            try { UpdateLore(); } catch (Exception e) { Jotunn.Logger.LogWarning("Lore: " + e.Message); }
            try { UpdateCaches(); } catch (Exception e) { Jotunn.Logger.LogWarning("Caches: " + e.Message); }
        }

        private void UpdateLore()
        {
            // A missing config entry counts as enabled.
            if (FefSkills.CreatureLore != null && !FefSkills.CreatureLore.Value) return;
            Character hover = _player.GetHoverCreature();
            // Looking away clears the target, so the one-second hover timer starts over next time.
            if (hover == null || hover.IsPlayer() || hover.GetComponent<FefHireling>() != null) { _looking = null; return; }
            // A new target only starts the timer; the check can happen no earlier than a later
            // frame.
            if (hover != _looking) { _looking = hover; _lookStart = Time.time; return; }
            if (Time.time - _lookStart < 1f) return;

            string prefab = FefCreatures.PrefabOf(hover);
            if (prefab == null || FefSkills.Knows(_player, prefab)) return;
            // The cooldown is written before the roll, so a failed recall waits 600 s. A success
            // stops further checks through Knows.
            if (_loreTried.TryGetValue(prefab, out float next) && Time.time < next) return;
            _loreTried[prefab] = Time.time + 600f;

            var p=FefCreatures.Of(hover);
            Skill sk=FefSkills.LoreSkill(p.Type);
            // CR 4 with a boss gives 10 + RoundToInt(2) + 3 = 15. Unity rounds .5 to even, so CR 5
            // adds 2, not 3.
            int dc=10+Mathf.RoundToInt(p.Cr/2f)+(hover.IsBoss()?3:0);
            if (FefSkills.Check(_player,sk,dc,"Recall lore: "+p.Name,out _))
            {
                FefSkills.Learn(_player, prefab);
                _player.Message(MessageHud.MessageType.Center, FefLoc.L(p.Name+": "+FefCreatures.Summary(p)));
            }
        }

        private void UpdateCaches()
        {
            if (FefSkills.HiddenCaches != null && !FefSkills.HiddenCaches.Value) return;
            if (ZoneSystem.instance == null || ZNetScene.instance == null) return;
            Vector3 pos=_player.transform.position;
            // Moving under 0.1 m since the last frame (squared 0.01) while crouching counts as
            // still. _stillSince keeps the first such moment.
            if ((pos-_lastPos).sqrMagnitude<0.01f && _player.IsCrouching())
            {
                if (_stillSince<0f) _stillSince=Time.time;
            }
            else _stillSince=-1f;
            // Updated every frame before the throttle, so stillness compares consecutive frames
            // rather than scans.
            _lastPos=pos;
            if (Time.time<_nextCacheScan) return;
            _nextCacheScan=Time.time+1f;
            // The neighbouring zones are scanned too, because a cache can sit up to 22 m off its
            // zone centre and True Seeing reaches 30 m.
            Vector2s zone=ZoneSystem.GetZone(pos);
            for (int x=-1;x<=1;x++)
            for (int y=-1;y<=1;y++)
            {
                if (!FefCaches.CacheAt(zone.x+x,zone.y+y,out Vector3 cp,out int dc)) continue;
                // True Seeing widens the range from 12 m to 30 m and reveals the cache without any
                // roll.
                bool see=FefSpellData.BuffOn(_player,FairyAbility.TrueSeeing);
                if (Vector3.Distance(pos,cp)>(see?30f:12f)) continue;
                string key=FefCaches.Key(zone.x+x,zone.y+y);
                // The global key is set by Reveal, so a cache already revealed is skipped for the
                // whole world.
                if (ZoneSystem.instance.GetGlobalKey(key)) continue;
                if (see)
                {
                    FefCaches.Reveal(_player, zone.x + x, zone.y + y, cp);
                    continue;
                }
                // Active search needs more than 2 s of crouched stillness; _stillSince of -1 fails
                // the first test.
                bool searching=_stillSince>0f && Time.time-_stillSince>2f;
                // active search retries every 30 s; passive Perception is
                // answered once per cache
                if (_cacheTried.TryGetValue(key+(searching?"a":"p"),out float t) && Time.time<t) continue;
                bool found=false;
                if (searching)
                {
                    // The 30 s cooldown is set before the roll, so a failed search cannot be
                    // retried each second.
                    _cacheTried[key+"a"]=Time.time+30f;
                    found=FefSkills.Check(_player,Skill.Perception,dc,"Searching the area",out _);
                }
                else
                {
                    // A huge delay makes the passive check happen once per cache for this
                    // component's lifetime; there is no roll, just a comparison.
                    _cacheTried[key+"p"]=Time.time+1e6f;
                    int pp=FefSkills.Passive(_player,Skill.Perception);
                    found=pp>=dc;
                    FefDiceLog.Add("Passive Perception "+pp+" vs hidden cache DC "+dc+(found?" - noticed":" - missed"));
                }
                if (found) FefCaches.Reveal(_player,zone.x+x,zone.y+y,cp);
            }
        }
    }

    /// Each world zone may hold one small cache, stable for the seed and biome appropriate.
    public static class FefCaches
    {
        /// <summary>
        /// Doubles as the world global key, so it must stay unique per zone coordinate pair.
        /// </summary>
        public static string Key(int x,int y) { return "fefcache_"+x+"_"+y; }

        private static int Seed()
        {
            // Falls back to a fixed seed when no world generator exists or the call throws.
            try { return WorldGenerator.instance!=null ? WorldGenerator.instance.GetSeed() : 1234; }
            catch { return 1234; }
        }

        public static bool CacheAt(int zx,int zy,out Vector3 pos,out int dc)
        {
            // Defaults set first so every early false return leaves the out values assigned.
            pos=Vector3.zero; dc=12;
            // Mixes zone coordinates and seed with unchecked wrapping multiplies. The same zone in
            // the same world always yields the same hash.
            int h=unchecked(zx*73856093 ^ zy*19349663 ^ Seed()*83492791);
            h=(h^(h>>13))*1274126177;
            // Abs guards negative remainders; about one zone in three passes.
            if (Mathf.Abs(h%3)!=0) return false;
            Vector3 c=ZoneSystem.GetZonePos(new Vector2s(zx,zy));
            // Bits 4–11 and 12–19 each give 0..255, mapped to an offset of -22..+22 m; 0 gives -22
            // and 255 gives +22.
            float ox=((h>>4)&0xff)/255f*44f-22f;
            float oz=((h>>12)&0xff)/255f*44f-22f;
            pos=c+new Vector3(ox,0,oz);
            float gy=0f;
            // Also rejected when ground height is unknown, under or within 1 m above water level,
            // or inside a player-faction private area. The answer can therefore depend on terrain
            // loading and wards.
            if (!ZoneSystem.instance.GetGroundHeight(pos,out gy)) return false;
            if (gy < ZoneSystem.instance.m_waterLevel + 1f) return false;
            pos.y=gy;
            if (PrivateArea.InsideFactionArea(pos,Character.Faction.Players)) return false;
            dc=FefSkills.BiomeDc(pos);
            return true;
        }

        /// <summary>
        /// Candidate chest prefabs per biome, tried in order; the first one present in ZNetScene is
        /// spawned.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome,string[]> ChestByBiome=new Dictionary<Heightmap.Biome,string[]>
        {
            { Heightmap.Biome.Meadows, new[]{"TreasureChest_meadows","TreasureChest_meadows_buried"} },
            { Heightmap.Biome.BlackForest, new[]{"TreasureChest_blackforest","TreasureChest_forestcrypt"} },
            { Heightmap.Biome.Swamp, new[]{"TreasureChest_swamp","TreasureChest_sunkencrypt"} },
            { Heightmap.Biome.Mountain, new[]{"TreasureChest_mountains","TreasureChest_mountaincave"} },
            { Heightmap.Biome.Plains, new[]{"TreasureChest_plains_stone","TreasureChest_heath"} },
            { Heightmap.Biome.Mistlands, new[]{"TreasureChest_dvergrtown","TreasureChest_dvergr_loose_stone","TreasureChest_plains_stone"} },
            { Heightmap.Biome.AshLands, new[]{"TreasureChest_charredfortress","TreasureChest_plains_stone"} }
        };

        public static void Reveal(Player p,int zx,int zy,Vector3 pos)
        {
            string key=Key(zx,zy);
            // The key is set before spawning, so even the "long gone" branch marks the cache as
            // found for good.
            ZoneSystem.instance.SetGlobalKey(key);
            Heightmap.Biome biome=Heightmap.Biome.Meadows;
            // If the biome lookup throws, Meadows is kept.
            try { biome=Heightmap.FindBiome(pos); }
            catch { }
            GameObject prefab=null;
            if (ChestByBiome.TryGetValue(biome,out string[] options))
                foreach (string o in options)
                {
                    prefab=ZNetScene.instance.GetPrefab(o);
                    if (prefab!=null) break;
                }
            // Covers biomes without an entry and lists whose prefabs are all missing.
            if (prefab==null) prefab=ZNetScene.instance.GetPrefab("TreasureChest_meadows");
            if (prefab==null)
            {
                p.Message(MessageHud.MessageType.Center,FefLoc.L("You find signs of a cache, but it's long gone."));
                return;
            }
            // Spawned 0.1 m above the stored ground height with a random yaw.
            var chest=UnityEngine.Object.Instantiate(prefab,pos+Vector3.up*0.1f,Quaternion.Euler(0,Random.Range(0f,360f),0));
            var nview=chest.GetComponent<ZNetView>();
            if (nview!=null && nview.IsValid()) nview.GetZDO().Set("fef_cache",true);
            FairySpellFx.Column(pos,new Color(1,0.85f,0.4f),1.5f,0.8f);
            p.Message(MessageHud.MessageType.Center,FefLoc.L("You spot a hidden cache!"));
            FairyJournal.Log(p,"Found a hidden cache");
            FefDiceLog.Add("Hidden cache revealed at "+Mathf.RoundToInt(pos.x)+", "+Mathf.RoundToInt(pos.z));
        }
    }

    /// Some treasure chests are locked. Lockpicking to open them quietly, or
    /// Athletics to force them (noisy).
    public static class FefLocks
    {
        /// <summary>
        /// ZDO flag; once set, the chest is never locked again for anyone.
        /// </summary>
        public const string ZUnlocked="fef_unlocked";
        /// <summary>
        /// One cooldown shared by every chest, set after each lockpick or force attempt.
        /// </summary>
        private static float s_nextTry;

        public static bool IsTreasure(Container c)
        {
            // Chests with a Piece are player-built and never count as treasure.
            if (c==null || c.GetComponent<Piece>()!=null) return false;
            string n=Utils.GetPrefabName(c.gameObject);
            return n.StartsWith("TreasureChest",StringComparison.OrdinalIgnoreCase) ||
                   n.StartsWith("loot_chest",StringComparison.OrdinalIgnoreCase);
        }

        /// deterministic per chest so it is stable
        public static bool IsLocked(Container c)
        {
            if (FefSkills.LockedChests != null && !FefSkills.LockedChests.Value) return false;
            if (!IsTreasure(c)) return false;
            var nview=c.m_nview;
            if (nview==null || !nview.IsValid()) return false;
            var zdo=nview.GetZDO();
            if (zdo.GetBool(ZUnlocked,false)) return false;
            int chance=FefSkills.LockedChestChance!=null ? FefSkills.LockedChestChance.Value : 40;
            // A multiplicative hash of the ZDO id XOR the user id, mod 100, picks a stable bucket
            // 0..99. With chance 40, buckets 0–39 are locked.
            return unchecked((uint)(zdo.m_uid.ID*2654435761^(uint)zdo.m_uid.UserID)%100u) < (uint)Mathf.Clamp(chance,0,100);
        }

        /// <summary>
        /// Lock DC is the biome DC plus 2; forcing adds a further 2.
        /// </summary>
        public static int Dc(Container c) { return FefSkills.BiomeDc(c.transform.position)+2; }

        public static void Unlock(Container c)
        {
            var nview=c.m_nview;
            if (nview==null || !nview.IsValid()) return;
            // Ownership is claimed when missing before writing the unlocked flag.
            if (!nview.IsOwner()) nview.ClaimOwnership();
            nview.GetZDO().Set(ZUnlocked,true);
        }

        /// True if the interaction was consumed by the lock
        public static bool TryOpen(Container c,Player p,bool force)
        {
            if (!IsLocked(c)) return false;
            // While the cooldown runs, the attempt is consumed and the remaining seconds are shown
            // rounded up.
            if (Time.time<s_nextTry)
            {
                p.Message(MessageHud.MessageType.Center,FefLoc.L("Wait a moment before trying again (" + Mathf.CeilToInt(s_nextTry - Time.time) + " s)."));
                return true;
            }
            int dc=Dc(c);
            bool ok;
            if (force)
            {
                // forcing makes a racket; DC is higher
                ok=FefSkills.Check(p,Skill.Athletics,dc+2,"Forcing the chest",out _);
                // Every non-player character within 20 m of the chest is alerted, whether the
                // force succeeds or not.
                foreach (var ch in Character.GetAllCharacters())
                {
                    if (ch==null || ch.IsPlayer()) continue;
                    if (Vector3.Distance(ch.transform.position,c.transform.position)<20f)
                    {
                        var ai=ch.GetBaseAI();
                        if (ai!=null) ai.Alert();
                    }
                }
            }
            else
            {
                bool tools=FefSkills.ThievesToolsProficient(p);
                // Proficiency bonus applies only with thieves' tools and is doubled with Sleight
                // of Hand expertise or a Runesmith's Tool Expertise.
                int tb=tools ? FifthEd.ProficiencyBonus(p)*(FefSkills.Expertise(p).Contains(Skill.SleightOfHand)?2:FefRunesmith.ToolMultiplier(p)) : 0;
                // The last argument is -1 when untrained, matching the hover text's disadvantage
                // note.
                ok=FefSkills.AbilityCheck(p,Abil.DEX,tb,dc,"Picking the lock"+(tools?" (thieves' tools)":" (no thieves' tools proficiency)"),out _,tools?0:-1);
            }
            s_nextTry=Time.time+(ok ? 0.2f : 6f); // failure means a wait before the next try
            if (ok)
            {
                Unlock(c);
                p.Message(MessageHud.MessageType.Center,FefLoc.L(force ? "The lock gives way!" : "Click. The lock opens."));
                return false; // let the normal open continue
            }
            p.Message(MessageHud.MessageType.Center,FefLoc.L(force ? "The chest holds firm." : "The lock resists you."));
            return true;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    public static class FefLocks_Interact_Patch
    {
        static bool Prefix(Container __instance,Humanoid character,bool hold,bool alt,ref bool __result,bool __runOriginal)
        {
            // If an earlier prefix already skipped the original, keep skipping it.
            if (!__runOriginal) return false;
            // Hold interactions and anyone but the local player go straight to the normal open.
            if (hold || !(character is Player p) || p!=Player.m_localPlayer) return true;
            try
            {
                if (!FefLocks.IsLocked(__instance)) return true;
                // Shift or the alternate interact chooses forcing over lockpicking.
                bool force=(FefKeys.Held(KeyCode.LeftShift)||FefKeys.Held(KeyCode.RightShift))||alt;
                if (FefLocks.TryOpen(__instance,p,force))
                {
                    // The interaction is reported as handled while the original open is skipped,
                    // so the chest stays shut.
                    __result=true;
                    return false;
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Locked chest: " + e.Message); }
            // Exceptions also end here, so a lock error falls back to opening normally.
            return true;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    public static class FefLocks_Hover_Patch
    {
        static void Postfix(Container __instance,ref string __result)
        {
            try
            {
                // For locked chests the whole hover text is replaced with the DC and both options.
                if (!FefLocks.IsLocked(__instance)) return;
                var p=Player.m_localPlayer;
                int dc=FefLocks.Dc(__instance);
                bool tools=p!=null && FefSkills.ThievesToolsProficient(p);
                __result=FefLoc.L(Localization.instance.Localize(__instance.m_name)+" <color=#ffb040>(locked, DC "+dc+")</color>\n"
                    +"["+"<color=yellow><b>$KEY_Use</b></color>"+"] Pick the lock"+(tools ? " (thieves' tools)" : " (untrained: disadvantage)")+"\n"
                    +"[<color=yellow><b>Shift + $KEY_Use</b></color>] Force it open (Athletics, DC "+(dc+2)+", noisy)");
                // A second Localize pass replaces the $KEY_Use tokens inside the built string.
                // Exceptions leave the original text.
                __result=FefLoc.L(Localization.instance.Localize(__result));
            }
            catch { }
        }
    }

    /// Haggling / shop deals. Clicking the store "Haggle" button opens a Persuasion /
    /// Deception / Intimidation check (FefHaggle.BestSkill) that buys a deal or a
    /// markup for that merchant. The deal lasts until the next day cycle.
    public static class FefHaggle
    {
        private static int Day()
        {
            // Day 0 when the environment manager is not ready.
            return EnvMan.instance!=null ? EnvMan.instance.GetDay() : 0;
        }

        /// <summary>
        /// Parses "trader:day:mult" entries joined by ";" from player data; entries that do not
        /// parse are dropped.
        /// </summary>
        private static Dictionary<string,(int day,float mult)> Read(Player p)
        {
            var d=new Dictionary<string,(int,float)>();
            string raw=CD.Get(p,"fef_haggle","");
            if (string.IsNullOrEmpty(raw)) return d;
            foreach (string part in raw.Split(';'))
            {
                string[] kv=part.Split(':');
                if (kv.Length==3 && int.TryParse(kv[1],out int day) &&
                    float.TryParse(kv[2],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out float mult))
                    d[kv[0]]=(day,mult);
            }
            return d;
        }

        private static void Write(Player p,Dictionary<string,(int day,float mult)> d)
        {
            int day=Day();
            // Only entries from today or yesterday are kept, and multipliers are written with two
            // decimals, e.g. 0.9 becomes "0.90".
            CD.Set(p,"fef_haggle",string.Join(";",System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(d,kv=>kv.Value.day>=day-1),
                kv=>kv.Key+":"+kv.Value.day+":"+kv.Value.mult.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture))));
        }

        public static string TraderId(Trader t)
        {
            // Traders are keyed by prefab name, so all traders of one prefab share one haggle
            // entry.
            return t!=null ? Utils.GetPrefabName(t.gameObject) : "trader";
        }

        public static bool TriedToday(Player p,Trader t)
        {
            return Read(p).TryGetValue(TraderId(t),out var e) && e.day==Day();
        }

        public static float PriceMult(Player p,Trader t)
        {
            if (p==null) return 1f;
            // CHA +3 gives 0.94; Guild Artisan lowers that to 0.84; a 0.8 deal makes 0.672. The
            // result is clamped to 0.6..1.3.
            float m=1f-0.02f*FifthEd.Mod(p,Abil.CHA);
            if (FairyBackgrounds.Get(p)=="GuildArtisan") m-=0.1f;
            var d=Read(p);
            if (d.TryGetValue(TraderId(t),out var e) && e.day==Day()) m*=e.mult;
            return Mathf.Clamp(m,0.6f,1.3f);
        }

        /// best of Persuasion / Deception / Intimidation
        public static Skill BestSkill(Player p)
        {
            // Ties keep array order, so Persuasion wins over Deception, and Deception over
            // Intimidation.
            return System.Linq.Enumerable.First(System.Linq.Enumerable.OrderByDescending(
                new[]{Skill.Persuasion,Skill.Deception,Skill.Intimidation},s=>FefSkills.Bonus(p,s)));
        }

        public static void Haggle(Player p,Trader t)
        {
            if (TriedToday(p,t))
            {
                p.Message(MessageHud.MessageType.Center,FefLoc.L("You've already haggled here today."));
                return;
            }
            Skill best=BestSkill(p);
            // Integer division: a biome DC of 14 gives 12 + 4 = 16.
            int dc=12+FefSkills.BiomeDc(t.transform.position)/3;
            int adv=(FairyDeities.Strength(p,"Forseti")>0 || FairyBackgrounds.Is(p,"Charlatan") ||
                              FeatsExtra.Has(p,FairyFeat.SilverTongue)) ? 1 : 0;
            bool ok=FefSkills.Check(p,best,dc,"Haggling with "+Localization.instance.Localize(t.m_name),out string why,adv);
            int margin=0;
            // The margin is read from the check's explanation text. If the pattern is absent it
            // stays 0, so success gives the 10% deal.
            var m=Regex.Match(why,"= (\\d+) vs DC (\\d+)");
            if (m.Success) margin=int.Parse(m.Groups[1].Value)-int.Parse(m.Groups[2].Value);
            // Beating the DC by 8 or more gives 0.8, any other success 0.9, and failure 1.05.
            float mult=ok ? (margin>=8 ? 0.8f : 0.9f) : 1.05f;
            var d=Read(p);
            // Recorded even on failure, which allows one attempt per trader per day.
            d[TraderId(t)]=(Day(),mult);
            Write(p,d);
            p.Message(MessageHud.MessageType.Center,FefLoc.L(!ok ? "They see through you: prices go up 5% for today."
                : mult<0.85f ? "A fine bargain: 20% off today." : "They grumble but agree: 10% off today."));
            RefreshStore();
        }

        public static void RefreshStore()
        {
            var gui=StoreGui.instance;
            if (gui==null || !StoreGui.IsVisible()) return;
            // FillList is called by reflection to redraw prices; any failure is ignored.
            try { AccessTools.Method(typeof(StoreGui),"FillList").Invoke(gui,null); }
            catch { }
        }
    }

    /// apply the haggle discount/markup to the store stock (copy the TradeItems
    /// so the trader's own definitions stay untouched)
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
    public static class FefHaggle_Prices_Patch
    {
        static void Postfix(Trader __instance,ref List<Trader.TradeItem> __result)
        {
            var p=Player.m_localPlayer;
            if (p==null || __result==null) return;
            float m=FefHaggle.PriceMult(p,__instance);
            // Near-neutral multipliers return the trader's own list untouched.
            if (Mathf.Abs(m-1f)<0.001f) return;
            var list=new List<Trader.TradeItem>(__result.Count);
            foreach (var it in __result)
            {
                // one stable copy per item so the store hover/purchase paths agree
                if (!s_copies.TryGetValue(it,out var copy))
                {
                    // A shallow copy through reflection, so changing the price leaves the trader's
                    // own item alone.
                    copy=(Trader.TradeItem)AccessTools.Method(typeof(object),"MemberwiseClone").Invoke(it,null);
                    s_copies.Add(it,copy);
                }
                // Always computed from the original price, so multipliers never compound; 100 ×
                // 0.84 = 84, and the minimum is 1.
                copy.m_price=Mathf.Max(1,Mathf.RoundToInt(it.m_price*m));
                list.Add(copy);
            }
            __result=list;
        }

        /// <summary>
        /// Keyed weakly by the original item, so copies go away together with their originals.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Trader.TradeItem,Trader.TradeItem> s_copies
            =new System.Runtime.CompilerServices.ConditionalWeakTable<Trader.TradeItem,Trader.TradeItem>();
    }

    /// Adds a "Haggle" action to the shop window while a trader store is open.
    public class FefHaggleGui : MonoBehaviour
    {
        /// <summary>
        /// Reused corner buffer to avoid allocating in every OnGUI call.
        /// </summary>
        private static readonly Vector3[] s_corners=new Vector3[4];
        private static GUIStyle s_btn;

        private void OnGUI()
        {
            var p=Player.m_localPlayer;
            var gui=StoreGui.instance;
            if (p==null || gui==null || !StoreGui.IsVisible() || gui.m_trader==null || gui.m_rootPanel==null) return;
            FefImguiSkin.Use();
            // The style is built once, after the skin is applied.
            if (s_btn==null) s_btn=new GUIStyle(GUI.skin.button){fontSize=15};
            var rt=gui.m_rootPanel.GetComponent<RectTransform>();
            if (rt==null) return;
            rt.GetWorldCorners(s_corners); // world rect edges to mirror into GUI coordinates
            float x=s_corners[0].x;
            // IMGUI measures y from the top, so the bottom-left corner is flipped. The button then
            // sits 6 px below the panel.
            float y=Screen.height-s_corners[0].y;
            // Width is at least 260; the 300 px button is centred within it.
            float w=Mathf.Max(260f,s_corners[2].x-s_corners[0].x);
            bool tried=FefHaggle.TriedToday(p,gui.m_trader);
            Skill best=FefHaggle.BestSkill(p);
            float mult=FefHaggle.PriceMult(p,gui.m_trader);
            string label=tried ? "Prices today: "+Mathf.RoundToInt(mult*100)+"%"
                : "Haggle ("+FefSkills.Name(best)+" "+FifthEd.Signed(FefSkills.Bonus(p,best))+")";
            // After today's attempt the button is disabled and shows the current price percentage
            // instead.
            GUI.enabled=!tried;
            if (GUI.Button(new Rect(x+(w-300)/2f,y+6,300,34),FefLoc.L(label),s_btn)) FefHaggle.Haggle(p,gui.m_trader);
            GUI.enabled=true;
        }
    }

    /// lore target line: monster name plus CR/type/weakness once recalled
    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.ShowHud))]
    public static class FefLore_Hud_Patch
    {
        /// <summary>
        /// Cached per character so the extra text and the HUD name string are not rebuilt every
        /// frame.
        /// </summary>
        private class Seen
        {
            public string Prefab;
            public string Extra;
            public string Base, Want;
        }
        /// <summary>
        /// Keyed by Unity instance id and cleared entirely once it holds more than 512 entries.
        /// </summary>
        private static readonly Dictionary<int, Seen> s_seen = new Dictionary<int, Seen>();

        static void Postfix(EnemyHud __instance,Character c)
        {
            var p=Player.m_localPlayer;
            if (p==null || c==null || c.IsPlayer() || __instance.m_huds==null) return;
            if (!__instance.m_huds.TryGetValue(c,out var hd) || hd.m_name==null) return;
            int id=c.GetInstanceID();
            if (!s_seen.TryGetValue(id,out Seen s))
            {
                if (s_seen.Count>512) s_seen.Clear();
                s_seen[id]=s=new Seen{Prefab=FefCreatures.PrefabOf(c)};
            }
            string base_=s.Prefab;
            // Nothing is added until the player has recalled this prefab, though the cache entry
            // already exists.
            if (!FefSkills.Knows(p,base_)) return;
            if (s.Extra==null)
            {
                var pr=FefCreatures.Of(c);
                string e="CR "+pr.CrText+" "+pr.TypeText;
                // Only the first two vulnerabilities are named.
                if (pr.Vuln.Count>0)
                    e+=" - weak: "+string.Join(", ",System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Take(pr.Vuln,2),FefDamage.Name));
                s.Extra=e;
            }
            // rewrite only when the hover name changed (the HUD resets it often)
            string eb=c.GetHoverName();
            if (s.Want==null || eb!=s.Base)
            {
                s.Base=eb;
                s.Want=eb+"\n<size=60%><color=#d8c9a0>"+s.Extra+"</color></size>";
            }
            string want=s.Want;
            // The text is assigned only when it differs, to avoid dirtying the UI text every
            // frame.
            if (hd.m_name.text!=FefLoc.L(want)) hd.m_name.text=FefLoc.L(want);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    public static class Player_Awake_FefSkills_Patch
    {
        static void Postfix(Player __instance)
        {
            // Each component is added only if missing, so repeated Awake calls do not stack
            // duplicates.
            if (__instance.GetComponent<FefSkillsWorld>()==null) __instance.gameObject.AddComponent<FefSkillsWorld>();
            if (__instance.GetComponent<FefHaggleGui>()==null) __instance.gameObject.AddComponent<FefHaggleGui>();
        }
    }
}
