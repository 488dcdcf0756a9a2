/*
 * Holds two per-frame fade helpers that share one hide-delay model. Each frame, Update gets a
 * wanted flag and a time step. While the flag is false a hide timer runs, and the fade towards
 * zero starts only once the timer passes the hide delay; Restore snaps back to fully shown.
 * CanvasFadeGate fades a whole subtree through its CanvasGroup alpha and turns off interaction and
 * raycast blocking once faded out. GraphicFadeSet scales the canvas-renderer alpha of separate
 * graphics by one shared factor and clears their raycast targets when hidden.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SolneDex
{
    internal static partial class HudVisibilityReworkSystem
    {
        /// <summary>
        /// Objects that start hidden begin with their timer past any hide delay below this value,
        /// so the first Update does not fade them in.
        /// </summary>
        private const float HideImmediatelyAfter = 999f;

        /// <summary>
        /// Lerps alpha towards the group's authored alpha or towards 0, and keeps the authored
        /// interactable and raycast flags so that they can be gated.
        /// </summary>
        internal sealed class CanvasFadeGate
        {
            private readonly GameObject _root;
            private readonly CanvasGroup _group;
            private readonly float _baseAlpha;
            private readonly bool _baseInteractable;
            private readonly bool _baseBlocksRaycasts;
            /// <summary>
            /// When set, the group blocks raycasts only while touch input is active, and only if it
            /// did so originally.
            /// </summary>
            private readonly bool _touchOnlyRaycasts;
            // Keeps the authored interactable state even while hidden.
            private readonly bool _preserveInteractable;
            private float _alpha;
            private float _hideTimer;

            internal GameObject Root => _root;
            /// <summary>
            /// A null root given to the constructor, or a destroyed root, makes the gate inert and
            /// makes every method return early.
            /// </summary>
            internal bool IsAlive => _root != null && _group != null;

            /// <summary>
            /// Reuses an existing CanvasGroup or adds one, and takes its current alpha and flags as
            /// the baseline that fades and Restore go back to.
            /// </summary>
            internal CanvasFadeGate(GameObject root, bool startHidden,
                bool touchOnlyRaycasts = false, bool preserveInteractable = false)
            {
                _root = root;
                _touchOnlyRaycasts = touchOnlyRaycasts;
                _preserveInteractable = preserveInteractable;
                if (_root == null) return;
                _group = _root.GetComponent<CanvasGroup>();
                if (_group == null) _group = _root.AddComponent<CanvasGroup>();
                _baseAlpha = _group.alpha;
                _baseInteractable = _group.interactable;
                _baseBlocksRaycasts = _group.blocksRaycasts;
                _alpha = startHidden ? 0f : _baseAlpha;
                _hideTimer = startHidden ? HideImmediatelyAfter : 0f;
                Apply();
            }

            // Hiding waits for the hide delay; showing and hiding fade over
            // their own durations.
            internal void Update(bool wanted, float dt, float hideDelay = 0f,
                float showSeconds = FadeSeconds, float hideSeconds = FadeSeconds)
            {
                if (!IsAlive) return;
                if (wanted) _hideTimer = 0f;
                else _hideTimer += dt;
                // A negative hide delay is treated as 0, so hiding starts on the first frame the
                // flag is false.
                bool visibleNow = wanted || _hideTimer < Mathf.Max(0f, hideDelay);
                float target = visibleNow ? _baseAlpha : 0f;
                float seconds = visibleNow ? showSeconds : hideSeconds;
                // The speed is the base alpha per fade duration, so a full fade lasts about the
                // given seconds whatever the base alpha. With base 0.8 and 0.2 s it is 4 per
                // second, which is about 0.064 per frame at 60 fps. The 0.01 floors prevent
                // division by zero.
                float speed = Mathf.Max(0.01f, _baseAlpha) / Mathf.Max(0.01f, seconds);
                _alpha = seconds <= 0.01f ? target
                    : Mathf.MoveTowards(_alpha, target, speed * dt);
                Apply();
            }

            internal void Restore()
            {
                if (!IsAlive) return;
                _hideTimer = 0f;
                _alpha = _baseAlpha;
                Apply();
            }

            private void Apply()
            {
                if (!IsAlive) return;
                // Only writes the group alpha when it actually changed.
                if (Mathf.Abs(_group.alpha - _alpha) > 0.0005f) _group.alpha = _alpha;
                // Below 0.02 alpha the group counts as hidden, so interaction and raycast blocking
                // switch off slightly before the fade reaches zero.
                bool visible = _alpha > 0.02f;
                bool interactable = _preserveInteractable
                    ? _baseInteractable : visible && _baseInteractable;
                if (_group.interactable != interactable) _group.interactable = interactable;
                bool blocks = visible && (_touchOnlyRaycasts
                    ? _baseBlocksRaycasts && ZInput.IsTouchActive()
                    : _baseBlocksRaycasts);
                if (_group.blocksRaycasts != blocks) _group.blocksRaycasts = blocks;
            }
        }

        // Fades a set of graphics through their canvas renderer alpha, scaled
        // from each graphic's original alpha.
        internal sealed class GraphicFadeSet
        {
            private readonly List<Target> _targets = new List<Target>();
            /// <summary>
            /// Shared fade multiplier from 0 to 1, applied to each graphic's recorded base alpha.
            /// </summary>
            private float _factor;
            private float _hideTimer;

            internal bool IsEmpty => _targets.Count == 0;
            internal bool IsFullyVisible => _factor >= 0.999f;
            internal bool IsFullyHidden => _factor <= 0.001f;

            /// <summary>
            /// Skips null and duplicate graphics. Each base alpha comes from the canvas renderer,
            /// or is 1 when there is none, and is kept for all later fades.
            /// </summary>
            internal GraphicFadeSet(IEnumerable<Graphic> graphics, bool startHidden)
            {
                var seen = new HashSet<Graphic>();
                if (graphics != null)
                    foreach (Graphic graphic in graphics)
                    {
                        if (graphic == null || !seen.Add(graphic)) continue;
                        _targets.Add(new Target
                        {
                            Graphic = graphic,
                            BaseRendererAlpha = graphic.canvasRenderer != null
                                ? graphic.canvasRenderer.GetAlpha() : 1f,
                            BaseRaycastTarget = graphic.raycastTarget
                        });
                    }
                _factor = startHidden ? 0f : 1f;
                _hideTimer = startHidden ? HideImmediatelyAfter : 0f;
                Apply();
            }

            internal void Update(bool wanted, float dt, float hideDelay = 0f,
                float fadeSeconds = FadeSeconds)
            {
                if (_targets.Count == 0) return;
                if (wanted) _hideTimer = 0f;
                else _hideTimer += dt;
                float target = wanted || _hideTimer < Mathf.Max(0f, hideDelay) ? 1f : 0f;
                // The step is dt/fadeSeconds, so 0 to 1 takes fadeSeconds; with 0.2 s and dt 0.05
                // it takes four frames. A fade time of zero or less snaps in one step.
                _factor = Mathf.MoveTowards(_factor, target,
                    fadeSeconds <= 0f ? 1f : dt / fadeSeconds);
                Apply();
            }

            internal void Restore()
            {
                if (_targets.Count == 0) return;
                _hideTimer = 0f;
                _factor = 1f;
                Apply();
            }

            private void Apply()
            {
                bool visible = _factor > 0.02f;
                for (int i = 0; i < _targets.Count; i++)
                {
                    Target target = _targets[i];
                    Graphic graphic = target.Graphic;
                    // Destroyed graphics are skipped but stay in the list.
                    if (graphic == null) continue;
                    if (graphic.canvasRenderer != null)
                    {
                        float alpha = target.BaseRendererAlpha * _factor;
                        if (Mathf.Abs(graphic.canvasRenderer.GetAlpha() - alpha) > 0.0005f)
                            graphic.canvasRenderer.SetAlpha(alpha);
                    }
                    // Raycasts are cut when the factor drops below 0.02, and restored only for
                    // graphics that had raycastTarget set originally.
                    bool raycast = visible && target.BaseRaycastTarget;
                    if (graphic.raycastTarget != raycast) graphic.raycastTarget = raycast;
                }
            }

            private sealed class Target
            {
                internal Graphic Graphic;
                internal float BaseRendererAlpha;
                internal bool BaseRaycastTarget;
            }
        }
    }
}
