/*
 * Animates build-menu piece, tag and favorite-category buttons with a hover scale, a press squash,
 * a gamepad-selection scale and a mouse-driven sway and tilt. Harmony postfixes call Register,
 * which attaches a BuildMenuMotionHook; its pointer and selection events set flags on a
 * per-transform State and put that state on the Active list. Tick restores each active transform
 * to its base pose, eases scale, sway and rotation toward their targets, writes them back, and
 * drops the state once it is idle and settled.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SolneDex;

internal static class BuildMenuAnimationSystem
{
    /// <summary>
    /// Every registered button, keyed by its transform; entries leave only through Unregister or
    /// Shutdown.
    /// </summary>
    private static readonly Dictionary<Transform, State> States = new();
    /// <summary>
    /// States that are currently animating; each state's ActiveIndex is its slot here, or -1 when
    /// it is not in the list.
    /// </summary>
    private static readonly List<State> Active = new();

    /// <summary>
    /// ButtonAnimationSystem.Register checks this, so a button under any of these components never
    /// also gets the generic hover animation.
    /// </summary>
    internal static bool OwnsButton(Button button)
    {
        return button != null && (button.GetComponentInParent<BuildUiPieceButton>() != null || button.GetComponentInParent<BuildUiTagButton>() != null || button.GetComponentInParent<BuildUiFavoriteCategoryCheckButton>() != null);
    }

    internal static void Register(Component owner)
    {
        if (owner == null) return;
        Transform root = owner.transform;
        if (root == null || States.ContainsKey(root)) return;
        var button = owner.GetComponent<Button>();
        if (button == null) return;

        // Drops any generic animation already attached to this button, restoring its scale first,
        // so the two systems never write to the same transform.
        ButtonAnimationSystem.Unregister(button);
        var state = new State { Root = root, Button = button };
        CaptureBase(state);
        States.Add(root, state);
        BuildMenuMotionHook hook = owner.GetComponent<BuildMenuMotionHook>();
        if (hook == null) hook = owner.gameObject.AddComponent<BuildMenuMotionHook>();
        hook.Bind(root);
    }

    internal static void Unregister(Transform root)
    {
        if (root == null || !States.TryGetValue(root, out var state)) return;
        RestoreState(state);
        Deactivate(state);
        States.Remove(root);
    }

    internal static void SetHovered(Transform root, bool value)
    {
        if (root == null || !States.TryGetValue(root, out var state)) return;
        // Hover counts only while the mouse is the active input, so pointer events under gamepad
        // control leave the button at rest; losing hover also cancels a press.
        state.Hovered = value && ZInput.instance != null && ZInput.IsMouseActive();
        if (!state.Hovered) state.Pressed = false;
        ActivateFresh(state);
    }

    internal static void SetPressed(Transform root, bool value)
    {
        if (root == null || !States.TryGetValue(root, out var state)) return;
        state.Pressed = value && state.Hovered;
        ActivateFresh(state);
    }

    internal static void SetSelected(Transform root, bool value)
    {
        if (root == null || !States.TryGetValue(root, out var state)) return;
        state.Selected = value;
        ActivateFresh(state);
    }

    /// <summary>
    /// Adds an idle state to Active; a state that is already active keeps its current motion, and
    /// an object inactive in the hierarchy is not animated.
    /// </summary>
    private static void ActivateFresh(State state)
    {
        if (state.ActiveIndex >= 0 || state.Root == null || !state.Root.gameObject.activeInHierarchy) return;
        // The transform is at rest here because every deactivation restores it first, so this
        // capture picks up any layout change made while the button was idle.
        CaptureBase(state);
        state.Scale = 1f;
        state.Sway = Vector2.zero;
        state.Rotation = 0f;
        state.ActiveIndex = Active.Count;
        Active.Add(state);
        SmoothUIDriver.Wake();
    }

    internal static bool Busy => Active.Count > 0;

    internal static void Tick()
    {
        // With the option off, any state that events activated is returned to its base pose and
        // removed on the next call.
        if (!SolneDexPlugin.BuildMenuAnimations.Value)
        {
            RestoreAll();
            return;
        }
        if (Active.Count == 0) return;

        float response = Mathf.Max(1f, SolneDexPlugin.BuildMenuResponse.Value);
        float hoverScale = Mathf.Clamp(SolneDexPlugin.BuildMenuHoverScale.Value, 1f, 1.20f);
        // Gamepad selection gets three quarters of the hover growth: a hover scale of 1.08 gives 1
        // + 0.08 * 0.75 = 1.06.
        float gamepadScale = 1f + (hoverScale - 1f) * 0.75f;
        // Iterates backward because DeactivateAt moves the last entry into the removed slot, and
        // that entry has already been processed.
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            var state = Active[i];
            var root = state.Root;
            var button = state.Button;
            if (root == null || button == null || !root.gameObject.activeInHierarchy)
            {
                RestoreState(state);
                DeactivateAt(i);
                continue;
            }

            // Undoes last frame's write first, so RestoreState can fold any outside change into
            // the base pose before new values are applied on top.
            RestoreState(state);
            if (root.parent != state.Parent) CaptureBase(state);

            bool mouseHovered = state.Hovered && ZInput.instance != null && ZInput.IsMouseActive();
            bool gamepadSelected = state.Selected && ZInput.instance != null && ZInput.IsExclusiveGamepadActive();
            float target = 1f;
            // Press beats hover, and hover beats gamepad selection; the 0.965 squash applies only
            // while the mouse still counts as hovering.
            if (state.Pressed && mouseHovered) target = 0.965f;
            else if (mouseHovered) target = hoverScale;
            else if (gamepadSelected) target = gamepadScale;

            state.Scale = SolneDexPlugin.Damp(state.Scale, target, response);
            Vector2 swayTarget = Vector2.zero;
            float rotationTarget = 0f;
            if (mouseHovered && SolneDexPlugin.BuildMenuInertia.Value)
            {
                // Pointer movement is clamped to length 18 and scaled to at most 1: a delta of
                // (36, 0) becomes (1, 0), which gives a sway target of (-1.65, 0) and a tilt of
                // -1.15 degrees.
                Vector2 normalized = Vector2.ClampMagnitude(PointerMotion.Delta, 18f) / 18f;
                // Opposite drag direction, like an object with weight lagging behind and then settling.
                swayTarget = new Vector2(-normalized.x, -normalized.y) * 1.65f;
                rotationTarget = -normalized.x * 1.15f;
            }
            // Sway and tilt ease at 75% and 70% of the scale rate, so they trail the scale change;
            // without mouse hover or with inertia off, their targets are zero.
            state.Sway = SolneDexPlugin.Damp(state.Sway, swayTarget, response * 0.75f);
            state.Rotation = SolneDexPlugin.Damp(state.Rotation, rotationTarget, response * 0.7f);
            ApplyState(state);

            bool active = mouseHovered || gamepadSelected;
            // A state leaves Active only when nothing holds it and all three values are near rest,
            // so an exit eases back before the final restore snaps to the exact base.
            bool settled = Mathf.Abs(state.Scale - 1f) < 0.001f && state.Sway.sqrMagnitude < 0.0005f && Mathf.Abs(state.Rotation) < 0.01f;
            if (!active && settled)
            {
                RestoreState(state);
                DeactivateAt(i);
            }
        }
    }

    /// <summary>
    /// Records the written offsets, scale and tilt so RestoreState can tell whether the transform
    /// still holds what this method wrote.
    /// </summary>
    private static void ApplyState(State state)
    {
        Transform root = state.Root;
        if (root == null) return;
        var offset = new Vector3(state.Sway.x, state.Sway.y, 0f);
        root.localPosition = state.BasePosition + offset;
        root.localScale = state.BaseScale * state.Scale;
        root.localRotation = state.BaseRotation * Quaternion.Euler(0f, 0f, state.Rotation);
        state.AppliedPosition = offset;
        state.AppliedScale = state.Scale;
        state.AppliedRotation = state.Rotation;
        state.Applied = true;
    }

    private static void CaptureBase(State state)
    {
        if (state?.Root == null) return;
        state.Parent = state.Root.parent;
        state.BasePosition = state.Root.localPosition;
        state.BaseScale = state.Root.localScale;
        state.BaseRotation = state.Root.localRotation;
        state.Applied = false;
        state.AppliedPosition = Vector3.zero;
        state.AppliedScale = 1f;
        state.AppliedRotation = 0f;
    }

    /// <summary>
    /// Undoes this system's last write: position and scale within about 0.03, and rotation within
    /// 0.05 degrees, of the written values snap back to base, while a value changed by other code
    /// becomes the new base. For example, with a base scale of 1 applied at 1.1, a scale later set
    /// to 2 makes 2 the base.
    /// </summary>
    private static void RestoreState(State state)
    {
        if (state?.Root == null || !state.Applied) return;
        Transform root = state.Root;
        // After a reparent the old base is in the wrong space, so the current pose is adopted as
        // rest instead of being restored.
        if (root.parent != state.Parent)
        {
            CaptureBase(state);
            return;
        }

        Vector3 expectedPosition = state.BasePosition + state.AppliedPosition;
        Vector3 expectedScale = state.BaseScale * state.AppliedScale;
        Quaternion expectedRotation = state.BaseRotation * Quaternion.Euler(0f, 0f, state.AppliedRotation);
        if ((root.localPosition - expectedPosition).sqrMagnitude < 0.0009f) root.localPosition = state.BasePosition;
        else state.BasePosition = root.localPosition;
        if ((root.localScale - expectedScale).sqrMagnitude < 0.0009f) root.localScale = state.BaseScale;
        else state.BaseScale = root.localScale;
        if (Quaternion.Angle(root.localRotation, expectedRotation) < 0.05f) root.localRotation = state.BaseRotation;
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
    /// Removes in constant time by moving the last entry into the slot and updating its index; the
    /// order of Active is not kept.
    /// </summary>
    private static void DeactivateAt(int index)
    {
        int lastIndex = Active.Count - 1;
        State removed = Active[index];
        if (index != lastIndex)
        {
            State last = Active[lastIndex];
            Active[index] = last;
            last.ActiveIndex = index;
        }
        Active.RemoveAt(lastIndex);
        removed.ActiveIndex = -1;
    }

    internal static void RestoreAll()
    {
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            State state = Active[i];
            RestoreState(state);
            state.Hovered = false;
            state.Pressed = false;
            state.Selected = false;
            state.Scale = 1f;
            state.Sway = Vector2.zero;
            state.Rotation = 0f;
            DeactivateAt(i);
        }
    }

    internal static void Shutdown()
    {
        RestoreAll();
        States.Clear();
    }

    private sealed class State
    {
        internal Transform Root;
        internal Transform Parent;
        internal Button Button;
        internal Vector3 BasePosition;
        internal Vector3 BaseScale;
        internal Quaternion BaseRotation;
        internal Vector3 AppliedPosition;
        internal float AppliedScale = 1f;
        internal float AppliedRotation;
        internal bool Applied;
        internal bool Hovered;
        internal bool Pressed;
        internal bool Selected;
        internal float Scale = 1f;
        internal Vector2 Sway;
        internal float Rotation;
        internal int ActiveIndex = -1;
    }
}

internal sealed class BuildMenuMotionHook : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler
{
    private Transform _root;
    internal void Bind(Transform root) => _root = root;
    public void OnPointerEnter(PointerEventData eventData) => BuildMenuAnimationSystem.SetHovered(_root, true);
    public void OnPointerExit(PointerEventData eventData) => BuildMenuAnimationSystem.SetHovered(_root, false);
    public void OnPointerDown(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) BuildMenuAnimationSystem.SetPressed(_root, true); }
    public void OnPointerUp(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) BuildMenuAnimationSystem.SetPressed(_root, false); }
    public void OnSelect(BaseEventData eventData) => BuildMenuAnimationSystem.SetSelected(_root, true);
    public void OnDeselect(BaseEventData eventData) => BuildMenuAnimationSystem.SetSelected(_root, false);
    /// <summary>
    /// Clears every flag so the button is idle when shown again; ActivateFresh ignores an inactive
    /// object, and an already active state is restored by Tick once it sees the object inactive.
    /// </summary>
    private void OnDisable()
    {
        BuildMenuAnimationSystem.SetHovered(_root, false);
        BuildMenuAnimationSystem.SetPressed(_root, false);
        BuildMenuAnimationSystem.SetSelected(_root, false);
    }
    private void OnDestroy() => BuildMenuAnimationSystem.Unregister(_root);
}

/// <summary>
/// Registration runs after the game's Awake or Setup, so the captured base pose includes what those
/// methods set.
/// </summary>
[HarmonyPatch(typeof(BuildUiPieceButton), "Awake")]
internal static class SmoothUIBuildPieceButtonPatch
{
    [HarmonyPostfix] private static void Postfix(BuildUiPieceButton __instance) => BuildMenuAnimationSystem.Register(__instance);
}

[HarmonyPatch(typeof(BuildUiTagButton), "Awake")]
internal static class SmoothUIBuildTagButtonPatch
{
    [HarmonyPostfix] private static void Postfix(BuildUiTagButton __instance) => BuildMenuAnimationSystem.Register(__instance);
}

[HarmonyPatch(typeof(BuildUiFavoriteCategoryCheckButton), "Setup")]
internal static class SmoothUIBuildFavoriteCheckPatch
{
    [HarmonyPostfix] private static void Postfix(BuildUiFavoriteCategoryCheckButton __instance) => BuildMenuAnimationSystem.Register(__instance);
}
