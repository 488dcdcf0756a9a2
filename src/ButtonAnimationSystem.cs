/*
 * Gives ordinary UI buttons a hover grow and a press squash by scaling their transform. Each
 * Button that becomes enabled is registered, unless it sits under inventory, hotbar or build-menu
 * components, and gets a ButtonMotionHook whose pointer events set flags and queue the button on
 * Active. Tick eases each queued button's scale toward its target and dequeues it on arrival,
 * leaving the final scale in place until the next event.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SolneDex;

internal static class ButtonAnimationSystem
{
    internal sealed class State
    {
        internal Button Button;
        internal Vector3 BaseScale;
        internal float AppliedScale = 1f;
        internal float Scale = 1f;
        internal bool Applied;
        internal bool Hovered;
        internal bool Pressed;
        internal int ActiveIndex = -1;
    }

    /// <summary>
    /// Registered buttons with their scale state; Active holds the ones still easing, each at its
    /// ActiveIndex.
    /// </summary>
    private static readonly Dictionary<Button, State> States = new();
    private static readonly List<State> Active = new();

    internal static void Register(Button button)
    {
        if (button == null || States.ContainsKey(button)) return;
        if (button.GetComponentInParent<InventoryElement>() != null
            || button.GetComponentInParent<InventoryGrid>() != null
            || button.GetComponentInParent<HotkeyBar>() != null
            || BuildMenuAnimationSystem.OwnsButton(button)) return;
        // The base scale is the transform's scale at first enable; RestoreState later adopts any
        // scale that other code sets.
        var state = new State { Button = button, BaseScale = button.transform.localScale };
        States.Add(button, state);
        ButtonMotionHook hook = button.GetComponent<ButtonMotionHook>();
        if (hook == null) hook = button.gameObject.AddComponent<ButtonMotionHook>();
        hook.Bind(button);
    }

    internal static void Unregister(Button button)
    {
        // Casting to object skips Unity's destroyed-object equality, so a call from OnDestroy
        // still finds and removes the entry for a destroyed button.
        if ((object)button == null || !States.TryGetValue(button, out var state)) return;
        RestoreState(state);
        Deactivate(state);
        States.Remove(button);
    }

    internal static void SetHovered(Button button, bool hovered)
    {
        if (button == null || !States.TryGetValue(button, out var state)) return;
        state.Hovered = hovered;
        if (!hovered) state.Pressed = false;
        // Flags change even with the option off, but the button is queued only when the option is
        // on.
        if (SolneDexPlugin.ButtonAnimations.Value) Activate(state);
    }

    internal static void SetPressed(Button button, bool pressed)
    {
        if (button == null || !States.TryGetValue(button, out var state)) return;
        state.Pressed = pressed;
        if (SolneDexPlugin.ButtonAnimations.Value) Activate(state);
    }

    internal static bool Busy => Active.Count > 0;

    internal static void Tick()
    {
        // Turning the option off restores every queued button to its base scale and empties the
        // queue.
        if (!SolneDexPlugin.ButtonAnimations.Value) { RestoreActive(); return; }
        if (Active.Count == 0) return;

        for (int i = Active.Count - 1; i >= 0; i--)
        {
            State state = Active[i];
            Button button = state.Button;
            if (button == null) { DeactivateAt(i); continue; }
            RestoreState(state);
            // A hidden or non-interactable button loses hover and press, so it eases back to rest.
            if (!button.gameObject.activeInHierarchy || !button.interactable)
            {
                state.Hovered = false;
                state.Pressed = false;
            }
            // Press beats hover: 0.975 while pressed, the hover setting clamped to 1 to 1.15 while
            // hovered, and 1 otherwise.
            float target = state.Pressed ? 0.975f : state.Hovered
                ? Mathf.Clamp(SolneDexPlugin.ButtonHoverScale.Value, 1f, 1.15f) : 1f;
            state.Scale = SolneDexPlugin.Damp(state.Scale, target, SolneDexPlugin.ButtonResponse.Value);

            // Back at rest, the exact base scale is written and nothing stays applied, so the
            // entry leaves the queue.
            if (!state.Hovered && !state.Pressed && Mathf.Abs(state.Scale - 1f) < 0.001f)
            {
                state.Scale = 1f;
                button.transform.localScale = state.BaseScale;
                DeactivateAt(i);
            }
            else if (Mathf.Abs(state.Scale - target) < 0.001f)
            {
                // On reaching a target other than rest, such as hover, the scale is held there and
                // marked applied while the entry leaves the queue; a later event requeues it, and
                // easing resumes from this value.
                state.Scale = target;
                state.AppliedScale = target;
                button.transform.localScale = state.BaseScale * target;
                state.Applied = true;
                DeactivateAt(i);
            }
            else
            {
                state.AppliedScale = state.Scale;
                button.transform.localScale = state.BaseScale * state.AppliedScale;
                state.Applied = true;
            }
        }
    }

    /// <summary>
    /// Restores the exact visual scale owned by a button without
    /// treating the temporary visual scale as the element's new rest scale.
    /// </summary>
    private static void RestoreState(State state)
    {
        if (state == null || state.Button == null || !state.Applied) return;
        Transform transform = state.Button.transform;
        Vector3 expected = state.BaseScale * state.AppliedScale;
        // A scale within about 0.03 of the written value is still this system's and snaps back;
        // otherwise other code set it, so a base of 1 applied at 1.1 but now at 2 makes 2 the new
        // base.
        if ((transform.localScale - expected).sqrMagnitude < 0.0009f) transform.localScale = state.BaseScale;
        else state.BaseScale = transform.localScale;
        state.Applied = false;
        state.AppliedScale = 1f;
    }

    private static void Activate(State state)
    {
        if (state.ActiveIndex >= 0) return;
        state.ActiveIndex = Active.Count;
        Active.Add(state);
        SmoothUIDriver.Wake();
    }

    private static void Deactivate(State state)
    {
        if (state.ActiveIndex >= 0) DeactivateAt(state.ActiveIndex);
    }

    /// <summary>
    /// Constant-time removal: the last entry fills the slot and its index is updated, which is why
    /// loops over Active run backward.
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

    private static void RestoreActive()
    {
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            State state = Active[i];
            RestoreState(state);
            state.Scale = 1f;
            state.Hovered = false;
            state.Pressed = false;
            DeactivateAt(i);
        }
    }

    /// <summary>
    /// Unlike RestoreActive, this also resets buttons that were left held at hover scale after
    /// leaving the queue.
    /// </summary>
    internal static void RestoreAll()
    {
        RestoreActive();
        foreach (State state in States.Values)
        {
            RestoreState(state);
            state.Scale = 1f;
            state.Hovered = false;
            state.Pressed = false;
        }
    }

    internal static void Shutdown()
    {
        RestoreActive();
        States.Clear();
    }
}

internal sealed class ButtonMotionHook : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    private Button _button;

    internal void Bind(Button button) { _button = button; }
    public void OnPointerEnter(PointerEventData eventData) => ButtonAnimationSystem.SetHovered(_button, true);
    public void OnPointerExit(PointerEventData eventData) => ButtonAnimationSystem.SetHovered(_button, false);
    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) ButtonAnimationSystem.SetPressed(_button, true);
    }
    public void OnPointerUp(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) ButtonAnimationSystem.SetPressed(_button, false);
    }
    /// <summary>
    /// Clears hover and press when the button is disabled; with animations on, this queues the
    /// button so it eases back to its base scale.
    /// </summary>
    private void OnDisable()
    {
        ButtonAnimationSystem.SetHovered(_button, false);
        ButtonAnimationSystem.SetPressed(_button, false);
    }
    private void OnDestroy() { ButtonAnimationSystem.Unregister(_button); }
}

/// <summary>
/// Runs on every Selectable enable; types other than Button are ignored, and repeat enables return
/// early in Register.
/// </summary>
[HarmonyPatch(typeof(Selectable), "OnEnable")]
internal static class SmoothUIButtonEnablePatch
{
    [HarmonyPostfix] private static void Postfix(Selectable __instance)
    { if (__instance is Button button) ButtonAnimationSystem.Register(button); }
}
