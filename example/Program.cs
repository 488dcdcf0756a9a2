// The start: plays the loader's and the game's part through the stand-ins, loads the plugin and
// shows what it does to the HUD while the activator key is held.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using SolneDex;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
var plugin = new GameObject("BepInEx_Manager").AddComponent<SolneDexPlugin>();
Chainloader.PluginInfos[SolneDexPlugin.PluginGuid] = new PluginInfo { Instance = plugin };

ZInput.Initialize();
Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
new GameObject("Minimap").AddComponent<Minimap>();
var hud = new GameObject("Hud").AddComponent<Hud>();
new GameObject("InventoryGui").AddComponent<InventoryGui>();
var hotbar = hud.m_rootObject.transform.Find("HotKeyBar").GetComponent<CanvasGroup>();
var minimap = (RectTransform)Minimap.instance.m_smallRoot.transform;

void Run(string what, float seconds)
{
    for (int i = 0; i < seconds * 60f; i++) EngineLoop.Step(1f / 60f);
    System.Console.WriteLine($"{what,-28} hotbar alpha {hotbar.alpha:0.00}  minimap x {minimap.anchoredPosition.x:0}");
}

Run("Idle:", 1f);
Input.SetKey(KeyCode.BackQuote, true);
Run("Holding the activator key:", 1f);
Input.SetKey(KeyCode.BackQuote, false);
Run("Released:", 2f);
Object.Destroy(plugin.gameObject);
Run("Plugin unloaded:", 0.1f);
