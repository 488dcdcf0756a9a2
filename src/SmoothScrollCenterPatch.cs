/*
 * Turns ScrollRectEnsureVisible.CenterOnItem into a glide: Begin places content at the pending
 * scroll target before the method runs, and End takes its result as the new target and restores
 * the visible position.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SolneDex
{
    [HarmonyPatch(typeof(ScrollRectEnsureVisible), nameof(ScrollRectEnsureVisible.CenterOnItem))]
    internal static class SmoothScrollCenterPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ScrollRectEnsureVisible __instance, out SmoothScrollSystem.Capture __state)
        {
            __state = SmoothScrollSystem.Begin(__instance.GetComponent<ScrollRect>());
        }

        [HarmonyPostfix]
        private static void Postfix(SmoothScrollSystem.Capture __state)
        {
            SmoothScrollSystem.End(__state);
        }
    }
}
