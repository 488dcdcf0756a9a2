// Stand-in for the game's own classes (build menu and its buttons, text input, pause menu, settings, store, console, chat): just the members the plugin calls and the host needs, so it runs here.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BuildUiPieceButton : MonoBehaviour
{
    public Image m_icon;
    public GameObject m_selectedMarker;
    public Piece m_piece;

    private void Awake()
    {
        m_icon = UiBuild.Img("icon", transform, 0f, 0f, 48f, 48f);
        m_selectedMarker = UiBuild.Img("selected", transform, 0f, 0f, 64f, 64f).gameObject;
        m_selectedMarker.SetActive(false);
    }

    public void Setup(Piece piece)
    {
        m_piece = piece;
        m_icon.sprite = piece != null ? piece.m_icon : null;
    }
}

public class BuildUiTagButton : MonoBehaviour
{
    public TMP_Text m_label;

    private void Awake() => m_label = GetComponentInChildren<TMP_Text>(true);
}

public class BuildUiFavoriteCategoryCheckButton : MonoBehaviour
{
    public Image m_checkmark;
    public bool m_isChecked;

    public void Setup(BuildUi buildUi)
    {
        if (m_checkmark != null) return;
        m_checkmark = UiBuild.Img("checkmark", transform, 0f, 0f, 24f, 24f);
        GetComponent<Button>().onClick.AddListener(Toggle);
        Toggle();
    }

    public void Toggle()
    {
        m_isChecked = !m_isChecked;
        m_checkmark.enabled = m_isChecked;
    }
}

public class BuildUi : MonoBehaviour
{
    public static BuildUi instance;
    public TabHandler m_categoryTabs;
    public BuildUiFavoriteCategoryCheckButton m_favoriteCheck;
    public int m_piecesPerCategory = 6;
    public BuildUiPieceButton m_selectedPiece;

    // Category tabs, a page of piece tiles per category, tag buttons and the favourite check; hidden until shown.
    private void Awake()
    {
        instance = this;
        UiBuild.Canvas(this);
        m_categoryTabs = UiBuild.Add<TabHandler>("Categories", transform, 0f, 0f, 600f, 460f);
        foreach (TabHandler.Tab tab in m_categoryTabs.m_tabs)
            for (int i = 0; i < m_piecesPerCategory; i++)
                Tile<BuildUiPieceButton>("piece" + i, tab.m_page, -200f + i % 3 * 200f, 100f - i / 3 * 100f);
        for (int i = 0; i < 3; i++) Tile<BuildUiTagButton>("tag" + i, transform, -200f + i * 200f, -260f, "Tag " + i);
        m_favoriteCheck = Tile<BuildUiFavoriteCategoryCheckButton>("Favorite", transform, 320f, 200f);
        m_favoriteCheck.Setup(this);
        foreach (BuildUiPieceButton piece in GetComponentsInChildren<BuildUiPieceButton>(true))
        {
            BuildUiPieceButton p = piece;
            p.GetComponent<Button>().onClick.AddListener(() => OnPieceSelected(p));
        }
        gameObject.SetActive(false);
    }

    // A button (with its Button already there, as the game's prefabs have it) carrying a build-menu component.
    private static T Tile<T>(string name, Transform parent, float x, float y, string label = "") where T : Component
        => UiBuild.Btn(name, parent, label, x, y, 80f, 80f).gameObject.AddComponent<T>();

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Show() => gameObject.SetActive(true);
    public void Hide() => gameObject.SetActive(false);

