/*
 * Harmony patches hook the game's player and HUD code. A postfix on eating tells
 * HudVisibilityReworkSystem about meals that succeeded. A prefix hands the status-effect list to
 * that system before the HUD update uses it. Three postfixes set the stamina, eitr and adrenaline
 * animators' "Visible" flag when the plugin and the matching dynamic option are enabled.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SolneDex;

[HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
internal static class SmoothUIFoodRecentRevealPatch
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance, bool __result)
    {
        // __result is EatFood's return value, so the system is notified only when eating
        // succeeded.
        if (__result) HudVisibilityReworkSystem.NotifyFoodEaten(__instance);
    }
}

[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateStatusEffects))]
[HarmonyBefore("shudnal.MyLittleUI")]
internal static class SmoothUIStatusEffectFilterPatch
{
    /// <summary>
    /// Together with HarmonyBefore, high priority makes this prefix run ahead of the named mod's
    /// patches on the same method.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.High)]
    private static void Prefix(List<StatusEffect> statusEffects)
    {
        HudVisibilityReworkSystem.FilterPermanentEquipmentEffects(statusEffects);
    }
}

[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateStamina))]
internal static class SmoothUIStaminaFadePatch
{
    [HarmonyPostfix]
    private static void Postfix(Hud __instance)
    {
        if (!SolneDexPlugin.Enabled.Value) return;
        if (!SolneDexPlugin.DynamicStamina.Value) return;
        if (__instance == null || __instance.m_staminaAnimator == null) return;
        // As a postfix, this runs after the game's own stamina update and overrides the visibility
        // it set.
        __instance.m_staminaAnimator.SetBool("Visible", true);
    }
}

[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateEitr))]
internal static class SmoothUIEitrFadePatch
{
    [HarmonyPostfix]
    private static void Postfix(Hud __instance)
    {
        if (!SolneDexPlugin.Enabled.Value) return;
        if (!SolneDexPlugin.DynamicEitr.Value) return;
        if (__instance == null || __instance.m_eitrAnimator == null) return;
        // Same pattern as stamina, gated by the eitr option.
        __instance.m_eitrAnimator.SetBool("Visible", true);
    }
}

[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateAdrenaline))]
internal static class SmoothUIAdrenalineFadePatch
{
    [HarmonyPostfix]
    private static void Postfix(Hud __instance)
    {
        if (!SolneDexPlugin.Enabled.Value) return;
        if (!SolneDexPlugin.DynamicAdrenaline.Value) return;
        if (__instance == null || __instance.m_adrenalineAnimator == null) return;
        // Same pattern again, gated by the adrenaline option.
        __instance.m_adrenalineAnimator.SetBool("Visible", true);
    }
}
