// Stand-in for the game's own classes (inventory and crafting UI, grids, slots, input handlers, tooltips, tabs, scroll helper): just the members the plugin calls and the host needs, so it runs here.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIInputHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    public Action<UIInputHandler> m_onPointerEnter, m_onPointerExit, m_onLeftDown, m_onLeftUp, m_onLeftClick, m_onRightClick;
    private bool m_hovered, m_leftDown, m_rightDown;

    public void OnPointerEnter(PointerEventData eventData) { m_hovered = true; m_onPointerEnter?.Invoke(this); }
    public void OnPointerExit(PointerEventData eventData) { m_hovered = false; m_onPointerExit?.Invoke(this); }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) { m_leftDown = true; m_onLeftDown?.Invoke(this); }
        else if (eventData.button == PointerEventData.InputButton.Right) m_rightDown = true;
    }

    // A release over the object after a press on it is a click.
    public void OnPointerUp(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            m_onLeftUp?.Invoke(this);
            if (m_leftDown && m_hovered) m_onLeftClick?.Invoke(this);
            m_leftDown = false;
        }
        else if (eventData.button == PointerEventData.InputButton.Right)
        {
            if (m_rightDown && m_hovered) m_onRightClick?.Invoke(this);
            m_rightDown = false;
        }
    }
}

public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public string m_topic = "", m_text = "";
    private static GameObject m_tooltip;
    private static UITooltip m_current;

    public void OnPointerEnter(PointerEventData eventData) => OnHoverStart(gameObject);

    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_current == this) HideTooltip();
    }

    // Shows this object's tooltip at the object, under the top of its hierarchy.
    public void OnHoverStart(GameObject go)
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        RectTransform tip = UiBuild.Rect("Tooltip", transform.root, 0f, 0f, 300f, 120f);
        tip.position = go.transform.position + new Vector3(0f, 80f, 0f);
        RectTransform bkg = UiBuild.Img("Bkg", tip, 0f, 0f, 300f, 120f).rectTransform;
        UiBuild.Text("Topic", bkg, m_topic, 0f, 40f, 280f, 30f);
        UiBuild.Text("Text", bkg, m_text, 0f, -10f, 280f, 70f);
        m_tooltip = tip.gameObject;
        m_current = this;
    }

    public static void HideTooltip()
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }

    private void OnDisable()
    {
        if (m_current == this) HideTooltip();
    }
}

public class ScrollRectEnsureVisible : MonoBehaviour
{
    private static readonly Vector3[] Corners = new Vector3[4];

    // Scrolls the content so the item sits in the middle of the view, as far as the content reaches.
    public void CenterOnItem(RectTransform item)
    {
        ScrollRect scroll = GetComponent<ScrollRect>();
        if (scroll == null || scroll.content == null || item == null) return;
        RectTransform view = scroll.viewport != null ? scroll.viewport : (RectTransform)transform;
        item.GetWorldCorners(Corners);
        Vector3 itemMin = Corners[0], itemMax = Corners[2];
        view.GetWorldCorners(Corners);
        Vector3 viewMin = Corners[0], viewMax = Corners[2];
        scroll.content.GetWorldCorners(Corners);
        Vector3 contentMin = Corners[0], contentMax = Corners[2];
        Vector2 move = Vector2.zero;
        if (scroll.vertical) move.y = Shift((viewMin.y + viewMax.y - itemMin.y - itemMax.y) / 2f, viewMax.y - contentMax.y, viewMin.y - contentMin.y);
        if (scroll.horizontal) move.x = Shift((viewMin.x + viewMax.x - itemMin.x - itemMax.x) / 2f, viewMin.x - contentMin.x, viewMax.x - contentMax.x);
        scroll.content.anchoredPosition += move;
        scroll.StopMovement();
    }

    // Clamps a wanted shift so the content still covers the view (or stays at its start when smaller).
    private static float Shift(float wanted, float min, float max) => min > max ? min : Mathf.Clamp(wanted, min, max);
}

