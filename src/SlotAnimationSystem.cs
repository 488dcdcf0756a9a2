/*
 * Animates inventory slot transforms with scale, sway and a small z-tilt when a slot is hovered,
 * pressed, a drop target during a drag, or gamepad-selected. RegisterElement builds a State per
 * element and hooks pointer callbacks on its UIInputHandler. Those callbacks and
 * UpdateGamepadSelection put states into the Active list, and Tick damps each active state toward
 * its target and writes the result onto the transform. Each frame Tick first puts the transform
 * back to its captured base, so a value another writer set in between is noticed and adopted as
 * the new base. States leave Active once settled; UnregisterElement and Shutdown unhook handlers
 * and empty the maps.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SolneDex
{
    internal static class SlotAnimationSystem
    {
        /// <summary>
        /// Per-slot record. Base* hold the transform as last captured without animation, Applied*
        /// hold the offsets last written so RestoreState can tell whether the transform still shows
        /// them, Scale/Sway/Rotation are the damped current values, and ActiveIndex is the state's
        /// position in Active or -1 while idle.
        /// </summary>
        private sealed class State
        {
            internal InventoryElement Element;
            internal InventoryGrid Grid;
            internal Transform Root;
            internal Transform Parent;
            internal UIInputHandler Input;
            internal System.Action<UIInputHandler> EnterHandler;
            internal System.Action<UIInputHandler> ExitHandler;
            internal System.Action<UIInputHandler> DownHandler;
            internal System.Action<UIInputHandler> UpHandler;
            internal Vector3 BasePosition;
            internal Vector3 BaseScale;
            internal Quaternion BaseRotation;
            internal Vector3 AppliedPosition;
            internal float AppliedScale = 1f;
            internal float AppliedRotation;
            internal bool Applied;
            internal bool Hovered;
            internal bool Pressed;
            internal bool GamepadSelected;
            internal float Scale = 1f;
            internal Vector2 Sway;
            internal float Rotation;
            internal int ActiveIndex = -1;
        }

        /// <summary>
        /// Equality is reference identity and the hash is the runtime object hash, so lookups never
        /// go through UnityEngine.Object's overridden equality and a destroyed object still finds
        /// its own entry.
        /// </summary>
        private sealed class RefComparer<T> : IEqualityComparer<T> where T : class
        {
            internal static readonly RefComparer<T> Instance = new RefComparer<T>();
            public bool Equals(T x, T y) { return ReferenceEquals(x, y); }
            public int GetHashCode(T obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
        }

        private static readonly Dictionary<InventoryElement, State> States = new Dictionary<InventoryElement, State>(RefComparer<InventoryElement>.Instance);
        /// <summary>
        /// One gamepad-selected state per grid, so the previous selection can be released when it
        /// changes.
        /// </summary>
        private static readonly Dictionary<InventoryGrid, State> GamepadSelections = new Dictionary<InventoryGrid, State>(RefComparer<InventoryGrid>.Instance);
        /// <summary>
        /// Maps a slot's transform back to its state, because the grid reports its gamepad
        /// selection as a RectTransform.
        /// </summary>
        private static readonly Dictionary<Transform, State> RootStates = new Dictionary<Transform, State>(RefComparer<Transform>.Instance);
        /// <summary>
        /// The list Tick walks; DeactivateAt swap-removes from it and keeps every ActiveIndex
        /// pointing at the state's own entry.
        /// </summary>
        private static readonly List<State> Active = new List<State>();

        internal static void RegisterElement(InventoryElement element, InventoryGrid grid)
        {
            // A second registration of the same element is ignored, so its handlers are attached
            // only once.
            if (element == null || States.ContainsKey(element)) return;
            var state = new State
            {
                Element = element,
                Grid = grid,
                Root = element.transform
            };
            // Captured before any animation runs, so the base is the element's untouched layout.
            CaptureBase(state);
            States.Add(element, state);
            // Indexer rather than Add: if another state already used this transform, the newer
            // state replaces it here.
            RootStates[state.Root] = state;
            var input = element.GetComponentInChildren<UIInputHandler>(true);
            if (input != null)
            {
                state.Input = input;
                // The lambdas are kept in fields so DetachInput can remove the exact delegate
                // instances it added; a freshly built lambda would not match on removal.
                state.EnterHandler = h => SetHovered(state, true);
                state.ExitHandler = h => SetHovered(state, false);
                state.DownHandler = h => SetPressed(state, true);
                state.UpHandler = h => SetPressed(state, false);
                input.m_onPointerEnter += state.EnterHandler;
                input.m_onPointerExit += state.ExitHandler;
                input.m_onLeftDown += state.DownHandler;
                input.m_onLeftUp += state.UpHandler;
            }
        }

        internal static void UnregisterElement(InventoryElement element)
        {
            State state;
            // ReferenceEquals lets a destroyed element, grid or transform, which compares equal to
            // null in Unity, still be unregistered and dropped from its map.
            if (ReferenceEquals(element, null) || !States.TryGetValue(element, out state)) return;
            // Transform is put back first while its Applied record is still valid, then the state
            // leaves Active and its handlers are removed, so no later pointer event can reactivate
            // it.
            RestoreState(state);
            Deactivate(state);
            DetachInput(state);
            State selected;
            // The grid's selection is dropped only if it is this very state; another slot in the
            // same grid may hold it.
            if (!ReferenceEquals(state.Grid, null) && GamepadSelections.TryGetValue(state.Grid, out selected) && ReferenceEquals(selected, state))
                GamepadSelections.Remove(state.Grid);
            if (!ReferenceEquals(state.Root, null))
                RootStates.Remove(state.Root);
            States.Remove(element);
        }

        private static void DetachInput(State state)
        {
            if (state.Input == null) return;
            if (state.EnterHandler != null)
                state.Input.m_onPointerEnter -= state.EnterHandler;
            if (state.ExitHandler != null)
                state.Input.m_onPointerExit -= state.ExitHandler;
            if (state.DownHandler != null)
                state.Input.m_onLeftDown -= state.DownHandler;
            if (state.UpHandler != null)
                state.Input.m_onLeftUp -= state.UpHandler;
        }

        private static void SetHovered(State state, bool value)
        {
            if (state == null) return;
            // Hover only counts while the mouse is the active input, so pointer events under
            // gamepad play do not enlarge slots; losing hover also cancels a press.
            state.Hovered = value && ZInput.instance != null && ZInput.IsMouseActive();
            if (!state.Hovered) state.Pressed = false;
            ActivateWithFreshBase(state);
        }

        private static void SetPressed(State state, bool value)
        {
            if (state == null) return;
            state.Pressed = value && state.Hovered && ClickActs(state);
            ActivateWithFreshBase(state);
        }

        /// <summary>
        /// Any Alt key disables the pressed squash; otherwise a click counts only during a drag or
        /// on an element with m_used set.
        /// </summary>
        private static bool ClickActs(State state)
        {
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr)) return false;
            return DragAnimationSystem.IsDragging || (state.Element != null && state.Element.m_used);
        }

        /// <summary>
        /// A state already in Active keeps its current values. An idle one re-reads its base,
        /// resets to neutral (scale 1, no sway, no tilt), joins the end of Active with ActiveIndex
        /// set to that position, and wakes the driver so Tick runs.
        /// </summary>
        private static void ActivateWithFreshBase(State state)
        {
            if (state.ActiveIndex >= 0) return;
            CaptureBase(state);
            state.Scale = 1f;
            state.Sway = Vector2.zero;
            state.Rotation = 0f;
            state.ActiveIndex = Active.Count;
            Active.Add(state);
            SmoothUIDriver.Wake();
        }

        /// <summary>
        /// Called after the grid's own gamepad update. Outside exclusive gamepad mode current stays
        /// null, so any previous selection is released; the released state is woken so it animates
        /// back to scale 1.
        /// </summary>
        internal static void UpdateGamepadSelection(InventoryGrid grid)
        {
            if (grid == null) return;
            State previous;
            GamepadSelections.TryGetValue(grid, out previous);
            State current = null;
            if (ZInput.instance != null && ZInput.IsExclusiveGamepadActive())
            {
                RectTransform selected = grid.GetGamepadSelectedElement();
                if (selected != null) RootStates.TryGetValue(selected, out current);
            }
            // Selection unchanged, including both null: nothing to wake, unless the selected slot
            // was put to rest while hidden or while the gamepad was not in use.
            if (ReferenceEquals(previous, current))
            {
                if (current != null && current.ActiveIndex < 0) ActivateWithFreshBase(current);
                return;
            }
            if (previous != null)
            {
                previous.GamepadSelected = false;
                ActivateWithFreshBase(previous);
            }
            if (current != null)
            {
                current.GamepadSelected = true;
                ActivateWithFreshBase(current);
                GamepadSelections[grid] = current;
            }
            else GamepadSelections.Remove(grid);
        }

        internal static bool Busy { get { return Active.Count > 0; } }

        /// <summary>
        /// When SlotAnimations is off, RestoreAll runs on every call and nothing animates. The loop
        /// runs backwards because DeactivateAt moves the last entry, already visited, into index i,
        /// so no unvisited state is skipped.
        /// </summary>
        internal static void Tick()
        {
            if (!SolneDexPlugin.SlotAnimations.Value)
            {
                RestoreAll();
                return;
            }
            if (Active.Count == 0) return;
            bool dragging = DragAnimationSystem.IsDragging;
            float response = Mathf.Max(1f, SolneDexPlugin.HoverResponse.Value);
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                State state = Active[i];
                InventoryElement element = state.Element;
                Transform root = state.Root;
                // Destroyed or hidden slots are put back and leave Active without animating.
                if (element == null || root == null || !element.gameObject.activeInHierarchy)
                {
                    RestoreState(state);
                    DeactivateAt(i);
                    continue;
                }
                // Restoring before each update lets RestoreState compare the transform with base
                // plus applied offset; if layout moved the slot meanwhile, that value becomes the
                // base and the animation layers on top instead of undoing it.
                RestoreState(state);
                bool hovered = state.Hovered && ZInput.instance != null && ZInput.IsMouseActive();
                bool gamepadSelected = state.GamepadSelected && ZInput.IsExclusiveGamepadActive();
                bool dropTarget = dragging && hovered && (!element.m_used || element.m_canBeDroppedOn);
                float targetScale = 1f;
                // Priority is pressed, then drop target, then hover, then gamepad. The drop target
                // takes the larger of HoverScale and DropTargetScale unclamped, while hover is
                // clamped to 1–1.25 and gamepad to 1–1.20; with HoverScale 1.4 a hovered slot
                // grows to 1.25 but a drop target to at least 1.4.
                if (state.Pressed) targetScale = 0.965f;
                else if (dropTarget) targetScale = Mathf.Max(SolneDexPlugin.HoverScale.Value, SolneDexPlugin.DropTargetScale.Value);
                else if (hovered) targetScale = Mathf.Clamp(SolneDexPlugin.HoverScale.Value, 1.000f, 1.25f);
                else if (gamepadSelected) targetScale = Mathf.Clamp(SolneDexPlugin.GamepadSelectionScale.Value, 1.000f, 1.20f);
                state.Scale = SolneDexPlugin.Damp(state.Scale, targetScale, response);
                Vector2 targetSway = Vector2.zero;
                float targetTilt = 0f;
                if (hovered && SolneDexPlugin.SlotSway.Value)
                {
                    // Pointer delta is clamped to length 18 and divided by 18, so its magnitude is
                    // at most 1. A delta of (36, 0) gives (1, 0): sway becomes (-SwayPixels, 0)
                    // and tilt -SwayDegrees, so the slot leans against the motion.
                    Vector2 sampled = Vector2.ClampMagnitude(PointerMotion.Delta, 18f) / 18f;
                    targetSway = new Vector2(-sampled.x, -sampled.y) * Mathf.Max(0f, SolneDexPlugin.SwayPixels.Value);
                    targetTilt = -sampled.x * Mathf.Max(0f, SolneDexPlugin.SwayDegrees.Value);
                }
                // Sway and tilt follow at 0.75 and 0.70 of the scale rate, so they lag the size
                // change.
                state.Sway = SolneDexPlugin.Damp(state.Sway, targetSway, response * 0.75f);
                state.Rotation = SolneDexPlugin.Damp(state.Rotation, targetTilt, response * 0.70f);
                ApplyState(state);
                bool held = hovered || gamepadSelected;
                bool atRest = Mathf.Abs(state.Scale - 1f) < 0.001f && state.Sway.sqrMagnitude < 0.0005f && Mathf.Abs(state.Rotation) < 0.01f;
                // A state leaves Active only when it is neither hovered nor gamepad-selected and
                // all three values are within the rest thresholds; the final restore leaves the
                // transform exactly at its base.
                if (!held && atRest)
                {
                    RestoreState(state);
                    DeactivateAt(i);
                }
            }
        }

        /// <summary>
        /// Strips applied offsets from the grid's active slots but leaves them in Active; Applied
        /// becomes false, so a repeat call is a no-op and the next Tick applies them again.
        /// </summary>
        internal static void RestoreGrid(InventoryGrid grid)
        {
            if (grid == null || Active.Count == 0) return;
            for (int i = 0; i < Active.Count; i++)
            {
                var state = Active[i];
                if (ReferenceEquals(state.Grid, grid))
                    RestoreState(state);
            }
        }

        /// <summary>
        /// Takes the current transform values of the grid's active slots as their new base and
        /// clears the applied record.
        /// </summary>
        internal static void CaptureGrid(InventoryGrid grid)
        {
            if (grid == null || Active.Count == 0) return;
            for (int i = 0; i < Active.Count; i++)
            {
                var state = Active[i];
                if (ReferenceEquals(state.Grid, grid))
                    CaptureBase(state);
            }
        }

        /// <summary>
        /// Writes base plus offsets: sway in local units, tilt about z after the base rotation,
        /// scale as a multiple of the base scale. The applied values are recorded for RestoreState
        /// to check against.
        /// </summary>
        private static void ApplyState(State state)
        {
            Transform root = state.Root;
            if (root == null) return;
            Vector3 swayOffset = new Vector3(state.Sway.x, state.Sway.y, 0f);
            root.localPosition = state.BasePosition + swayOffset;
            root.localScale = state.BaseScale * state.Scale;
            root.localRotation = state.BaseRotation * Quaternion.Euler(0f, 0f, state.Rotation);
            state.AppliedPosition = swayOffset;
            state.AppliedScale = state.Scale;
            state.AppliedRotation = state.Rotation;
            state.Applied = true;
        }

        private static void CaptureBase(State state)
        {
            if (state?.Root == null) return;
            // The parent is recorded so RestoreState can tell when the slot has been re-parented
            // and its base no longer applies.
            state.Parent = state.Root.parent;
            state.BasePosition = state.Root.localPosition;
            state.BaseScale = state.Root.localScale;
            state.BaseRotation = state.Root.localRotation;
            state.Applied = false;
            state.AppliedPosition = Vector3.zero;
            state.AppliedScale = 1f;
            state.AppliedRotation = 0f;
        }

        private static void RestoreState(State state)
        {
            if (state?.Root == null || !state.Applied) return;
            Transform root = state.Root;
            // Under a new parent the stored base is in another space, so the current values are
            // taken as the base rather than written back.
            if (root.parent != state.Parent)
            {
                CaptureBase(state);
                return;
            }
            Vector3 expectedPosition = state.BasePosition + state.AppliedPosition;
            Vector3 expectedScale = state.BaseScale * state.AppliedScale;
            Quaternion expectedRotation = state.BaseRotation * Quaternion.Euler(0f, 0f, state.AppliedRotation);
            // A squared distance under 0.0009 (0.03 units) means the transform still shows what
            // ApplyState wrote, so the base is written back; a larger gap means another writer set
            // it and that value is kept as the base. Scale uses the same test and rotation a 0.05
            // degree angle.
            if ((root.localPosition - expectedPosition).sqrMagnitude < 0.0009f)
                root.localPosition = state.BasePosition;
            else state.BasePosition = root.localPosition;
            if ((root.localScale - expectedScale).sqrMagnitude < 0.0009f)
                root.localScale = state.BaseScale;
            else state.BaseScale = root.localScale;
            if (Quaternion.Angle(root.localRotation, expectedRotation) < 0.05f)
                root.localRotation = state.BaseRotation;
            else state.BaseRotation = root.localRotation;
            state.Applied = false;
            state.AppliedPosition = Vector3.zero;
            state.AppliedScale = 1f;
            state.AppliedRotation = 0f;
        }

        private static void Deactivate(State state)
        {
            if (state.ActiveIndex >= 0) DeactivateAt(state.ActiveIndex);
        }

        /// <summary>
        /// Swap-remove in constant time: with Active [A, B, C], removing index 0 leaves [C, B],
        /// C.ActiveIndex becomes 0 and A's becomes -1.
        /// </summary>
        private static void DeactivateAt(int index)
        {
            int last = Active.Count - 1;
            State removed = Active[index];
            if (index != last)
            {
                State moved = Active[last];
                Active[index] = moved;
                moved.ActiveIndex = index;
            }
            Active.RemoveAt(last);
            removed.ActiveIndex = -1;
        }

        /// <summary>
        /// Only states in Active are reset; gamepad selections are all forgotten so the next
        /// UpdateGamepadSelection starts fresh.
        /// </summary>
        internal static void RestoreAll()
        {
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                State state = Active[i];
                RestoreState(state);
                state.Hovered = false;
                state.Pressed = false;
                state.GamepadSelected = false;
                state.Scale = 1f;
                state.Sway = Vector2.zero;
                state.Rotation = 0f;
                DeactivateAt(i);
            }
            GamepadSelections.Clear();
        }

        /// <summary>
        /// Handlers are removed from every registered element, not only active ones, before the
        /// maps are emptied.
        /// </summary>
        internal static void Shutdown()
        {
            RestoreAll();
            foreach (KeyValuePair<InventoryElement, State> pair in States)
                DetachInput(pair.Value);
            RootStates.Clear();
            States.Clear();
        }
    }
}
