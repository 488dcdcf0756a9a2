using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SolneDex
{
    // Pop-in motion for the vanilla crafting and upgrade panels: the visible
    // recipe rows enter as a staggered wave, detail parts whose content changed
    // slide in, and tab labels pop. Everything runs through UiMotion.
    internal static class CraftingMotion
    {
        /// <summary>
        /// Stagger caps: a row starts at min(0.3, index * 0.025) s, so from the 12th visible row on
        /// every row starts together at 0.3 s. Details cap at 0.25 s, which is reached at index 10.
        /// </summary>
        private const float DetailStep = 0.025f;
        private const float DetailDuration = 0.2f;
        private const float RowStep = 0.025f;
        private const float RowDuration = 0.22f;
        private const float MaxRowDelay = 0.3f;
        /// <summary>
        /// These reflected members may resolve to null. Every use goes through ?., so a missing
        /// member turns the motion into a no-op instead of throwing.
        /// </summary>
        private static readonly FieldInfo SelectedField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        private static readonly FieldInfo RecipesField = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly Vector3 DetailFrom = new Vector3(14f, 0f, 0f);
        private static readonly Vector3 RowFrom = new Vector3(-16f, 0f, 0f);
        private static readonly Type PairType = AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair");
        private static readonly PropertyInfo RecipeProp = AccessTools.Property(PairType, "Recipe");
        private static readonly PropertyInfo ItemProp = AccessTools.Property(PairType, "ItemData");
        private static readonly PropertyInfo RowProp = AccessTools.Property(PairType, "InterfaceElement");
        /// <summary>
        /// Shared scratch buffer for GetWorldCorners. Overlaps reads the row's values out before it
        /// reuses the buffer for the viewport.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Starts empty, so the first non-empty station level after a reset pops.
        /// </summary>
        private static string _lastLevel = "";
        /// <summary>
        /// The tab prefixes arm this and the first UpdateRecipeList postfix after them consumes it.
        /// </summary>
        internal static bool ListPending;
        // Last shown detail parts mapped to their content, so a recipe change only
        // slides what really changed.
        private static readonly Dictionary<Transform, string> Shown = new Dictionary<Transform, string>();
        /// <summary>
        /// Reused lists. GetComponentsInChildren clears them before filling, so no stale entries
        /// carry over between signatures.
        /// </summary>
        private static readonly List<TMP_Text> Texts = new List<TMP_Text>(8);
        private static readonly List<Image> Images = new List<Image>(8);
        private static readonly StringBuilder Sig = new StringBuilder(256);

        internal static bool On => SolneDexPlugin.Enabled.Value && SolneDexPlugin.CraftingAnimations.Value;

        // The selected recipe pair; callers compare it around the setter with
        // SameRecipe.
        internal static object Selected(InventoryGui gui) => SelectedField?.GetValue(gui);

        // The list row that belongs to a recipe pair.
        private static GameObject RowOf(object pair) => pair == null ? null : RowProp?.GetValue(pair) as GameObject;

        /// <summary>
        /// Two nulls count as the same and one null as different. Otherwise Recipe and ItemData
        /// must both be the same object; the values come back as object, so == compares references.
        /// </summary>
        internal static bool SameRecipe(object a, object b)
        {
            if (a == null || b == null)
                return a == b;
            return RecipeProp?.GetValue(a) == RecipeProp?.GetValue(b)
                   && ItemProp?.GetValue(a) == ItemProp?.GetValue(b);
        }

        // Pops in the recipes that are visible right now, staggered so the list
        // reads as one wave.
        internal static void PlayList(InventoryGui gui)
        {
            // Nothing plays unless the list root is active in the hierarchy.
            if (!On || gui == null || gui.m_recipeListRoot == null ||
                !gui.m_recipeListRoot.gameObject.activeInHierarchy)
                return;
            if (!(RecipesField?.GetValue(gui) is IList recipes))
                return;
            // Rows may just have been created; forcing layout gives them their real positions
            // before the viewport test.
            LayoutRebuilder.ForceRebuildLayoutImmediate(gui.m_recipeListRoot);
            var rows = new List<Component>(recipes.Count);
            foreach (var data in recipes)
            {
                var row = RowOf(data);
                if (row != null)
                    rows.Add(row.transform);
            }
            // The vanilla list scrolls, so only rows inside the viewport pop and
            // get a stagger index; the rest stay where they are.
            var scroll = gui.m_recipeListRoot.GetComponentInParent<ScrollRect>();
            // With no ScrollRect every active row pops; with no viewport the ScrollRect's own rect
            // stands in.
            var viewport = scroll == null
                ? null
                : scroll.viewport != null ? scroll.viewport : scroll.transform as RectTransform;
            var index = 0;
            foreach (var row in rows)
            {
                // Inactive rows and rows outside the view take no stagger index, so the wave
                // starts at the first visible row.
                if (!row.gameObject.activeInHierarchy)
                    continue;
                if (viewport == null || Overlaps(row.transform as RectTransform, viewport))
                {
                    UiMotion.Enter(row.transform, Mathf.Min(MaxRowDelay, index * RowStep), RowDuration, RowFrom);
                    index++;
                }
            }
        }

        /// <summary>
        /// Tests vertical overlap only. World corners come as bottom-left, top-left, top-right,
        /// bottom-right, so [0].y is the bottom and [1].y the top. A row that only touches the edge
        /// does not count.
        /// </summary>
        private static bool Overlaps(RectTransform row, RectTransform viewport)
        {
            if (row == null)
                return false;
            row.GetWorldCorners(Corners);
            var minY = Corners[0].y;
            var maxY = Corners[1].y;
            viewport.GetWorldCorners(Corners);
            return maxY > Corners[0].y && minY < Corners[1].y;
        }

        /// <summary>
        /// Narrows the global Button patches down to siblings of the craft tab. The vanilla craft
        /// and upgrade tabs are left out because their own patches already pop them. The list plays
        /// at once instead of waiting for a rebuild.
        /// </summary>
        internal static void ExtraTabPressed(Button button)
        {
            var gui = InventoryGui.instance;
            if (!On || gui == null || button == null || gui.m_tabCraft == null || button == gui.m_tabCraft ||
                button == gui.m_tabUpgrade || button.transform.parent != gui.m_tabCraft.transform.parent)
                return;
            TabPressed(button);
            PlayList(gui);
        }

        internal static void TabPressed(Button tab)
        {
            if (!On || tab == null)
                return;
            var label = tab.GetComponentInChildren<TMP_Text>();
            if (label != null)
                UiMotion.Pop(label.transform, 0.85f, 1.12f, RowDuration);
        }

        // Detail pops next frame (the setter returns before anything is laid out);
        // picking a row also pops that row's icon and welcomes the new highlight.
        internal static void RecipeChanged(InventoryGui gui)
        {
            if (On)
                UiMotion.NextFrame(() => PlayRecipe(gui, true));
        }

        // Slides in the detail parts whose content changed; a picked recipe also
        // pops its row's icon and highlight.
        private static void PlayRecipe(InventoryGui gui, bool picked)
        {
            var selected = gui != null ? Selected(gui) : null;
            if (selected == null)
                return;
            // Only a pick pops the row. The post-craft replay passes false and touches only the
            // details.
            var row = picked ? RowOf(selected) : null;
            if (row != null)
            {
                var icon = row.transform.Find("icon");
                if (icon != null)
                    UiMotion.Pop(icon, 1f, 1.14f, DetailDuration);
                var highlight = row.transform.Find("selected");
                if (highlight != null)
                    UiMotion.Enter(highlight, 0f, DetailDuration);
            }
            // Changed parts cascade in order; unchanged ones hold still.
            var index = 0;
            // Call order is cascade order; each changed part takes the next stagger slot.
            Detail(gui.m_recipeIcon, ref index);
            Detail(gui.m_recipeName, ref index);
            Detail(gui.m_itemCraftType, ref index);
            Detail(gui.m_upgradeItemIcon, ref index);
            Detail(gui.m_upgradeItemName, ref index);
            Detail(gui.m_recipeDecription, ref index);
            Detail(gui.m_qualityPanel, ref index);
            Detail(gui.m_variantButton, ref index);
            // The required station level text pops only when it changes to a new,
            // non-empty value.
            var levelIcon = gui.m_minStationLevelIcon;
            var levelText = gui.m_minStationLevelText;
            if (levelIcon != null && levelText != null)
            {
                // A hidden station icon counts as no level, so hiding and then showing the same
                // level pops it again.
                var level = levelIcon.gameObject.activeInHierarchy ? levelText.text : "";
                if (level != _lastLevel && level.Length > 0)
                    UiMotion.Pop(levelText.transform, 0.6f, 1.25f, 0.28f);
                _lastLevel = level;
            }
            // Requirement slots cascade after the fixed parts, in list order.
            foreach (var req in gui.m_recipeRequirementList)
            {
                var watcher = req != null ? req.GetComponent<MaterialSlotWatcher>() : null;
                if (watcher != null && watcher.Empty)
                {
                    // A fresh row must not inherit last recipe's signature, or one
                    // that reuses the same resource would be frozen at its pop pose.
                    Shown.Remove(req.transform);
                    continue;
                }
                Detail(req, ref index);
            }
        }

        // Drops every recorded signature and the last station level, so the next
        // refresh pops every part again.
        internal static void ResetShown()
        {
            Shown.Clear();
            _lastLevel = "";
        }

        // A part's content for pop dedup: visible text and sprite identity.
        private static string Signature(Transform t)
        {
            // Only active children count. Texts and sprite instance IDs are joined with '|', and a
            // missing sprite adds 0. Texts "Wood" and "2" with sprite id 1234 give "Wood|2|1234|".
            Sig.Length = 0;
            t.GetComponentsInChildren(false, Texts);
            foreach (var text in Texts)
                Sig.Append(text.text).Append('|');
            t.GetComponentsInChildren(false, Images);
            foreach (var image in Images)
                Sig.Append(image.sprite != null ? image.sprite.GetInstanceID() : 0).Append('|');
            return Sig.ToString();
        }

        /// <summary>
        /// Takes a GameObject or any Component. An inactive part forgets its signature, so it
        /// slides in again once shown. The index advances only for parts that actually move,
        /// leaving no gaps in the cascade.
        /// </summary>
        private static void Detail(UnityEngine.Object part, ref int index)
        {
            var t = part is GameObject go ? go.transform : (part as Component)?.transform;
            if (t == null)
                return;
            if (!t.gameObject.activeInHierarchy)
            {
                Shown.Remove(t);
                return;
            }
            var sig = Signature(t);
            if (Shown.TryGetValue(t, out var prev) && prev == sig)
                return;
            Shown[t] = sig;
            UiMotion.Enter(t, Mathf.Min(0.25f, index * DetailStep), DetailDuration, DetailFrom);
            index++;
        }

        // An upgrade keeps the same selection, so no change cascade fires. Wait a
        // frame for the details to refresh and replay the parts that changed.
        internal static void Crafted(InventoryGui gui)
        {
            // Crafts outside the upgrade tab replay nothing.
            if (!On || gui == null || !gui.InUpradeTab())
                return;
            UiMotion.NextFrame(() => PlayRecipe(gui, false));
        }
    }

    // Plays the detail cascade only when the selected recipe actually changed.
    [HarmonyPatch(typeof(InventoryGui), "SetRecipe")]
    internal static class SmoothUICraftSelectPatch
    {
        [HarmonyPrefix]
        private static void Prefix(InventoryGui __instance, out object __state)
        {
            // Captured before the original runs, so the postfix can tell whether the setter
            // changed the selection.
            __state = CraftingMotion.Selected(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(InventoryGui __instance, object __state)
        {
            if (!CraftingMotion.SameRecipe(__state, CraftingMotion.Selected(__instance)))
                CraftingMotion.RecipeChanged(__instance);
        }
    }

    // Once the inventory opens, pop the recipe list in on the next frame.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class SmoothUICraftListShowPatch
    {
        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance)
        {
            if (CraftingMotion.On)
                UiMotion.NextFrame(() => CraftingMotion.PlayList(__instance));
        }
    }

    // A tab click arms the list pop for the next recipe-list rebuild and pops
    // the tab's label.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabCraftPressed))]
    internal static class SmoothUICraftListCraftTabPatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            // Armed in the prefix, so a rebuild run from inside the tab handler itself is already
            // caught.
            CraftingMotion.ListPending = true;
        }

        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance)
        {
            CraftingMotion.TabPressed(__instance.m_tabCraft);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabUpgradePressed))]
    internal static class SmoothUICraftListUpgradeTabPatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            CraftingMotion.ListPending = true;
        }

        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance)
        {
            CraftingMotion.TabPressed(__instance.m_tabUpgrade);
        }
    }

    // Pops the list on the first rebuild after a tab switch only, so ordinary
    // inventory traffic can't pop rows. Runs last so other patches' changes to
    // the rows are already in place.
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    internal static class SmoothUICraftListRebuildPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(InventoryGui __instance)
        {
            // The flag clears before playing, so one tab switch pops the list at most once.
            if (!CraftingMotion.ListPending)
                return;
            CraftingMotion.ListPending = false;
            CraftingMotion.PlayList(__instance);
        }
    }

    // Same-recipe crafts and upgrades reselect nothing, so announce them from the
    // one place they are known. The flag keeps other Player.ConsumeResources
    // callers out: only a craft that really used resources replays the details.
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class SmoothUICraftPatch
    {
        /// <summary>
        /// InCraft brackets the original call; Consumed records that ConsumeResources ran inside
        /// it.
        /// </summary>
        internal static bool InCraft;
        internal static bool Consumed;

        [HarmonyPrefix]
        private static void Prefix()
        {
            InCraft = true;
            Consumed = false;
        }

        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance)
        {
            if (Consumed)
                CraftingMotion.Crafted(__instance);
        }

        /// <summary>
        /// A finalizer runs even when DoCrafting throws, while the postfix is then skipped. So a
        /// failed craft never leaves InCraft set for later ConsumeResources calls.
        /// </summary>
        [HarmonyFinalizer]
        private static void Finalizer()
        {
            InCraft = false;
            Consumed = false;
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    internal static class SmoothUICraftConsumePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Calls outside DoCrafting leave the flag alone.
            if (SmoothUICraftPatch.InCraft)
                SmoothUICraftPatch.Consumed = true;
        }
    }

    // Other mods may add extra tab buttons next to craft and upgrade; recognise
    // their clicks and submits too.
    [HarmonyPatch(typeof(Button), nameof(Button.OnPointerClick))]
    internal static class SmoothUICraftExtraTabClickPatch
    {
        /// <summary>
        /// Runs for every Button in the game; ExtraTabPressed does the filtering.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Button __instance)
        {
            CraftingMotion.ExtraTabPressed(__instance);
        }
    }

    [HarmonyPatch(typeof(Button), nameof(Button.OnSubmit))]
    internal static class SmoothUICraftExtraTabSubmitPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Button __instance)
        {
            CraftingMotion.ExtraTabPressed(__instance);
        }
    }
}
