// Stand-in for the game's own Minimap: just the members the plugin calls and the host needs, so it runs here.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public enum MapMode { None, Small, Large }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save, m_checked, m_animate;
        public long m_ownerID;
        public RectTransform m_uiElement;
    }

    public static Minimap instance;

    public GameObject m_smallRoot, m_largeRoot;
    public Image m_mapImageSmall, m_mapImageLarge;
    public RectTransform m_pinRootSmall, m_pinRootLarge;
    public Image m_selectedIcon0, m_selectedIcon1, m_selectedIcon2, m_selectedIcon3, m_selectedIcon4, m_selectedIconDeath, m_selectedIconBoss, m_selectedIconPing;
    public RectTransform m_nameInput;
    // World units across the map image; the map is centred on the world origin.
    public float m_worldSize = 2000f, m_removeRadius = 20f;
    private readonly List<PinData> m_pins = new List<PinData>();
    private readonly bool[] m_visibleIconTypes = new bool[14];
    private MapMode m_mode = MapMode.None;

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    private void Awake()
    {
        instance = this;
        UiBuild.Canvas(this);
        for (int i = 0; i < m_visibleIconTypes.Length; i++) m_visibleIconTypes[i] = true;
        m_smallRoot = UiBuild.Rect("small", transform, 800f, 380f, 256f, 256f).gameObject;
        m_mapImageSmall = UiBuild.Img("map", m_smallRoot.transform, 0f, 0f, 256f, 256f);
        m_pinRootSmall = UiBuild.Rect("pin_root", m_smallRoot.transform, 0f, 0f, 256f, 256f);
        m_largeRoot = UiBuild.Rect("large", transform, 0f, 0f, 1600f, 1000f).gameObject;
        m_mapImageLarge = UiBuild.Img("map", m_largeRoot.transform, 0f, 0f, 1000f, 1000f);
        m_pinRootLarge = UiBuild.Rect("pin_root", m_largeRoot.transform, 0f, 0f, 1000f, 1000f);
        RectTransform icons = UiBuild.Rect("IconPanel", m_largeRoot.transform, 650f, 0f, 60f, 480f);
        int n = 0;
        Image Filter(PinType type)
        {
            Image icon = UiBuild.Img(type.ToString(), icons, 0f, 210f - n++ * 60f, 50f, 50f);
            icon.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = h => ToggleIconFilter(type);
            return UiBuild.Img("selected", icon.transform, 0f, 0f, 56f, 56f);
        }
        m_selectedIcon0 = Filter(PinType.Icon0);
        m_selectedIcon1 = Filter(PinType.Icon1);
        m_selectedIcon2 = Filter(PinType.Icon2);
        m_selectedIcon3 = Filter(PinType.Icon3);
        m_selectedIcon4 = Filter(PinType.Icon4);
        m_selectedIconDeath = Filter(PinType.Death);
        m_selectedIconBoss = Filter(PinType.Boss);
        m_selectedIconPing = Filter(PinType.Ping);
        m_nameInput = UiBuild.Img("PinNameInput", m_largeRoot.transform, 0f, 0f, 240f, 40f).rectTransform;
        UiBuild.Text("Text", m_nameInput, "", 0f, 0f, 230f, 36f);
        m_nameInput.gameObject.SetActive(false);
        m_largeRoot.SetActive(false);
    }

    private void Start() => SetMapMode(MapMode.Small);

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update() => UpdatePins();

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
        if (mode != MapMode.Large) m_nameInput.gameObject.SetActive(false);
        UpdatePins();
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_animate = type == PinType.Ping };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin == null || !m_pins.Remove(pin)) return;
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
    }

    // Gives each pin the map shows an icon on the open map (small or large), and removes the icons of filtered pins.
    private void UpdatePins()
    {
        RectTransform root = m_mode == MapMode.Large ? m_pinRootLarge : m_mode == MapMode.Small ? m_pinRootSmall : null;
        foreach (PinData pin in m_pins)
        {
            bool show = root != null && m_visibleIconTypes[(int)pin.m_type];
            if (pin.m_uiElement != null && (!show || pin.m_uiElement.parent != root))
            {
                Destroy(pin.m_uiElement.gameObject);
                pin.m_uiElement = null;
            }
            if (!show) continue;
            if (pin.m_uiElement == null)
            {
                pin.m_uiElement = UiBuild.Img("pin", root, 0f, 0f, 24f, 24f).rectTransform;
                UiBuild.Img("Checked", pin.m_uiElement, 0f, 0f, 24f, 24f);
                UiBuild.Text("Name", pin.m_uiElement, pin.m_name, 0f, -20f, 120f, 16f);
            }
            Vector2 size = root.sizeDelta;
            pin.m_uiElement.anchoredPosition = new Vector2(pin.m_pos.x / m_worldSize * size.x, pin.m_pos.z / m_worldSize * size.y);
            pin.m_uiElement.Find("Checked").gameObject.SetActive(pin.m_checked);
        }
    }

    // A left click on the open map checks or unchecks the pin under the pointer.
    public void OnMapLeftClick()
    {
        PinData pin = GetClosestPinToCursor();
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    private PinData GetClosestPinToCursor()
    {
        Vector3 pointer = ZInput.pointerPosition;
        PinData best = null;
        float bestDistance = m_removeRadius;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement == null || !pin.m_uiElement.gameObject.activeInHierarchy) continue;
            Vector3 d = pin.m_uiElement.position - pointer;
            float distance = new Vector2(d.x, d.y).magnitude;
            if (distance < bestDistance) { best = pin; bestDistance = distance; }
        }
        return best;
    }

    public void ToggleIconFilter(PinType type)
    {
        m_visibleIconTypes[(int)type] = !m_visibleIconTypes[(int)type];
        Image selected = type switch
        {
            PinType.Icon0 => m_selectedIcon0, PinType.Icon1 => m_selectedIcon1, PinType.Icon2 => m_selectedIcon2, PinType.Icon3 => m_selectedIcon3,
            PinType.Icon4 => m_selectedIcon4, PinType.Death => m_selectedIconDeath, PinType.Boss => m_selectedIconBoss, PinType.Ping => m_selectedIconPing, _ => null
        };
        if (selected != null) selected.enabled = m_visibleIconTypes[(int)type];
        UpdatePins();
    }

    // Opens the name box for a new pin at pos on the large map.
    public void ShowPinNameInput(Vector3 pos)
    {
        // The pos argument is ignored in this stub; the game's version keeps that position for the
        // pin being named.
        if (m_mode != MapMode.Large) return;
        m_nameInput.GetComponentInChildren<TMP_Text>(true).text = "";
        m_nameInput.gameObject.SetActive(true);
    }
}
