/*
 * After each InventoryGrid.UpdateGamepad call, refreshes that grid's gamepad-selected slot
 * animation.
 */
using HarmonyLib;
using UnityEngine.UI;

namespace SolneDex
{
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
    internal static class SmoothUISlotGamepadPatch
    {
        [HarmonyPostfix]
        private static void Postfix(InventoryGrid __instance)
        {
            SlotAnimationSystem.UpdateGamepadSelection(__instance);
        }
    }
}
