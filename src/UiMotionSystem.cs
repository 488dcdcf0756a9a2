/*
 * Adds open animations to game panels through UiMotion. Harmony postfixes on panel Awake or Start
 * methods call Watch or WatchScaleOnly. These attach a PanelOpenWatcher to the panel, or to its
 * largest non-stretched child as chosen by Frame. Each time a watched panel is enabled with
 * animations on, the watcher plays an entry motion, optionally after giving the panel its own
 * canvas, and can stagger the rows of a scroll list one frame later. Disabling the panel cancels
 * its motion.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace SolneDex;

/// <summary>
/// Thin wrappers over UiMotion.Pop: Pulse starts from scale 1, and Punch starts from the given
/// compression.
/// </summary>
internal static class MicroMotionSystem
{
    internal static void Pop(Transform root, float startScale, float peakScale, float duration)
    {
        UiMotion.Pop(root, startScale, peakScale, duration);
    }
    internal static void Pulse(Transform root, float peakScale, float duration)
    {
        UiMotion.Pop(root, 1f, peakScale, duration);
    }
    internal static void Punch(Transform root, float compression, float peakScale, float duration)
    {
        UiMotion.Pop(root, compression, peakScale, duration);
    }
}

internal static class PanelMotionSystem
{
    /// <summary>
    /// Seconds for the panel entry animation.
    /// </summary>
    private const float Duration = 0.18f;
    /// <summary>
    /// Offset that rows start from, 8 units below where they settle.
    /// </summary>
    private static readonly Vector3 RowFrom = new Vector3(0f, -8f, 0f);
    /// <summary>
    /// Shared buffer for GetWorldCorners. Visible copies the row's values out before refilling it
    /// with the viewport's.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    /// <summary>
    /// Row delay grows by 0.025 s per visible row and caps at 0.30 s, so index 12 already gets 0.30
    /// and every row from the thirteenth on starts together.
    /// </summary>
    private const float RowStep = 0.025f;
    private const float MaxRowDelay = 0.30f;
    private const float RowDuration = 0.22f;

    /// <summary>
    /// Both the plugin and the panel animations setting must be enabled for anything here to
    /// animate.
    /// </summary>
    internal static bool On => SolneDexPlugin.Enabled.Value
        && SolneDexPlugin.PanelAnimations.Value;

    internal static void Open(Transform root, float startScale = 0.95f)
    {
        if (!On || root == null) return;
        UiMotion.Enter(root, 0f, Duration, Vector3.zero, startScale, true);
    }

    // Gives the panel its own canvas, copying the parent canvas's shader
    // channels and raycaster settings.
    internal static bool OwnCanvas(GameObject go)
    {
        // Returns true when the object already has a Canvas, and false when there is no parent
        // canvas or adding fails, with the failure logged.
        try
        {
            if (go.GetComponent<Canvas>() != null) return true;
            var parent = go.GetComponentInParent<Canvas>();
            if (parent == null) return false;

            var source = parent.GetComponent<GraphicRaycaster>();
            var canvas = go.AddComponent<Canvas>();
            // Leaving sorting unoverridden keeps the panel drawn in its parent canvas's order.
            canvas.overrideSorting = false;
            canvas.additionalShaderChannels = parent.additionalShaderChannels;

            var raycaster = go.AddComponent<GraphicRaycaster>();
            if (source != null)
            {
                raycaster.ignoreReversedGraphics = source.ignoreReversedGraphics;
                raycaster.blockingObjects = source.blockingObjects;
            }
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[Wire's Smooth UI] Own canvas for "
                + go.name + ": " + ex.Message);
            return false;
        }
    }

    internal static void Pop(Transform root, float startScale)
    {
        if (!On || root == null) return;
        UiMotion.Enter(root, 0f, Duration, Vector3.zero, startScale, false);
    }

    internal static Transform Frame(UnityEngine.Object target)
    {
        // Accepts a Transform, GameObject or Component, and returns null for anything else.
        var root = target as Transform
            ?? (target as GameObject)?.transform
            ?? (target as Component)?.transform;
        if (root == null) return null;
        // Some frames are stretched over the whole screen, so the largest
        // non-stretched child is used instead of the root when there is one.
        Transform best = null;
        var bestArea = 0f;
        foreach (Transform child in root)
        {
            var rect = child as RectTransform;
            if (rect == null) continue;
            // Stretched means full anchors with size deltas of -1 or more. A child inset by 10
            // units on each side, with sizeDelta -20, is not stretched and can be chosen.
            var stretched = rect.anchorMin == Vector2.zero
                && rect.anchorMax == Vector2.one
                && rect.sizeDelta.x >= -1f && rect.sizeDelta.y >= -1f;
            var area = rect.rect.width * rect.rect.height;
            if (!stretched && area > bestArea)
            { best = child; bestArea = area; }
        }
        // Falls back to the root when no child qualifies, including when every child is stretched
        // or has zero area.
        return best != null ? best : root;
    }

    internal static void WatchScaleOnly(UnityEngine.Object target, float startScale)
    {
        Watch(target, startScale, true, true);
    }
    /// <summary>
    /// Only marks a watcher that already exists, so it must follow Watch or WatchScaleOnly on the
    /// same transform.
    /// </summary>
    internal static void WatchRows(UnityEngine.Object target)
    {
        var root = target as Transform
            ?? (target as GameObject)?.transform
            ?? (target as Component)?.transform;
        var watcher = root != null ? root.GetComponent<PanelOpenWatcher>() : null;
        if (watcher != null) watcher.Rows = true;
    }
    // Staggers the visible rows of the panel's scroll list in from below.
    // The layout is rebuilt first so the rows sit at their final positions.
    internal static void Rows(Transform root)
    {
        if (!On || root == null || !root.gameObject.activeInHierarchy) return;
        var scroll = root.GetComponentInChildren<ScrollRect>();
        // Falls back to a scroller beside the panel.
        if (scroll == null && root.parent != null)
            scroll = root.parent.GetComponentInChildren<ScrollRect>();
        if (scroll == null || scroll.content == null) return;
        LayoutRebuilder.ForceRebuildLayoutImmediate(scroll.content);
        // Visibility is tested against the viewport, or against the scroller's own rect if there
        // is no viewport.
        var area = scroll.viewport != null ? scroll.viewport
            : scroll.transform as RectTransform;
        // Descend through single-child wrappers to reach the rows.
        Transform set = scroll.content;
        // Stops after two levels, or at a node with zero or several children.
        for (var depth = 0; depth < 2 && set.childCount == 1; depth++)
            set = set.GetChild(0);
        var index = 0;
        foreach (Transform child in set)
        {
            // Only active rows overlapping the viewport animate and take a delay slot; off-screen
            // rows are left untouched.
            if (!child.gameObject.activeInHierarchy || !Visible(child as RectTransform, area))
                continue;
            UiMotion.Enter(child, Mathf.Min(MaxRowDelay, index * RowStep),
                RowDuration, RowFrom, 1f, true);
            index++;
        }
    }
    /// <summary>
    /// Vertical overlap test in world space. Corner 0 is bottom-left and corner 1 is top-left, so a
    /// row touching the viewport only at an edge counts as hidden.
    /// </summary>
    private static bool Visible(RectTransform row, RectTransform viewport)
    {
        if (row == null || viewport == null) return false;
        row.GetWorldCorners(Corners);
        var rowBottom = Corners[0].y;
        var rowTop = Corners[1].y;
        viewport.GetWorldCorners(Corners);
        return rowTop > Corners[0].y && rowBottom < Corners[1].y;
    }

    /// <summary>
    /// Adds or reuses the watcher and sets Ready last. AddComponent on an active object runs
    /// OnEnable at once, which returns while Ready is false, so watching a panel that is already
    /// open doesn't animate it.
    /// </summary>
    internal static void Watch(UnityEngine.Object target, float startScale = 0.95f,
        bool scaleOnly = false, bool ownCanvas = false)
    {
        var root = target as Transform
            ?? (target as GameObject)?.transform
            ?? (target as Component)?.transform;
        if (root == null) return;
        var watcher = root.GetComponent<PanelOpenWatcher>();
        if (watcher == null) watcher = root.gameObject.AddComponent<PanelOpenWatcher>();
        watcher.StartScale = startScale;
        watcher.ScaleOnly = scaleOnly;
        watcher.OwnCanvas = ownCanvas;
        watcher.Ready = true;
    }
}

internal sealed class PanelOpenWatcher : MonoBehaviour
{
    internal float StartScale = 0.95f;
    internal bool ScaleOnly;
    internal bool OwnCanvas;
    internal bool Rows;
    internal bool Ready;
    /// <summary>
    /// Caches the OwnCanvas attempt so it runs only once; after a refusal, this panel never
    /// animates.
    /// </summary>
    private int _canvas; // 0 unknown, 1 owns, -1 refused

    private void OnEnable()
    {
        if (!Ready || !PanelMotionSystem.On) return;
        if (OwnCanvas)
        {
            if (_canvas == 0)
                _canvas = PanelMotionSystem.OwnCanvas(gameObject) ? 1 : -1;
            if (_canvas < 0) return;
        }
        // ScaleOnly uses Pop, otherwise Open is used. Both call UiMotion.Enter with the same
        // duration and differ only in its last argument.
        if (ScaleOnly) PanelMotionSystem.Pop(transform, StartScale);
        else PanelMotionSystem.Open(transform, StartScale);
        // Rows animate one frame later, once the panel is laid out.
        if (Rows)
        {
            var root = transform;
            UiMotion.NextFrame(() => PanelMotionSystem.Rows(root));
        }
    }

    // Cancels running motion so the next open starts fresh.
    private void OnDisable() => UiMotion.Cancel(transform);
}

[HarmonyLib.HarmonyPatch(typeof(InventoryGui), "Awake")]
internal static class SmoothUIPanelInventoryPatch
{
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(InventoryGui __instance)
    {
        // The skills frame is watched before WatchRows, which needs the watcher to exist already.
        PanelMotionSystem.WatchScaleOnly(
            PanelMotionSystem.Frame(__instance.m_skillsDialog), 0.93f);
        PanelMotionSystem.WatchRows(PanelMotionSystem.Frame(__instance.m_skillsDialog));
        PanelMotionSystem.WatchScaleOnly(
            PanelMotionSystem.Frame(__instance.m_trophiesPanel), 0.93f);
        PanelMotionSystem.WatchScaleOnly(
            PanelMotionSystem.Frame(__instance.m_achievementsPanel), 0.93f);
        PanelMotionSystem.Watch(__instance.m_textsDialog);
        PanelMotionSystem.Watch(__instance.m_variantDialog);
        PanelMotionSystem.Watch(__instance.m_splitDialog);
        PanelMotionSystem.Watch(__instance.m_craftProgressPanel);
    }
}

[HarmonyLib.HarmonyPatch(typeof(BuildUi), "Awake")]
internal static class SmoothUIPanelBuildMenuPatch
{
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(BuildUi __instance)
    {
        if (__instance != null)
            PanelMotionSystem.WatchScaleOnly(__instance, 0.93f);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Hud), "Awake")]
internal static class SmoothUIPanelBuildHudPatch
{
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(Hud __instance)
    {
        // The build HUD keeps scale 1 and gets its own canvas.
        if (__instance.m_buildHud != null)
            PanelMotionSystem.Watch(__instance.m_buildHud, 1f, false, true);
    }
}

[HarmonyLib.HarmonyPatch(typeof(TextInput), "Awake")]
internal static class SmoothUIPanelTextInputPatch
{
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(TextInput __instance)
    {
        PanelMotionSystem.Watch(__instance.m_panel);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Minimap), "Start")]
internal static class SmoothUIPanelMapPatch
{
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(Minimap __instance)
    {
        PanelMotionSystem.Watch(__instance.m_largeRoot);
        PanelMotionSystem.Watch(__instance.m_nameInput);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Menu), "Start")]
internal static class SmoothUIPanelMenuPatch
{
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(Menu __instance)
    {
        PanelMotionSystem.Watch(__instance.m_menuDialog);
        PanelMotionSystem.Watch(__instance.m_quitDialog);
        PanelMotionSystem.Watch(__instance.m_logoutDialog);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Settings), "Awake")]
internal static class SmoothUIPanelSettingsPatch
{
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(Settings __instance)
    {
        // Settings is animated once on Awake rather than watched, so it does not replay on later
        // enables.
        PanelMotionSystem.Open(__instance.transform, 0.97f);
    }
}
