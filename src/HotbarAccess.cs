/*
 * Reads hotbar internals through reflection and uses them to turn the queued-slot image into a
 * vertical fill that follows the local player's equip or unequip progress. HotbarAccess resolves
 * private fields once and caches them. Begin snapshots the hotkey bars and arms the system, and
 * each Tick then fills queued images in the open inventory grid and on the bars. Every image it
 * changes is recorded with its original settings. Any image not touched in the current Tick is put
 * back. RestoreAll undoes everything and disarms the system until the next Begin.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SolneDex
{
    internal static class HotbarAccess
    {
        /// <summary>
        /// Resolved once, when the type is first used. If the field cannot be found it stays null,
        /// and Elements then returns null for every bar.
        /// </summary>
        private static readonly FieldInfo ElementsField = AccessTools.Field(
            typeof(HotkeyBar), "m_elements");
        /// <summary>
        /// Resolved lazily from the runtime type of the first element passed in, then reused for
        /// every later element, so all elements are assumed to share that type.
        /// </summary>
        private static FieldInfo _queued;
        private static FieldInfo _equiped;

        /// <summary>
        /// Returns an unsorted snapshot of the active bars only; Begin stores it, so bars created
        /// afterwards are not seen until Begin runs again.
        /// </summary>
        internal static HotkeyBar[] Bars()
        {
            return Object.FindObjectsByType<HotkeyBar>(FindObjectsSortMode.None);
        }

        internal static IList Elements(HotkeyBar bar)
        {
            return bar != null ? ElementsField?.GetValue(bar) as IList : null;
        }

        internal static GameObject Queued(object element)
        {
            return Get(ref _queued, element, "m_queued");
        }

        internal static GameObject Equiped(object element)
        {
            return Get(ref _equiped, element, "m_equiped");
        }

        /// <summary>
        /// The ref parameter lets both cached fields share this lookup. A failed lookup leaves the
        /// field null, so the lookup is retried on the next call rather than cached as a failure.
        /// </summary>
        private static GameObject Get(ref FieldInfo field, object element,
            string name)
        {
            if (element == null) return null;
            if (field == null) field = AccessTools.Field(element.GetType(), name);
            return field?.GetValue(element) as GameObject;
        }
    }

    // Fills the queued slot image over the equipped one while the player's
    // equip or unequip action is in progress.
    internal static class EquipFillSystem
    {
        /// <summary>
        /// True from Begin until RestoreAll, including the frame where Tick finds nothing left to
        /// do.
        /// </summary>
        internal static bool Busy => _active;
        private static readonly FieldInfo GridElementsField =
            AccessTools.Field(typeof(InventoryGrid), "m_elements");
        /// <summary>
        /// An image is a key here exactly while its fill settings are overridden; the value holds
        /// what RestoreImage writes back.
        /// </summary>
        private static readonly Dictionary<Image, Original> Filled =
            new Dictionary<Image, Original>();
        /// <summary>
        /// Entries stored with false (inventory grid icons) are dropped on restore without being
        /// re-enabled.
        /// </summary>
        private static readonly Dictionary<Image, bool> HiddenEquip =
            new Dictionary<Image, bool>(); // true: re-enable the icon on restore
        /// <summary>
        /// Rebuilt on every Tick; any key in Filled or HiddenEquip that is missing from it at the
        /// end of the Tick gets released.
        /// </summary>
        private static readonly HashSet<Image> Touched = new HashSet<Image>();
        /// <summary>
        /// Scratch list, so that RestoreImage can remove dictionary entries without changing a
        /// collection that is being enumerated.
        /// </summary>
        private static readonly List<Image> Release = new List<Image>();
        private static HotkeyBar[] _bars = new HotkeyBar[0];
        private static bool _active;

        private static bool On
        {
            get
            {
                return SolneDexPlugin.Enabled.Value &&
                       SolneDexPlugin.EquipProgressFill.Value;
            }
        }

        /// <summary>
        /// Does nothing while the feature is switched off, so Tick stays idle too.
        /// </summary>
        internal static void Begin()
        {
            if (!On) return;
            _bars = HotbarAccess.Bars();
            _active = true;
            SmoothUIDriver.Wake();
        }

        internal static void Tick()
        {
            if (!_active) return;
            Player player = Player.m_localPlayer;
            // Switching the feature off or losing the player mid-action undoes every fill straight
            // away.
            if (!On || player == null) { RestoreAll(); return; }
            // Player's native action progress exposes the action and its progress.
            player.GetActionProgress(out string _, out float progress, out var data);
            // When no action is running, or the action is a reload, everything is restored and
            // _active drops to false, so filling resumes only after another Begin.
            if (data == null || data.m_type == Player.MinorActionData.ActionType.Reload)
            {
                RestoreAll();
                return;
            }

            Inventory inventory = player.GetInventory();
            Touched.Clear();
            InventoryGui gui = InventoryGui.instance;
            // Grid slots are processed only while the player inventory panel is actually shown.
            if (gui != null && gui.m_playerGrid != null &&
                gui.m_playerGrid.gameObject.activeInHierarchy)
            {
                var elements = GridElementsField?.GetValue(gui.m_playerGrid)
                    as List<InventoryElement>;
                if (elements != null)
                    foreach (InventoryElement element in elements)
                    {
                        // Only slots whose queued marker the game currently shows are turned into
                        // fills.
                        if (element == null || element.m_queued == null ||
                            !element.m_queued.enabled) continue;
                        ItemDrop.ItemData item = inventory.GetItemAt(
                            element.Position.x, element.Position.y);
                        Apply(element.m_queued, element.m_equiped, false, item, data, progress);
                    }
            }

            foreach (HotkeyBar bar in _bars)
            {
                if (bar == null || !bar.isActiveAndEnabled) continue;
                IList elements = HotbarAccess.Elements(bar);
                if (elements == null) continue;
                // Element i is paired with inventory cell (i, 0), so the bar's order is taken to
                // match the first inventory row.
                for (int i = 0; i < elements.Count; i++)
                {
                    GameObject queuedObj = HotbarAccess.Queued(elements[i]);
                    if (queuedObj == null || !queuedObj.activeInHierarchy) continue;
                    GameObject equipedObj = HotbarAccess.Equiped(elements[i]);
                    Apply(queuedObj.GetComponent<Image>(),
                        equipedObj != null ? equipedObj.GetComponent<Image>() : null,
                        true, inventory.GetItemAt(i, 0), data, progress);
                }
            }

            // Anything filled or hidden on an earlier Tick that was not reached now, for example a
            // slot whose queued marker went away, is restored here.
            Release.Clear();
            foreach (Image image in Filled.Keys)
                if (!Touched.Contains(image)) Release.Add(image);
            foreach (Image image in HiddenEquip.Keys)
                if (!Touched.Contains(image)) Release.Add(image);
            foreach (Image image in Release) RestoreImage(image);
        }

        /// <summary>
        /// Fill rule: the item being acted on follows the eased progress, rising for Equip and
        /// falling for Unequip; every other item shows full if equipped and empty if not. At
        /// progress 0.25, SmoothStep gives 0.25²×(3−2×0.25)=0.156, so the fill is 0.156 when
        /// equipping and 0.844 when unequipping.
        /// </summary>
        private static void Apply(Image queued, Image equiped, bool hotbar,
            ItemDrop.ItemData item, Player.MinorActionData data, float progress)
        {
            if (queued == null || item == null) return;
            bool equipped = item.m_equipped;
            // A smooth ease-in/out gives the fill a calmer start and stop.
            float eased = Mathf.SmoothStep(0f, 1f, progress);
            float fill = data.m_item == item
                ? (data.m_type == Player.MinorActionData.ActionType.Unequip
                    ? 1f - eased : eased)
                : equipped ? 1f : 0f;

            // Only the first sighting is recorded, so later ticks never overwrite the original
            // with already-filled values.
            if (!Filled.ContainsKey(queued))
                Filled.Add(queued, new Original
                {
                    Type = queued.type, Method = queued.fillMethod,
                    Origin = queued.fillOrigin, Amount = queued.fillAmount
                });
            queued.type = Image.Type.Filled;
            queued.fillMethod = Image.FillMethod.Vertical;
            // For a vertical fill, origin 0 is the bottom, so the image grows upwards.
            queued.fillOrigin = 0;
            queued.fillAmount = fill;
            Touched.Add(queued);

            // Equipped items hide their equipped marker while the fill is shown, and the marker is
            // tracked so that it can come back.
            if (equipped && equiped != null)
            {
                if (!HiddenEquip.ContainsKey(equiped)) HiddenEquip.Add(equiped, hotbar);
                equiped.enabled = false;
                Touched.Add(equiped);
            }
        }

        /// <summary>
        /// Images destroyed in the meantime still have their entries removed; only the property
        /// writes are skipped.
        /// </summary>
        private static void RestoreImage(Image image)
        {
            if (Filled.TryGetValue(image, out Original original))
            {
                if (image != null)
                {
                    image.type = original.Type;
                    image.fillMethod = original.Method;
                    image.fillOrigin = original.Origin;
                    image.fillAmount = original.Amount;
                }
                Filled.Remove(image);
            }
            if (HiddenEquip.TryGetValue(image, out bool hotbar))
            {
                if (hotbar && image != null) image.enabled = true;
                HiddenEquip.Remove(image);
            }
        }

        /// <summary>
        /// The keys are copied before any restore runs, because RestoreImage removes entries from
        /// both dictionaries.
        /// </summary>
        internal static void RestoreAll()
        {
            Release.Clear();
            Release.AddRange(Filled.Keys);
            Release.AddRange(HiddenEquip.Keys);
            foreach (Image image in Release) RestoreImage(image);
            Release.Clear();
            Touched.Clear();
            _active = false;
        }

        private sealed class Original
        {
            internal Image.Type Type;
            internal Image.FillMethod Method;
            internal int Origin;
            internal float Amount;
        }
    }
}
