/*
 * Replaces ScrollRect wheel scrolling with a critically damped spring. Each ScrollRect gets a
 * State keyed by instance ID holding a target anchored position and a velocity. Wheel, called from
 * the OnScroll prefix, and End move the target and mark the state active; Tick steps every active
 * spring toward its target each frame and drops states whose ScrollRect or content is gone. Begin
 * and End let code that sets the scroll position directly act on the target rather than on the
 * visible position.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SolneDex
{
    internal static class SmoothScrollSystem
    {
        private sealed class State
        {
            internal ScrollRect Scroll;
            internal Vector2 Target;
            internal Vector2 Velocity;
            internal bool Active;
        }

        private static readonly Dictionary<int, State> States = new Dictionary<int, State>();
        /// <summary>
        /// Keys to drop are gathered here because States cannot change while it is being
        /// enumerated; both this list and Corners are reused to avoid allocations.
        /// </summary>
        private static readonly List<int> Remove = new List<int>();
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Integration substeps are capped at 1/240 s so a long frame stays stable: a 0.05 s frame
        /// runs twelve steps. The spring is stable while omega times a step is under about 0.83;
        /// at the top omega of 100 a step gives 0.42.
        /// </summary>
        private const float MaxStep = 1f / 240f;
        /// <summary>
        /// A glide ends once it is within 0.1 units of the target and slower than 2 units per
        /// second.
        /// </summary>
        private const float SnapDistance = 0.1f;
        private const float SnapSpeed = 2f;

        internal static bool On
        {
            get
            {
                return SolneDexPlugin.Enabled != null
                    && SolneDexPlugin.Enabled.Value
                    && SolneDexPlugin.SmoothScrolling != null
                    && SolneDexPlugin.SmoothScrolling.Value;
            }
        }

        /// <summary>
        /// Omega is 5 divided by the glide time, floored at 0.05 s. With ScrollGlide 0.25, omega is
        /// 20; a critically damped spring then has about (1 + 5)e^-5, near 4 percent, of a jump
        /// left after 0.25 s.
        /// </summary>
        private static float Omega
        {
            get { return 5f / Mathf.Max(0.05f, SolneDexPlugin.ScrollGlide.Value); }
        }

        /// <summary>
        /// Created on first use. While idle, the target is re-read from the content, so a position
        /// set by dragging or a scrollbar is not pulled back by an old target.
        /// </summary>
        private static State Get(ScrollRect scroll)
        {
            int key = scroll.GetInstanceID();
            State state;
            if (!States.TryGetValue(key, out state))
            {
                state = new State { Scroll = scroll };
                States[key] = state;
            }
            if (!state.Active)
            {
                state.Target = scroll.content.anchoredPosition;
                state.Velocity = Vector2.zero;
            }
            return state;
        }

        internal static bool Wheel(ScrollRect scroll, PointerEventData data)
        {
            if (!On || scroll == null || scroll.content == null || !scroll.IsActive()) return true;
            Vector2 delta = data.scrollDelta;
            // A wheel turned down gives negative y; flipping it makes content move up, revealing
            // lower items.
            delta.y = -delta.y;
            if (scroll.vertical && !scroll.horizontal)
            {
                // Keep the inventory's existing horizontal wheel feeling when the grid only moves vertically.
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            // A horizontal-only scroll takes the vertical wheel as horizontal movement when it is
            // the larger axis.
            if (scroll.horizontal && !scroll.vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }

            State state = Get(scroll);
            // Targets accumulate, so several quick wheel ticks add up before the glide catches up;
            // clamping keeps the target inside the content range.
            state.Target = Clamp(scroll, state.Target + delta * scroll.scrollSensitivity);
            state.Active = true;
            // StopMovement drops ScrollRect's own inertia, and returning false skips the original
            // OnScroll.
            scroll.StopMovement();
            SmoothUIDriver.Wake();
            return false;
        }

        /// <summary>
        /// Content is moved to the target so the wrapped method computes from where the scroll is
        /// heading, not from mid-glide.
        /// </summary>
        internal static Capture Begin(ScrollRect scroll)
        {
            Capture capture = new Capture();
            if (!On || scroll == null || scroll.content == null) return capture;
            State state = Get(scroll);
            capture.Scroll = scroll;
            capture.VisualPosition = scroll.content.anchoredPosition;
            capture.Valid = true;
            scroll.content.anchoredPosition = state.Target;
            return capture;
        }

        /// <summary>
        /// The wrapped method's result becomes the target, and the content goes back to where it
        /// was shown so the spring glides there.
        /// </summary>
        internal static void End(Capture capture)
        {
            if (!capture.Valid || capture.Scroll == null || capture.Scroll.content == null) return;
            State state = Get(capture.Scroll);
            state.Target = capture.Scroll.content.anchoredPosition;
            capture.Scroll.content.anchoredPosition = capture.VisualPosition;
            capture.Scroll.StopMovement();
            state.Active = true;
            SmoothUIDriver.Wake();
        }

        internal static bool Busy
        {
            get
            {
                foreach (KeyValuePair<int, State> pair in States)
                    if (pair.Value.Active) return true;
                return false;
            }
        }

        internal static void Tick()
        {
            if (States.Count == 0) return;
            float dt = SolneDexPlugin.Dt;
            Remove.Clear();
            foreach (KeyValuePair<int, State> pair in States)
            {
                State state = pair.Value;
                ScrollRect scroll = state.Scroll;
                if (scroll == null || scroll.content == null) { Remove.Add(pair.Key); continue; }
                if (!state.Active) continue;
                // A held left mouse button, touch input or a hidden scroll stops the glide where
                // it is.
                if (Input.GetMouseButton(0) || ZInput.IsTouchActive() || !scroll.gameObject.activeInHierarchy)
                {
                    state.Active = false;
                    state.Velocity = Vector2.zero;
                    continue;
                }
                Step(state, scroll, dt);
            }
            foreach (int key in Remove) States.Remove(key);
        }

        /// <summary>
        /// Semi-implicit Euler on a critically damped spring, acceleration = ω²(target − x) − 2ωv:
        /// velocity is updated first and position uses the new velocity.
        /// </summary>
        private static void Step(State state, ScrollRect scroll, float dt)
        {
            float omega = Omega;
            Vector2 position = scroll.content.anchoredPosition;
            Vector2 velocity = state.Velocity;
            while (dt > 0f)
            {
                float h = Mathf.Min(dt, MaxStep);
                Vector2 acceleration = (state.Target - position) * (omega * omega) - velocity * (2f * omega);
                velocity += acceleration * h;
                position += velocity * h;
                dt -= h;
            }
            state.Velocity = velocity;
            // Snapping ends the slow tail of the spring and clears Active so Busy can turn false.
            if ((state.Target - position).sqrMagnitude <= SnapDistance * SnapDistance && velocity.sqrMagnitude <= SnapSpeed * SnapSpeed)
            {
                position = state.Target;
                state.Velocity = Vector2.zero;
                state.Active = false;
            }
            scroll.content.anchoredPosition = position;
        }

        /// <summary>
        /// Works in viewport local space: offset is how far this position moves the content, and
        /// the content bounds are shifted by it. On an axis where the content fits the viewport,
        /// correction cancels the offset so that axis stays put; otherwise an edge pulled inside
        /// the view is aligned back to it.
        /// </summary>
        private static Vector2 Clamp(ScrollRect scroll, Vector2 position)
        {
            RectTransform viewport = scroll.viewport != null ? scroll.viewport : scroll.transform as RectTransform;
            RectTransform content = scroll.content;
            if (viewport == null) return position;
            Vector2 offset = position - content.anchoredPosition;
            Bounds viewBounds = new Bounds(viewport.rect.center, viewport.rect.size);
            Bounds contentBounds = ContentBounds(viewport, content);
            contentBounds.center += (Vector3)offset;
            Vector2 correction = Vector2.zero;
            Vector2 minimum = contentBounds.min;
            Vector2 maximum = contentBounds.max;
            Vector2 viewMinimum = viewBounds.min;
            Vector2 viewMaximum = viewBounds.max;
            if (contentBounds.size.x <= viewBounds.size.x)
                correction.x = -offset.x;
            else if (scroll.horizontal)
            {
                if (minimum.x > viewMinimum.x)
                    correction.x = viewMinimum.x - minimum.x;
                else if (maximum.x < viewMaximum.x)
                    correction.x = viewMaximum.x - maximum.x;
            }
            if (contentBounds.size.y <= viewBounds.size.y)
                correction.y = -offset.y;
            else if (scroll.vertical)
            {
                // Top is checked first. Example: viewport y runs −150..150 and the shifted content
                // spans −350..100; its top is 50 below the view's, so correction.y is +50.
                if (maximum.y < viewMaximum.y)
                    correction.y = viewMaximum.y - maximum.y;
                else if (minimum.y > viewMinimum.y)
                    correction.y = viewMinimum.y - minimum.y;
            }
            return position + correction;
        }

        /// <summary>
        /// The four world corners are mapped into viewport space and their min and max taken, so
        /// scale or rotation between the two gives an axis-aligned box.
        /// </summary>
        private static Bounds ContentBounds(RectTransform viewport, RectTransform content)
        {
            content.GetWorldCorners(Corners);
            Matrix4x4 worldToLocal = viewport.worldToLocalMatrix;
            Vector3 minimum = new Vector3(float.MaxValue, float.MaxValue, 0f);
            Vector3 maximum = new Vector3(float.MinValue, float.MinValue, 0f);
            for (int index = 0; index < 4; index++)
            {
                Vector3 point = worldToLocal.MultiplyPoint3x4(Corners[index]);
                minimum = Vector3.Min(minimum, point);
                maximum = Vector3.Max(maximum, point);
            }
            Bounds bounds = new Bounds(minimum, Vector3.zero);
            bounds.Encapsulate(maximum);
            return bounds;
        }

        /// <summary>
        /// Halts every glide without moving content.
        /// </summary>
        internal static void Stop()
        {
            foreach (KeyValuePair<int, State> pair in States)
            {
                pair.Value.Active = false;
                pair.Value.Velocity = Vector2.zero;
            }
        }

        internal static void Shutdown()
        {
            States.Clear();
        }

        /// <summary>
        /// Carried from the patch's prefix to its postfix; Valid stays false when Begin did
        /// nothing, and End then ignores it.
        /// </summary>
        internal struct Capture
        {
            internal ScrollRect Scroll;
            internal Vector2 VisualPosition;
            internal bool Valid;
        }
    }

    /// <summary>
    /// Returning false from the prefix replaces ScrollRect's own wheel handling.
    /// </summary>
    [HarmonyPatch(typeof(ScrollRect), nameof(ScrollRect.OnScroll))]
    internal static class SmoothScrollPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ScrollRect __instance, PointerEventData data)
        {
            return SmoothScrollSystem.Wheel(__instance, data);
        }
    }
}
