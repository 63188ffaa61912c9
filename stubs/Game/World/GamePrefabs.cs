// Stand-in for the game's own content, written for this plug-in: its prefabs, as blank placeholders listed in GamePrefabs.txt.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The game's prefabs that the plug-in asks for by name, one line each in GamePrefabs.txt: the name, the kind and
/// the kind's arguments. Each is a plain GameObject named as in the game, with the components its kind carries and
/// neutral values: no meshes, no art. They are built once, under an inactive holder, when ObjectDB or ZNetScene
/// first wakes; items go to ObjectDB, everything to ZNetScene.
/// </summary>
public static class GamePrefabs
{
    /// <summary>The bones of the player's skeleton: name, parent and local position.</summary>
    private static readonly string[][] s_bones =
    {
        new[] { "Armature", "", "0 0 0" }, new[] { "Hips", "Armature", "0 1 0" }, new[] { "Spine", "Hips", "0 0.1 0" },
        new[] { "Spine1", "Spine", "0 0.15 0" }, new[] { "Spine2", "Spine1", "0 0.15 0" }, new[] { "Neck", "Spine2", "0 0.15 0" },
        new[] { "Head", "Neck", "0 0.1 0" }, new[] { "Jaw", "Head", "0 0.02 0.06" }, new[] { "HeadTop_End", "Head", "0 0.25 0" },
        new[] { "LeftShoulder", "Spine2", "-0.05 0.12 0" }, new[] { "LeftArm", "LeftShoulder", "-0.12 0 0" },
        new[] { "LeftForeArm", "LeftArm", "-0.28 0 0" }, new[] { "LeftHand", "LeftForeArm", "-0.25 0 0" },
        new[] { "RightShoulder", "Spine2", "0.05 0.12 0" }, new[] { "RightArm", "RightShoulder", "0.12 0 0" },
        new[] { "RightForeArm", "RightArm", "0.28 0 0" }, new[] { "RightHand", "RightForeArm", "0.25 0 0" },
        new[] { "LeftUpLeg", "Hips", "-0.1 -0.05 0" }, new[] { "LeftLeg", "LeftUpLeg", "0 -0.45 0" },
        new[] { "LeftFoot", "LeftLeg", "0 -0.42 0" }, new[] { "LeftToeBase", "LeftFoot", "0 -0.06 0.12" },
        new[] { "RightUpLeg", "Hips", "0.1 -0.05 0" }, new[] { "RightLeg", "RightUpLeg", "0 -0.45 0" },
        new[] { "RightFoot", "RightLeg", "0 -0.42 0" }, new[] { "RightToeBase", "RightFoot", "0 -0.06 0.12" },
    };

    private static readonly string[] s_fingers = { "Thumb", "Index", "Middle", "Ring", "Pinky" };

    private static Transform s_holder;
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly List<GameObject> s_prefabs = new List<GameObject>();
    private static readonly List<GameObject> s_nonNetView = new List<GameObject>();

    /// <summary>The item prefabs, for ObjectDB.</summary>
    public static List<GameObject> Items { get { Load(); return s_items; } }

    /// <summary>Every prefab with a ZNetView (items too), for ZNetScene.</summary>
    public static List<GameObject> Prefabs { get { Load(); return s_prefabs; } }

    /// <summary>The effects, which have no ZNetView.</summary>
    public static List<GameObject> NonNetViewPrefabs { get { Load(); return s_nonNetView; } }

