// Stand-in helper for the game's UI: builds the plain UI objects that the game's prefabs would hold, so the stand-in classes can make their children in Awake.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class UiBuild
{
    // The game's UI lives on a canvas: a UI root not under one gets its own.
    internal static void Canvas(Component root)
    {
        if (root.GetComponentInParent<Canvas>() == null) root.gameObject.AddComponent<Canvas>();
    }

    // A UI object (RectTransform) under parent, centred at x,y with size w,h.
    internal static RectTransform Rect(string name, Transform parent, float x = 0f, float y = 0f, float w = 100f, float h = 100f)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        if (parent != null) rt.SetParent(parent, false);
        rt.sizeDelta = new Vector2(w, h);
        rt.anchoredPosition = new Vector2(x, y);
        return rt;
    }

    // Fills the parent.
    internal static RectTransform Stretch(string name, Transform parent)
    {
        RectTransform rt = Rect(name, parent, 0f, 0f, 0f, 0f);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;
        return rt;
    }

    // Spans the parent's width from its top edge, at y (downwards).
    internal static RectTransform Top(string name, Transform parent, float y, float h)
    {
        RectTransform rt = Rect(name, parent, 0f, 0f, 0f, h);
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, -y);
        return rt;
    }

    internal static T Add<T>(string name, Transform parent, float x = 0f, float y = 0f, float w = 100f, float h = 100f) where T : Component
        => Rect(name, parent, x, y, w, h).gameObject.AddComponent<T>();

    internal static Image Img(string name, Transform parent, float x = 0f, float y = 0f, float w = 64f, float h = 64f, Sprite sprite = null)
    {
        Image image = Add<Image>(name, parent, x, y, w, h);
        image.sprite = sprite;
        return image;
    }

    internal static TMP_Text Text(string name, Transform parent, string text = "", float x = 0f, float y = 0f, float w = 160f, float h = 30f)
    {
        TMP_Text label = Add<TextMeshProUGUI>(name, parent, x, y, w, h);
        label.text = text;
        return label;
    }

    internal static Button Btn(string name, Transform parent, string label, float x = 0f, float y = 0f, float w = 160f, float h = 40f)
    {
        RectTransform rt = Rect(name, parent, x, y, w, h);
        rt.gameObject.AddComponent<Image>();
        Button button = rt.gameObject.AddComponent<Button>();
        Text("Text", rt, label, 0f, 0f, w, h);
        return button;
    }

    internal static GuiBar Bar(string name, Transform parent, float x, float y, float w, float h, Color color)
    {
        GuiBar bar = Add<GuiBar>(name, parent, x, y, w, h);
        bar.SetColor(color);
        return bar;
    }

    // A sprite on a real texture with a coloured pattern (a square ring with a lighter centre).
    internal static Sprite Icon(string name, Color32 color, int size = 32)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.name = name;
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                bool edge = x < 2 || y < 2 || x >= size - 2 || y >= size - 2;
                bool centre = Mathf.Abs(x - size / 2) < size / 4 && Mathf.Abs(y - size / 2) < size / 4;
                pixels[y * size + x] = edge ? new Color32(0, 0, 0, 255) : centre ? Color32.Lerp(color, new Color32(255, 255, 255, 255), 0.5f) : color;
            }
        tex.SetPixels32(pixels);
        tex.Apply();
        Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, Vector4.zero);
        sprite.name = name;
        return sprite;
    }
}
