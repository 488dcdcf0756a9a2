// Stand-in for the Unity engine: just the members the plugin calls, so it runs here. TextMeshPro text components.
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
