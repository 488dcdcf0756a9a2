/*
 * Fades the HUD's map cluster, ship wind panel and status effect icons in and out, driven by a
 * reveal hotkey and by ship control. A postfix on Hud.Awake attaches one driver per Hud and binds
 * fade gates for the minimap, three MyLittleUI children and the ship HUD root. LateUpdate rebinds
 * those gates once a second and gives each one its visibility for the frame. A postfix on
 * Hud.UpdateStatusEffects passes the live status list to SyncStatusEffects, which pairs statuses
 * with icon rects and records base CanvasGroup values for LateUpdate to fade from.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SolneDex;

internal sealed class SmoothUIMapStatusDriver : MonoBehaviour
{
    /// <summary>
    /// Reads Hud's private m_statusEffects list, the icon rects that SyncStatusEffects pairs with
    /// statuses by position.
    /// </summary>
    private static readonly AccessTools.FieldRef<Hud, List<RectTransform>> StatusEffectRects =
        AccessTools.FieldRefAccess<Hud, List<RectTransform>>("m_statusEffects");

    /// <summary>
    /// Per-status visuals keyed by NameHash, pruned after each sync to the hashes still shown.
    /// </summary>
    private readonly Dictionary<int, EffectVisual> _effects = new();
    /// <summary>
    /// Hashes shown in the previous sync. A hash absent from it counts as new and gets a timed
    /// reveal, so a status that drops out and later returns is revealed again.
    /// </summary>
    private readonly HashSet<int> _seenEffects = new();
    /// <summary>
    /// Scratch set of the hashes shown in the current sync, cleared at its start.
    /// </summary>
    private readonly HashSet<int> _currentEffects = new();
    /// <summary>
    /// The visual that last held each rect, whose base values a later visual in that rect keeps.
    /// </summary>
    private readonly Dictionary<RectTransform, EffectVisual> _slotVisuals = new();

    private Hud _hud;
    private MapStatusVisibilitySystem.MinimapSlideGate _minimapGate;
    private HudVisibilityReworkSystem.CanvasFadeGate _clockGate;
    private HudVisibilityReworkSystem.CanvasFadeGate _forecastGate;
    private HudVisibilityReworkSystem.CanvasFadeGate _windsGate;
    private MapStatusVisibilitySystem.ActivationFadeGate _shipWindGate;
    /// <summary>
    /// Unscaled time at which LateUpdate next retries binding missing or dead gates.
    /// </summary>
    private float _nextBind;
    /// <summary>
    /// Frame on which IsRevealHeld last updated toggle edges, so several calls in one frame flip
    /// the toggle at most once.
    /// </summary>
    private int _toggleFrame = -1;
    /// <summary>
    /// Stays false until the controller hotkey is seen released, so a button already down when the
    /// driver starts is ignored until it is pressed again.
    /// </summary>
    private bool _controllerInputArmed;
    private bool _revealStateInitialized;
    private bool _toggleActive;
    private bool _lastToggleKeyboard;
    private bool _lastToggleController;
    private bool _previousRevealHeld;
    /// <summary>
    /// Seconds left in the fade that keeps the minimap and effects shown after the hotkey is
    /// released, set only if the minimap had fully slid in.
    /// </summary>
    private float _mapRetreatFadeRemaining;

    /// <summary>
    /// Called from the Hud.Awake postfix, possibly again on a reused driver. The Bind methods keep
    /// gates that are still alive, so repeat calls don't duplicate them.
    /// </summary>
    internal void Initialize(Hud hud)
    {
        _hud = hud;
        MapStatusVisibilitySystem.Register(this);
        BindMinimap();
        BindMlui();
        BindShipWind();
    }

    /// <summary>
    /// Prefers the Minimap singleton and falls back to a MiniMap child of the HUD root. Without
    /// either, the gate stays null and the next rebind tries again.
    /// </summary>
    private void BindMinimap()
    {
        if (_minimapGate != null && _minimapGate.IsAlive) return;
        var minimap = Minimap.instance;
        if (minimap == null && _hud != null)
        {
            var root = _hud.m_rootObject != null ? _hud.m_rootObject.transform : null;
            var child = root != null ? root.Find("MiniMap") : null;
            if (child != null) minimap = child.GetComponent<Minimap>();
        }
        if (minimap != null)
            _minimapGate = new MapStatusVisibilitySystem.MinimapSlideGate(
                minimap, SolneDexPlugin.DynamicMinimap.Value);
    }

    private void BindShipWind()
    {
        if (_shipWindGate != null && _shipWindGate.IsAlive) return;
        if (_hud == null || _hud.m_shipHudRoot == null) return;
        _shipWindGate = new MapStatusVisibilitySystem.ActivationFadeGate(_hud.m_shipHudRoot);
    }

    /// <summary>
    /// The three MyLittleUI children are bound independently, so any that exist get a gate even
    /// when the others are absent.
    /// </summary>
    private void BindMlui()
    {
        if (_hud == null || _hud.m_rootObject == null) return;
        var parent = _hud.m_rootObject.transform.Find("MyLittleUI_Parent");
        if (parent == null) return;
        BindMluiGate(parent.Find("Clock"), ref _clockGate);
        BindMluiGate(parent.Find("Forecast"), ref _forecastGate);
        BindMluiGate(parent.Find("Winds"), ref _windsGate);
    }

    private static void BindMluiGate(Transform target, ref HudVisibilityReworkSystem.CanvasFadeGate gate)
    {
        if (gate != null && gate.IsAlive) return;
        if (target == null) return;
        gate = new HudVisibilityReworkSystem.CanvasFadeGate(
            target.gameObject, SolneDexPlugin.DynamicMapInfo.Value, false, false);
    }

    private void LateUpdate()
    {
        if (_hud == null) return;
        // Retried once per second of unscaled time, so objects created after Awake are picked up
        // without searching every frame.
        if (Time.unscaledTime >= _nextBind)
        {
            _nextBind = Time.unscaledTime + 1f;
            BindMinimap();
            BindMlui();
            BindShipWind();
        }

        var dt = SolneDexPlugin.Dt;
        var player = Player.m_localPlayer;
        // Ship control reveals the ship wind panel and, when MinimapShip is on, the minimap.
        var reveal = player != null && player.GetControlledShip() != null;
        // With the HUD feature off, everything is put back to base values each frame and no hotkey
        // or timer state advances.
        if (!SolneDexPlugin.HudEnabled.Value)
        {
            RestoreMapCluster();
            RestoreEffects();
            _shipWindGate?.Restore();
            return;
        }
        _shipWindGate?.Update(reveal, dt);
        // The wind gate is updated before this check, with reveal false when there is no player,
        // while the map cluster and effects return to base.
        if (player == null) { RestoreMapCluster(); RestoreEffects(); return; }

        var hold = IsRevealHeld();
        // The first frame only records the hotkey state, so a key already held then is not treated
        // as a press or release edge.
        if (!_revealStateInitialized)
        {
            _revealStateInitialized = true;
            _previousRevealHeld = hold;
        }
        else if (hold != _previousRevealHeld)
        {
            if (hold)
            {
                _mapRetreatFadeRemaining = 0f;
            }
            else
            {
                // On release, the retreat fade runs only if the minimap had finished sliding in;
                // otherwise the timer is zero and mapVisible drops at once. Example: with
                // StatusActivatorFadeSeconds at 0.4, the map stays shown for 0.4 seconds after
                // release.
                var hasActiveCluster = SolneDexPlugin.DynamicMinimap.Value
                    && SolneDexPlugin.MinimapActivator.Value
                    && _minimapGate != null
                    && _minimapGate.RevealComplete;
                _mapRetreatFadeRemaining = hasActiveCluster
                    ? SolneDexPlugin.StatusActivatorFadeSeconds.Value
                    : 0f;
            }
            _previousRevealHeld = hold;
        }
        if (!SolneDexPlugin.MinimapActivator.Value)
            _mapRetreatFadeRemaining = 0f;

        var retreatFadeActive = SolneDexPlugin.MinimapActivator.Value
            && !hold
            && _mapRetreatFadeRemaining > 0f;
        // The minimap shows while the activator is held, while a ship is controlled with
        // MinimapShip on, or during the retreat fade.
        var mapVisible = (SolneDexPlugin.MinimapActivator.Value && hold
            || SolneDexPlugin.MinimapShip.Value && reveal)
            || retreatFadeActive;
        if (SolneDexPlugin.DynamicMinimap.Value) _minimapGate?.Update(mapVisible, dt);
        else _minimapGate?.Restore();

        // True unless a dynamic, activator-driven minimap gate exists and is still sliding in. The
        // map info panels and status effects wait for this, so they appear only after the map.
        var minimapComplete = !SolneDexPlugin.DynamicMinimap.Value
            || !SolneDexPlugin.MinimapActivator.Value || _minimapGate == null
            || _minimapGate.RevealComplete;
        var quickMapPanel = SolneDexPlugin.MapInfoActivator.Value && hold && minimapComplete;
        if (SolneDexPlugin.DynamicMapInfo.Value)
        {
            _clockGate?.Update(quickMapPanel, dt, 0f, SolneDexPlugin.StatusActivatorFadeSeconds.Value, SolneDexPlugin.StatusActivatorFadeSeconds.Value);
            _forecastGate?.Update(quickMapPanel, dt, 0f, SolneDexPlugin.StatusActivatorFadeSeconds.Value, SolneDexPlugin.StatusActivatorFadeSeconds.Value);
            _windsGate?.Update(quickMapPanel, dt, 0f, SolneDexPlugin.StatusActivatorFadeSeconds.Value, SolneDexPlugin.StatusActivatorFadeSeconds.Value);
        }
        else
        {
            _clockGate?.Restore();
            _forecastGate?.Restore();
            _windsGate?.Restore();
        }

        var effectsQuick = SolneDexPlugin.StatusEffectsActivator.Value && hold && minimapComplete;
        if (SolneDexPlugin.DynamicStatusEffects.Value)
            UpdateEffectVisuals(effectsQuick, retreatFadeActive, dt);
        else
            RestoreEffects();
        // The timer counts down only after this frame's gates and effects saw it active, so its
        // last frame still shows the cluster.
        if (retreatFadeActive)
            _mapRetreatFadeRemaining = Mathf.Max(0f, _mapRetreatFadeRemaining - dt);
    }

    /// <summary>
    /// Returns the hotkey state. In Toggle mode it flips on each fresh press of either input;
    /// otherwise it reports whether either input is down now. Toggle state is cleared whenever the
    /// mode isn't Toggle, so switching back to Toggle starts off.
    /// </summary>
    internal bool IsRevealHeld()
    {
        var keyboard = MapStatusVisibilitySystem.IsShortcutHeld(SolneDexPlugin.MapInfoHotkey.Value);
        var controllerKey = SolneDexPlugin.MapInfoControllerHotkey.Value;
        var controllerRaw = false;
        var controller = false;
        if (controllerKey != KeyCode.None)
        {
            controllerRaw = ZInput.GetKey(controllerKey, false);
            if (!controllerRaw) _controllerInputArmed = true;
            // The controller counts only when the gamepad is active and the input is armed.
            controller = _controllerInputArmed && ZInput.IsGamepadActive() && controllerRaw;
        }

        if (_toggleFrame != Time.frameCount)
        {
            _toggleFrame = Time.frameCount;
            if (SolneDexPlugin.ActivatorBehavior.Value == ActivatorBehaviorMode.Toggle)
            {
                if (keyboard && !_lastToggleKeyboard || controller && !_lastToggleController)
                    _toggleActive = !_toggleActive;
            }
            _lastToggleKeyboard = keyboard;
            _lastToggleController = controller;
        }
        if (SolneDexPlugin.ActivatorBehavior.Value == ActivatorBehaviorMode.Toggle) return _toggleActive;
        _toggleActive = false;
        return keyboard || controller;
    }

    /// <summary>
    /// True only for the Hud this driver was initialized with and only while its ship wind gate is
    /// alive. The UpdateShipHud prefix uses it to hand the ship HUD to that gate.
    /// </summary>
    internal bool CanManageShipHud(Hud hud) =>
        hud != null && _hud == hud && _shipWindGate != null && _shipWindGate.IsAlive;

    /// <summary>
    /// Pairs each non-hidden status, in list order, with the next rect of the HUD's icon list. Null
    /// and hidden statuses take no rect. A null rect is skipped but still used up. Statuses beyond
    /// the rect count are ignored. If the private field can't be read, nothing changes.
    /// </summary>
    internal void SyncStatusEffects(List<StatusEffect> statusEffects)
    {
        if (_hud == null || statusEffects == null) return;
        List<RectTransform> rects;
        try { rects = StatusEffectRects(_hud); }
        catch { return; }
        if (rects == null) return;
        _currentEffects.Clear();
        var index = 0;
        for (var i = 0; i < statusEffects.Count; i++)
        {
            var status = statusEffects[i];
            if (status == null || status.m_hidden) continue;
            if (index >= rects.Count) break;
            var rect = rects[index++];
            if (rect == null) continue;
            var hash = status.NameHash();
            _currentEffects.Add(hash);
            // Rebuilt when the hash is new, when the status has moved to another rect, or when the
            // group was destroyed. Base values come from the visual that held the rect before, as
            // the plugin may have faded its group; a group not yet touched is read as found.
            if (!_effects.TryGetValue(hash, out var visual) || visual.Root != rect || visual.Group == null)
            {
                var group = rect.GetComponent<CanvasGroup>();
                if (group == null) group = rect.gameObject.AddComponent<CanvasGroup>();
                var held = _slotVisuals.TryGetValue(rect, out var prior) && prior.Group == group;
                var moved = visual != null;
                visual = new EffectVisual
                {
                    Hash = hash,
                    Root = rect,
                    Group = group,
                    BaseAlpha = held ? prior.BaseAlpha : group.alpha,
                    BaseInteractable = held ? prior.BaseInteractable : group.interactable,
                    BaseBlocksRaycasts = held ? prior.BaseBlocksRaycasts : group.blocksRaycasts,
                    RevealUntil = moved ? visual.RevealUntil : 0f,
                    Ending = false
                };
                _effects[hash] = visual;
                _slotVisuals[rect] = visual;
                // New visuals start invisible only while the feature runs, so they fade in instead
                // of appearing at once; a status that moved into a rect the plugin holds keeps its
                // reveal and fades on from that rect's alpha.
                if (!(moved && held) && SolneDexPlugin.HudEnabled.Value && SolneDexPlugin.DynamicStatusEffects.Value)
                {
                    group.alpha = 0f;
                    group.interactable = false;
                    group.blocksRaycasts = false;
                }
            }
            // Ending holds while a timed status has at most EndingEffectRevealSeconds left and
            // hasn't yet run out. Statuses with no ttl never count as ending.
            visual.Ending = SolneDexPlugin.StatusEffectsEnding.Value
                && status.m_ttl > 0f && status.GetRemaningTime() > 0f
                && status.GetRemaningTime() <= MapStatusVisibilitySystem.EndingEffectRevealSeconds;
            // A hash not seen in the previous sync starts a timed reveal lasting
            // NewEffectRevealSeconds of unscaled time.
            if (!_seenEffects.Contains(hash) && SolneDexPlugin.StatusEffectsNew.Value)
                visual.RevealUntil = Time.unscaledTime + MapStatusVisibilitySystem.NewEffectRevealSeconds;
        }
        // These two steps leave _seenEffects equal to this sync's hashes.
        _seenEffects.RemoveWhere(hash => !_currentEffects.Contains(hash));
        foreach (var hash in _currentEffects) _seenEffects.Add(hash);
        RemoveDeadEffectVisuals();
    }

    /// <summary>
    /// Fades each group toward its base alpha when revealed, or toward zero otherwise. The step is
    /// BaseAlpha times dt over the fade time, so a full fade takes that many seconds: BaseAlpha 1,
    /// a 0.5 s fade and dt 0.02 give steps of 0.04 and 25 frames. A fade time of zero or less
    /// covers the whole distance in one frame. The 0.01 floor keeps the step non-zero when the base
    /// alpha is zero.
    /// </summary>
    private void UpdateEffectVisuals(bool quickMapPanel, bool retreatFadeActive, float dt)
    {
        if (_effects.Count == 0) return;
        foreach (var pair in _effects)
        {
            var visual = pair.Value;
            if (visual == null || visual.Root == null || visual.Group == null) continue;
            var temporaryReveal = SolneDexPlugin.StatusEffectsNew.Value
                && Time.unscaledTime < visual.RevealUntil
                || SolneDexPlugin.StatusEffectsEnding.Value && visual.Ending;
            var visible = quickMapPanel || temporaryReveal;
            var target = visible
                ? visual.BaseAlpha
                : 0f;
            var persistentTime = SolneDexPlugin.StatusFadeSeconds.Value;
            // Activator-driven fades, both fading in and during the retreat, use the activator
            // fade time; all other fades use StatusFadeSeconds.
            if (visible && quickMapPanel)
                persistentTime = SolneDexPlugin.StatusActivatorFadeSeconds.Value;
            else if (!visible && retreatFadeActive)
                persistentTime = SolneDexPlugin.StatusActivatorFadeSeconds.Value;
            visual.Group.alpha = Mathf.MoveTowards(visual.Group.alpha, target,
                Mathf.Max(0.01f, visual.BaseAlpha) * (persistentTime <= 0f ? 1f : dt / persistentTime));
            // Input and raycasts are enabled only above 0.02 alpha, and only where the base values
            // allowed them.
            var active = visual.Group.alpha > 0.02f;
            visual.Group.interactable = active && visual.BaseInteractable;
            visual.Group.blocksRaycasts = active && visual.BaseBlocksRaycasts;
        }
    }

    /// <summary>
    /// Drops visuals whose rect is gone or whose hash wasn't shown this sync. Keys are collected
    /// first because a Dictionary can't be changed while it is being enumerated.
    /// </summary>
    private void RemoveDeadEffectVisuals()
    {
        List<int> remove = null;
        foreach (var pair in _effects)
        {
            var visual = pair.Value;
            if (visual == null || visual.Root == null || !_currentEffects.Contains(pair.Key))
            {
                (remove ??= new List<int>()).Add(pair.Key);
            }
        }
        if (remove == null) return;
        for (var i = 0; i < remove.Count; i++) _effects.Remove(remove[i]);
    }

    private void RestoreMapCluster()
    {
        _minimapGate?.Restore();
        _clockGate?.Restore();
        _forecastGate?.Restore();
        _windsGate?.Restore();
    }

    /// <summary>
    /// Writes the recorded base values back without removing the visuals, so fading can resume from
    /// them later.
    /// </summary>
    private void RestoreEffects()
    {
        foreach (var visual in _effects.Values)
        {
            if (visual == null || visual.Group == null) continue;
            visual.Group.alpha = visual.BaseAlpha;
            visual.Group.interactable = visual.BaseInteractable;
            visual.Group.blocksRaycasts = visual.BaseBlocksRaycasts;
        }
    }
    internal void RestoreEverything()
    {
        RestoreMapCluster();
        RestoreEffects();
        _shipWindGate?.Restore();
    }

    /// <summary>
    /// Restores before unregistering, so nothing stays faded once the driver is gone.
    /// </summary>
    private void OnDestroy()
    {
        RestoreEverything();
        MapStatusVisibilitySystem.Unregister(this);
    }

    /// <summary>
    /// Per-status fade state: the icon's rect and CanvasGroup, the group's values before fading,
    /// the unscaled time a new-status reveal ends, and whether the status is about to expire.
    /// </summary>
    private sealed class EffectVisual
    {
        internal int Hash;
        internal RectTransform Root;
        internal CanvasGroup Group;
        internal float BaseAlpha;
        internal bool BaseInteractable;
        internal bool BaseBlocksRaycasts;
        internal float RevealUntil;
        internal bool Ending;
    }
}

/// <summary>
/// Ordered after MyLittleUI's patches and last among postfixes; a driver already on the Hud is
/// reused rather than added again.
/// </summary>
[HarmonyPatch(typeof(Hud), "Awake")]
[HarmonyAfter("shudnal.MyLittleUI")]
internal static class SmoothUIMapStatusHudAwakePatch
{
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Hud __instance)
    {
        if (__instance == null) return;
        var driver = __instance.GetComponent<SmoothUIMapStatusDriver>();
        if (driver == null) driver = __instance.gameObject.AddComponent<SmoothUIMapStatusDriver>();
        driver.Initialize(__instance);
    }
}

[HarmonyPatch(typeof(Hud), "UpdateShipHud")]
internal static class SmoothUIShipHudFadePatch
{
    /// <summary>
    /// Skips the original UpdateShipHud only while the HUD feature is on, a player exists but
    /// controls no ship, and the registered driver manages this Hud. The ship HUD is then left to
    /// the driver's wind gate.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Hud __instance, Player player)
    {
        if (!SolneDexPlugin.HudEnabled.Value || player == null || player.GetControlledShip() != null) return true;
        var driver = MapStatusVisibilitySystem.Driver;
        return driver == null || !driver.CanManageShipHud(__instance);
    }
}

/// <summary>
/// Syncs the icons after the game's own status pass, ordered after MyLittleUI's patches.
/// </summary>
[HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
[HarmonyAfter("shudnal.MyLittleUI")]
internal static class SmoothUIMapStatusEffectsPatch
{
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Hud __instance, List<StatusEffect> statusEffects)
    {
        var driver = MapStatusVisibilitySystem.Driver;
        if (driver == null || __instance == null) return;
        driver.SyncStatusEffects(statusEffects);
    }
}
