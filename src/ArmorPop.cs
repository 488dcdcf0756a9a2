/*
 * Pops the inventory armor display when EquipChanged receives an item with armor above zero,
 * unless animations are off or the local player spawned less than two seconds ago.
 */
using HarmonyLib;
using UnityEngine;

namespace SolneDex;

internal static class ArmorPop
{
    internal static float SpawnTime = -100f;
    private const float SpawnQuiet = 2f;

    internal static void EquipChanged(ItemDrop.ItemData item)
    {
        // SpawnTime starts at -100, so before any spawn there is no quiet window; after a spawn at
        // t=50, a call at t=51 returns because 1 < 2.
        if (item == null || item.m_shared.m_armor <= 0f || !SolneDexPlugin.Enabled.Value || !SolneDexPlugin.ItemAnimations.Value || Time.unscaledTime - SpawnTime < SpawnQuiet)
            return;
        var inventory = InventoryGui.instance;
        if (inventory != null && inventory.m_armor != null)
            UiMotion.Pop(inventory.m_armor.transform, 1f, 1.15f, 0.2f);
    }
}

[HarmonyPatch(typeof(Player), "OnSpawned")]
internal static class SmoothUISpawnPatch
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer)
            ArmorPop.SpawnTime = Time.unscaledTime;
    }
}