public class TabHandler : MonoBehaviour
{
    public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
    }

    public List<Tab> m_tabs = new List<Tab>();
    public int m_tabCount = 3;
    private int m_selected;

    // Without tabs set up, makes m_tabCount tab buttons and a page for each.
    private void Awake()
    {
        if (m_tabs.Count > 0) return;
        RectTransform buttons = UiBuild.Rect("Tabs", transform, 0f, 200f, 600f, 40f);
        RectTransform pages = UiBuild.Rect("Pages", transform, 0f, -20f, 600f, 400f);
        for (int i = 0; i < m_tabCount; i++)
        {
            var tab = new Tab { m_button = UiBuild.Btn("Tab" + i, buttons, "Tab " + i, -200f + i * 200f, 0f, 180f, 40f), m_page = UiBuild.Rect("Page" + i, pages, 0f, 0f, 600f, 400f) };
            UiBuild.Img("Background", tab.m_page, 0f, 0f, 600f, 400f);
            UiBuild.Text("Title", tab.m_page, "Page " + i, 0f, 170f, 300f, 40f);
            int index = i;
            tab.m_button.onClick.AddListener(() => SetActiveTab(index));
            m_tabs.Add(tab);
        }
    }

    private void Start() => SetActiveTab(m_selected, true, false);


    /// <summary>
    /// This stub ignores forceSelect and invokeOnClick. Choosing a tab only swaps which page is
    /// active and which button is disabled, and it never raises a tab event as the game's handler
    /// can.
    /// </summary>
    public void SetActiveTab(int index, bool forceSelect = false, bool invokeOnClick = true)
    {
        if (index < 0 || index >= m_tabs.Count) return;
        m_selected = index;
        for (int i = 0; i < m_tabs.Count; i++)
        {
            if (m_tabs[i].m_page != null) m_tabs[i].m_page.gameObject.SetActive(i == index);
            if (m_tabs[i].m_button != null) m_tabs[i].m_button.interactable = i != index;
        }
    }
}

public class InventoryElement : MonoBehaviour
{
    public Image m_icon, m_equiped, m_queued, m_noteleport, m_food;
    public TMP_Text m_amount, m_quality;
    public GuiBar m_durability;
    public GameObject m_selected;
    public UIInputHandler m_input;
    public Vector2i m_pos;
    public bool m_used, m_canBeDroppedOn;

    public Vector2i Position => m_pos;

    private void Awake()
    {
        gameObject.AddComponent<Image>();
        m_selected = UiBuild.Img("selected", transform, 0f, 0f, 70f, 70f).gameObject;
        m_queued = UiBuild.Img("queued", transform);
        m_equiped = UiBuild.Img("equiped", transform);
        m_icon = UiBuild.Img("icon", transform, 0f, 0f, 48f, 48f);
        m_amount = UiBuild.Text("amount", transform, "", 10f, -22f, 50f, 18f);
        m_quality = UiBuild.Text("quality", transform, "", 22f, 22f, 20f, 18f);
        m_noteleport = UiBuild.Img("noteleport", transform, -22f, 22f, 16f, 16f);
        m_food = UiBuild.Img("foodicon", transform, -22f, -22f, 16f, 16f);
        m_durability = UiBuild.Bar("durability", transform, 0f, -28f, 56f, 4f, Color.green);
        m_input = gameObject.AddComponent<UIInputHandler>();
        m_selected.SetActive(false);
    }

