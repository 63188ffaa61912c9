// Stand-in for the game, written for this plug-in: InventoryGui.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The inventory window: the player's grid, an open container's grid, the item being dragged and
/// the crafting of the selected recipe. Awake builds the objects it holds.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public Animator m_animator;
    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_recipeListRoot;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_containerName;
    public Button m_craftButton;
    public Button m_takeAllButton;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public UIGroupHandler m_inventoryGroup;
    public UIGroupHandler[] m_uiGroups = new UIGroupHandler[0];
    public bool m_inventoryGroupCycling;
    public int m_activeGroup = 1;
    public float m_autoCloseDistance = 4f;
    public Container m_currentContainer;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public RectTransform m_info;

    private bool m_visible;
    private bool m_upgradeTab;

    /// <summary>
    /// In this stub all four panel checks are fixed at false, so callers always see these panels as
    /// closed; the game reports whether its skills, text, trophies and achievements panels are
    /// actually showing.
    /// </summary>
    public bool IsSkillsPanelOpen => false;

    public bool IsTextPanelOpen => false;

    public bool IsTrophisPanelOpen => false;

    public bool IsAchievementsPanelOpen => false;

    public void Awake()
    {
        instance = this;
        // The inventory screen lies on a canvas, as the game's windows do.
        gameObject.AddComponent<Canvas>();
        m_inventoryRoot = NewRect("root", transform);
        // The root spans the screen (an overlay canvas's units are screen pixels); the player's panel, sized to
        // hold its 8x4 grid, lies centred on it.
        m_inventoryRoot.sizeDelta = new Vector2(Screen.width, Screen.height);
        m_inventoryRoot.anchoredPosition = m_inventoryRoot.sizeDelta / 2f;
        m_player = NewRect("Player", m_inventoryRoot);
        m_player.sizeDelta = new Vector2(590f, 360f);
        m_container = NewRect("Container", m_inventoryRoot);
        m_crafting = NewRect("Crafting", m_inventoryRoot);
        m_recipeListRoot = NewRect("RecipeList", m_crafting);
        m_info = NewRect("Info", m_inventoryRoot);
        m_playerGrid = NewRect("PlayerGrid", m_player).gameObject.AddComponent<InventoryGrid>();
        m_containerGrid = NewRect("ContainerGrid", m_container).gameObject.AddComponent<InventoryGrid>();
        // The grids' slot element, kept inactive as a prefab: its image, its amount text and its tooltip.
        var element = NewRect("InventoryElement", transform);
        element.gameObject.AddComponent<Image>();
        element.gameObject.AddComponent<UITooltip>();
        NewRect("amount", element).gameObject.AddComponent<TextMeshProUGUI>();
        element.gameObject.SetActive(false);
        m_playerGrid.m_elementPrefab = m_containerGrid.m_elementPrefab = element.gameObject;
        m_containerName = NewRect("ContainerName", m_container).gameObject.AddComponent<TextMeshProUGUI>();
        m_craftButton = NewRect("Craft", m_crafting).gameObject.AddComponent<Button>();
        NewRect("Text", m_craftButton.transform).gameObject.AddComponent<TextMeshProUGUI>().text = "Craft";
        m_craftButton.onClick.AddListener(() => DoCrafting(Player.m_localPlayer));
        m_takeAllButton = NewRect("TakeAll", m_container).gameObject.AddComponent<Button>();
        m_tabCraft = NewRect("TabCraft", m_crafting).gameObject.AddComponent<Button>();
        m_tabUpgrade = NewRect("TabUpgrade", m_crafting).gameObject.AddComponent<Button>();
        NewRect("Text", m_tabUpgrade.transform).gameObject.AddComponent<TextMeshProUGUI>().text = "Upgrade";
        m_tabCraft.onClick.AddListener(() => OnTab(false));
        m_tabUpgrade.onClick.AddListener(() => OnTab(true));
        m_inventoryGroup = m_player.gameObject.AddComponent<UIGroupHandler>();
        m_uiGroups = new[] { m_container.gameObject.AddComponent<UIGroupHandler>(), m_inventoryGroup, m_crafting.gameObject.AddComponent<UIGroupHandler>() };
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private static RectTransform NewRect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.GetComponent<RectTransform>();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        // The inventory key opens and closes the window, but not while a line is typed in the console.
        if (player != null && ZInput.GetButtonDown("Inventory") && !Console.IsVisible())
        {
            if (m_visible) Hide(); else Show(null);
        }
        if (!m_visible || player == null)
        {
            return;
        }
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateContainer(player, Time.deltaTime);
        UpdateGamepad();
    }

    private void UpdateContainer(Player player, float dt)
    {
        if (m_currentContainer == null)
        {
            return;
        }
        if (Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance)
        {
            CloseContainer();
            return;
        }
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        m_containerName.text = Localization.instance.Localize(m_currentContainer.GetHoverName());
    }

    private void UpdateGamepad()
    {
        if (ZInput.IsGamepadActive() && m_activeGroup >= 0 && m_activeGroup < m_uiGroups.Length)
        {
            for (int i = 0; i < m_uiGroups.Length; i++)
            {
                m_uiGroups[i].SetActive(i == m_activeGroup);
            }
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_inventoryRoot.gameObject.SetActive(true);
        SetActiveGroup(activeGroup, false);
        m_upgradeTab = false;
        UpdateRecipeList(Player.m_localPlayer);
        if (container != null)
        {
            CloseContainer();
            m_currentContainer = container;
            container.SetInUse(true);
        }
    }

    public void Hide()
    {
        if (!m_visible)
        {
            return;
        }
        m_visible = false;
        CloseContainer();
        if (Player.m_localPlayer != null)
        {
            Player.m_localPlayer.m_currentStation = null;
        }
        SetupDragItem(null, null, 1);
        m_inventoryRoot.gameObject.SetActive(false);
    }

    public bool IsContainerOpen()
    {
        return m_currentContainer != null;
    }

    public void CloseContainer()
    {
        if (m_currentContainer != null)
        {
            m_currentContainer.SetInUse(false);
            m_currentContainer = null;
        }
    }

    /// <summary>
    /// This stub ignores playSound and only stores the index, so no sound plays and no group
    /// changes here; the groups are switched only by UpdateGamepad while a gamepad is active. The
    /// game plays the selection sound when asked.
    /// </summary>
    public void SetActiveGroup(int index, bool playSound)
    {
        m_activeGroup = index;
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null)
        {
            Destroy(m_dragGo);
            m_dragGo = null;
        }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item != null)
        {
            m_dragGo = new GameObject("DragItem", typeof(RectTransform));
            m_dragGo.transform.SetParent(transform);
        }
    }

    /// <summary>A click on a slot: with an item in hand it is put there (or swapped); else the slot's item
    /// is picked up. A move-click sends the item to the other open inventory.</summary>
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        Inventory inventory = grid.GetInventory();
        if (player == null || inventory == null)
        {
            return;
        }
        if (m_dragItem != null)
        {
            if (inventory.MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y))
            {
                SetupDragItem(null, null, 1);
            }
            return;
        }
        if (item == null)
        {
            return;
        }
        if (mod == InventoryGrid.Modifier.Move && m_currentContainer != null)
        {
            Inventory other = grid == m_playerGrid ? m_currentContainer.GetInventory() : player.GetInventory();
            other.MoveItemToThis(inventory, item);
            return;
        }
        SetupDragItem(item, inventory, mod == InventoryGrid.Modifier.Split ? Mathf.Max(1, item.m_stack / 2) : item.m_stack);
    }

    /// <summary>A right-click uses the item from the player's grid, or takes it from a container.</summary>
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || player == null)
        {
            return;
        }
        if (grid == m_playerGrid)
        {
            player.UseItem(player.GetInventory(), item, true);
        }
        else if (grid.GetInventory() != null)
        {
            player.GetInventory().MoveItemToThis(grid.GetInventory(), item);
        }
    }

    /// <summary>An item dragged out of the window is dropped on the ground.</summary>
    public void OnDropOutside()
    {
        Player player = Player.m_localPlayer;
        if (m_dragItem != null && player != null && m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem))
        {
            player.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        }
        SetupDragItem(null, null, 1);
    }

    public void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (player != null && m_currentContainer != null)
        {
            player.GetInventory().MoveAll(m_currentContainer.GetInventory());
        }
    }

    public bool CanRepair(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
    }

    /// <summary>The Craft and Upgrade tabs: each lists its recipes anew, none selected.</summary>
    private void OnTab(bool upgrade)
    {
        m_upgradeTab = upgrade;
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
        UpdateRecipeList(Player.m_localPlayer);
    }

    /// <summary>Crafts (or upgrades) m_craftRecipe when the player has what it needs: the resources are taken
    /// and the item is added, m_multiCraftAmount times when multi-crafting. An upgrade takes the old item out and
    /// puts a new one, a quality higher, in its slot.</summary>
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || player == null)
        {
            return;
        }
        int times = m_multiCrafting ? Mathf.Max(1, m_multiCraftAmount) : 1;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        for (int i = 0; i < times; i++)
        {
            if (!HaveRequirements(player, m_craftRecipe, quality))
            {
                return;
            }
            player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, 1);
            if (m_craftUpgradeItem != null)
            {
                Vector2i pos = m_craftUpgradeItem.m_gridPos;
                player.UnequipItem(m_craftUpgradeItem);
                player.GetInventory().RemoveItem(m_craftUpgradeItem);
                player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, 1, quality, m_craftUpgradeItem.m_variant, player.GetPlayerID(), player.GetPlayerName(), pos);
                m_craftUpgradeItem = null;
                UpdateRecipeList(player);
                return;
            }
            player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, quality, 0, player.GetPlayerID(), player.GetPlayerName());
        }
    }

    private static bool HaveRequirements(Player player, Recipe recipe, int quality)
    {
        return player.NoCostCheat() || player.HaveRequirementItems(recipe, false, quality);
    }

    /// <summary>Lists the recipes the player knows and can make where they stand, each selected by a click; on the
    /// Upgrade tab, the carried items those recipes make that are below their top quality instead.</summary>
    private void UpdateRecipeList(Player player)
    {
        foreach (Transform element in m_recipeListRoot)
        {
            Destroy(element.gameObject);
        }
        var recipes = new List<Recipe>();
        player?.UpdateKnownRecipesList();
        player?.GetAvailableRecipes(ref recipes);
        foreach (Recipe recipe in recipes)
        {
            if (!m_upgradeTab)
            {
                AddRecipeToList(player, recipe, null, HaveRequirements(player, recipe, 1));
                continue;
            }
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                {
                    AddRecipeToList(player, recipe, item, HaveRequirements(player, recipe, item.m_quality + 1));
                }
            }
        }
    }

    /// <summary>
    /// This stub ignores canCraft, so recipes the player cannot afford look and respond exactly
    /// like the others; the game shows which recipes lack resources. It also ignores player.
    /// </summary>
    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        var element = NewRect(recipe.name, m_recipeListRoot);
        element.gameObject.AddComponent<TextMeshProUGUI>().text = Localization.instance.Localize(recipe.m_item != null ? recipe.m_item.m_itemData.m_shared.m_name : recipe.name);
        element.gameObject.AddComponent<Button>().onClick.AddListener(() => { m_craftRecipe = recipe; m_craftUpgradeItem = item; });
    }

    /// <summary>Shows one requirement of a recipe; false when the element has nothing to show.</summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        if (req.m_resItem == null)
        {
            elementRoot.gameObject.SetActive(false);
            return false;
        }
        elementRoot.gameObject.SetActive(true);
        var tooltip = elementRoot.GetComponent<UITooltip>();
        if (tooltip != null)
        {
            tooltip.m_text = req.m_resItem.m_itemData.m_shared.m_name;
        }
        return true;
    }
}
