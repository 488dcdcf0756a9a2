// Stand-in for the game's own classes (the HUD, hotkey bar, bars, damage numbers): just the members the plugin calls and the host needs, so it runs here.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    private float m_width, m_value = 1f, m_maxValue = 1f;

    private void Awake()
    {
        var rt = (RectTransform)transform;
        m_width = rt.sizeDelta.x;
        if (m_bar == null)
        {
            m_bar = UiBuild.Img("bar", transform, 0f, 0f, m_width, rt.sizeDelta.y).rectTransform;
            m_bar.pivot = new Vector2(0f, 0.5f);
            m_bar.anchoredPosition = new Vector2(-m_width / 2f, 0f);
        }
    }

    public void SetMaxValue(float max) { m_maxValue = max; Apply(); }
    /// <summary>
    /// The value takes effect at once: Apply resizes the bar in the same call. The game's bar can
    /// instead ease toward a new value over several frames.
    /// </summary>
    public void SetValue(float value) { m_value = value; Apply(); }
    public float GetValue() => m_value;
    public void SetColor(Color color) => m_bar.GetComponent<Image>().color = color;
    public Color GetColor() => m_bar.GetComponent<Image>().color;

    private void Apply()
    {
        float fraction = m_maxValue > 0f ? Mathf.Clamp01(m_value / m_maxValue) : 0f;
        m_bar.sizeDelta = new Vector2(m_width * fraction, m_bar.sizeDelta.y);
    }
}

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public GameObject m_go, m_equiped, m_queued, m_selection;
        public Image m_icon;
        public TMP_Text m_amount;
        public bool m_used;
    }

    public int m_slots = 8;
    public float m_elementSpace = 70f;
    public int m_selected;
    private List<ElementData> m_elements = new List<ElementData>();
    private List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (ZInput.IsGamepadActive() && !InventoryGui.IsVisible())
        {
            if (ZInput.GetButtonDown("JoyHotbarLeft")) m_selected = Mathf.Max(0, m_selected - 1);
            if (ZInput.GetButtonDown("JoyHotbarRight")) m_selected = Mathf.Min(m_slots - 1, m_selected + 1);
        }
        UpdateIcons(player);
    }

    // The hotbar shows the first inventory row.
    private void UpdateIcons(Player player)
    {
        if (m_elements.Count == 0)
            for (int i = 0; i < m_slots; i++)
            {
                RectTransform slot = UiBuild.Rect("slot" + i, transform, i * m_elementSpace, 0f, 64f, 64f);
                slot.gameObject.AddComponent<Image>();
                var e = new ElementData { m_go = slot.gameObject };
                e.m_queued = UiBuild.Img("queued", slot).gameObject;
                e.m_equiped = UiBuild.Img("equiped", slot).gameObject;
                e.m_icon = UiBuild.Img("icon", slot, 0f, 0f, 48f, 48f);
                e.m_amount = UiBuild.Text("amount", slot, "", 0f, -20f, 60f, 20f);
                e.m_selection = UiBuild.Img("selected", slot, 0f, 0f, 70f, 70f).gameObject;
                m_elements.Add(e);
            }
        Inventory inventory = player.GetInventory();
        m_items.Clear();
        for (int i = 0; i < m_elements.Count; i++)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(i, 0);
            if (item != null) m_items.Add(item);
            ElementData e = m_elements[i];
            e.m_used = item != null;
            e.m_icon.gameObject.SetActive(e.m_used);
            if (e.m_used) e.m_icon.sprite = item.GetIcon();
            e.m_amount.text = e.m_used && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
            e.m_equiped.SetActive(e.m_used && item.m_equipped);
            e.m_queued.SetActive(e.m_used && player.IsEquipActionQueued(item));
            e.m_selection.SetActive(ZInput.IsGamepadActive() && i == m_selected);
        }
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    private class WorldText
    {
        public TMP_Text m_text;
        public float m_timer;
    }

    public static DamageText instance;
    public float m_textDuration = 1.5f;
    private readonly List<WorldText> m_worldTexts = new List<WorldText>();

    private void Awake() => instance = this;

    /// <summary>
    /// In this stub, pos.x and pos.y are used directly as a local position under this object, pos.z
    /// is dropped, and distance is not read at all. The game instead places the number at the world
    /// point's spot on screen and weighs how far away it is.
    /// </summary>
    public void AddInworldText(TextType type, Vector3 pos, float distance, float dmg, bool mySelf)
    {
        string text = type == TextType.Immune ? "Immune" : type == TextType.Blocked ? "Blocked" : type == TextType.TooHard ? "Too hard" : Mathf.RoundToInt(dmg).ToString();
        TMP_Text label = UiBuild.Text("DamageText", transform, (type == TextType.Heal ? "+" : "") + text, pos.x, pos.y);
        label.color = type == TextType.Heal ? Color.green : mySelf ? Color.red : type == TextType.Weak ? Color.yellow : Color.white;
        m_worldTexts.Add(new WorldText { m_text = label });
    }

    private void Update()
    {
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            WorldText t = m_worldTexts[i];
            t.m_timer += Time.deltaTime;
            t.m_text.transform.localPosition += new Vector3(0f, 20f * Time.deltaTime, 0f);
            if (t.m_timer < m_textDuration) continue;
            Destroy(t.m_text.gameObject);
            m_worldTexts.RemoveAt(i);
        }
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public RectTransform m_healthPanel, m_healthBarRoot, m_foodBarRoot, m_foodBaseBar;
    public RectTransform m_staminaBar2Root, m_eitrBarRoot, m_adrenalineBarRoot, m_gpRoot, m_statusEffectListRoot, m_shipWindIndicatorRoot;
    public GuiBar m_healthBarFast, m_healthBarSlow, m_staminaBar2Fast, m_eitrBarFast, m_adrenalineBar, m_stealthBar;
    public TMP_Text m_healthText, m_foodText, m_hoverName, m_gpName, m_gpCooldown;
    public Image m_foodIcon, m_gpIcon, m_crosshair, m_crosshairBow, m_shipWindIcon;
    public Image[] m_foodBars, m_foodIcons;
    public TMP_Text[] m_foodTime;
    public Animator m_staminaAnimator, m_eitrAnimator, m_adrenalineAnimator;
    public GameObject m_shipHudRoot, m_targetedAlert, m_targeted, m_hidden, m_buildHud, m_radialMenu;
    public float m_statusEffectSpacing = 55f;
    private List<RectTransform> m_statusEffects = new List<RectTransform>();
    private readonly List<StatusEffect> m_tempStatusEffects = new List<StatusEffect>();
    private float m_staminaHideTimer, m_eitrHideTimer, m_adrenalineHideTimer;

    public static bool IsPieceSelectionVisible() => BuildUi.instance != null && BuildUi.instance.gameObject.activeInHierarchy;
    public static bool InRadial() => instance != null && instance.m_radialMenu.activeSelf;

    private void Awake()
    {
        instance = this;
        UiBuild.Canvas(this);
        Transform root = UiBuild.Rect("hudroot", transform, 0f, 0f, 1920f, 1080f);
        m_rootObject = root.gameObject;
        UiBuild.Add<HotkeyBar>("HotKeyBar", root, -860f, 480f, 560f, 70f);

        // Health and food share one panel; the food base bar lies under the health bar.
        m_healthPanel = UiBuild.Rect("HealthPanel", root, -800f, -380f, 260f, 200f);
        m_foodBaseBar = UiBuild.Img("food_base", m_healthPanel, 0f, 0f, 200f, 24f).rectTransform;
        m_foodBaseBar.GetComponent<Image>().color = new Color(1f, 0.6f, 0.1f);
        m_healthBarRoot = UiBuild.Rect("Health", m_healthPanel, 0f, 0f, 200f, 24f);
        m_healthBarSlow = UiBuild.Bar("health_slow", m_healthBarRoot, 0f, 0f, 200f, 24f, new Color(1f, 1f, 1f, 0.8f));
        m_healthBarFast = UiBuild.Bar("health_fast", m_healthBarRoot, 0f, 0f, 200f, 24f, new Color(0.8f, 0.1f, 0.1f));
        m_healthText = UiBuild.Text("HealthText", m_healthBarRoot, "", 0f, 0f, 60f, 24f);
        m_foodBarRoot = UiBuild.Rect("Food", m_healthPanel, 0f, 50f, 200f, 60f);
        m_foodBars = new Image[3];
        m_foodIcons = new Image[3];
        m_foodTime = new TMP_Text[3];
        for (int i = 0; i < 3; i++)
        {
            m_foodBars[i] = UiBuild.Img("food" + i, m_foodBarRoot, -60f + i * 60f, 0f, 56f, 56f);
            m_foodIcons[i] = UiBuild.Img("food_icon", m_foodBars[i].transform, 0f, 0f, 40f, 40f);
            m_foodTime[i] = UiBuild.Text("food_time", m_foodBars[i].transform, "", 0f, -24f, 56f, 16f);
        }
        m_foodIcon = UiBuild.Img("FoodIcon", m_healthPanel, -120f, 50f, 24f, 24f);
        m_foodText = UiBuild.Text("FoodText", m_healthPanel, "", -120f, 30f, 40f, 16f);

        m_staminaBar2Root = UiBuild.Rect("StaminaBar", root, 0f, -400f, 300f, 20f);
        // The animators added here get no controller, so the Visible flags set each frame in
        // UpdateStamina, UpdateEitr and UpdateAdrenaline change nothing on screen, and the bars
        // stay shown. In the game, that flag drives each bar's show and hide animation.
        m_staminaAnimator = m_staminaBar2Root.gameObject.AddComponent<Animator>();
        m_staminaBar2Fast = UiBuild.Bar("stamina_fast", m_staminaBar2Root, 0f, 0f, 300f, 20f, Color.yellow);
        m_eitrBarRoot = UiBuild.Rect("EitrBar", root, 0f, -430f, 300f, 20f);
        m_eitrAnimator = m_eitrBarRoot.gameObject.AddComponent<Animator>();
        m_eitrBarFast = UiBuild.Bar("eitr_fast", m_eitrBarRoot, 0f, 0f, 300f, 20f, new Color(0.6f, 0.3f, 1f));
        m_adrenalineBarRoot = UiBuild.Rect("AdrenalineBar", root, 0f, -460f, 300f, 20f);
        m_adrenalineAnimator = m_adrenalineBarRoot.gameObject.AddComponent<Animator>();
        m_adrenalineBar = UiBuild.Bar("adrenaline", m_adrenalineBarRoot, 0f, 0f, 300f, 20f, new Color(1f, 0.4f, 0f));

        m_gpRoot = UiBuild.Rect("GuardianPower", root, -620f, -400f, 80f, 100f);
        m_gpIcon = UiBuild.Img("gp_icon", m_gpRoot, 0f, 10f, 64f, 64f, UiBuild.Icon("gp_icon", new Color32(40, 140, 220, 255)));
        m_gpName = UiBuild.Text("gp_name", m_gpRoot, "", 0f, -30f, 120f, 20f);
        m_gpCooldown = UiBuild.Text("gp_cooldown", m_gpRoot, "", 0f, 10f, 64f, 20f);
        m_gpRoot.gameObject.SetActive(false);

        m_statusEffectListRoot = UiBuild.Rect("StatusEffects", root, 700f, 300f, 400f, 60f);

        m_shipHudRoot = UiBuild.Rect("ShipHud", root, 0f, -300f, 200f, 100f).gameObject;
        m_shipWindIndicatorRoot = UiBuild.Rect("WindIndicator", m_shipHudRoot.transform, 0f, 0f, 80f, 80f);
        m_shipWindIcon = UiBuild.Img("WindIcon", m_shipWindIndicatorRoot, 0f, 30f, 20f, 20f);
        m_shipHudRoot.SetActive(false);

        Transform crosshair = UiBuild.Rect("Crosshair", root, 0f, 0f, 200f, 200f);
        m_crosshair = UiBuild.Img("crosshair", crosshair, 0f, 0f, 8f, 8f);
        m_crosshair.color = new Color(1f, 1f, 1f, 0.5f);
        m_crosshairBow = UiBuild.Img("crosshair_bow", crosshair, 0f, 0f, 64f, 64f);
        m_crosshairBow.gameObject.SetActive(false);
        m_hoverName = UiBuild.Text("HoverName", crosshair, "", 0f, -40f, 300f, 30f);
        m_targetedAlert = UiBuild.Img("targeted_alert", crosshair, 0f, 40f, 32f, 32f).gameObject;
        m_targeted = UiBuild.Img("targeted", crosshair, 0f, 40f, 32f, 32f).gameObject;
        m_hidden = UiBuild.Img("hidden", crosshair, 0f, 40f, 32f, 32f).gameObject;
        m_stealthBar = UiBuild.Bar("StealthBar", crosshair, 0f, 60f, 80f, 6f, Color.white);
        foreach (GameObject go in new[] { m_targetedAlert, m_targeted, m_hidden, m_stealthBar.gameObject }) go.SetActive(false);

        m_buildHud = UiBuild.Rect("BuildHud", root, 0f, 400f, 400f, 80f).gameObject;
        UiBuild.Img("SelectedPiece", m_buildHud.transform, -150f, 0f, 64f, 64f);
        UiBuild.Text("PieceName", m_buildHud.transform, "", 40f, 0f, 280f, 30f);
        m_buildHud.SetActive(false);
        m_radialMenu = UiBuild.Rect("Radial", root, 0f, 0f, 400f, 400f).gameObject;
        m_radialMenu.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Runs each frame for the local player, as the game's HUD does.
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        float dt = Time.deltaTime;
        m_buildHud.SetActive(player.InPlaceMode());
        UpdateHealth(player);
        UpdateFood(player);
        UpdateStamina(player, dt);
        UpdateEitr(player, dt);
        UpdateAdrenaline(player, dt);
        m_tempStatusEffects.Clear();
        m_tempStatusEffects.AddRange(player.GetStatusEffects());
        UpdateStatusEffects(m_tempStatusEffects);
        UpdateGuardianPower(player);
        float draw = player.GetAttackDrawPercentage();
        UpdateCrosshair(player, draw);
        UpdateStealth(player, draw);
        UpdateShipHud(player, dt);
    }

    private void UpdateHealth(Player player)
    {
        // Both bars get the same maximum and value in the same frame, and the stub bar has no
        // easing. So the slow bar never lags behind the fast one, as it does in the game after a
        // hit.
        foreach (GuiBar bar in new[] { m_healthBarFast, m_healthBarSlow })
        {
            bar.SetMaxValue(player.GetMaxHealth());
            bar.SetValue(player.GetHealth());
        }
        m_healthText.text = Mathf.CeilToInt(player.GetHealth()).ToString();
    }

    private void UpdateFood(Player player)
    {
        List<Player.Food> foods = player.GetFoods();
        for (int i = 0; i < m_foodBars.Length; i++)
        {
            bool used = i < foods.Count;
            m_foodBars[i].gameObject.SetActive(used);
            if (!used) continue;
            m_foodIcons[i].sprite = foods[i].m_item.GetIcon();
            m_foodTime[i].text = Mathf.CeilToInt(foods[i].m_time / Mathf.Max(0.001f, Game.m_foodRate) / 60f) + "m";
        }
        m_foodText.text = foods.Count.ToString();
    }

    // Each resource bar shows while it is in use and hides one second after it settles.
    public void UpdateStamina(Player player, float dt)
    {
        float max = player.GetMaxStamina(), value = player.GetStamina();
        m_staminaBar2Fast.SetMaxValue(max);
        m_staminaBar2Fast.SetValue(value);
        m_staminaHideTimer = value < max ? 0f : m_staminaHideTimer + dt;
        m_staminaAnimator.SetBool("Visible", m_staminaHideTimer < 1f);
    }

    public void UpdateEitr(Player player, float dt)
    {
        float max = player.GetMaxEitr(), value = player.GetEitr();
        m_eitrBarFast.SetMaxValue(max);
        m_eitrBarFast.SetValue(value);
        m_eitrHideTimer = value < max ? 0f : m_eitrHideTimer + dt;
        m_eitrAnimator.SetBool("Visible", max > 0f && m_eitrHideTimer < 1f);
    }

    public void UpdateAdrenaline(Player player, float dt)
    {
        float max = player.GetMaxAdrenaline(), value = player.GetAdrenaline();
        m_adrenalineBar.SetMaxValue(max);
        m_adrenalineBar.SetValue(value);
        m_adrenalineHideTimer = value > 0f ? 0f : m_adrenalineHideTimer + dt;
        m_adrenalineAnimator.SetBool("Visible", max > 0f && m_adrenalineHideTimer < 1f);
    }

    // One icon per shown (not hidden) status effect, in list order.
    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        int n = 0;
        foreach (StatusEffect se in statusEffects)
        {
            if (se == null || se.m_hidden) continue;
            if (n >= m_statusEffects.Count)
            {
                RectTransform rect = UiBuild.Rect("StatusEffect", m_statusEffectListRoot, -n * m_statusEffectSpacing, 0f, 50f, 50f);
                UiBuild.Img("Icon", rect, 0f, 0f, 40f, 40f);
                UiBuild.Text("Name", rect, "", 0f, -28f, 80f, 14f);
                UiBuild.Text("TimeText", rect, "", 0f, 28f, 50f, 14f);
                m_statusEffects.Add(rect);
            }
            RectTransform r = m_statusEffects[n++];
            r.Find("Icon").GetComponent<Image>().sprite = se.m_icon;
            r.Find("Name").GetComponent<TMP_Text>().text = se.m_name;
            r.Find("TimeText").GetComponent<TMP_Text>().text = se.m_ttl > 0f ? Mathf.CeilToInt(se.GetRemaningTime()) + "s" : "";
        }
        while (m_statusEffects.Count > n)
        {
            Destroy(m_statusEffects[m_statusEffects.Count - 1].gameObject);
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
        }
    }

    private void UpdateGuardianPower(Player player)
    {
        player.GetGuardianPowerHUD(out StatusEffect se, out float cooldown);
        m_gpRoot.gameObject.SetActive(se != null);
        if (se == null) return;
        m_gpName.text = se.m_name;
        if (se.m_icon != null) m_gpIcon.sprite = se.m_icon;
        m_gpIcon.color = cooldown > 0f ? Color.gray : Color.white;
        m_gpCooldown.text = cooldown > 0f ? Mathf.CeilToInt(cooldown) + "s" : "";
    }

    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        // No crosshair while attached somewhere that has its own camera point.
        m_crosshair.gameObject.SetActive(!player.IsAttached() || player.GetAttachCameraPoint() == null);
        GameObject hover = player.GetHoverObject();
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
        m_crosshair.color = hoverable != null ? Color.white : new Color(1f, 1f, 1f, 0.5f);
        m_crosshairBow.gameObject.SetActive(bowDrawPercentage > 0f);
        if (bowDrawPercentage <= 0f) return;
        float scale = Mathf.Lerp(1f, 0.15f, bowDrawPercentage);
        m_crosshairBow.transform.localScale = new Vector3(scale, scale, scale);
        m_crosshairBow.color = Color.Lerp(new Color(1f, 1f, 1f, 0f), Color.yellow, bowDrawPercentage);
    }

    // Crouching shows the stealth bar and whether the player is hidden, sensed or targeted.
    private void UpdateStealth(Player player, float bowDrawPercentage)
    {
        bool crouch = player.IsCrouching() && bowDrawPercentage <= 0f;
        m_stealthBar.gameObject.SetActive(crouch);
        if (crouch) m_stealthBar.SetValue(player.GetStealthFactor());
        m_targeted.SetActive(crouch && player.IsTargeted());
        m_targetedAlert.SetActive(crouch && player.IsSensed() && !player.IsTargeted());
        m_hidden.SetActive(crouch && !player.IsSensed() && !player.IsTargeted());
    }

    private void UpdateShipHud(Player player, float dt)
    {
        Ship ship = player.GetControlledShip();
        m_shipHudRoot.SetActive(ship != null);
        if (ship != null) m_shipWindIndicatorRoot.localRotation = Quaternion.Euler(0f, 0f, ship.GetWindAngle());
    }
}
