/*
 * Drives per-frame UI animations from one hidden, persistent MonoBehaviour that switches itself on
 * when work starts and off once every animation system reports idle. Each frame it ticks the
 * pointer tracker and then each animation system in a fixed order. When the plugin is turned off,
 * it restores every system once. The tooltip fade-in and the generic slide, scale, fade and pop
 * motions share one pattern: before each step, the pose written last frame is undone, and any
 * value the game changed meanwhile is adopted as the new base. Harmony patches on UITooltip start
 * and clear the tooltip animation.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SolneDex
{
    /// <summary>
    /// The single ticking object for all animation systems; it is enabled only while something is
    /// animating or while the plugin has just been switched off.
    /// </summary>
    internal sealed class SmoothUIDriver : MonoBehaviour
    {
        private static SmoothUIDriver _instance;

        /// <summary>
        /// Creates the hidden object on first use and re-enables it after it has gone idle.
        /// PointerMotion is reset on re-enable, so the first tick reports zero delta instead of the
        /// whole jump made while the driver was off.
        /// </summary>
        internal static void Wake()
        {
            if (_instance == null)
            {
                var go = new GameObject("SolneDexDriver");
                DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideAndDontSave;
                _instance = go.AddComponent<SmoothUIDriver>();
            }

            if (!_instance.enabled)
            {
                PointerMotion.Reset();
                _instance.enabled = true;
            }
        }

        /// <summary>
        /// Because this runs in LateUpdate, the game's Update changes for the frame have already
        /// happened when each system compares against its last applied pose.
        /// </summary>
        private void LateUpdate()
        {
            // The pointer is ticked even when the plugin is off, before that check.
            PointerMotion.Tick();

            // Restores only on the enabled-to-disabled transition and then switches itself off; a
            // later Wake turns it back on.
            if (!SolneDexPlugin.Enabled.Value)
            {
                if (_wasEnabled)
                    VisualSystems.RestoreEverything();
                _wasEnabled = false;
                enabled = false;
                return;
            }

            _wasEnabled = true;

            // Drag is ticked only while dragging, but it still counts toward the idle check below.
            if (DragAnimationSystem.IsDragging)
                DragAnimationSystem.Tick();
            SlotAnimationSystem.Tick();
            ItemAnimationSystem.Tick();
            BuildMenuAnimationSystem.Tick();
            ButtonAnimationSystem.Tick();
            TooltipAnimationSystem.Tick();
            SmoothScrollSystem.Tick();
            EquipFillSystem.Tick();
            UiMotion.Tick();

            // Once no system has work left, the driver stops. Wake is the only way back on, so
            // anything that starts animating must call it, as NotifyHoverStart, NextFrame and
            // Start do.
            if (!DragAnimationSystem.IsDragging &&
                !SlotAnimationSystem.Busy &&
                !ItemAnimationSystem.Busy &&
                !BuildMenuAnimationSystem.Busy &&
                !ButtonAnimationSystem.Busy &&
                !TooltipAnimationSystem.Busy &&
                !SmoothScrollSystem.Busy &&
                !EquipFillSystem.Busy &&
                !UiMotion.Busy)
            {
                enabled = false;
            }
        }

        private void OnDestroy()
        {
            VisualSystems.RestoreEverything();
        }

        /// <summary>
        /// Starts true, so a driver whose first frame finds the plugin off still runs
        /// RestoreEverything once.
        /// </summary>
        private bool _wasEnabled = true;
    }

    /// <summary>
    /// Per-frame pointer position and movement, read from ZInput.
    /// </summary>
    internal static class PointerMotion
    {
        internal static Vector2 Position { get; private set; }
        internal static Vector2 Delta { get; private set; }

        /// <summary>
        /// Makes the next Tick seed the last position and report zero delta.
        /// </summary>
        internal static void Reset()
        {
            _initialized = false;
            Delta = Vector2.zero;
        }

        internal static void Tick()
        {
            // Without a ZInput instance the delta is zero, while Position and the seeded state
            // keep their old values.
            if (ZInput.instance == null)
            {
                Delta = Vector2.zero;
                return;
            }

            Position = ZInput.pointerPosition;
            if (!_initialized)
            {
                _last = Position;
                _initialized = true;
                Delta = Vector2.zero;
                return;
            }

            // The delta is capped at 40 units, so a jump of (100, 0) reports (40, 0). _last takes
            // the real position, so the cap never carries into the next frame.
            Delta = Vector2.ClampMagnitude(Position - _last, 40f);
            _last = Position;
        }

        private static Vector2 _last;
        private static bool _initialized;
    }

    internal static class VisualSystems
    {
        /// <summary>
        /// Undoes every system's applied pose; called when the plugin is switched off and when the
        /// driver is destroyed.
        /// </summary>
        internal static void RestoreEverything()
        {
            SlotAnimationSystem.RestoreAll();
            ItemAnimationSystem.RestoreAll();
            DragAnimationSystem.Restore();
            BuildMenuAnimationSystem.RestoreAll();
            ButtonAnimationSystem.RestoreAll();
            TooltipAnimationSystem.Restore();
            EquipFillSystem.RestoreAll();
            UiMotion.RestoreAll();
        }
    }

    /// <summary>
    /// Fades and scales the game's tooltip in after a hover starts, writing only its own factor on
    /// top of a base scale and alpha.
    /// </summary>
    internal static class TooltipAnimationSystem
    {
        private static GameObject _tooltip;
        private static Transform _visual;
        private static CanvasGroup _group;
        private static float _timer;
        private static bool _applied;
        private static bool _started;
        private static bool _finished;

        /// <summary>
        /// Reads a static field, since GetValue is called with null. If the field lookup fails,
        /// _tooltip stays null and nothing animates.
        /// </summary>
        private static readonly System.Reflection.FieldInfo TooltipField =
            AccessTools.Field(typeof(UITooltip), "m_tooltip");

        /// <summary>
        /// Undoes the pose left by the previous tooltip before swapping references. Measuring the
        /// base is deferred to the first tick in which the tooltip is active.
        /// </summary>
        internal static void NotifyHoverStart()
        {
            RestoreApplied();
            _tooltip = TooltipField?.GetValue(null) as GameObject;
            _visual = null;
            _group = null;
            _timer = 0f;
            _started = false;
            _finished = false;
            SmoothUIDriver.Wake();
        }

        /// <summary>
        /// Also busy while waiting for a captured tooltip to become active.
        /// </summary>
        internal static bool Busy => _tooltip != null && !_finished;

        internal static void Tick()
        {
            if (_tooltip == null || _finished)
                return;

            // Turning the setting off mid-animation snaps the tooltip back and ends the animation.
            if (!SolneDexPlugin.TooltipAnimations.Value)
            {
                RestoreApplied();
                _finished = true;
                return;
            }

            // The timer does not advance until the tooltip is shown, so the animation starts when
            // it becomes visible.
            if (!_tooltip.activeInHierarchy)
                return;

            if (!_started)
                BeginAnimation();

            // Unity's == null is also true for destroyed objects, so this ends the animation if
            // the captured objects were destroyed.
            if (_visual == null || _group == null)
            {
                _finished = true;
                return;
            }

            // The pose is undone every step, so RestoreApplied can tell whether the game changed
            // scale or alpha since the last frame.
            RestoreApplied();
            // The 0.01 floor keeps the division below from being by zero.
            float duration = Mathf.Max(0.01f, SolneDexPlugin.TooltipDuration.Value);
            _timer += SolneDexPlugin.Dt;
            // At the end the exact base values are written and _applied stays false, so nothing is
            // restored later.
            if (_timer >= duration)
            {
                _visual.localScale = _baseScale;
                _group.alpha = _baseAlpha;
                _finished = true;
                return;
            }

            float progress = SolneDexPlugin.EaseOutCubic(_timer / duration);
            // The start scale is clamped to 0.75..1. For example, a start of 0.9 at eased progress
            // 0.5 gives 0.95, and alpha runs from 0 up to the base alpha.
            _appliedScale = Mathf.Lerp(Mathf.Clamp(SolneDexPlugin.TooltipStartScale.Value, 0.75f, 1f), 1f, progress);
            _appliedAlpha = Mathf.Lerp(0f, _baseAlpha, progress);
            _visual.localScale = _baseScale * _appliedScale;
            _group.alpha = _appliedAlpha;
            _applied = true;
        }

        private static void BeginAnimation()
        {
            // Scale is applied to the first child if there is one, otherwise to the root. Alpha
            // always goes through a CanvasGroup on the root, which is added if missing and then
            // left in place.
            _visual = _tooltip.transform.childCount > 0 ? _tooltip.transform.GetChild(0) : _tooltip.transform;
            _group = _tooltip.GetComponent<CanvasGroup>();
            if (_group == null)
                _group = _tooltip.AddComponent<CanvasGroup>();
            _baseScale = _visual.localScale;
            _baseAlpha = _group.alpha;
            _timer = 0f;
            _started = true;
        }

        /// <summary>
        /// If the current value still matches what was written last, within a distance of 0.03 for
        /// scale or 0.002 for alpha, the base is put back. Otherwise the game changed it, and that
        /// value becomes the new base.
        /// </summary>
        private static void RestoreApplied()
        {
            if (!_applied)
                return;

            if (_visual != null)
            {
                Vector3 expected = _baseScale * _appliedScale;
                if ((_visual.localScale - expected).sqrMagnitude < 0.0009f)
                    _visual.localScale = _baseScale;
                else
                    _baseScale = _visual.localScale;
            }
            if (_group != null)
            {
                if (Mathf.Abs(_group.alpha - _appliedAlpha) < 0.002f)
                    _group.alpha = _baseAlpha;
                else
                    _baseAlpha = _group.alpha;
            }
            _applied = false;
            _appliedScale = 1f;
            _appliedAlpha = _baseAlpha;
        }

        /// <summary>
        /// Full reset, used by the HideTooltip prefix and RestoreEverything. Because it runs as a
        /// prefix, the tooltip gets its base pose back before the game hides it.
        /// </summary>
        internal static void Restore()
        {
            RestoreApplied();
            _tooltip = null;
            _visual = null;
            _group = null;
            _timer = 0f;
            _started = false;
            _finished = false;
        }

        private static Vector3 _baseScale = Vector3.one;
        private static float _baseAlpha = 1f;
        private static float _appliedScale = 1f;
        private static float _appliedAlpha = 1f;
    }

    /// <summary>
    /// As a postfix, the tooltip field is read after the game's own OnHoverStart has run.
    /// </summary>
    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
    internal static class SmoothUITooltipHoverPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            TooltipAnimationSystem.NotifyHoverStart();
        }
    }

    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.HideTooltip))]
    internal static class SmoothUITooltipHidePatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            TooltipAnimationSystem.Restore();
        }
    }

    /// <summary>
    /// Per-transform animations, each with independent slide, scale (ease or pop) and fade tracks
    /// carrying their own delay, duration and clock, plus a queue of actions run on the next driver
    /// tick.
    /// </summary>
    internal static class UiMotion
    {
        internal static bool Busy => Active.Count > 0 || Deferred.Count > 0;

        /// <summary>
        /// A nonzero `from` is a start offset that eases to zero, and a startScale of 1 means no
        /// scale track. Calling this again on the same transform restarts only the requested
        /// tracks; other tracks keep running.
        /// </summary>
        internal static void Enter(Transform t, float delay, float duration, Vector3 from = default, float startScale = 1f, bool fade = true)
        {
            Entry e = Get(t, fade);
            if (e == null)
                return;

            // During the delay Progress is 0, so the element sits at the full offset, at the start
            // scale and at alpha 0.
            if (from != Vector3.zero)
            {
                e.Slide = true; e.SlideFrom = from; e.SlideDelay = delay;
                e.SlideDuration = Mathf.Max(0.01f, duration); e.SlideTime = 0f;
            }
            if (!Mathf.Approximately(startScale, 1f))
            {
                e.Scale = ScaleKind.Ease; e.ScaleStart = startScale; e.ScaleDelay = delay;
                e.ScaleDuration = Mathf.Max(0.01f, duration); e.ScaleTime = 0f;
            }
            if (fade && e.Group != null)
            {
                e.Fade = true; e.FadeDelay = delay; e.FadeDuration = Mathf.Max(0.01f, duration); e.FadeTime = 0f;
            }
            Start(e);
        }

        /// <summary>
        /// Scale runs from start to peak with ease-out over the first 44% of the duration, then
        /// from peak to 1 with smoothstep. For a 0.3 s pop the peak falls at 0.132 s.
        /// </summary>
        internal static void Pop(Transform t, float start, float peak, float duration)
        {
            Entry e = Get(t, false);
            if (e == null) return;
            e.Scale = ScaleKind.Pop; e.ScaleStart = Mathf.Max(0.05f, start);
            e.ScalePeak = Mathf.Max(0.05f, peak); e.ScaleDelay = 0f;
            e.ScaleDuration = Mathf.Max(0.03f, duration); e.ScaleTime = 0f;
            Start(e);
        }

        internal static void NextFrame(System.Action action)
        {
            Deferred.Add(action);
            SmoothUIDriver.Wake();
        }

        /// <summary>
        /// Snaps the transform back to its base and drops it; transforms without an entry are
        /// ignored.
        /// </summary>
        internal static void Cancel(Transform t)
        {
            if (t == null || !Entries.TryGetValue(t, out Entry e)) return;
            Restore(e);
            Finish(e);
        }

        internal static void Tick()
        {
            if (Deferred.Count > 0)
            {
                // Actions are copied before running, so an action that calls NextFrame queues for
                // the following tick instead of changing the list being enumerated. An exception
                // is logged and does not stop the remaining actions.
                Running.AddRange(Deferred);
                Deferred.Clear();
                foreach (System.Action action in Running)
                {
                    try { action(); }
                    catch (System.Exception ex) { Debug.LogWarning("[Wire's Smooth UI] " + ex.Message); }
                }
                Running.Clear();
            }

            float dt = SolneDexPlugin.Dt;
            // Iterates backwards, so removals during the loop skip no entry.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                Entry e = Active[i];
                if (e.Root == null) { Active.RemoveAt(i); Entries.Remove(e.Root); continue; }
                Restore(e);
                // An inactive root or a finished entry ends with the base pose left in place,
                // because Restore has just run and Apply is skipped.
                if (!e.Root.gameObject.activeInHierarchy || Advance(e, dt)) Finish(e);
                else Apply(e);
            }
        }

        /// <summary>
        /// Advances each running track and ends it once delay plus duration has passed. The result
        /// is true only when every track has ended.
        /// </summary>
        private static bool Advance(Entry e, float dt)
        {
            bool done = true;
            if (e.Slide)
            {
                e.SlideTime += dt;
                if (e.SlideTime >= e.SlideDelay + e.SlideDuration) e.Slide = false; else done = false;
            }
            if (e.Fade)
            {
                e.FadeTime += dt;
                if (e.FadeTime >= e.FadeDelay + e.FadeDuration) e.Fade = false; else done = false;
            }
            if (e.Scale != ScaleKind.None)
            {
                e.ScaleTime += dt;
                if (e.ScaleTime >= e.ScaleDelay + e.ScaleDuration) e.Scale = ScaleKind.None; else done = false;
            }
            return done;
        }

        /// <summary>
        /// Returns 0 during the delay, then rises linearly to 1. For example, delay 0.1, duration
        /// 0.2 and time 0.2 give 0.5.
        /// </summary>
        private static float Progress(float time, float delay, float duration)
        {
            return Mathf.Clamp01((time - delay) / duration);
        }

        /// <summary>
        /// Writes each pose relative to the base and records what was written, so the next Restore
        /// can recognise it.
        /// </summary>
        private static void Apply(Entry e)
        {
            Transform t = e.Root;
            if (e.Slide)
            {
                Vector3 offset = e.SlideFrom * (1f - SolneDexPlugin.EaseOutCubic(Progress(e.SlideTime, e.SlideDelay, e.SlideDuration)));
                t.localPosition = e.BasePosition + offset;
                e.AppliedOffset = offset; e.PositionApplied = true;
            }
            if (e.Scale != ScaleKind.None)
            {
                float p = Progress(e.ScaleTime, e.ScaleDelay, e.ScaleDuration);
                float scale = e.Scale == ScaleKind.Ease
                    ? Mathf.Lerp(e.ScaleStart, 1f, SolneDexPlugin.EaseOutCubic(p))
                    : p < 0.44f
                      ? Mathf.Lerp(e.ScaleStart, e.ScalePeak, SolneDexPlugin.EaseOutCubic(p / 0.44f))
                      : Mathf.Lerp(e.ScalePeak, 1f, Mathf.SmoothStep(0f, 1f, (p - 0.44f) / 0.56f));
                t.localScale = e.BaseScale * scale;
                e.AppliedScale = scale; e.ScaleApplied = true;
            }
            if (e.Fade && e.Group != null)
            {
                // Alpha scales the base alpha by the eased progress, so a base of 0.8 at eased 0.5
                // gives 0.4.
                float alpha = e.BaseAlpha * SolneDexPlugin.EaseOutCubic(Progress(e.FadeTime, e.FadeDelay, e.FadeDuration));
                e.Group.alpha = alpha; e.AppliedAlpha = alpha; e.AlphaApplied = true;
            }
        }

        /// <summary>
        /// Undoes an entry's applied pose in the same way as the tooltip: a position, scale or alpha
        /// the game changed since the last frame becomes the new base.
        /// </summary>
        private static void Restore(Entry e)
        {
            Transform t = e.Root;
            if (t == null) return;
            if (e.PositionApplied)
            {
                if ((t.localPosition - (e.BasePosition + e.AppliedOffset)).sqrMagnitude < 0.0009f) t.localPosition = e.BasePosition;
                else e.BasePosition = t.localPosition;
                e.PositionApplied = false;
            }
            if (e.ScaleApplied)
            {
                if ((t.localScale - e.BaseScale * e.AppliedScale).sqrMagnitude < 0.0009f) t.localScale = e.BaseScale;
                else e.BaseScale = t.localScale;
                e.ScaleApplied = false;
            }
            if (e.AlphaApplied && e.Group != null)
            {
                if (Mathf.Abs(e.Group.alpha - e.AppliedAlpha) < 0.002f) e.Group.alpha = e.BaseAlpha;
                else e.BaseAlpha = e.Group.alpha;
                e.AlphaApplied = false;
            }
        }

        /// <summary>
        /// Returns null for null or inactive transforms and for those with a ButtonMotionHook. An
        /// existing entry is restored first, so the new tracks start from the true base.
        /// </summary>
        private static Entry Get(Transform t, bool needsGroup)
        {
            if (t == null || !t.gameObject.activeInHierarchy || t.GetComponent<ButtonMotionHook>() != null) return null;
            if (!Entries.TryGetValue(t, out Entry e))
            {
                e = new Entry { Root = t, BasePosition = t.localPosition, BaseScale = t.localScale };
                Entries.Add(t, e);
            }
            else Restore(e);
            // A CanvasGroup is looked up, or added, only when a fade is wanted, and the base alpha
            // is taken at that point.
            if (needsGroup && e.Group == null)
            {
                e.Group = t.GetComponent<CanvasGroup>();
                if (e.Group == null) e.Group = t.gameObject.AddComponent<CanvasGroup>();
                e.BaseAlpha = e.Group.alpha;
            }
            return e;
        }

        /// <summary>
        /// Applies at once, so the first pose shows this frame instead of after the next tick.
        /// </summary>
        private static void Start(Entry e)
        {
            if (!Active.Contains(e)) Active.Add(e);
            Apply(e); SmoothUIDriver.Wake();
        }

        /// <summary>
        /// ReferenceEquals is used because a destroyed root equals null under Unity's ==, yet its
        /// reference is still the dictionary key.
        /// </summary>
        private static void Finish(Entry e)
        {
            Active.Remove(e);
            if (!ReferenceEquals(e.Root, null)) Entries.Remove(e.Root);
        }

        /// <summary>
        /// Pending deferred actions are dropped, not run.
        /// </summary>
        internal static void RestoreAll()
        {
            foreach (Entry e in Active) Restore(e);
            Active.Clear(); Entries.Clear(); Deferred.Clear();
        }

        /// <summary>
        /// One entry per transform; Active holds the same entries in tick order.
        /// </summary>
        private static readonly Dictionary<Transform, Entry> Entries = new Dictionary<Transform, Entry>();
        private static readonly List<Entry> Active = new List<Entry>();
        private static readonly List<System.Action> Deferred = new List<System.Action>();
        private static readonly List<System.Action> Running = new List<System.Action>();

        private enum ScaleKind { None, Ease, Pop }
        /// <summary>
        /// The Base fields hold the unanimated pose, the Applied fields hold the values last
        /// written, and the flags mark which of those Restore must undo.
        /// </summary>
        private sealed class Entry
        {
            internal Transform Root; internal CanvasGroup Group;
            internal Vector3 BasePosition, BaseScale, AppliedOffset;
            internal float BaseAlpha = 1f, AppliedScale = 1f, AppliedAlpha = 1f;
            internal bool PositionApplied, ScaleApplied, AlphaApplied;
            internal bool Slide; internal Vector3 SlideFrom;
            internal float SlideDelay, SlideDuration, SlideTime;
            internal bool Fade; internal float FadeDelay, FadeDuration, FadeTime;
            internal ScaleKind Scale; internal float ScaleStart, ScalePeak, ScaleDelay, ScaleDuration, ScaleTime;
        }
    }
}
