/*
 * Harmony postfix on Hud.Awake that adds the reticle component and the visibility driver, skipping
 * any already present, and hands the driver its Hud through Initialize.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SolneDex
{
    // Attaches the reticle and HUD visibility components once per Hud instance.
    [HarmonyPatch(typeof(Hud), "Awake")]
    internal static class SmoothUIHudAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Hud __instance)
        {
            // A Hud reached again keeps its existing components.
            if (__instance == null) return;
            if (__instance.GetComponent<DynamicReticleSystem>() == null)
                __instance.gameObject.AddComponent<DynamicReticleSystem>();
            if (__instance.GetComponent<SmoothUIHudVisibilityReworkDriver>() == null)
                __instance.gameObject.AddComponent<SmoothUIHudVisibilityReworkDriver>()
                    .Initialize(__instance);
        }
    }
}
