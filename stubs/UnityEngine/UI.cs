// Stand-in for the Unity engine: just the members the plugin calls, so it runs here. Canvas parts, Animator and the UI components.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    [Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        float m_Alpha = 1f;
        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        float m_Alpha = 1f;
        public float GetAlpha() => m_Alpha;
        public void SetAlpha(float alpha) => m_Alpha = alpha;
    }

    public sealed class Animator : Behaviour
    {
        readonly Dictionary<string, bool> m_Bools = new Dictionary<string, bool>();
        /// <summary>
        /// Any name is stored and read back, with no controller behind it; Unity logs a warning for
        /// a parameter its controller lacks, and GetBool then returns false.
        /// </summary>
        public void SetBool(string name, bool value) => m_Bools[name] = value;
        public bool GetBool(string name) => m_Bools.TryGetValue(name, out bool value) && value;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] readonly List<UnityAction> m_Calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_Calls.Add(call);
        public void Invoke()
        {
            foreach (UnityAction call in m_Calls.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        Color m_Color = Color.white;
        bool m_RaycastTarget = true;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        float m_FillAmount = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
    }

    public class Selectable : UIBehaviour
    {
        bool m_Interactable = true;

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        // Interactable unless this or a parent CanvasGroup (up to one that ignores its parents) turns interaction off.
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group == null || !group.enabled) continue;
                if (!group.interactable) return false;
                if (group.ignoreParentGroups) break;
            }
            return true;
        }

        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);

        // Runs when the selectable is enabled; the plugin patches it to register buttons.
        protected virtual void OnEnable() { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Press();

        void Press()
        {
            if (IsActive() && IsInteractable()) m_OnClick.Invoke();
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        static readonly Vector3[] s_Corners = new Vector3[4];
        RectTransform m_Content, m_Viewport;
        bool m_Horizontal = true, m_Vertical = true, m_Inertia = true;
        float m_ScrollSensitivity = 1f, m_DecelerationRate = 0.135f;
        [NonSerialized] Vector2 m_Velocity;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public bool inertia { get => m_Inertia; set => m_Inertia = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
        public Vector2 velocity { get => m_Velocity; set => m_Velocity = value; }


        public virtual void StopMovement() => m_Velocity = Vector2.zero;

        // The wheel moves the content by its delta times the sensitivity (wheel up shows what is above),
        // on the enabled axes, kept within the viewport when the content is larger than it.
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || m_Content == null) return;
            Vector2 delta = data.scrollDelta;
            delta.y = -delta.y;
            if (m_Vertical && !m_Horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            if (m_Horizontal && !m_Vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }
            MoveContentTo(m_Content.anchoredPosition + delta * m_ScrollSensitivity);
        }

        // Inertia: a remaining velocity keeps moving the content and decays.
        protected virtual void LateUpdate()
        {
            if (m_Content == null || m_Velocity == Vector2.zero) return;
            float dt = Time.unscaledDeltaTime;
            MoveContentTo(m_Content.anchoredPosition + m_Velocity * dt);
            m_Velocity = m_Inertia ? m_Velocity * Mathf.Pow(m_DecelerationRate, dt) : Vector2.zero;
            if (m_Velocity.magnitude < 1f) m_Velocity = Vector2.zero;
        }

        /// <summary>
        /// Content is always held inside the viewport, and content no larger than the viewport does
        /// not move on that axis at all; Unity's default Elastic movement lets content overshoot
        /// and spring back.
        /// </summary>
        void MoveContentTo(Vector2 position)
        {
            Vector2 old = m_Content.anchoredPosition;
            if (!m_Horizontal) position.x = old.x;
            if (!m_Vertical) position.y = old.y;
            Bounds view = ViewBounds(), bounds = ContentBounds();
            for (int a = 0; a < 2; a++)
            {
                float shift = position[a] - old[a];
                float min = bounds.min[a] + shift, max = bounds.max[a] + shift;
                if (bounds.size[a] <= view.size[a]) position[a] = old[a];
                else if (min > view.min[a]) position[a] += view.min[a] - min;
                else if (max < view.max[a]) position[a] += view.max[a] - max;
            }
            m_Content.anchoredPosition = position;
        }

        RectTransform ViewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;
        Bounds ViewBounds() { Rect r = ViewRect.rect; return new Bounds(r.center, r.size); }
        Bounds ContentBounds()
        {
            m_Content.GetWorldCorners(s_Corners);
            Matrix4x4 toView = ViewRect.worldToLocalMatrix;
            var b = new Bounds(toView.MultiplyPoint3x4(s_Corners[0]), Vector3.zero);
            for (int i = 1; i < 4; i++) b.Encapsulate(toView.MultiplyPoint3x4(s_Corners[i]));
            return b;
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
        public enum BlockingObjects { None, TwoD, ThreeD, All }
        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; }
    }

    public static class LayoutRebuilder
    {
        // There are no layout groups or fitters here: every position and size is already final, so there is nothing to rebuild.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