    // Places the slot in its grid at pos and routes its clicks to the grid.
    public void Initialize(InventoryGrid grid, Vector2i pos)
    {
        m_pos = pos;
        m_input.m_onLeftClick = h => grid.OnLeftClick(this);
        m_input.m_onRightClick = h => grid.OnRightClick(this);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public int m_width = 8, m_height = 4;
    public float m_elementSpace = 70f;
    /// <summary>
    /// The callbacks receive only the grid, the item and the cell. The game's grid also passes the
    /// modifier key held during the click. So here, a click can never split a stack or send it
    /// straight to another inventory.
    /// </summary>
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onSelected, m_onRightClick;
    private List<InventoryElement> m_elements = new List<InventoryElement>();
    private Inventory m_inventory;
    private Vector2i m_selected;

    public Inventory GetInventory() => m_inventory;
    public InventoryElement GetElement(int x, int y) => x < 0 || y < 0 || x >= m_width || y >= m_height || m_elements.Count == 0 ? null : m_elements[y * m_width + x];

    public RectTransform GetGamepadSelectedElement()
    {
        InventoryElement element = ZInput.IsGamepadActive() ? GetElement(m_selected.x, m_selected.y) : null;
        return element != null ? (RectTransform)element.transform : null;
    }

    public void OnLeftClick(InventoryElement element) => m_onSelected?.Invoke(this, m_inventory?.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos);
    public void OnRightClick(InventoryElement element) => m_onRightClick?.Invoke(this, m_inventory?.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos);

    // Lays out one slot per inventory cell (row by row) and shows each cell's item.
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (inventory == null) return;
        if (m_width != inventory.GetWidth() || m_height != inventory.GetHeight() || m_elements.Count != m_width * m_height)
        {
            foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
            m_elements.Clear();
            m_width = inventory.GetWidth();
            m_height = inventory.GetHeight();
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                {
                    InventoryElement element = UiBuild.Add<InventoryElement>("slot" + x + "_" + y, transform, x * m_elementSpace, -y * m_elementSpace, 64f, 64f);
                    m_elements.Add(element);
                    element.Initialize(this, new Vector2i(x, y));
                }
        }
        foreach (InventoryElement e in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            bool used = item != null;
            e.m_used = used;
            e.m_canBeDroppedOn = used && dragItem != null && dragItem != item && dragItem.m_shared.m_name == item.m_shared.m_name && item.m_stack < item.m_shared.m_maxStackSize;
            e.m_icon.enabled = used;
            e.m_icon.sprite = used ? item.GetIcon() : null;
            e.m_icon.color = used && item == dragItem ? new Color(1f, 1f, 1f, 0.5f) : Color.white;
            e.m_amount.gameObject.SetActive(used && item.m_shared.m_maxStackSize > 1);
            e.m_amount.text = used ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            e.m_quality.gameObject.SetActive(used && item.m_shared.m_maxQuality > 1);
            e.m_quality.text = used ? item.m_quality.ToString() : "";
            e.m_equiped.enabled = used && item.m_equipped;
            e.m_queued.enabled = used && player != null && player.IsEquipActionQueued(item);
            e.m_noteleport.enabled = used && !item.m_shared.m_teleportable;
            e.m_food.enabled = used && item.m_shared.m_food > 0f;
            e.m_durability.gameObject.SetActive(used && item.m_durability < item.m_shared.m_maxDurability);
            if (used) e.m_durability.SetValue(item.m_durability / Mathf.Max(1f, item.m_shared.m_maxDurability));
        }
    }

    private void Update()
    {
        if (ZInput.IsGamepadActive() && m_elements.Count > 0) UpdateGamepad();
    }

    // Moves the gamepad selection with the d-pad and marks the selected slot.
    private void UpdateGamepad()
    {
        if (ZInput.GetButtonDown("JoyDPadLeft")) m_selected.x--;
        if (ZInput.GetButtonDown("JoyDPadRight")) m_selected.x++;
        if (ZInput.GetButtonDown("JoyDPadUp")) m_selected.y--;
        if (ZInput.GetButtonDown("JoyDPadDown")) m_selected.y++;
        m_selected = new Vector2i(Mathf.Clamp(m_selected.x, 0, m_width - 1), Mathf.Clamp(m_selected.y, 0, m_height - 1));
        foreach (InventoryElement e in m_elements) e.m_selected.SetActive(e.m_pos.x == m_selected.x && e.m_pos.y == m_selected.y);
    }
}

