/*
 * Plays PanelMotionSystem.Open on a tab's page when TabHandler.SetActiveTab switches to a
 * different tab. The prefix reads the private m_selected before the call so the postfix can skip
 * re-selecting the current tab; out-of-range indices, missing pages and pages that are themselves
 * Selectable are skipped.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SolneDex
{
    // Native tab changes happen in SetActiveTab. Tabs inside the build menu are left unanimated.
    [HarmonyPatch(typeof(TabHandler), nameof(TabHandler.SetActiveTab), new[] { typeof(int), typeof(bool), typeof(bool) })]
    internal static class SmoothUIPanelTabPatch
    {
        private static readonly FieldInfo SelectedField = AccessTools.Field(typeof(TabHandler), "m_selected");

        [HarmonyPrefix]
        private static void Prefix(TabHandler __instance, out int __state)
        {
            // If the field cannot be found, -1 makes any valid index count as a change.
            __state = SelectedField != null ? (int)SelectedField.GetValue(__instance) : -1;
        }

        [HarmonyPostfix]
        private static void Postfix(TabHandler __instance, int index, int __state)
        {
            if (index == __state) return;
            if (index < 0 || index >= __instance.m_tabs.Count) return;
            RectTransform page = __instance.m_tabs[index].m_page;
            if (page == null || page.GetComponent<Selectable>() != null || __instance.GetComponentInParent<BuildUi>() != null) return;
            PanelMotionSystem.Open(page, 0.98f);
        }
    }
}
