/*
 * Harmony patches route game events to animation systems: inventory grid updates, the local
 * player's equip, unequip and queue changes, and map pin add, remove, update, click, filter and
 * name-input calls. MapPinAnimationSystem keeps a list of newly added pins and pops each one
 * during a later UpdatePins, once its UI element is active in the hierarchy.
 * MapStatusVisibilitySystem holds one driver reference and two gate classes. One gate slides the
 * small map sideways and the other fades a CanvasGroup; each can snap back to the position or
 * alpha it captured when built. Two small MonoBehaviours forward their own destruction so the
 * bound element or grid is unregistered.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SolneDex
{
    /// <summary>
    /// Unregisters the bound inventory element from the animation system when it is destroyed.
    /// </summary>
    internal sealed class SmoothUIElementLifecycle : MonoBehaviour
    {
        /// <summary>
        /// Set only by Bind; if Bind was never called, OnDestroy passes null to UnregisterElement.
        /// </summary>
        private InventoryElement _element;

        internal void Bind(InventoryElement element)
        {
            _element = element;
        }

        private void OnDestroy()
        {
            ItemAnimationSystem.UnregisterElement(_element);
        }
    }

    /// <summary>
    /// Same pattern as SmoothUIElementLifecycle, but for a grid, forwarded to UnregisterGrid on
    /// destroy.
    /// </summary>
    internal sealed class SmoothUIGridLifecycle : MonoBehaviour
    {
        private InventoryGrid _grid;

        internal void Bind(InventoryGrid grid)
        {
            _grid = grid;
        }

        private void OnDestroy()
        {
            ItemAnimationSystem.UnregisterGrid(_grid);
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateInventory")]
    internal static class SmoothUIInventoryGridBindPatch
    {
        [HarmonyPrefix]
        private static void Prefix(InventoryGrid __instance, Inventory inventory)
        {
            // Runs before the game's UpdateInventory, in a fixed order: bind the grid to the
            // inventory, then restore, then capture, all on the same grid instance.
            ItemAnimationSystem.BindGrid(__instance, inventory);
            ItemAnimationSystem.RestoreGrid(__instance);
            ItemAnimationSystem.CaptureGrid(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem", new Type[] { typeof(ItemDrop.ItemData), typeof(bool) })]
    internal static class SmoothUIEquipItemPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // Only a successful equip (__result true) by the local player notifies the three
            // systems; other characters and failed equips are ignored.
            if (__result && __instance == Player.m_localPlayer)
            {
                ItemAnimationSystem.NotifyEquipment(item, true);
                ArmorPop.EquipChanged(item);
                HudVisibilityReworkSystem.NotifyHotbarEquipmentChanged();
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UnequipItem", new Type[] { typeof(ItemDrop.ItemData), typeof(bool) })]
    internal static class SmoothUIUnequipItemPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ItemDrop.ItemData item, ref bool __state)
        {
            // Harmony hands __state from prefix to postfix, so the postfix can tell whether the
            // item was equipped before the call.
            __state = item != null && item.m_equipped;
        }

        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __state)
        {
            // Notifies only on a real transition from equipped to unequipped during this call.
            // Calls on an item that was not equipped, or that is still equipped afterwards, do
            // nothing.
            if (__state && item != null && !item.m_equipped && __instance == Player.m_localPlayer)
            {
                ItemAnimationSystem.NotifyEquipment(item, false);
                ArmorPop.EquipChanged(item);
                HudVisibilityReworkSystem.NotifyHotbarEquipmentChanged();
            }
        }
    }

    [HarmonyPatch(typeof(Player), "QueueEquipAction")]
    internal static class SmoothUIQueueEquipPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance, ItemDrop.ItemData item)
        {
            if (__instance == Player.m_localPlayer)
            {
                // Read after the game method ran, so it reflects the queue as changed by this
                // call; the same call can add or remove the item.
                bool queued = __instance.IsEquipActionQueued(item);
                ItemAnimationSystem.NotifyQueue(item, queued);
                // Started after every queue call for the local player, whatever the queued value
                // is.
                EquipFillSystem.Begin();
            }
        }
    }

    [HarmonyPatch(typeof(Player), "QueueUnequipAction")]
    internal static class SmoothUIQueueUnequipPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance, ItemDrop.ItemData item)
        {
            if (__instance == Player.m_localPlayer)
            {
                bool queued = __instance.IsEquipActionQueued(item);
                ItemAnimationSystem.NotifyQueue(item, queued);
                EquipFillSystem.Begin();
            }
        }
    }

    [HarmonyPatch(typeof(Player), "RemoveEquipAction")]
    internal static class SmoothUIRemoveEquipActionPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance, ItemDrop.ItemData item)
        {
            if (__instance == Player.m_localPlayer)
            {
                // Reports the new queue state like the queue patches, but does not start
                // EquipFillSystem.
                bool queued = __instance.IsEquipActionQueued(item);
                ItemAnimationSystem.NotifyQueue(item, queued);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "ClearActionQueue")]
    internal static class SmoothUIClearActionQueuePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                // One notification covers every item at once, instead of one per item.
                ItemAnimationSystem.NotifyAllQueuesCleared();
            }
        }
    }

    [HarmonyPatch(typeof(InventoryElement), "Initialize")]
    internal static class SmoothUIInventoryElementInitializePatch
    {
        [HarmonyPostfix]
        private static void Postfix(InventoryElement __instance)
        {
            // Every element passing through Initialize is registered, with no filtering by
            // inventory or player.
            ItemAnimationSystem.RegisterElement(__instance);
        }
    }

    internal static class MapPinAnimationSystem
    {
        private const float Strength = 1f;

        /// <summary>
        /// Pins waiting for a usable UI element. The Contains check in OnPinAdded keeps each pin
        /// listed at most once.
        /// </summary>
        private static readonly List<Minimap.PinData> Pending = new List<Minimap.PinData>(8);
        /// <summary>
        /// Resolved by reflection when the class initializes; it may be null, which CaptureToggle
        /// checks before invoking.
        /// </summary>
        private static readonly MethodInfo ClosestPinToCursor = AccessTools.Method(typeof(Minimap), "GetClosestPinToCursor");

        private static bool Enabled
        {
            // Both the master toggle and the map-pin toggle must be on.
            get { return SolneDexPlugin.Enabled.Value && SolneDexPlugin.MapPinAnimations.Value; }
        }

        internal static void OnPinAdded(Minimap minimap, Minimap.PinData pin, bool save, long ownerId)
        {
            if (!Enabled || minimap == null || pin == null)
            {
                return;
            }

            // Pins that already animate on their own are left alone.
            if (pin.m_animate)
            {
                return;
            }

            // Saved pins and pins with a nonzero owner id are only queued while the large map is
            // open. A pin with save false and ownerId 0 is queued even with the map closed.
            if (save && !Minimap.IsOpen())
            {
                return;
            }
            if (ownerId != 0L && !Minimap.IsOpen())
            {
                return;
            }

            // Prevents a pin being popped twice if AddPin reports it more than once.
            if (!Pending.Contains(pin))
            {
                Pending.Add(pin);
            }
        }

        internal static void OnPinRemoved(Minimap.PinData pin)
        {
            if (pin != null)
            {
                // Dropping the pin here means ProcessPending never touches a pin that was removed
                // before it could pop.
                Pending.Remove(pin);
            }
        }

        internal static void ProcessPending()
        {
            if (!Enabled || Pending.Count == 0)
            {
                return;
            }

            // Scale is floored at 1 and duration at 0.05 s, so a configured scale of 0.8 becomes 1
            // and a duration of 0 becomes 0.05.
            float scale = Mathf.Max(1f, SolneDexPlugin.MapPinPopScale.Value);
            float duration = Mathf.Max(0.05f, SolneDexPlugin.MapPinPopDuration.Value);

            // Walks backwards so RemoveAt never shifts an index not yet visited.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                Minimap.PinData pin = Pending[i];
                if (pin == null)
                {
                    Pending.RemoveAt(i);
                    continue;
                }

                if (pin.m_animate)
                {
                    Pending.RemoveAt(i);
                    continue;
                }

                // The pin stays in the list and is retried on the next UpdatePins until its
                // element exists and is active.
                if (pin.m_uiElement == null || !pin.m_uiElement.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // Pops with a fixed 0.72 first argument and the clamped scale and duration, then
                // removes the pin so it pops only once.
                MicroMotionSystem.Pop(pin.m_uiElement, 0.72f, scale, duration);
                Pending.RemoveAt(i);
            }
        }

        /// <summary>
        /// Snapshot of the pin under the cursor, taken before a map click and compared afterwards.
        /// </summary>
        internal struct ToggleState
        {
            internal Minimap.PinData Pin;
            internal bool Checked;
            internal long OwnerId;
        }

        internal static ToggleState CaptureToggle(Minimap minimap)
        {
            // A default state has Pin null, which makes FinishToggle return at once; the same
            // holds when disabled or the method was not found.
            ToggleState state = new ToggleState();
            if (!Enabled || minimap == null || ClosestPinToCursor == null)
            {
                return state;
            }

            try
            {
                // The reflected method takes no arguments. The as cast gives null for any result
                // that is not a PinData, and any exception also leaves Pin null.
                state.Pin = ClosestPinToCursor.Invoke(minimap, null) as Minimap.PinData;
                if (state.Pin != null)
                {
                    state.Checked = state.Pin.m_checked;
                    state.OwnerId = state.Pin.m_ownerID;
                }
            }
            catch
            {
                state.Pin = null;
            }

            return state;
        }

        internal static void FinishToggle(ToggleState state)
        {
            if (!Enabled || state.Pin == null || state.Pin.m_uiElement == null)
            {
                return;
            }

            // Punches only when the click changed the checked flag or the owner id. For example,
            // checked false before and true after animates; no change does nothing.
            if (state.Checked == state.Pin.m_checked && state.OwnerId == state.Pin.m_ownerID)
            {
                return;
            }

            MicroMotionSystem.Punch(state.Pin.m_uiElement, 0.92f, 1.09f, 0.18f);
        }

        internal static void AnimateIconFilter(Minimap minimap, Minimap.PinType type)
        {
            if (!Enabled || minimap == null || !Minimap.IsOpen())
            {
                return;
            }

            Image selection = GetSelectionImage(minimap, type);
            // Prefers the selection image's parent, falls back to the image itself, and is null
            // when the pin type has no selection image.
            Transform target = selection != null && selection.transform.parent != null ? selection.transform.parent : (selection != null ? selection.transform : null);
            if (target != null)
            {
                MicroMotionSystem.Punch(target, 0.95f, 1.055f, 0.16f);
            }
        }

        internal static void AnimateNameInput(Minimap minimap)
        {
            if (!Enabled || minimap == null || minimap.m_nameInput == null || !minimap.m_nameInput.gameObject.activeInHierarchy)
            {
                return;
            }

            MicroMotionSystem.Pop(minimap.m_nameInput.transform, 0.92f, 1.05f, 0.18f);
        }

        private static Image GetSelectionImage(Minimap minimap, Minimap.PinType type)
        {
            // Pin types not listed here have no selection image, so AnimateIconFilter does nothing
            // for them.
            switch (type)
            {
                case Minimap.PinType.Icon0: return minimap.m_selectedIcon0;
                case Minimap.PinType.Icon1: return minimap.m_selectedIcon1;
                case Minimap.PinType.Icon2: return minimap.m_selectedIcon2;
                case Minimap.PinType.Icon3: return minimap.m_selectedIcon3;
                case Minimap.PinType.Icon4: return minimap.m_selectedIcon4;
                case Minimap.PinType.Death: return minimap.m_selectedIconDeath;
                case Minimap.PinType.Boss: return minimap.m_selectedIconBoss;
                case Minimap.PinType.Ping: return minimap.m_selectedIconPing;
                default: return null;
            }
        }

        internal static void Shutdown()
        {
            // Only empties the pending list; pins already popping are not touched.
            Pending.Clear();
        }
    }

    [HarmonyPatch(typeof(Minimap), "AddPin")]
    internal static class SmoothUIMapPinAddPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Minimap __instance, bool save, long ownerID, Minimap.PinData __result)
        {
            // __result is the pin AddPin returned and is passed on with the call's save and
            // ownerID arguments.
            MapPinAnimationSystem.OnPinAdded(__instance, __result, save, ownerID);
        }
    }

    [HarmonyPatch(typeof(Minimap), "RemovePin", new Type[] { typeof(Minimap.PinData) })]
    internal static class SmoothUIMapPinRemovePatch
    {
        // A prefix, so the pin leaves the pending list before the game's RemovePin runs.
        [HarmonyPrefix]
        private static void Prefix(Minimap.PinData pin)
        {
            MapPinAnimationSystem.OnPinRemoved(pin);
        }
    }

    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    internal static class SmoothUIMapPinUpdatePatch
    {
        /// <summary>
        /// Runs after each UpdatePins call, which is when pending pins are retried.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix()
        {
            MapPinAnimationSystem.ProcessPending();
        }
    }

    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    internal static class SmoothUIMapPinTogglePatch
    {
        [HarmonyPrefix]
        private static void Prefix(Minimap __instance, out MapPinAnimationSystem.ToggleState __state)
        {
            // The out __state struct carries the pre-click snapshot to the postfix of the same
            // call.
            __state = MapPinAnimationSystem.CaptureToggle(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(MapPinAnimationSystem.ToggleState __state)
        {
            MapPinAnimationSystem.FinishToggle(__state);
        }
    }

    [HarmonyPatch(typeof(Minimap), "ToggleIconFilter")]
    internal static class SmoothUIMapFilterIconPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Minimap __instance, Minimap.PinType type)
        {
            MapPinAnimationSystem.AnimateIconFilter(__instance, type);
        }
    }

    [HarmonyPatch(typeof(Minimap), "ShowPinNameInput")]
    internal static class SmoothUIMapPinNamePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Minimap __instance)
        {
            MapPinAnimationSystem.AnimateNameInput(__instance);
        }
    }

    /// <summary>
    /// Reveals map and status elements while the configured activation key is held. The small map
    /// slides in and out, context panels fade; both can be restored to their original position and alpha.
    /// </summary>
    internal static class MapStatusVisibilitySystem
    {
        internal const float NewEffectRevealSeconds = 1.0f;
        internal const float EndingEffectRevealSeconds = 5.0f;
        internal const float MapSlideSeconds = 0.10f;
        internal const float EffectPanelFadeSeconds = 0.10f;
        internal const float ContextFadeSeconds = 0.20f;

        /// <summary>
        /// Only one driver is tracked; Register overwrites any earlier one.
        /// </summary>
        internal static SmoothUIMapStatusDriver Driver;

        internal static void Register(SmoothUIMapStatusDriver driver)
        {
            Driver = driver;
        }

        internal static void Unregister(SmoothUIMapStatusDriver driver)
        {
            // Cleared only if the caller is the current driver, so an older driver unregistering
            // late does not drop a newer one.
            if (Driver == driver)
            {
                Driver = null;
            }
        }

        internal static void Shutdown()
        {
            if (Driver != null)
            {
                // Positions and alpha are restored and the driver removed before the reference is
                // dropped. After that, nothing can reach the gates.
                Driver.RestoreEverything();
                UnityEngine.Object.Destroy(Driver);
            }
            Driver = null;
        }

        internal static bool ActivatorHeld
        {
            get
            {
                // True when either the master or the HUD toggle is on, a driver is registered, and
                // that driver reports the reveal as held.
                return (SolneDexPlugin.Enabled.Value || SolneDexPlugin.HudEnabled.Value) &&
                    Driver != null && Driver.IsRevealHeld();
            }
        }

        /// <summary>
        /// Uses Input.GetKey, so this is "held now", not "pressed this frame". The main key must be
        /// set and held and every modifier held; other keys being down does not matter. For Ctrl+M,
        /// both Ctrl and M must be held.
        /// </summary>
        internal static bool IsShortcutHeld(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None || !Input.GetKey(shortcut.MainKey))
            {
                return false;
            }

            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Input.GetKey(modifier))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Progress 1 means the small map sits at its captured base position; progress 0 moves it
        /// right by the slide distance.
        /// </summary>
        internal sealed class MinimapSlideGate
        {
            private readonly RectTransform _root;
            private readonly Vector2 _basePosition;
            private readonly float _slideDistance;
            private float _progress;
            private float _startProgress;
            private float _targetProgress;
            private float _elapsed;
            private bool _wanted;

            internal bool IsAlive
            {
                // False when the constructor returned early, or once the RectTransform is
                // destroyed, since Unity's equality makes destroyed objects compare to null.
                get { return _root != null; }
            }

            internal bool RevealComplete
            {
                // Uses a 0.999 threshold, so a value that is nearly done still counts as complete.
                get { return _wanted && _progress >= 0.999f; }
            }

            internal MinimapSlideGate(Minimap minimap, bool startHidden)
            {
                if (minimap == null || minimap.m_smallRoot == null)
                {
                    return;
                }

                _root = minimap.m_smallRoot.GetComponent<RectTransform>();
                if (_root == null)
                {
                    return;
                }

                _basePosition = _root.anchoredPosition;
                // Falls back to the map image width when the root's width is under 1. Slide
                // distance is width plus 80, at least 320: width 400 gives 480, width 200 gives
                // 320.
                float width = Mathf.Abs(_root.rect.width);
                if (width < 1f && minimap.m_mapImageSmall != null)
                {
                    width = Mathf.Abs(minimap.m_mapImageSmall.rectTransform.rect.width);
                }
                _slideDistance = Mathf.Max(320f, width + 80f);
                // startHidden sets progress 0 and wanted false, and Apply places the map off to
                // the side at once.
                _progress = startHidden ? 0f : 1f;
                _startProgress = _progress;
                _targetProgress = _progress;
                _elapsed = 0f;
                _wanted = !startHidden;
                Apply();
            }

            internal void Update(bool wanted, float dt)
            {
                if (!IsAlive)
                {
                    return;
                }

                float target = wanted ? 1f : 0f;
                // On a change of direction the tween restarts from the current progress with
                // elapsed reset, so a reversal mid-slide continues smoothly from where it is.
                if (_wanted != wanted || !Mathf.Approximately(_targetProgress, target))
                {
                    _wanted = wanted;
                    _startProgress = _progress;
                    _targetProgress = target;
                    _elapsed = 0f;
                }

                if (!Mathf.Approximately(_progress, _targetProgress))
                {
                    _elapsed += dt;
                    // Duration comes from MinimapMoveSeconds, floored to avoid dividing by zero.
                    // With 0.1 s and dt 0.05, normalized is 0.5; revealing from 0 gives sin(π/4) ≈
                    // 0.707 progress.
                    float normalized = Mathf.Clamp01(_elapsed / Mathf.Max(0.0001f, SolneDexPlugin.MinimapMoveSeconds.Value));
                    // Sine ease-out while revealing, sine ease-in while hiding.
                    float eased = wanted
                        ? Mathf.Sin(normalized * Mathf.PI * 0.5f)
                        : 1f - Mathf.Cos(normalized * Mathf.PI * 0.5f);
                    _progress = Mathf.Lerp(_startProgress, _targetProgress, eased);
                    if (normalized >= 1f)
                    {
                        // Snaps to the exact target when time runs out, so the Approximately check
                        // stops further updates.
                        _progress = _targetProgress;
                    }
                    Apply();
                }
            }

            internal void Restore()
            {
                if (!IsAlive)
                {
                    return;
                }
                // Shows the map fully at its base position at once, with no tween.
                _progress = 1f;
                _startProgress = 1f;
                _targetProgress = 1f;
                _elapsed = 0f;
                _wanted = true;
                Apply();
            }

            private void Apply()
            {
                if (!IsAlive)
                {
                    return;
                }
                // With a slide distance of 480 and progress 0.25, the map sits 360 units right of
                // its base position.
                float hiddenOffset = _slideDistance * (1f - Mathf.Clamp01(_progress));
                _root.anchoredPosition = _basePosition + Vector2.right * hiddenOffset;
            }
        }

        /// <summary>
        /// Fades a CanvasGroup between its captured base alpha and 0, turning the root on before a
        /// fade-in and off after a fade-out.
        /// </summary>
        internal sealed class ActivationFadeGate
        {
            private readonly GameObject _root;
            private readonly CanvasGroup _group;
            private readonly float _baseAlpha;
            private readonly bool _baseInteractable;
            private readonly bool _baseBlocksRaycasts;
            private float _alpha;

            internal bool IsAlive
            {
                get { return _root != null && _group != null; }
            }

            internal ActivationFadeGate(GameObject root)
            {
                _root = root;
                if (_root == null)
                {
                    return;
                }

                _group = _root.GetComponent<CanvasGroup>();
                if (_group == null)
                {
                    // Adds a CanvasGroup when missing; the added component stays on the object.
                    _group = _root.AddComponent<CanvasGroup>();
                }

                // Captured once here; later changes made elsewhere to these values are not picked
                // up.
                _baseAlpha = _group.alpha;
                _baseInteractable = _group.interactable;
                _baseBlocksRaycasts = _group.blocksRaycasts;
                // A root that is inactive in the hierarchy starts at alpha 0, so showing it fades
                // in instead of popping.
                _alpha = _root.activeInHierarchy ? _baseAlpha : 0f;
                Apply();
            }

            internal void Update(bool wanted, float dt)
            {
                if (!IsAlive)
                {
                    return;
                }

                if (wanted && !_root.activeSelf)
                {
                    // Activated first so the fade-in is visible from its first frame.
                    _root.SetActive(true);
                }

                // Already hidden and faded out: nothing to do.
                if (!wanted && !_root.activeSelf && _alpha <= 0.001f)
                {
                    return;
                }

                float target = wanted ? _baseAlpha : 0f;
                // A full fade takes ContextFadeSeconds whatever the base alpha is. Base 1 gives 5
                // per second, or 0.2 s; base 0 is floored to give 0.05 per second.
                float speed = Mathf.Max(0.01f, _baseAlpha) / ContextFadeSeconds;
                _alpha = Mathf.MoveTowards(_alpha, target, speed * dt);
                Apply();

                if (!wanted && _alpha <= 0.001f && _root.activeSelf)
                {
                    _root.SetActive(false);
                }
            }

            /// <summary>
            /// Resets alpha only; the root's active state is left as it is.
            /// </summary>
            internal void Restore()
            {
                if (!IsAlive)
                {
                    return;
                }
                _alpha = _baseAlpha;
                Apply();
            }

            private void Apply()
            {
                if (!IsAlive)
                {
                    return;
                }
                _group.alpha = _alpha;
                // Above 0.02 alpha, interactable and blocksRaycasts follow their captured values;
                // at or below it, both are off, so a nearly invisible panel takes no input.
                bool active = _alpha > 0.02f;
                _group.interactable = active && _baseInteractable;
                _group.blocksRaycasts = active && _baseBlocksRaycasts;
            }
        }
    }
}