public class InventoryGui : MonoBehaviour
{
    public class RecipeDataPair
    {
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }

        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData, GameObject interfaceElement)
        {
            Recipe = recipe;
            ItemData = itemData;
            InterfaceElement = interfaceElement;
        }
    }

    public static InventoryGui instance;

    public GameObject m_inventoryRoot, m_skillsDialog, m_trophiesPanel, m_achievementsPanel, m_textsDialog, m_variantDialog, m_splitDialog, m_craftProgressPanel, m_qualityPanel;
    public InventoryGrid m_playerGrid;
    public TMP_Text m_armor, m_recipeName, m_itemCraftType, m_upgradeItemName, m_recipeDecription, m_minStationLevelText;
    public Button m_tabCraft, m_tabUpgrade, m_variantButton, m_craftButton;
    public RectTransform m_recipeListRoot;
    public ScrollRectEnsureVisible m_recipeEnsureVisible;
    public Image m_recipeIcon, m_upgradeItemIcon, m_minStationLevelIcon;
    public GameObject[] m_recipeRequirementList;
    public GuiBar m_craftProgressBar;
    public float m_recipeListSpace = 30f, m_craftDuration = 1.5f;

    private RecipeDataPair m_selectedRecipe;
    private List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private GameObject m_dragGo;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private float m_craftTimer = -1f;

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.activeSelf;

    private void Awake()
    {
        instance = this;
        UiBuild.Canvas(this);
        Transform root = UiBuild.Rect("root", transform, 0f, 0f, 1920f, 1080f);
        m_inventoryRoot = root.gameObject;

        RectTransform player = UiBuild.Rect("Player", root, -400f, 200f, 600f, 320f);
        m_playerGrid = UiBuild.Add<InventoryGrid>("PlayerGrid", player, -245f, 105f, 560f, 280f);
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_armor = UiBuild.Text("armor", player, "0", 260f, -140f, 60f, 30f);

        RectTransform crafting = UiBuild.Rect("Crafting", root, 400f, 100f, 700f, 600f);
        m_tabCraft = UiBuild.Btn("TabCraft", crafting, "Craft", -250f, 270f, 150f, 40f);
        m_tabUpgrade = UiBuild.Btn("TabUpgrade", crafting, "Upgrade", -90f, 270f, 150f, 40f);
        m_tabCraft.interactable = false;
        m_tabCraft.onClick.AddListener(OnTabCraftPressed);
        m_tabUpgrade.onClick.AddListener(OnTabUpgradePressed);
        m_tabCraft.gameObject.AddComponent<UITooltip>().m_text = "Craft new items";
        m_tabUpgrade.gameObject.AddComponent<UITooltip>().m_text = "Upgrade carried items";

        RectTransform list = UiBuild.Rect("RecipeList", crafting, -200f, 0f, 280f, 480f);
        list.gameObject.AddComponent<Image>();
        ScrollRect scroll = list.gameObject.AddComponent<ScrollRect>();
        m_recipeEnsureVisible = list.gameObject.AddComponent<ScrollRectEnsureVisible>();
        RectTransform viewport = UiBuild.Stretch("Viewport", list);
        m_recipeListRoot = UiBuild.Top("Content", viewport, 0f, 0f);
        scroll.content = m_recipeListRoot;
        scroll.viewport = viewport;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.scrollSensitivity = 40f;

        RectTransform details = UiBuild.Rect("Decription", crafting, 150f, 0f, 380f, 480f);
        m_recipeIcon = UiBuild.Img("icon", details, -140f, 200f);
        m_recipeName = UiBuild.Text("name", details, "", 40f, 215f, 280f, 30f);
        m_itemCraftType = UiBuild.Text("craftType", details, "", 40f, 185f, 280f, 24f);
        m_upgradeItemIcon = UiBuild.Img("upgradeIcon", details, -140f, 120f, 48f, 48f);
        m_upgradeItemName = UiBuild.Text("upgradeName", details, "", 40f, 120f, 280f, 24f);
        m_recipeDecription = UiBuild.Text("description", details, "", 0f, 40f, 360f, 100f);
        m_qualityPanel = UiBuild.Rect("QualityPanel", details, 120f, -50f, 100f, 30f).gameObject;
        UiBuild.Text("quality", m_qualityPanel.transform, "", 0f, 0f, 100f, 30f);
        m_variantButton = UiBuild.Btn("VariantButton", details, "Style", -120f, -50f, 100f, 30f);
        m_variantButton.onClick.AddListener(() => m_variantDialog.SetActive(true));
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < 4; i++)
        {
            RectTransform slot = UiBuild.Img("res" + i, details, -135f + i * 90f, -120f, 80f, 90f).rectTransform;
            UiBuild.Img("res_icon", slot, 0f, 10f, 48f, 48f);
            UiBuild.Text("res_name", slot, "", 0f, -25f, 80f, 18f);
            UiBuild.Text("res_amount", slot, "", 0f, -40f, 80f, 18f);
            slot.gameObject.AddComponent<UITooltip>();
            m_recipeRequirementList[i] = slot.gameObject;
        }
        RectTransform level = UiBuild.Rect("level", details, 150f, -200f, 60f, 40f);
        m_minStationLevelIcon = UiBuild.Img("MinLevelIcon", level, -15f, 0f, 24f, 24f);
        m_minStationLevelText = UiBuild.Text("MinLevelText", level, "", 15f, 0f, 30f, 24f);
        m_craftButton = UiBuild.Btn("CraftButton", details, "Craft", 0f, -200f, 160f, 40f);
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_craftButton.gameObject.AddComponent<UITooltip>().m_text = "Craft the selected recipe";
        m_craftProgressPanel = UiBuild.Rect("CraftProgress", details, 0f, -200f, 200f, 40f).gameObject;
        m_craftProgressBar = UiBuild.Bar("bar", m_craftProgressPanel.transform, 0f, 0f, 200f, 16f, Color.yellow);

        m_skillsDialog = Dialog("Skills", root, true);
        m_trophiesPanel = Dialog("Trophies", root, false);
        m_achievementsPanel = Dialog("Achievements", root, false);
        m_textsDialog = Dialog("Texts", root, false);
        m_variantDialog = Dialog("Variant", root, false);
        m_splitDialog = Dialog("Split", root, false);
        foreach (GameObject go in new[] { m_skillsDialog, m_trophiesPanel, m_achievementsPanel, m_textsDialog, m_variantDialog, m_splitDialog, m_craftProgressPanel })
            go.SetActive(false);
        UpdateRecipe(null);
        m_inventoryRoot.SetActive(false);
    }

    // A full-screen dialog with a centred frame (and, for lists, a scroll view with a viewport and content).
    private static GameObject Dialog(string name, Transform parent, bool scrollList)
    {
        RectTransform dialog = UiBuild.Stretch(name, parent);
        dialog.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
        RectTransform frame = UiBuild.Img("Frame", dialog, 0f, 0f, 500f, 600f).rectTransform;
        UiBuild.Text("Title", frame, name, 0f, 270f, 300f, 40f);
        UiBuild.Btn("Close", frame, "Close", 0f, -270f, 160f, 40f).onClick.AddListener(() => dialog.gameObject.SetActive(false));
        if (scrollList)
        {
            RectTransform list = UiBuild.Rect("List", frame, 0f, 0f, 460f, 460f);
            ScrollRect scroll = list.gameObject.AddComponent<ScrollRect>();
            RectTransform viewport = UiBuild.Stretch("Viewport", list);
            scroll.content = UiBuild.Top("Content", viewport, 0f, 0f);
            scroll.viewport = viewport;
            scroll.horizontal = false;
        }
        return dialog.gameObject;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Show()
    {
        m_inventoryRoot.SetActive(true);
        Player player = Player.m_localPlayer;
        if (player != null) m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        if (m_dragGo != null) SetupDragItem(null, null, 1);
        m_craftTimer = -1f;
        foreach (GameObject go in new[] { m_skillsDialog, m_trophiesPanel, m_achievementsPanel, m_textsDialog, m_variantDialog, m_splitDialog, m_craftProgressPanel })
            go.SetActive(false);
        m_inventoryRoot.SetActive(false);
        UITooltip.HideTooltip();
    }

    // Opens the skills dialog with one row per skill.
    public void OnOpenSkills()
    {
        Transform content = m_skillsDialog.GetComponentInChildren<ScrollRect>(true).content;
        for (int i = content.childCount - 1; i >= 0; i--) Destroy(content.GetChild(i).gameObject);
        int row = 0;
        foreach (Skills.SkillType skill in Enum.GetValues(typeof(Skills.SkillType)))
        {
            if (skill == Skills.SkillType.None) continue;
            RectTransform r = UiBuild.Top("SkillElement", content, row++ * 40f, 36f);
            UiBuild.Text("name", r, skill.ToString(), -100f, 0f, 200f, 30f);
            // Every row shows the fixed level "1", and every skill type except None gets a row.
            // The game lists the player's own skills, each with its real level.
            UiBuild.Text("lvl", r, "1", 150f, 0f, 60f, 30f);
        }
        ((RectTransform)content).sizeDelta = new Vector2(0f, row * 40f);
        m_skillsDialog.SetActive(true);
    }

    public bool InUpradeTab() => !m_tabUpgrade.interactable;

    public void OnTabCraftPressed()
    {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel();
    }

    public void OnTabUpgradePressed()
    {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        UpdateCraftingPanel();
    }

    // Rebuilds the recipe list for the current tab and keeps the selection when it is still listed.
    public void UpdateCraftingPanel()
    {
        Player player = Player.m_localPlayer;
        RecipeDataPair previous = m_selectedRecipe;
        // Every recipe in m_knownRecipes is listed, whether or not a crafting station is in reach.
        // In the game, the craft list keeps only what can be made at the current station.
        UpdateRecipeList(player != null ? player.m_knownRecipes : new List<Recipe>());
        int index = previous == null ? -1 : m_availableRecipes.FindIndex(p => p.Recipe == previous.Recipe && p.ItemData == previous.ItemData);
        SetRecipe(index >= 0 ? index : m_availableRecipes.Count > 0 ? 0 : -1, false);
    }

    // Craft tab: one row per known recipe. Upgrade tab: one row per carried item the recipe can still upgrade.
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (RecipeDataPair pair in m_availableRecipes) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        bool upgrade = InUpradeTab();
        foreach (Recipe recipe in recipes)
        {
            if (recipe?.m_item == null) continue;
            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            if (!upgrade) AddRecipeToList(recipe, null);
            else if (player != null)
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                    if (item.m_shared.m_name == shared.m_name && item.m_quality < shared.m_maxQuality) AddRecipeToList(recipe, item);
        }
        m_recipeListRoot.sizeDelta = new Vector2(0f, m_availableRecipes.Count * m_recipeListSpace);
    }

    private void AddRecipeToList(Recipe recipe, ItemDrop.ItemData item)
    {
        RectTransform row = UiBuild.Top("RecipeElement", m_recipeListRoot, m_availableRecipes.Count * m_recipeListSpace, m_recipeListSpace - 2f);
        UiBuild.Img("selected", row, 0f, 0f, 270f, m_recipeListSpace - 2f).gameObject.SetActive(false);
        UiBuild.Img("icon", row, -115f, 0f, 24f, 24f, (item ?? recipe.m_item.m_itemData).GetIcon());
        UiBuild.Text("name", row, recipe.m_item.m_itemData.m_shared.m_name + (item != null ? " +" + (item.m_quality + 1) : ""), 20f, 0f, 220f, 24f);
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, row.gameObject));
    }

    // A click on a recipe row.
    public void OnSelectedRecipe(GameObject row) => SetRecipe(m_availableRecipes.FindIndex(p => p.InterfaceElement == row), false);

    public void SetRecipe(int index, bool center)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : null;
        foreach (RecipeDataPair pair in m_availableRecipes)
            pair.InterfaceElement.transform.Find("selected").gameObject.SetActive(pair == m_selectedRecipe);
        if (center && m_selectedRecipe != null) m_recipeEnsureVisible.CenterOnItem((RectTransform)m_selectedRecipe.InterfaceElement.transform);
        UpdateRecipe(Player.m_localPlayer);
    }

    // Shows the selected recipe's details: item, upgrade target, quality, style, station level and required materials.
    private void UpdateRecipe(Player player)
    {
        RecipeDataPair pair = m_selectedRecipe;
        Recipe recipe = pair?.Recipe;
        ItemDrop.ItemData upgrade = pair?.ItemData;
        ItemDrop.ItemData.SharedData shared = recipe?.m_item.m_itemData.m_shared;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        m_recipeIcon.enabled = recipe != null;
        m_recipeIcon.sprite = recipe?.m_item.m_itemData.GetIcon();
        m_recipeName.text = recipe != null ? shared.m_name : "";
        m_itemCraftType.text = recipe == null ? "" : upgrade != null ? "Upgrade" : "Craft";
        m_upgradeItemIcon.gameObject.SetActive(upgrade != null);
        m_upgradeItemIcon.sprite = upgrade?.GetIcon();
        m_upgradeItemName.gameObject.SetActive(upgrade != null);
        m_upgradeItemName.text = upgrade != null ? shared.m_name + " " + upgrade.m_quality + " > " + quality : "";
        m_recipeDecription.text = recipe != null ? shared.m_description : "";
        m_qualityPanel.SetActive(recipe != null && shared.m_maxQuality > 1);
        m_qualityPanel.GetComponentInChildren<TMP_Text>(true).text = quality.ToString();
        m_variantButton.gameObject.SetActive(recipe != null && upgrade == null && shared.m_icons.Length > 1);
        int level = recipe != null ? recipe.GetRequiredStationLevel(quality) : 0;
        m_minStationLevelIcon.gameObject.SetActive(level > 0);
        m_minStationLevelText.text = level > 0 ? level.ToString() : "";
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            Transform slot = m_recipeRequirementList[i].transform;
            Piece.Requirement req = recipe != null && i < recipe.m_resources.Length ? recipe.m_resources[i] : null;
            int amount = req != null && req.m_resItem != null ? req.GetAmount(quality) : 0;
            // Only the slot's own parts: anything another mod put in the slot is left as it is.
            foreach (string part in new[] { "res_icon", "res_name", "res_amount" }) slot.Find(part).gameObject.SetActive(amount > 0);
            // The slot's tooltip names the material it asks for.
            slot.GetComponent<UITooltip>().m_text = amount > 0 ? req.m_resItem.m_itemData.m_shared.m_name : "";
            if (amount <= 0) continue;
            ItemDrop.ItemData res = req.m_resItem.m_itemData;
            slot.Find("res_icon").GetComponent<Image>().sprite = res.GetIcon();
            slot.Find("res_name").GetComponent<TMP_Text>().text = res.m_shared.m_name;
            int have = player != null ? player.GetInventory().CountItems(res.m_shared.m_name) : 0;
            slot.Find("res_amount").GetComponent<TMP_Text>().text = have + "/" + amount;
        }
    }

    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (m_selectedRecipe == null || player == null || m_craftTimer >= 0f) return;
        m_craftTimer = 0f;
        m_craftProgressPanel.SetActive(true);
    }

    // Crafts (or upgrades) the selected recipe: takes the materials and adds or improves the item.
    private void DoCrafting(Player player)
    {
        RecipeDataPair pair = m_selectedRecipe;
        if (pair == null || player == null) return;
        ItemDrop.ItemData upgrade = pair.ItemData;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (!player.HaveRequirements(pair.Recipe, quality)) return;
        player.ConsumeResources(pair.Recipe.m_resources, quality);
        if (upgrade != null)
        {
            upgrade.m_quality = quality;
            upgrade.m_durability = upgrade.m_shared.m_maxDurability;
            player.GetInventory().Changed();
        }
        else
        {
            ItemDrop.ItemData item = pair.Recipe.m_item.m_itemData.Clone();
            item.m_stack = pair.Recipe.m_amount;
            item.m_quality = 1;
            item.m_equipped = false;
            player.GetInventory().AddItem(item);
        }
        UpdateCraftingPanel();
    }

    // A left click on a slot: picks its item up, or drops the held item there.
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (m_dragGo != null)
        {
            grid.GetInventory().MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y);
            SetupDragItem(null, null, 1);
        }
        else if (item != null) SetupDragItem(item, grid.GetInventory(), item.m_stack);
    }

    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item != null && player != null && m_dragGo == null) player.UseItem(grid.GetInventory(), item, true);
    }

    // Makes the drag ghost (an icon with its amount) for item, or removes it when item is null.
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null)
        {
            Destroy(m_dragGo);
            m_dragGo = null;
            m_dragItem = null;
            m_dragInventory = null;
        }
        if (item == null) return;
        RectTransform ghost = UiBuild.Rect("drag", transform, 0f, 0f, 64f, 64f);
        UiBuild.Img("icon", ghost, 0f, 0f, 48f, 48f, item.GetIcon());
        UiBuild.Text("amount", ghost, amount > 1 ? amount.ToString() : "", 10f, -22f, 50f, 18f);
        ghost.position = ZInput.pointerPosition;
        m_dragGo = ghost.gameObject;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!IsVisible() || player == null) return;
        if (m_dragGo != null && ZInput.IsMouseActive()) m_dragGo.transform.position = ZInput.pointerPosition;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        m_armor.text = Mathf.CeilToInt(player.GetBodyArmor()).ToString();
        if (ZInput.IsGamepadActive())
        {
            int current = m_availableRecipes.IndexOf(m_selectedRecipe);
            if (ZInput.GetButtonDown("JoyRStickDown") && current < m_availableRecipes.Count - 1) SetRecipe(current + 1, true);
            if (ZInput.GetButtonDown("JoyRStickUp") && current > 0) SetRecipe(current - 1, true);
        }
        UpdateRecipe(player);
        if (m_craftTimer < 0f) return;
        m_craftTimer += Time.deltaTime;
        m_craftProgressBar.SetValue(m_craftTimer / m_craftDuration);
        if (m_craftTimer < m_craftDuration) return;
        m_craftTimer = -1f;
        m_craftProgressPanel.SetActive(false);
        DoCrafting(player);
    }
}
