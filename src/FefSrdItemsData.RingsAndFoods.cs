using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefSrdItemsData
    {
        /// <summary>
        /// Appends the family 6 rings. Each Charged ring is immediately followed by Use(...) and
        /// WearCharged=true, and both act on the ring just added.
        /// </summary>
        static void AddF6(List<SrdItemDef> L)
        {
            // Acts on the last list entry, so it must run right after the matching L.Add; on an
            // empty list L[-1] throws ArgumentOutOfRangeException. It sets Spell to null,
            // replacing the FairyAbility passed to Charged. It then sets TryUse to a wrapper that
            // calls f with the player and ignores the SrdItemDef argument.
            void Use(Func<Player, bool> f) { L[L.Count-1].Spell=null; L[L.Count-1].TryUse=(Player p, SrdItemDef d)=>f(p); }
            // ---- Rings (Family 6) ----
            L.Add(Charged("RingAnimalInfluence","Ring of Animal Influence","A ring of braided horsehair. Use it to charm the beasts within 15 metres for 60 seconds. 3 uses per rest.",TrinketBase,FairyAbility.Mending,null,3,3,"rare",Forge,2,"Silver:2,WolfFang:4,LeatherScraps:4")); Use(p=>CharmAround(p,15f,60f,true)); L[L.Count-1].WearCharged=true;
            L.Add(Charged("RingShootingStars","Ring of Shooting Stars","A dark ring with a fleck of starlight. Use it to call lightning bolts down on up to three foes within 25 metres. 6 uses.",TrinketBase,FairyAbility.Mending,null,6,5,"very rare",Forge,3,"Silver:3,Crystal:4,Thunderstone:1")); Use(p=>RingStars(p)); L[L.Count-1].WearCharged=true;
            L.Add(Charged("RingTelekinesis","Ring of Telekinesis","A band of bright steel. Use it to pull every dropped item within 20 metres to your feet. 10 uses.",TrinketBase,FairyAbility.Mending,null,10,4,"very rare",Forge,3,"Silver:3,Bronze:2,Feathers:6")); Use(p=>RingPull(p)); L[L.Count-1].WearCharged=true;
            // SenseMinds' result is not passed back: this lambda always returns true after calling
            // it.
            L.Add(Charged("RingXRayVision","Ring of X-ray Vision","A ring with a clear glass eye. Use it to see through walls: every creature within 30 metres glows for 30 seconds. 6 uses.",TrinketBase,FairyAbility.Mending,null,6,4,"rare",Forge,3,"Silver:2,Crystal:3,GreydwarfEye:6")); Use(p=>{ SenseMinds(p,30f,30f,"X-ray Vision"); return true; }); L[L.Count-1].WearCharged=true;
            // A Worn item with no charges: its effect is the SE_Stats callback, which sets three
            // damage modifiers to VeryResistant through Mods.
            L.Add(Worn("RingElementalCommand","Ring of Elemental Command","Four elemental stones in one band: fire, frost and lightning hurt you far less. (Trinket slot.)",TrinketBase,6,"legendary",s=>{s.m_mods=Mods((HitData.DamageType.Fire,HitData.DamageModifier.VeryResistant),(HitData.DamageType.Frost,HitData.DamageModifier.VeryResistant),(HitData.DamageType.Lightning,HitData.DamageModifier.VeryResistant));},Forge,4,"Silver:6,SurtlingCore:4,FreezeGland:4,Crystal:4"));
            L.Add(Charged("RingThreeWishes","Ring of Three Wishes","A relic of the genies. Use it to wish yourself whole: full health, stamina and Eitr, and a Downed you stands up. 3 wishes. Found only, never made.",TrinketBase,FairyAbility.Mending,null,3,7,"legendary",Forge,4,"")); Use(p=>RingWish(p)); L[L.Count-1].WearCharged=true;
        }
        /// <summary>
        /// Appends family 7: one Plane Shift amulet, two relic talismans and four elemental gems
        /// generated from a tuple table.
        /// </summary>
        static void AddF7(List<SrdItemDef> L)
        {
        // ---- Necklaces / wands (Family 7) ----
        L.Add(Charged("AmuletPlanes","Amulet of the Planes","Use it to cast Plane Shift. 2 charges; recharges after a long rest.",WandBase,FairyAbility.PlaneShift,null,2,6,"very rare",Mage,1,"Silver:6,Crystal:4,Eitr:8,Wisp:4"));
        // Besides making spirit damage Immune, the stats set a 1.5 health regen multiplier. Immune
        // is assigned after the add and lists status names the wearer is exempt from.
        L.Add(Worn("TalismanPureGood","Talisman of Pure Good","A holy sigil that burns away fear and charm: you shrug off both, and spirit damage cannot hurt you. Relic: it is found, never made.",TrinketBase,7,"legendary",s=>{s.m_healthRegenMultiplier=1.5f; s.m_mods=Mods((HitData.DamageType.Spirit,HitData.DamageModifier.Immune));},Mage,1,"")); L[L.Count-1].Immune=new[]{"Charmed","Frightened","FairyFrightened"};
        // m_modifyAttackSkill=All together with m_damageModifier=1.1 scales attack damage by 1.1
        // for every skill type, so a 100-damage hit becomes 110.
        L.Add(Worn("TalismanUltimateEvil","Talisman of Ultimate Evil","A black sigil that feeds on malice: your blows bite deeper, poison and necrotic rot cannot touch you, and fear leaves you cold. Relic: it is found, never made.",TrinketBase,7,"legendary",s=>{s.m_modifyAttackSkill=Skills.SkillType.All; s.m_damageModifier=1.1f; s.m_mods=Mods((HitData.DamageType.Poison,HitData.DamageModifier.Immune));},Mage,1,"")); L[L.Count-1].Immune=new[]{"Frightened","FairyFrightened","Drained"};
        // Each tuple holds the element name, the gem shown in the description and one extra recipe
        // ingredient. The ingredient is added to the end of the shared recipe.
        foreach (var (el,gem,light) in new[]{("Air","Blue Sapphire","FEF_SRD_EssenceOfAir:2"),("Earth","Yellow Diamond","Obsidian:4"),("Fire","Red Corundum","SurtlingCore:3"),("Water","Emerald","FreezeGland:3")})
        {
            // For ("Fire","Red Corundum","SurtlingCore:3") this produces Id "ElementalGemFire", a
            // description that mentions "a red corundum" and "an elemental of fire", and the
            // recipe "Crystal:2,Eitr:4,SurtlingCore:3". The gem has one charge, and
            // ConsumeWhenEmpty is set on it.
            L.Add(Charged("ElementalGem"+el,"Elemental Gem ("+el+")","A "+gem.ToLowerInvariant()+" that holds an elemental of "+el.ToLowerInvariant()+". Use it to crush it and conjure the elemental to fight for you. One use.",WandBase,FairyAbility.ConjureMinorElementals,null,1,5,"uncommon",Mage,1,"Crystal:2,Eitr:4,"+light)); L[L.Count-1].ConsumeWhenEmpty=true;
        }
        }

        /// <summary>
        /// Appends the family 8 utility-slot items: two strength belts that set a fixed ability
        /// score, and the thievery gloves.
        /// </summary>
        static void AddF8(List<SrdItemDef> L)
        {
        // ---- Strength belts (Family 8) ----
        L.Add(Worn("BeltStoneGiant","Belt of Stone Giant Strength","Your Strength becomes 23. (Utility slot.)",UtilityBase,4,"very rare",s=>{s.m_addMaxCarryWeight=150f;s.m_mods=Mods((HitData.DamageType.Pierce,HitData.DamageModifier.Resistant));},Forge,3,"TrollHide:6,Obsidian:8,FEF_SRD_GiantCarvingStone:2"));
        // SetsScore is indexed by Abil and is written on the belt just added, setting its STR
        // value to 23.
        L[L.Count-1].SetsScore[Abil.STR]=23;
        // Carry weight rises by 250, and fall damage is scaled by a negative modifier of -0.5.
        L.Add(Worn("BeltCloudGiant","Belt of Cloud Giant Strength","Your Strength becomes 27. (Utility slot.)",UtilityBase,6,"legendary",s=>{s.m_addMaxCarryWeight=250f;s.m_fallDamageModifier=-0.5f;},Mage,1,"Silver:8,Sap:6,Wisp:4,FEF_SRD_EssenceOfAir:2"));
        L[L.Count-1].SetsScore[Abil.STR]=27;
        // All three modifiers are negative, so stealth, noise and sneak stamina use each go down.
        L.Add(Worn("GlovesThievery","Gloves of Thievery","Soft black gloves that hide your hands: quieter steps, harder to spot, and your fingers are faster. (Utility slot.)",UtilityBase,3,"uncommon",s=>{s.m_stealthModifier=-0.25f;s.m_noiseModifier=-0.25f;s.m_sneakStaminaUseModifier=-0.3f;},Workbench,3,"DeerHide:4,Guck:2,Feathers:4"));
        }

        /// <summary>
        /// Appends family 9: a single-use blink cape and a passive carry-weight robe.
        /// </summary>
        static void AddF9(List<SrdItemDef> L)
        {
        // ---- Cloak and robe (Family 9) ----
        L.Add(Charged("CapeMountebank","Cape of the Mountebank","A gaudy cape that smells of smoke. Use it to vanish in a puff and step 9 metres ahead. 1 use per rest.",CapeBase,FairyAbility.Mending,null,1,3,"uncommon",Mage,1,"FEF_SRD_BlinkDogFur:2,LinenThread:8,Coal:4")); L[L.Count-1].Spell=null; L[L.Count-1].TryUse=(Player p, SrdItemDef d)=>Blink(p,9f);
        // The stats add 100 to maximum carry weight and 2 to armor.
        L.Add(Worn("RobeUseful","Robe of Useful Items","A plain robe sewn with cloth patches shaped like a rope, a pole, a ladder and a sack. +100 carry weight, +2 armor.",CapeBase,3,"uncommon",s=>{s.m_addMaxCarryWeight=100f;s.m_addArmor=2f;},Mage,1,"LinenThread:10,Resin:4,LeatherScraps:6"));
        }

        /// <summary>
        /// Builds the rows for family n. First comes one row per def from
        /// FefSelfTest268.FamilyDefs(n), in order, then any extra rows from a static method named
        /// after n.
        /// </summary>
        public static List<FefSrdItemsData.FamilyRow> FamilyRows(int n)
        {
            var rows = new List<FefSrdItemsData.FamilyRow>();
            // Kind is turned into text with ToString, so each row carries the enum member's name.
            foreach (var d in FefSelfTest268.FamilyDefs(n)) rows.Add(new FefSrdItemsData.FamilyRow{ Id=d.Id, Name=d.Name, Prefab=d.Prefab, Kind=d.Kind.ToString() });
            // For n=6 this looks up "F6Rows", whether public or non-public, static only. If
            // several overloads share that name, GetMethod throws AmbiguousMatchException.
            System.Reflection.MethodInfo mi = typeof(FefSrdItemsData).GetMethod("F"+n+"Rows", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static);
            // The method is invoked with no arguments, so it must be parameterless. Extra rows are
            // added only when its result is an IEnumerable<FamilyRow>; a null or other result
            // leaves the list with just the FamilyDefs rows.
            if (mi != null && mi.Invoke(null,null) is System.Collections.Generic.IEnumerable<FefSrdItemsData.FamilyRow> extra) rows.AddRange(extra);
            return rows;
        }

        // ---- Everyday food and the meat line (Family 4) ----
        static SrdItemDef Meat(string id, string name, string desc, int tier, params string[] bases)
        { var d=new SrdItemDef(); d.Id=id; d.Name=name; d.Desc=desc; d.Kind=SrdKind.Meat; d.Bases=bases; d.Tier=tier; d.Rarity="common"; return d; }
        /// <summary>
        /// Like Meat, but it also fills in the food values and a Cauldron recipe. A null recipe is
        /// stored as an empty string.
        /// </summary>
        static SrdItemDef Dish(string id, string name, string desc, int tier, float hp, float st, float burn, float regen, string recipe, int level, params string[] bases)
        { var d=new SrdItemDef(); d.Id=id; d.Name=name; d.Desc=desc; d.Kind=SrdKind.Food; d.Bases=bases; d.Tier=tier; d.Rarity="common"; d.Food=hp; d.FoodStamina=st; d.FoodBurn=burn; d.FoodRegen=regen; d.Recipe=recipe??""; d.Station=Cauldron; d.StationLevel=level; return d; }
        /// <summary>
        /// Appends raw meats first, then single-ingredient cooked dishes, then multi-ingredient
        /// dishes. The multi-ingredient recipes list earlier dishes by their Id with an FEF_SRD_
        /// prefix.
        /// </summary>
        static void AddFoods(List<SrdItemDef> L)
        {
            // Bases takes one or more base item names; snake meat lists "NeckTail" and then
            // "RawMeat".
            L.Add(Meat("MeatSnake","Snake Meat","A pale length of snake meat. Cook it on a cooking station - and wash your hands: the venom sacs sat close by.",1,"NeckTail","RawMeat"));
            L.Add(Meat("MeatBoarHaunch","Giant Boar Haunch","A haunch as big as a man's leg, from a giant boar. Cook it on a cooking station.",2,"RawMeat"));
            L.Add(Meat("MeatDrumstick","Cockatrice Drumstick","A scaly drumstick from a cockatrice. Perfectly safe to eat once cooked, whatever the old stories say.",2,"ChickenMeat","RawMeat"));
            L.Add(Meat("MeatOwlbear","Owlbear Meat","Dark, dense meat from an owlbear, part bird and part bear. Cook it on a cooking station.",2,"DeerMeat","RawMeat"));
            L.Add(Meat("MeatFrogLegs","Frog Legs","A pair of legs from a giant frog, longer than your arm. Cook them on an iron cooking station.",3,"NeckTail","RawMeat"));
            L.Add(Meat("MeatBear","Bear Meat","A heavy cut from a polar bear, marbled with fat against the cold. Cook it on an iron cooking station.",4,"WolfMeat","RawMeat"));
            L.Add(Meat("MeatCrab","Crab Meat","Sweet white meat from a giant crab's claw. Cook it on a cooking station.",1,"NeckTail","RawMeat"));
            L.Add(Meat("MeatPlesiosaur","Plesiosaur Fillet","A long pale fillet cut from a plesiosaur's neck. Cook it on an iron cooking station.",3,"SerpentMeat","RawMeat"));
            L.Add(Meat("MeatShark","Shark Steak","A dense dark steak from a giant shark. Cook it on an iron cooking station.",5,"SerpentMeat","LoxMeat","RawMeat"));
            L.Add(Meat("MeatTiger","Sabertooth Meat","Lean, stringy meat from a saber-toothed tiger. Cook it on an iron cooking station.",4,"WolfMeat","RawMeat"));
            L.Add(Meat("MeatMammoth","Mammoth Meat","A great dark joint from a mammoth, rimed with frost. Cook it on an iron cooking station.",6,"LoxMeat","RawMeat"));
            L.Add(Meat("MeatBulette","Bulette Steak","A slab of meat from under a bulette's armour plates - the hunter's prize. Cook it on an iron cooking station.",5,"LoxMeat","RawMeat"));
            // The Dish arguments run: tier, health, stamina, burn time, regen, recipe, station
            // level, bases. Steamed Crab is tier 1, with 28 health, 10 stamina, 1200 burn and 2
            // regen, and its null recipe is stored as "".
            L.Add(Dish("CrabSteamed","Steamed Crab","Crab meat steamed in its own shell: sweet and light.",1,28f,10f,1200f,2f,null,1,"FishCooked","CookedMeat"));
            L.Add(Dish("PlesiosaurSmoked","Smoked Plesiosaur Fillet","A plesiosaur fillet smoked over driftwood: firm, oily and rich.",3,46f,15f,1200f,2f,null,1,"SerpentMeatCooked","CookedMeat"));
            L.Add(Dish("SharkSeared","Seared Shark","A thick shark steak seared hot and fast. Chewy, and worth the fight it cost you.",5,56f,18f,1500f,4f,null,1,"SerpentMeatCooked","CookedLoxMeat","CookedMeat"));
            L.Add(Dish("SnakeGrilled","Grilled Snake","Snake meat grilled over the coals. Chewy, but filling.",1,28f,9f,1200f,2f,null,1,"NeckTailGrilled","CookedMeat"));
            L.Add(Dish("BoarRoast","Boar Roast","A giant boar's haunch, roasted until the fat crackles.",2,36f,12f,1200f,2f,null,1,"CookedMeat"));
            L.Add(Dish("DrumstickRoast","Roast Drumstick","A roasted cockatrice drumstick. Tastes like chicken, mostly.",2,32f,14f,1200f,2f,null,1,"CookedChickenMeat","CookedMeat"));
            L.Add(Dish("OwlbearRoast","Owlbear Roast","Owlbear meat roasted slowly: rich, dark and very filling.",2,38f,12f,1200f,2f,null,1,"CookedDeerMeat","CookedMeat"));
            L.Add(Dish("FrogLegsFried","Fried Frog Legs","Giant frog legs, crisp outside and tender inside.",3,45f,15f,1200f,2f,null,1,"NeckTailGrilled","CookedMeat"));
            L.Add(Dish("BearSteak","Bear Steak","A thick polar bear steak, seared over iron.",4,50f,16f,1200f,3f,null,1,"CookedWolfMeat","CookedMeat"));
            L.Add(Dish("TigerSeared","Seared Sabertooth","A sabertooth steak seared over iron: lean and gamey.",4,50f,17f,1200f,3f,null,1,"CookedWolfMeat","CookedMeat"));
            L.Add(Dish("MammothRoast","Mammoth Roast","A mammoth joint roasted for hours. Enough to feed a longhouse.",6,64f,20f,1500f,4f,null,1,"CookedLoxMeat","CookedMeat"));
            L.Add(Dish("BuletteSteakCooked","\"Landshark\" Steak","Bulette steak, grilled. Hunters call the beast a landshark, and the steak is worth the danger.",5,55f,18f,1500f,4f,null,1,"CookedLoxMeat","CookedMeat"));
            // The recipe "FEF_SRD_CrabSteamed:1,Mushroom:2,Carrot:1" uses the steamed crab defined
            // above, along with plain ingredients.
            L.Add(Dish("CrabCakes","Crab Cakes","Steamed crab pressed with mushrooms and carrot and fried golden. A Meadows shoreline treat.",1,36f,12f,1500f,3f,"FEF_SRD_CrabSteamed:1,Mushroom:2,Carrot:1",1,"FishCooked","CookedMeat"));
            // The chowder is kept in a local so Ttl and Stats can be set before the add. Ttl 600
            // seconds matches the 10 minutes in the description, and the stats lower swim stamina
            // use by 0.25.
            var chowder=Dish("SeafarersChowder","Seafarer's Chowder","Smoked plesiosaur and seared shark stewed with onion and turnips. Sailors swear by it: for 10 minutes swimming costs you a quarter less stamina.",5,70f,22f,1800f,4f,"FEF_SRD_PlesiosaurSmoked:1,FEF_SRD_SharkSeared:1,Onion:2,Turnip:2",4,"SerpentStew","CookedMeat"); chowder.Ttl=600f; chowder.Stats=s=>{s.m_swimStaminaUseModifier=-0.25f;}; L.Add(chowder);
            L.Add(Dish("BoarStew","Boar and Carrot Stew","Giant boar roast stewed with carrots and mushrooms. A Black Forest favourite.",2,45f,15f,1500f,3f,"FEF_SRD_BoarRoast:1,Carrot:2,Mushroom:2",1,"DeerStew","CookedMeat"));
            // The Stats callback is empty, so the pie sets no SE_Stats values of its own; only
            // Ttl=600 is set with it.
            var pie=Dish("CockatricePie","Cockatrice Pie","Roast drumstick baked with blueberries and honey. Eat it and for 10 minutes you have advantage on saves against being turned to stone.",2,40f,18f,1500f,3f,"FEF_SRD_DrumstickRoast:1,Blueberries:4,Honey:1",1,"LoxPie","CookedMeat"); pie.Ttl=600f; pie.Stats=s=>{}; L.Add(pie);
            L.Add(Dish("FrogLegStew","Frog-leg Stew","Fried frog legs stewed with turnips and mushrooms. Better than it sounds.",3,55f,18f,1500f,3f,"FEF_SRD_FrogLegsFried:1,Turnip:3,Mushroom:2",2,"TurnipStew","DeerStew","CookedMeat"));
            // Immune lists "Cold" only. The description says freezing can still affect the eater.
            var stew=Dish("HuntersStew","Hunter's Stew","Bear steak stewed with onions and carrots. Its warmth stays with you: for 10 minutes the cold can't touch you (freezing still can).",4,65f,21f,1500f,3f,"FEF_SRD_BearSteak:1,Onion:2,Carrot:2",3,"OnionSoup","DeerStew","CookedMeat"); stew.Ttl=600f; stew.Stats=s=>{}; stew.Immune=new []{"Cold"}; L.Add(stew);
            L.Add(Dish("BuletteBarley","Bulette Steak with Barley","A landshark steak on a bed of barley. A Plains feast on one plate.",5,75f,24f,1800f,4f,"FEF_SRD_BuletteSteakCooked:1,BarleyFlour:2,Onion:1",4,"LoxPie","CookedMeat"));
        }
        /// <summary>
        /// The hp value is written into the description as text: hp 50 gives "heal 50 health". The
        /// same value sets m_healthUpFront, and the effect's Ttl is 2.
        /// </summary>
        static SrdItemDef Heal(string id, string name, float hp, int tier, string rarity, string recipe, int lvl)
            => new SrdItemDef(){Id=id,Name=name,Kind=SrdKind.Potion,Bases=PotionBase,Tier=tier,Rarity=rarity,
                Desc="A red liquid that glimmers when shaken. Drink it to heal "+hp+" health at once (and get back up if you're down).",Stats=s=>{s.m_healthUpFront=hp;},Ttl=2f,
                Category="fef_srd_healing",Station=Cauldron,StationLevel=1,Recipe=recipe};
        /// <summary>
        /// A potion with custom stats and duration. Unless the caller passes them, the recipe is ""
        /// and the Cauldron level is 2.
        /// </summary>
        static SrdItemDef Pot(string id,string name,string desc,float ttl,int tier,string rarity,Action<SE_Stats> st,string recipe="",int lvl=2)
            => new SrdItemDef(){Id=id,Name=name,Desc=desc,Kind=SrdKind.Potion,Bases=PotionBase,Tier=tier,Rarity=rarity,Stats=st,Ttl=ttl,
                Station=Cauldron,StationLevel=lvl,Recipe=recipe};
        /// <summary>
        /// A flask-based throwable. Unless the caller overrides them, the station is
        /// "piece_workbench", there is no throw effect, and the radius is 3.
        /// </summary>
        static SrdItemDef Throw(string id,string name,string desc,string type,float dmg,int tier,string recipe,string station="piece_workbench",string effect=null,float radius=3f)
            => new SrdItemDef(){Id=id,Name=name,Desc=desc,Kind=SrdKind.Throwable,Bases=FlaskBase,Tier=tier,Rarity="common",
                ThrowType=type,ThrowDamage=dmg,ThrowEffect=effect,ThrowRadius=radius,Station=station,Recipe=recipe};
        /// <summary>
        /// Crafting material whose Bases are the given base item followed by "Resin".
        /// </summary>
        static SrdItemDef Part(string id,string name,string desc,string baseItem,int tier)
            => new SrdItemDef(){Id=id,Name=name,Desc=desc,Kind=SrdKind.Material,Bases=new []{baseItem,"Resin"},Tier=tier,Rarity="common"};
        static SrdItemDef Worn(string id,string name,string desc,string[] bases,int tier,string rarity,Action<SE_Stats> st,string station,int lvl,string recipe)
            => new SrdItemDef(){Id=id,Name=name,Desc=desc,Kind=SrdKind.Worn,Bases=bases,Tier=tier,Rarity=rarity,Stats=st,
                Station=station,StationLevel=lvl,Recipe=recipe};
        /// <summary>
        /// Appends a sentence about circling your head and the trinket slot to the description. It
        /// then hands off to Worn with TrinketBase, the Mage station and level 1.
        /// </summary>
        static SrdItemDef Ioun(string id,string name,string desc,int tier,string rarity,Action<SE_Stats> st,string recipe)
            => Worn(id,name,desc+" It circles your head. (Trinket slot.)",TrinketBase,tier,rarity,st,Mage,1,recipe);
        /// <summary>
        /// Spell is always set to the ability passed in. Callers that give an item its own TryUse
        /// overwrite Spell with null afterwards.
        /// </summary>
        static SrdItemDef Charged(string id,string name,string desc,string[] bases,FairyAbility spell,FairyAbility? spell2,int charges,int tier,string rarity,string station,int lvl,string recipe)
            => new SrdItemDef(){Id=id,Name=name,Desc=desc,Kind=SrdKind.Charged,Bases=bases,Spell=spell,Spell2=spell2,Charges=charges,Tier=tier,Rarity=rarity,
                Station=station,StationLevel=lvl,Recipe=recipe};
        /// <summary>
        /// Builds a CreaturePart record. The uses are (item, count, replaces) tuples, usually made
        /// with U.
        /// </summary>
        static CreaturePart P(string creature,string id,string name,string baseItem,int tier,string drop,string desc,string later,params (string item,int n,string replaces)[] uses)
            => new CreaturePart{Creature=creature,Id=id,Name=name,Base=baseItem,Tier=tier,Drop=drop,Desc=desc,Later=later,Uses=uses};
        /// <summary>
        /// Makes a uses tuple for P. When replaces is left out, it is null.
        /// </summary>
        static (string,int,string) U(string item,int n,string replaces=null) => (item,n,replaces);
    }
}