    private static void Load()
    {
        if (s_holder != null)
        {
            return;
        }
        var holder = new GameObject("_GamePrefabs");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        s_holder = holder.transform;
        var byName = new Dictionary<string, GameObject>();
        var lines = new List<string[]>();
        using (Stream stream = typeof(GamePrefabs).Assembly.GetManifestResourceStream("GamePrefabs.txt"))
        using (var reader = new StreamReader(stream))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length > 0 && !line.StartsWith("#", StringComparison.Ordinal))
                {
                    lines.Add(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
            }
        }
        // Items first: pickables, plants and drops point at prefabs built before them.
        lines.Sort((a, b) => (a[1] == "item" ? 0 : 1).CompareTo(b[1] == "item" ? 0 : 1));
        foreach (string[] f in lines)
        {
            GameObject go = Build(f, byName);
            byName[go.name] = go;
            if (f[f.Length - 1].StartsWith("in:", StringComparison.Ordinal))
            {
                byName[f[f.Length - 1].Substring(3)].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(go);
            }
            if (go.GetComponent<ZNetView>() == null)
            {
                s_nonNetView.Add(go);
                continue;
            }
            s_prefabs.Add(go);
            if (go.GetComponent<ItemDrop>() != null)
            {
                s_items.Add(go);
            }
        }
    }

    private static GameObject New(string name, bool net)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_holder, false);
        if (net)
        {
            go.AddComponent<ZNetView>().m_persistent = true;
        }
        return go;
    }

    private static GameObject Build(string[] f, Dictionary<string, GameObject> byName)
    {
        string name = f[0], kind = f[1];
        string arg = f.Length > 2 ? f[2] : "";
        string token = name.ToLowerInvariant();
        GameObject go;
        switch (kind)
        {
            case "item":
                go = New(name, true);
                Item(go, f, token);
                return go;
            case "creature":
                go = New(name, true);
                Creature(go, f, token, byName);
                return go;
            case "piece":
                go = New(name, true);
                Piece(go, arg, f.Length > 3 ? f[3] : null, f.Length > 4 ? f[4] : null, token, byName);
                return go;
            case "player":
                return Player(name);
            case "fx":
                return New(name, false);
        }
        go = New(name, true);
        switch (kind)
        {
            case "pickable":
                Pickable pickable = go.AddComponent<Pickable>();
                pickable.m_itemPrefab = Find(byName, arg);
                pickable.m_respawnTimeMinutes = 60f;
                break;
            case "tree":
                go.AddComponent<TreeBase>();
                break;
            case "rock":
                go.AddComponent<Destructible>();
                break;
            case "chest":
                go.AddComponent<Container>().m_name = "$piece_" + token;
                break;
            case "tombstone":
                go.AddComponent<Container>().m_name = "$piece_" + token;
                go.AddComponent<TombStone>();
                break;
            case "runestone":
                go.AddComponent<RuneStone>().m_name = "$piece_" + token;
                break;
            case "trader":
                go.AddComponent<Trader>().m_name = "$npc_" + token;
                break;
            case "ragdoll":
                go.AddComponent<Ragdoll>();
                break;
            case "projectile":
                go.AddComponent<Projectile>().m_damage.m_fire = 10f;
                break;
            case "bossstone":
                go.AddComponent<BossStone>();
                go.AddComponent<ItemStand>().m_guardianPower = Power(arg);
                break;
            default:
                throw new InvalidDataException("GamePrefabs.txt: " + name + " has an unknown kind " + kind);
        }
        return go;
    }

    private static readonly List<StatusEffect> s_powers = new List<StatusEffect>();

    /// <summary>The Forsaken powers the boss stones give, for ObjectDB.</summary>
    public static List<StatusEffect> Powers { get { Load(); return s_powers; } }

    /// <summary>A boss stone's Forsaken power: a placeholder status effect of that name, on for 300 s and ready again 1200 s
    /// after it starts.</summary>
    private static StatusEffect Power(string name)
    {
        StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
        se.name = name;
        se.m_name = name;
        se.m_ttl = 300f;
        se.m_cooldown = 1200f;
        s_powers.Add(se);
        return se;
    }

    private static GameObject Find(Dictionary<string, GameObject> byName, string name)
    {
        GameObject go;
        return name != null && byName.TryGetValue(name, out go) ? go : null;
    }

    /// <summary>"item &lt;ItemType&gt; [&lt;skill&gt;|food] [two]": an ItemDrop whose shared data has the name token, type, stack
    /// size and weight, with a plain damage for weapons, an armour value for armour and a build table for tools; weapons,
    /// shields and armour have the game's four quality levels.</summary>
    private static void Item(GameObject go, string[] f, string token)
    {
        go.AddComponent<Rigidbody>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        drop.m_itemData.m_dropPrefab = go;
        s.m_name = "$item_" + token;
        s.m_description = "$item_" + token + "_description";
        s.m_itemType = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), f[2]);
        // Every item weighs 1 here, unlike the game, where weights differ by item.
        s.m_weight = 1f;
        s.m_skillType = Skills.SkillType.None;
        switch (s.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Material:
                // Every material but coins stacks to 50 here; the game's stack sizes differ by
                // item.
                s.m_maxStackSize = token == "coins" ? 999 : 50;
                break;
            case ItemDrop.ItemData.ItemType.Consumable:
                s.m_maxStackSize = 10;
                if (f.Length > 3 && f[3] == "food")
                {
                    s.m_food = 10f;
                    s.m_foodStamina = 10f;
                    s.m_foodBurnTime = 600f;
                    s.m_foodRegen = 1f;
                }
                break;
            case ItemDrop.ItemData.ItemType.Trophy:
                s.m_maxStackSize = 20;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                s.m_maxStackSize = 100;
                s.m_ammoType = "arrows";
                s.m_damages.m_pierce = 10f;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
                // A flat armour value of 5 for every piece, where the game's armour values differ
                // by piece.
                s.m_armor = 5f;
                s.m_maxQuality = 4;
                break;
            case ItemDrop.ItemData.ItemType.Tool:
                var table = new GameObject("_" + go.name + "PieceTable");
                table.transform.SetParent(go.transform, false);
                s.m_buildPieces = table.AddComponent<PieceTable>();
                break;
        }
        if (f.Length > 3 && f[3] != "food")
        {
            s.m_skillType = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), f[3]);
            s.m_useDurability = true;
            s.m_maxQuality = 4;
            if (s.m_itemType == ItemDrop.ItemData.ItemType.Bow)
            {
                s.m_ammoType = "arrows";
                s.m_animationState = s.m_skillType == Skills.SkillType.Crossbows ? ItemDrop.ItemData.AnimationState.Crossbow : ItemDrop.ItemData.AnimationState.Bow;
            }
            switch (s.m_skillType)
            {
                case Skills.SkillType.Blocking:
                    s.m_blockPower = 10f;
                    break;
                case Skills.SkillType.Clubs:
                    s.m_damages.m_blunt = 10f;
                    break;
                case Skills.SkillType.Swords:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Knives:
                    s.m_damages.m_slash = 10f;
                    break;
                case Skills.SkillType.Pickaxes:
                    s.m_damages.m_pickaxe = 10f;
                    break;
                case Skills.SkillType.ElementalMagic:
                    s.m_damages.m_fire = 10f;
                    break;
                default:
                    s.m_damages.m_pierce = 10f;
                    break;
            }
        }
    }

    /// <summary>"creature monster|animal [boss] [undead] [tame] [saddle:&lt;item&gt;] [&lt;trophy&gt;]": a Humanoid with MonsterAI and its
    /// melee attack item ("&lt;name&gt;_attack", a bite whose reach the AI closes to), or a Character with AnimalAI, with its
    /// visual and eye, and a CharacterDrop that drops its trophy. A saddle is a hidden seat on its back, with its attach point, that the saddle item puts on; a beast so ridden weighs 50, so blows barely push it.</summary>
    private static void Creature(GameObject go, string[] f, string token, Dictionary<string, GameObject> byName)
    {
        bool monster = f[2] == "monster";
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>();
        go.AddComponent<ZSyncAnimation>();
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<Animator>();
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        Character c;
        if (monster)
        {
            VisEquipment vis = go.AddComponent<VisEquipment>();
            vis.m_visual = visual;
            c = go.AddComponent<Humanoid>();
            go.AddComponent<MonsterAI>();
            GameObject attack = New(go.name + "_attack", true);
            Item(attack, new[] { attack.name, "item", "OneHandedWeapon", "Unarmed" }, token + "_attack");
            ItemDrop.ItemData.SharedData bite = attack.GetComponent<ItemDrop>().m_itemData.m_shared;
            bite.m_attack.m_attackRayWidth = 0.3f;
            bite.m_aiAttackRange = bite.m_attack.m_attackRange;
            ((Humanoid)c).m_defaultItems = new[] { attack };
        }
        else
        {
            c = go.AddComponent<Character>();
            go.AddComponent<AnimalAI>();
        }
        c.m_name = "$enemy_" + token;
        // One faction and one health for every monster (100) or animal (20), unless the boss or
        // undead flags below change the faction; the game's creatures each have their own.
        c.m_faction = monster ? Character.Faction.ForestMonsters : Character.Faction.AnimalsVeg;
        c.m_health = monster ? 100f : 20f;
        c.m_visual = visual;
        c.m_eye = eye.transform;
        CharacterDrop drops = go.AddComponent<CharacterDrop>();
        for (int i = 3; i < f.Length; i++)
        {
            switch (f[i])
            {
                case "boss":
                    c.m_boss = true;
                    c.m_faction = Character.Faction.Boss;
                    break;
                case "undead":
                    c.m_faction = Character.Faction.Undead;
                    break;
                case "tame":
                    go.AddComponent<Tameable>();
                    // The offspring is the creature itself, where the game's breeding creatures
                    // have young of a separate prefab that grow up.
                    go.AddComponent<Procreation>().m_offspring = go;
                    break;
                default:
                    if (f[i].StartsWith("saddle:", StringComparison.Ordinal))
                    {
                        var saddle = new GameObject("Saddle");
                        saddle.transform.SetParent(go.transform, false);
                        saddle.transform.localPosition = new Vector3(0f, 2.5f, 0f);
                        saddle.AddComponent<SphereCollider>();
                        Sadle seat = saddle.AddComponent<Sadle>();
                        seat.m_attachPoint = new GameObject("AttachPoint").transform;
                        seat.m_attachPoint.SetParent(saddle.transform, false);
                        saddle.SetActive(false);
                        go.GetComponent<Rigidbody>().mass = 50f;
                        go.GetComponent<Tameable>().m_saddle = seat;
                        go.GetComponent<Tameable>().m_saddleItem = Find(byName, f[i].Substring(7))?.GetComponent<ItemDrop>();
                        break;
                    }
                    // Every listed drop has the same one-in-ten chance, where the game sets a
                    // chance per creature and item.
                    drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = Find(byName, f[i]), m_chance = 0.1f, m_levelMultiplier = false });
                    break;
            }
        }
    }

    /// <summary>"piece [&lt;kind&gt; [&lt;grown&gt;|&lt;paint&gt;] [&lt;seed&gt;]]": a Piece that wears (a terrain edit does not), with the component of its kind;
    /// a plant costs one of its seed item.</summary>
    private static void Piece(GameObject go, string kind, string grown, string seed, string token, Dictionary<string, GameObject> byName)
    {
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_" + (token.StartsWith("piece_", StringComparison.Ordinal) ? token.Substring(6) : token);
        if (kind != "plant" && kind != "terrain")
        {
            go.AddComponent<WearNTear>();
        }
        switch (kind)
        {
            case "":
                break;
            case "station":
                go.AddComponent<CraftingStation>().m_name = piece.m_name;
                break;
            case "cooking":
                go.AddComponent<CookingStation>().m_name = piece.m_name;
                break;
            case "container":
                go.AddComponent<Container>().m_name = piece.m_name;
                break;
            case "door":
                go.AddComponent<Door>();
                break;
            case "fire":
                // No fuel item is set, so these fires cannot be fed, since Fireplace.Interact
                // declines without one; the game's fires take a fuel such as wood.
                go.AddComponent<Fireplace>().m_name = piece.m_name;
                break;
            case "ship":
                go.AddComponent<Rigidbody>();
                go.AddComponent<Ship>();
                break;
            case "chair":
                go.AddComponent<Chair>();
                break;
            case "bed":
                go.AddComponent<Bed>();
                break;
            case "itemstand":
                go.AddComponent<ItemStand>();
                break;
            case "ward":
                go.AddComponent<PrivateArea>();
                break;
            case "cart":
                go.AddComponent<Vagon>();
                break;
            case "smelter":
                Smelter smelter = go.AddComponent<Smelter>();
                smelter.m_name = piece.m_name;
                smelter.m_fuelItem = Find(byName, grown)?.GetComponent<ItemDrop>();
                smelter.m_addOreSwitch = new GameObject("add_ore").AddComponent<Switch>();
                smelter.m_addOreSwitch.transform.SetParent(go.transform, false);
                smelter.m_addWoodSwitch = new GameObject("add_wood").AddComponent<Switch>();
                smelter.m_addWoodSwitch.transform.SetParent(go.transform, false);
                smelter.m_addWoodSwitch.transform.localPosition = new Vector3(1f, 0f, 0f);
                foreach (string pair in (seed ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] fromTo = pair.Split(':');
                    smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Find(byName, fromTo[0]).GetComponent<ItemDrop>(), m_to = Find(byName, fromTo[1]).GetComponent<ItemDrop>() });
                }
                break;
            case "sign":
                go.AddComponent<Sign>();
                break;
            case "terrain":
                go.AddComponent<TerrainOp>().m_settings.m_paintType = (TerrainModifier.PaintType)Enum.Parse(typeof(TerrainModifier.PaintType), grown);
                break;
            case "plant":
                Plant plant = go.AddComponent<Plant>();
                plant.m_name = piece.m_name;
                GameObject to = Find(byName, grown);
                plant.m_grownPrefabs = to != null ? new[] { to } : new GameObject[0];
                ItemDrop seeds = Find(byName, seed)?.GetComponent<ItemDrop>();
                if (seeds != null)
                {
                    // Only a plant gets a cost; every other piece here is free to build, unlike
                    // the game, where pieces need materials.
                    piece.m_resources = new[] { new Piece.Requirement { m_resItem = seeds, m_amount = 1 } };
                }
                break;
            default:
                throw new InvalidDataException("GamePrefabs.txt: " + go.name + " has an unknown piece kind " + kind);
        }
    }

    /// <summary>The player: body, visual, eye and the skeleton under the visual, with the components the game's player carries.</summary>
    private static GameObject Player(string name)
    {
        GameObject go = New(name, true);
        go.GetComponent<ZNetView>().m_persistent = false;
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>();
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        // The player's controller; the Use trigger it declares is a parameter of every copy of the body.
        Animator animator = visual.AddComponent<Animator>();
        animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "player" };
        animator.ResetTrigger("interact");
        var bones = new Dictionary<string, Transform> { { "", visual.transform } };
        foreach (string[] b in s_bones)
        {
            Bone(bones, b[0], bones[b[1]], b[2]);
        }
        foreach (string side in new[] { "Left", "Right" })
        {
            foreach (string finger in s_fingers)
            {
                Transform parent = bones[side + "Hand"];
                for (int i = 1; i <= 3; i++)
                {
                    parent = Bone(bones, side + "Hand" + finger + i, parent, "0 0 0.03");
                }
            }
        }
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        go.AddComponent<ZSyncAnimation>();
        VisEquipment vis = go.AddComponent<VisEquipment>();
        vis.m_visual = visual;
        vis.m_isPlayer = true;
        // The body the worn gear goes on: a skinned renderer over the skeleton, without a mesh (no art).
        var body = new GameObject("body");
        body.transform.SetParent(visual.transform, false);
        vis.m_bodyModel = body.AddComponent<SkinnedMeshRenderer>();
        vis.m_bodyModel.rootBone = bones["Hips"];
        var skeleton = new List<Transform>(bones.Values);
        skeleton.Remove(visual.transform);
        vis.m_bodyModel.bones = skeleton.ToArray();
        global::Player player = go.AddComponent<global::Player>();
        player.m_visual = visual;
        player.m_eye = eye.transform;
        player.m_head = bones["Head"];
        go.AddComponent<PlayerController>();
        // The fists, swung when nothing is wielded: an item prefab of its own, never in ObjectDB.
        ItemDrop fists = New("PlayerUnarmed", false).AddComponent<ItemDrop>();
        fists.m_itemData.m_shared.m_name = "$item_unarmed";
        fists.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Hands;
        fists.m_itemData.m_shared.m_skillType = Skills.SkillType.Unarmed;
        fists.m_itemData.m_shared.m_damages.m_blunt = 5f;
        // A creature striking unarmed (a claw, a punch) closes to the fists' reach, as to a bite's.
        fists.m_itemData.m_shared.m_aiAttackRange = fists.m_itemData.m_shared.m_attack.m_attackRange;
        player.m_unarmedWeapon = fists;
        return go;
    }

    private static Transform Bone(Dictionary<string, Transform> bones, string name, Transform parent, string at)
    {
        var bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        string[] p = at.Split(' ');
        bone.localPosition = new Vector3(float.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture),
            float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture), float.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture));
        bones[name] = bone;
        return bone;
    }
}
