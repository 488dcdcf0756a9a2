/*
 * Hides the frames of empty crafting requirement slots, and hides the station level box when its
 * icon is inactive, both only while On holds. An InventoryGui Awake postfix attaches a
 * MaterialSlotWatcher to each requirement slot that has an Image, a MaterialPartWatcher to each
 * child present at that time, and a LevelIconWatcher to the station icon. Children turning on or
 * off call back into their slot's Apply, so a frame follows its content without polling. Show and
 * Refresh re-apply every watcher so a changed option takes effect.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SolneDex
{
    // Hides the frame of each recipe requirement slot that has nothing to show.
    internal static class EmptyMaterialSlots
    {
        /// <summary>
        /// Requires both the master switch and the HideEmptyMaterialSlots option.
        /// </summary>
        internal static bool On
        {
            get
            {
                return SolneDexPlugin.Enabled.Value &&
                    SolneDexPlugin.HideEmptyMaterialSlots.Value;
            }
        }

        // Re-applies every slot and station level watcher under the inventory panel.
        internal static void Refresh()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null)
                return;

            MaterialSlotWatcher[] slots = gui.GetComponentsInChildren<MaterialSlotWatcher>(true);
            for (int i = 0; i < slots.Length; i++)
                slots[i].Apply();

            LevelIconWatcher[] blocks = gui.GetComponentsInChildren<LevelIconWatcher>(true);
            for (int i = 0; i < blocks.Length; i++)
                blocks[i].Apply();
        }

        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        private static class InventoryGuiAwake
        {
            private static void Postfix(InventoryGui __instance)
            {
                CraftingMotion.ResetShown();
                if (__instance.m_recipeRequirementList != null)
                {
                    foreach (GameObject obj in __instance.m_recipeRequirementList)
                    {
                        Image frame = obj != null ? obj.GetComponent<Image>() : null;
                        // Skips slots without an Image and slots that already have a watcher, so a
                        // repeated Awake does not stack watchers.
                        if (frame == null || obj.GetComponent<MaterialSlotWatcher>() != null)
                            continue;

                        MaterialSlotWatcher watcher = obj.AddComponent<MaterialSlotWatcher>();
                        watcher.Frame = frame;
                        // Only children present now get part watchers; children added later reach
                        // the slot through OnTransformChildrenChanged.
                        foreach (Transform child in obj.transform)
                            child.gameObject.AddComponent<MaterialPartWatcher>().Slot = watcher;
                        watcher.Apply();
                    }
                }

                Image stationIcon = __instance.m_minStationLevelIcon;
                Transform stationBox = stationIcon != null ? stationIcon.transform.parent : null;
                // Acts only when the icon's parent is named "level"; a CanvasGroup is added if
                // missing so the whole box can be hidden through alpha.
                if (stationBox != null && stationBox.name == "level" &&
                    stationIcon.GetComponent<LevelIconWatcher>() == null)
                {
                    CanvasGroup group = stationBox.GetComponent<CanvasGroup>();
                    if (group == null)
                        group = stationBox.gameObject.AddComponent<CanvasGroup>();
                    LevelIconWatcher watcher = stationIcon.gameObject.AddComponent<LevelIconWatcher>();
                    watcher.Box = group;
                    watcher.Apply();
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        private static class InventoryGuiShow
        {
            private static void Postfix()
            {
                Refresh();
            }
        }

    }

    internal sealed class MaterialSlotWatcher : MonoBehaviour
    {
        internal Image Frame;
        /// <summary>
        /// Lets Apply re-enable only a frame this watcher disabled, leaving frames disabled for
        /// other reasons as they are.
        /// </summary>
        private bool _hidFrame;

        // A slot is empty when none of its parts are active.
        internal bool Empty
        {
            get
            {
                foreach (Transform child in transform)
                {
                    if (child.gameObject.activeSelf)
                        return false;
                }
                return true;
            }
        }

        internal void Apply()
        {
            if (Frame == null)
                return;

            bool visible = !EmptyMaterialSlots.On || !Empty;
            if (!visible && Frame.enabled)
            {
                Frame.enabled = false;
                _hidFrame = true;
            }
            else if (visible && _hidFrame)
            {
                Frame.enabled = true;
                _hidFrame = false;
            }
        }

        private void OnTransformChildrenChanged()
        {
            Apply();
        }
    }

    internal sealed class MaterialPartWatcher : MonoBehaviour
    {
        internal MaterialSlotWatcher Slot;

        private void OnEnable()
        {
            if (Slot != null)
                Slot.Apply();
        }

        private void OnDisable()
        {
            if (Slot != null)
                Slot.Apply();
        }
    }

    internal sealed class LevelIconWatcher : MonoBehaviour
    {
        internal CanvasGroup Box;

        /// <summary>
        /// Hides the box with zero alpha and no raycasts rather than deactivating it, so it stays
        /// active; any UiMotion on the box is cancelled first.
        /// </summary>
        internal void Apply()
        {
            if (Box == null)
                return;

            bool visible = gameObject.activeSelf || !EmptyMaterialSlots.On;
            if (!visible)
                UiMotion.Cancel(Box.transform);
            Box.alpha = visible ? 1f : 0f;
            Box.blocksRaycasts = visible;
        }

        private void OnEnable()
        {
            Apply();
        }

        private void OnDisable()
        {
            Apply();
        }
    }
}