    public void OnPieceSelected(BuildUiPieceButton piece)
    {
        if (m_selectedPiece != null) m_selectedPiece.m_selectedMarker.SetActive(false);
        m_selectedPiece = piece;
        if (piece != null) piece.m_selectedMarker.SetActive(true);
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public TMP_Text m_topic, m_text;

    public static bool IsVisible() => instance != null && instance.m_panel.activeSelf;

    private void Awake()
    {
        instance = this;
        UiBuild.Canvas(this);
        m_panel = UiBuild.Img("panel", transform, 0f, 0f, 500f, 200f).gameObject;
        m_topic = UiBuild.Text("topic", m_panel.transform, "", 0f, 60f, 460f, 40f);
        m_text = UiBuild.Text("input", m_panel.transform, "", 0f, 0f, 460f, 40f);
        UiBuild.Btn("OK", m_panel.transform, "OK", 0f, -60f, 120f, 40f).onClick.AddListener(Hide);
        m_panel.SetActive(false);
    }

    /// <summary>
    /// charLimit is ignored in this stub, unlike the game's text input, which caps how many
    /// characters the field accepts.
    /// </summary>
    public void RequestText(string topic, int charLimit)
    {
        m_topic.text = topic;
        m_text.text = "";
        m_panel.SetActive(true);
    }

    public void Hide() => m_panel.SetActive(false);
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_menuDialog, m_quitDialog, m_logoutDialog;

    public static bool IsVisible() => instance != null && (instance.m_menuDialog.activeSelf || instance.m_quitDialog.activeSelf || instance.m_logoutDialog.activeSelf);

    private void Awake()
    {
        instance = this;
        UiBuild.Canvas(this);
        m_menuDialog = Dialog("MenuDialog", "Menu", ("Continue", Hide), ("Logout", OnLogout), ("Quit", OnQuit));
        m_quitDialog = Dialog("QuitDialog", "Quit?", ("Yes", Hide), ("No", Show));
        m_logoutDialog = Dialog("LogoutDialog", "Logout?", ("Yes", Hide), ("No", Show));
    }

    private GameObject Dialog(string name, string title, params (string label, UnityEngine.Events.UnityAction action)[] buttons)
    {
        RectTransform dialog = UiBuild.Img(name, transform, 0f, 0f, 400f, 300f).rectTransform;
        UiBuild.Text("Title", dialog, title, 0f, 110f, 300f, 40f);
        for (int i = 0; i < buttons.Length; i++)
            UiBuild.Btn(buttons[i].label, dialog, buttons[i].label, 0f, 40f - i * 60f, 200f, 44f).onClick.AddListener(buttons[i].action);
        dialog.gameObject.SetActive(false);
        return dialog.gameObject;
    }

    private void Start() => Hide();

    public void Show()
    {
        m_quitDialog.SetActive(false);
        m_logoutDialog.SetActive(false);
        m_menuDialog.SetActive(true);
    }

    public void Hide()
    {
        m_menuDialog.SetActive(false);
        m_quitDialog.SetActive(false);
        m_logoutDialog.SetActive(false);
    }

    public void OnQuit()
    {
        m_menuDialog.SetActive(false);
        m_quitDialog.SetActive(true);
    }

    public void OnLogout()
    {
        m_menuDialog.SetActive(false);
        m_logoutDialog.SetActive(true);
    }
}

public class Settings : MonoBehaviour
{
    public static Settings instance;
    public TabHandler m_tabHandler;

    private void Awake()
    {
        instance = this;
        UiBuild.Canvas(this);
        Transform panel = UiBuild.Img("Panel", transform, 0f, 0f, 700f, 560f).transform;
        m_tabHandler = UiBuild.Add<TabHandler>("Tabs", panel, 0f, 0f, 600f, 460f);
        UiBuild.Btn("Back", panel, "Back", 0f, -250f, 160f, 40f).onClick.AddListener(() => Destroy(gameObject));
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;

    public static bool IsVisible() => instance != null && instance.m_rootPanel.activeSelf;

    private void Awake()
    {
        instance = this;
        UiBuild.Canvas(this);
        m_rootPanel = UiBuild.Img("Store", transform, 0f, 0f, 600f, 500f).gameObject;
        m_rootPanel.SetActive(false);
    }

    public void Show() => m_rootPanel.SetActive(true);
    public void Hide() => m_rootPanel.SetActive(false);
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public GameObject m_chatWindow;

    public static bool IsVisible() => instance != null && instance.m_chatWindow.activeSelf;

    private void Awake()
    {
        instance = this;
        UiBuild.Canvas(this);
        m_chatWindow = UiBuild.Img("Console", transform, 0f, 300f, 1800f, 400f).gameObject;
        m_chatWindow.SetActive(false);
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    // Whether the chat's input line has keyboard focus (typing a message).
    public bool m_inputFocused;

    private void Awake() => instance = this;
    public bool HasFocus() => m_inputFocused;
}
