using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace FairyRace
{
    /// <summary>The Transmuter's Stone. A School of Change wizard (level 6) makes a real item,
    /// an enchanted crystal. Whoever carries it gets one benefit at a time (darkvision, +10% speed,
    /// CON saves, or one resistance). The wizard can shift which benefit it gives, and uses it up
    /// for the Master Transmuter capstones. The stone is bound to one maker, and the maker's
    /// current serial is registered in CD. Making a new stone retires the old one (the registered
    /// id moves on).</summary>
    public static class FefTransmuter
    {
        public const string StonePrefab = "FEF_TransmutersStone";
        public const string BenefitKey = "fef_stone";      // visible: "darkvision" / "speed" / "con" / a damage type
        public const string ByKey = "fef_stone_by";        // visible: maker's player id
        public const string SerialKey = "fef_stone_n";     // visible: the maker's serial number of this stone
        public const string CurrentKey = "fef_stone_cur";  // CD (cheat-proof): the serial of the active stone
        public const string CounterKey = "fef_stone_serial"; // CD: how many stones this wizard has made
        public const string MajorKey = "fef_major";        // CD: the next Minor cast is permanent, x5
        public const int StoneLevel = 6;
        public const int ShapeLevel = 10;
        public const int ShapeSlot = 4;      // spell slot use for Shapechanger after the free short-rest charge
        public const float ShapeEitr = 50f;

        // config (Configuration Manager; admin only). The item itself is on by default;
        // the old always-on behaviour is what you turn this off for.
        public static BepInEx.Configuration.ConfigEntry<bool> StoneItem;

        public static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            // Admin-only config. Turning it off switches to LegacyAlwaysOn and hides the stone and
            // Master Transmuter features.
            StoneItem = cfg.Bind("3 Items", "TransmutersStoneItem", true,
                FairyRacePlugin.AdminOnly("School of Change wizards (level 6) make a real Transmuter's Stone that gives "
                    + "its carrier one benefit (darkvision, speed, CON saves or one resistance). Off = the old always-on "
                    + "version: +10% speed, darkvision and half poison damage while the subclass is active, no stone."));
        }

        /// <summary>Readable text for a stone benefit.</summary>
        public static string BenefitName(string b)
        {
            switch (b)
            {
                case "darkvision": return "darkvision";
                case "speed": return "+10% speed";
                case "con": return "proficiency in Constitution saves";
                case "acid":
                case "cold":
                case "fire":
                case "lightning":
                case "thunder":
                    return "resistance to " + b + " damage";
                // Unknown benefits are shown as their raw key, and a null benefit as "nothing".
                default: return b ?? "nothing";
            }
        }

        // ---------------------------------------------------------------- gating

        /// <summary>A School of Change wizard.</summary>
        public static bool IsTransmuter(Player p)
            => p != null && PlayerClass.Get(p) == "Wizard" && Subclass.Get(p) == "Transmutation";

        /// <summary>Transmuter with the stone off: the old behaviour - +10% speed,
        /// darkvision and half poison damage while active.</summary>
        public static bool LegacyAlwaysOn(Player p)
            => (StoneItem == null || !StoneItem.Value) && IsTransmuter(p);

        /// <summary>A Transmuter of Shapechanger level.</summary>
        public static bool ShapechangerHolds(Player p)
            => IsTransmuter(p) && PlayerLevel.Level(p) >= ShapeLevel;
        
        /// <summary>
        /// Cache for Benefit. It belongs to the local player only, and Recheck clears it by
        /// resetting the time to 0.
        /// </summary>
        static float s_checkAt;
        static string s_benefit;

        /// <summary>Registers the stone item and its text.</summary>
        public static void Register(Dictionary<string, string> loc)
        {
            // cloned from the vanilla "Crystal"
            var cfg = new ItemConfig { Name = "$fef_item_transmutersstone", Description = "$fef_item_transmutersstone_desc",
                Enabled = false }; // bench item only: no recipe
            // Cloned from the "Crystal" prefab. The fields below override its item type, stack
            // size, weight and value.
            var item = new CustomItem(StonePrefab, "Crystal", cfg);
            var sh = item.ItemDrop.m_itemData.m_shared;
            sh.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            // A stack size of 1 keeps each stone's custom data (benefit, maker, serial) on its own
            // item.
            sh.m_maxStackSize = 1;
            sh.m_weight = 0.5f;
            sh.m_value = 0;
            sh.m_teleportable = true;
            ItemManager.Instance.AddItem(item);
            loc["fef_item_transmutersstone"] = "Transmuter's Stone";
            loc["fef_item_transmutersstone_desc"] = "A School of Change wizard's stone. Whoever carries it gains its benefit (shown when you pick it up and on the wizard's Features tab). The wizard can shift it to another benefit, and uses it up for Master Transmuter. A newer stone by the same wizard makes this one inert.";
        }
        
        // ------------------------------------------------------- the made item

        public static bool IsStone(ItemDrop.ItemData it)
            => it?.m_dropPrefab != null && it.m_dropPrefab.name == StonePrefab;

        /// <summary>Still the maker's registered stone (not retired by a newer stone); a stone
        /// whose maker is not present counts as valid.</summary>
        public static bool Valid(ItemDrop.ItemData it)
        {
            if (!IsStone(it)) return false;
            // A stone without a parsable maker id is never valid, even though the maker-absent
            // case below is.
            if (!it.m_customData.TryGetValue(ByKey, out string byS) || !long.TryParse(byS, out long by)) return false;
            it.m_customData.TryGetValue(SerialKey, out var ser);
            var maker = Player.GetAllPlayers().FirstOrDefault(o => o != null && o.GetPlayerID() == by);
            // A maker who is not among the present players cannot be checked, so their stone keeps
            // working.
            if (maker == null) return true; // maker gone (dropped on death): the benefit waits for them
            // The local maker's own CD value is read directly; any other maker's value can only be
            // seen through the mirror that their own Tick publishes. So a remote stone's validity
            // trails the maker's last mirror update.
            var cur = maker == Player.m_localPlayer ? CD.Get(maker, CurrentKey, "")
                                                    : CD.ReadMirror(maker, CurrentKey);
            // An empty or missing registered serial counts as valid, so every stone of that maker
            // passes until a serial is registered again.
            return string.IsNullOrEmpty(cur) || cur == ser;
        }

        /// <summary>What the local bearer's valid stone gives; null for none, or when the
        /// item is switched off.</summary>
        public static string Benefit(Player p)
        {
            // Only the local player is scanned, because s_benefit and s_checkAt hold a single
            // player's result. Any other player gets null here.
            if (p == null || p != Player.m_localPlayer || StoneItem == null || !StoneItem.Value) return null;
            // The result is cached for one second and shared by every caller, so a shift or a
            // pickup shows up only after the cache expires or Recheck runs.
            if (Time.time < s_checkAt) return s_benefit;
            s_checkAt = Time.time + 1f; // pickups are rare; no need to rescan every frame
            s_benefit = null;
            var inv = p.GetInventory();
            if (inv != null)
                foreach (var it in inv.GetAllItems())
                    if (IsStone(it) && Valid(it) && it.m_customData.TryGetValue(BenefitKey, out var b)) { s_benefit = b; break; }
            return s_benefit;
        }

        /// <summary>Call right after changing the held stone (make/shift) so the hold notices.</summary>
        public static void Recheck() => s_checkAt = 0;

        /// <summary>The carrier's own current stone: made by them and carrying the registered
        /// serial.</summary>
        public static ItemDrop.ItemData OwnStone(Player p)
        {
            var inv = p?.GetInventory(); if (inv == null) return null;
            string cur = CD.Get(p, CurrentKey, ""), me = p.GetPlayerID().ToString();
            // Matches both the maker id and the current serial, so a retired stone of the same
            // wizard is never treated as their own.
            return inv.GetAllItems().FirstOrDefault(it => IsStone(it)
                && it.m_customData.TryGetValue(ByKey, out var by) && by == me
                && it.m_customData.TryGetValue(SerialKey, out var sn) && sn == cur);
        }

        // --------------------------------------------------------- the benefits

        public static readonly string[] Benefits = { "darkvision", "speed", "con", "acid", "cold", "fire", "lightning", "thunder" };

        /// <summary>+10% speed while carrying the 'speed' stone, or with the old always-on
        /// behaviour.</summary>
        public static float SpeedBonus(Player p)
            => (Benefit(p) == "speed" || LegacyAlwaysOn(p)) ? 0.1f : 0f;

        /// <summary>Darkvision while carrying the 'darkvision' stone.</summary>
        public static bool Darkvision(Player p) => Benefit(p) == "darkvision" || LegacyAlwaysOn(p);

        /// <summary>+PB to CON saves with the 'con' stone while the wizard is not already
        /// proficient there (the stone stands in for proficiency).</summary>
        public static int SaveBonus(Player p, Abil a)
        {
            if (a != Abil.CON || Benefit(p) != "con") return 0;
            // Adds the proficiency bonus only when the class lacks CON save proficiency, so
            // proficiency is never counted twice.
            return FifthEd.SaveProficiencies(PlayerClass.Get(p)).Contains(Abil.CON) ? 0 : FifthEd.ProficiencyBonus(p);
        }

        /// <summary>Halves damage of the bonded type while carrying a damage-type stone. Acid
        /// and thunder only count when the hit is tagged with that type.</summary>
        public static void Resist(Player p, HitData hit)
        {
            string b = Benefit(p);
            if (b == null) return;
            var tag = FefDamage.TagOf(hit);
            // Each stone resists exactly one channel. The early returns make sure only one
            // multiplier applies.
            if (b == "cold")       { hit.m_damage.m_frost *= 0.5f; return; }
            if (b == "fire")       { hit.m_damage.m_fire *= 0.5f; return; }
            if (b == "lightning")  { hit.m_damage.m_lightning *= 0.5f; return; }
            // Acid damage is carried in the poison channel, so it is halved only when the hit is
            // tagged Acid. Plain poison stays unchanged.
            if (b == "acid")       { if (tag == Dmg5.Acid) hit.m_damage.m_poison *= 0.5f; return; }
            // Thunder is carried as blunt. Only blunt tagged Thunder is halved, so ordinary blunt
            // hits are untouched.
            if (b == "thunder")    { if (tag == Dmg5.Thunder) hit.m_damage.m_blunt *= 0.5f; return; }
        }

        // ------------------------------------------------------------ feature tick

        /// <summary>Per-second upkeep: the darkvision buff and the mirrored current stone id.</summary>
        public static void Tick(Player p)
        {
            // A 2.5 s buff refreshed every one-second tick, so it stays up while the benefit lasts
            // and lapses shortly after it ends.
            if (Darkvision(p)) FefBuffs.Add(p, FairyAbility.Darkvision.ToString(), 2.5f);
            string cur = CD.Get(p, CurrentKey, null);
            // Writes the mirror only when it differs from CD. This avoids a network write every
            // tick and repairs a mirror that has fallen out of step.
            if (cur != null && CD.ReadMirror(p, CurrentKey) != cur) CD.Mirror(p, CurrentKey, cur);
        }

        // ----------------------------------------------------------- feature list

        /// <summary>Transmuter features on the wizard's own list: the stone (level 6),
        /// Shapechanger (level 10), then the Master Transmuter options.</summary>
        public static void AddFeatures(Player p, List<FefClassFeatures.Feature> r)
        {
            if (!IsTransmuter(p)) return;
            int lvl = PlayerLevel.Level(p);
            if (lvl >= StoneLevel && StoneItem != null && StoneItem.Value)
            {
                var own = OwnStone(p);
                string b = own != null && own.m_customData.TryGetValue(BenefitKey, out var bb) ? bb : null;
                r.Add(new FefClassFeatures.Feature { Id = "TransmutersStone", Name = "Transmuter's Stone",
                    Text = own != null
                        ? "Your stone grants " + BenefitName(b) + ". Use this to shift it to the next benefit."
                        : "At a workbench, forge or galdr table: make a stone that gives its carrier darkvision, +10% speed, CON save proficiency or one resistance (acid, cold, fire, lightning, thunder). Once per long rest; a new one makes the old one inert.",
                    Use = UseStone });
            }
            if (lvl >= ShapeLevel)
                r.Add(new FefClassFeatures.Feature { Id = "Shapechanger", Name = "Shapechanger",
                    Text = "Polymorph yourself into a beast you've seen (the Wild Shape forms, a druid's level limits). Free once per short rest, then a 4th-level slot. Use again to change back.",
                    Use = UseShapechanger });
            // The Master options require the stone item to be on, since every one of them consumes
            // the stone.
            if (lvl >= MasterLevel && StoneItem != null && StoneItem.Value)
            {
                r.Add(new FefClassFeatures.Feature { Id = "MT_Major", Name = "Master Transmuter: Major Transformation",
                    Text = "Your next Minor Alchemy is permanent and can change up to five times as much. Uses up your Transmuter's Stone (carry it); once per long rest.",
                    Use = pl => Master(pl, "major") });
                r.Add(new FefClassFeatures.Feature { Id = "MT_Panacea", Name = "Master Transmuter: Panacea",
                    Text = "You or the ally in front of you is healed fully and freed of curses, diseases and poison. Uses up your Transmuter's Stone (carry it); once per long rest.",
                    Use = pl => Master(pl, "panacea") });
                r.Add(new FefClassFeatures.Feature { Id = "MT_Life", Name = "Master Transmuter: Restore Life",
                    Text = "Raise Dead without the diamond: a Downed ally next to you, or a friend's fresh tombstone. Uses up your Transmuter's Stone (carry it); once per long rest.",
                    Use = pl => Master(pl, "life") });
                r.Add(new FefClassFeatures.Feature { Id = "MT_Youth", Name = "Master Transmuter: Restore Youth",
                    Text = "You or the ally in front of you looks years younger, and it lifts exhaustion. Uses up your Transmuter's Stone (carry it); once per long rest.",
                    Use = pl => Master(pl, "youth") });
            }
        }
        // ------------------------------------------------------- Transmuter's Stone

        /// <summary>Make a stone (once per long rest, near a workbench, forge or galdr table)
        /// or, with one in hand, shift its benefit to the next one. Nothing is spent when
        /// there is no station or no room in the pack.</summary>
        public static bool UseStone(Player p)
        {
            var own = OwnStone(p);
            if (own != null)
            {
                own.m_customData.TryGetValue(BenefitKey, out var b);
                int at = Array.IndexOf(Benefits, b);
                // Wraps forward through Benefits. IndexOf gives -1 for a missing or unknown
                // benefit, so that stone lands on index 0 ("darkvision"); "thunder" at index 7
                // gives (7 + 1 + 8) % 8 = 0, back to "darkvision". Adding Length first keeps the
                // operand non-negative.
                string nxt = Benefits[(at + 1 + Benefits.Length) % Benefits.Length];
                own.m_customData[BenefitKey] = nxt;
                Recheck();
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Transmuter's Stone: " + BenefitName(nxt)));
                return true;
            }
            if (!FefMinorAlchemy.NearStation(p))
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Making a Transmuter's Stone needs a workbench, forge or galdr table nearby."));
                return false;
            }
            var inv = p.GetInventory();
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(StonePrefab) : null;
            if (inv == null || prefab == null) return false;
            if (!inv.CanAddItem(prefab, 1))
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("No room in your pack for the stone."));
                return false;
            }
            // The long-rest resource is spent only after the station, prefab and room checks pass.
            // A refusal therefore costs nothing.
            if (!FifthEd.TrySpendResource(p, "TransmutersStone", 1, false)) return false;
            // The free-space check above makes the later AddItem failure unlikely, but MakeStone
            // still reports it and returns null. The resource is already spent by then.
            return MakeStone(p, "darkvision") != null; // first stone starts on darkvision; shift on use
        }

        /// <summary>The maker's signature: a per-caster serial counter, the item's maker and
        /// serial (visible on the item), and the current serial in CD - everyone else's
        /// not-current stones are inert, and the maker's carried items are thinned to this one.</summary>
        public static ItemDrop.ItemData MakeStone(Player p, string benefit)
        {
            var inv = p.GetInventory();
            // The counter is read and incremented here but written back only after AddItem
            // succeeds. A full pack therefore burns no serial.
            int nxt = CD.GetInt(p, CounterKey) + 1;
            string serial = nxt.ToString();
            var it = inv.AddItem(StonePrefab, 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            if (it == null)
            {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("No room in your pack for the stone."));
                return null;
            }
            CD.Set(p, CounterKey, serial);
            // The counter and the current serial move together. Every older stone of this maker
            // stops matching CurrentKey, and so turns inert.
            CD.Set(p, CurrentKey, serial);
            // Mirrored immediately so other clients see the new serial without waiting for the
            // next Tick.
            CD.Mirror(p, CurrentKey, serial);
            it.m_customData[BenefitKey] = benefit;
            it.m_customData[ByKey] = p.GetPlayerID().ToString();
            it.m_customData[SerialKey] = serial;
            // ToList snapshots the matches, because items are removed from the inventory while
            // iterating. Matching is by maker only, so any older stone this wizard carries is
            // removed, whatever its serial.
            foreach (var old in inv.GetAllItems().Where(x => x != it && IsStone(x)
                && x.m_customData.TryGetValue(ByKey, out var by) && by == p.GetPlayerID().ToString()).ToList())
                inv.RemoveItem(old); // a wizard only carries the one they last made
            Recheck();
            FefVisuals.Burst(p.transform.position + Vector3.up, Dmg5.Force, 1.5f, true);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("You make a Transmuter's Stone: " + BenefitName(benefit) + ". Use the feature again to change the benefit."));
            FairyJournal.Log(p, "Made a Transmuter's Stone");
            return it;
        }
        
        // ------------------------------------------------------- Shapechanger

        /// <summary>Turn into a beast you've seen through the shape picker, which pays on
        /// selection (free once per short rest, then a 4th-level slot). Use again to change
        /// back.</summary>
        public static bool UseShapechanger(Player p)
        {
            // An active wild form is exited instead of opening the picker, so using the feature
            // again changes back rather than nesting forms.
            var wsv = p.GetComponent<WildShapeVisual>(); // the wild form doesn't nest a polymorph
            if (wsv != null && wsv.Active)
            {
                wsv.Exit();
                p.Message(MessageHud.MessageType.Center, FefLoc.L("You return to your own shape."));
                return true;
            }
            var fcs = p.GetComponent<FairyClassState>();
            if (fcs == null) return false;
            fcs.OpenShapePicker(PayShapechange);
            // Returns false because nothing is spent yet. PayShapechange runs only when a form is
            // chosen in the picker.
            return false; // the picker pays on [select], and spends nothing if it's cancelled
        }

        /// <summary>Shapechanger's entry cost: the once-per-short-rest free charge, else a 4th-level slot.</summary>
        public static bool PayShapechange(Player p, string form)
        {
            // The free short-rest charge is tried first, and a 4th-level slot is used only once
            // that charge is gone.
            if (FifthEd.TrySpendResource(p, "Shapechanger", 1, true)) return true;
            if (FifthEd.TrySpendSlot(p, ShapeSlot, out _)) return true;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Shapechanger: your free use is spent (a short rest brings it back). " + FifthEd.NoSlotMessage(p, ShapeSlot)));
            return false;
        }

        // ---------------------------------------------------- Master Transmuter

        public static string LastMaster;

        /// <summary>The Master Transmuter level.</summary>
        public static int MasterLevel => PlayerLevel.Phb(14);

        public static Player AllyInFrontOrSelf(Player p, float range)
        {
            Player best = null;
            float bd = range;
            foreach (var o in Player.GetAllPlayers())
            {
                if (o == null || o == p || o.IsDead()) continue;
                var d = o.transform.position - p.transform.position;
                if (d.magnitude > bd) continue;
                // A dot product of at least 0.4 keeps players within about 66 degrees of the
                // facing direction. Since bd shrinks to each accepted distance, the nearest such
                // player within range wins.
                if (Vector3.Dot(d.normalized, p.transform.forward) < 0.4f) continue;
                best = o; bd = d.magnitude;
            }
            // Dead players and the caster are skipped. With no one in front inside the range, the
            // effect falls back to the caster.
            return best ?? p;
        }

        /// <summary>Consume the carried stone, then run the chosen capstone. Returns false with
        /// nothing spent and no stone used when the stone or a target is missing.</summary>
        public static bool Master(Player p, string what)
        {
            var stone = OwnStone(p);
            if (stone == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L("Master Transmuter uses up your Transmuter's Stone - carry it.")); return false; }
            Player ally = null;
            FefRevive.Fallen fallen = null;
            // Restore Life prefers a Downed player within 3.5 m. It looks for a tombstone only
            // when there is none, and the FindFallen reason is shown when that also fails.
            if (what == "life")
            {
                foreach (var o in Player.GetAllPlayers())
                    if (o != null && o != p
                        && Vector3.Distance(o.transform.position, p.transform.position) <= 3.5f
                        && FifthEdDowned.SharedState(o) > 0) { ally = o; break; }
                string why = null;
                if (ally == null) fallen = FefRevive.FindFallen(p, FairyAbility.RaiseDead, out why);
                if (ally == null && fallen == null)
                { p.Message(MessageHud.MessageType.Center, FefLoc.L(why ?? "No downed ally or fresh tombstone close enough.")); return false; }
            }
            // Every target check runs before this spend and before the stone is removed. A missing
            // stone or a missing revive target therefore consumes neither.
            if (!FifthEd.TrySpendResource(p, "MasterTransmuter", 1, false)) return false;
            p.GetInventory().RemoveItem(stone);
            // The registered serial is cleared in CD and blanked in the mirror. Recheck drops the
            // cached benefit at once, so nothing is granted from the removed stone.
            CD.Set(p, CurrentKey, null); CD.Mirror(p, CurrentKey, ""); Recheck(); // its capstones are spent with it
            switch (what)
            {
                case "major":
                    FefMinorAlchemy.SetMajor(p, true);
                    LastMaster = "Major Transformation: your next Minor Alchemy is permanent and can change up to "
                        + FefMinorAlchemy.MaxCast(p) + " units.";
                    break;
                case "panacea":
                    var panCarrier = AllyInFrontOrSelf(p, 6f);
                    // Heals at least 20 even when max health is lower. Otherwise the amount is the
                    // full max health.
                    panCarrier.Heal(Mathf.Max(20f, panCarrier.GetMaxHealth()), true);
                    FefSpellData.SendBuff(panCarrier, FairyAbility.GreaterRestoration, 1f);
                    FefSpellData.SendBuff(panCarrier, FairyAbility.RemoveCurse, 1f);
                    FefSpellData.SendBuff(panCarrier, FairyAbility.ProtectionFromPoison, 1f);
                    FefCond.Remove(panCarrier, Cond.Poisoned);
                    FefVisuals.Nova(panCarrier.transform.position + Vector3.up, Dmg5.Radiant, 2.5f);
                    LastMaster = "Panacea: " + (panCarrier == p ? "you are" : panCarrier.GetPlayerName() + " is") + " whole again.";
                    break;
                case "life":
                    if (ally != null)
                    {
                        ally.Heal(Mathf.Max(20f, ally.GetMaxHealth()), true);
                        FefSpellData.SendBuff(ally, FairyAbility.GreaterRestoration, 1f);
                        FefVisuals.Nova(ally.transform.position + Vector3.up, Dmg5.Radiant, 3f);
                        LastMaster = "Restore Life: " + ally.GetPlayerName() + " rises!";
                    }
                    else
                    {
                        FefRevive.Send(fallen, FairyAbility.RaiseDead, p); // same allowance as Raise Dead
                        FefVisuals.Nova(fallen.Pos + Vector3.up, Dmg5.Radiant, 3f);
                        LastMaster = "Restore Life: " + fallen.Name + " is called back from death!";
                    }
                    break;
                case "youth":
                    var yPatient = AllyInFrontOrSelf(p, 6f);
                    // Three d10 rolls: 3 to 30 years, for example 4 + 9 + 2 = 15. The value only
                    // appears in the message.
                    int years = UnityEngine.Random.Range(1, 11) + UnityEngine.Random.Range(1, 11) + UnityEngine.Random.Range(1, 11);
                    // Exhaustion is reset directly only on the caster. Another player gets the
                    // Greater Restoration buff sent to them instead.
                    if (yPatient == p) FefExhaustion.Set(p, 0, "Restore Youth");
                    else FefSpellData.SendBuff(yPatient, FairyAbility.GreaterRestoration, 1f);
                    FairySpellFx.Flash(yPatient.transform.position + Vector3.up, new Color(1f, 0.9f, 0.6f), 4f, 1.0f);
                    LastMaster = "Restore Youth: " + (yPatient == p ? "you look " : yPatient.GetPlayerName() + " looks ") + years + " years younger.";
                    break;
            }
            p.Message(MessageHud.MessageType.Center, FefLoc.L(LastMaster));
            FefDiceLog.Add(LastMaster);
            FairyJournal.Log(p, LastMaster);
            return true;
        }
    }
}
