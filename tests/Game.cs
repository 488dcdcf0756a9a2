// The host's part for the tests: loads the plugin the way the loader does (once per run) and builds
// a fresh game world through the stand-ins for each test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using SolneDex;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolneDex.Tests
{
    [CollectionDefinition("Game", DisableParallelization = true)]
    public sealed class GameCollection { }

    // Other people's plugins, as the tests play their part.
    [BepInPlugin(Guid, "Legacy Dynamic Reticles", "1.0.0")]
    public sealed class LegacyReticlePlugin : BaseUnityPlugin
    {
        public const string Guid = "brenvik.valheim.dynamicreticle";
        public static void Postfix() { }
    }

    [BepInPlugin("shudnal.MyLittleUI", "My Little UI", "1.0.0")]
    public sealed class MyLittleUIPlugin : BaseUnityPlugin { }

    public static class Game
    {
        public const float Frame = 1f / 60f;
        public static SolneDexPlugin Plugin;
        public static string ConfigFile;
        public static string LoadLog;
        public static Player Player;
        public static Hud Hud;
        public static InventoryGui Gui;
        public static Minimap Map;
        static readonly List<GameObject> World = new List<GameObject>();
        static bool _started;

        // Starts the plugin with a config folder of its own, optionally holding a file written
        // before the start; a loaded plugin is destroyed first.
        public static void Load(string configText = null, string folder = null)
        {
            Unload();
            Paths.ConfigPath = folder ?? Path.Combine(Path.GetTempPath(), "solnedex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            ConfigFile = Path.Combine(Paths.ConfigPath, SolneDexPlugin.PluginGuid + ".cfg");
            if (configText != null) File.WriteAllText(ConfigFile, configText);
            TextWriter console = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            try
            {
                Plugin = new GameObject("BepInEx_Manager").AddComponent<SolneDexPlugin>();
                Chainloader.PluginInfos[SolneDexPlugin.PluginGuid] = new PluginInfo { Instance = Plugin };
            }
            finally { System.Console.SetOut(console); }
            LoadLog = log.ToString();
        }

        public static void Unload()
        {
            if (Plugin == null) return;
            UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
            Chainloader.PluginInfos.Remove(SolneDexPlugin.PluginGuid);
            Plugin = null;
        }

        // A fresh world for one test: the plugin loaded, settings at their defaults, no input
        // held, and a new local player, HUD, inventory and minimap.
        public static void NewWorld()
        {
            if (!_started)
            {
                _started = true;
                // The legacy plugin loads first, as a soft dependency, and patches the HUD.
                var legacy = new GameObject("Legacy").AddComponent<LegacyReticlePlugin>();
                Chainloader.PluginInfos[LegacyReticlePlugin.Guid] = new PluginInfo { Instance = legacy };
                new Harmony(LegacyReticlePlugin.Guid).Patch(AccessTools.Method(typeof(Hud), "UpdateCrosshair"),
                    postfix: new HarmonyMethod(typeof(LegacyReticlePlugin), nameof(LegacyReticlePlugin.Postfix)));
                var mlui = new GameObject("MyLittleUI").AddComponent<MyLittleUIPlugin>();
                Chainloader.PluginInfos["shudnal.MyLittleUI"] = new PluginInfo { Instance = mlui };
            }
            if (Plugin == null) Load();
            foreach (GameObject go in World)
                if (go != null) UnityEngine.Object.DestroyImmediate(go);
            World.Clear();
            MyLittleUI.InventoryPanel.weight = MyLittleUI.InventoryPanel.slots = null;
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode))) Input.SetKey(key, false);
            foreach (ConfigEntryBase entry in Entries().Values) entry.BoxedValue = entry.DefaultValue;
            Game.Step(Frame);
            ZInput.Initialize();
            ZInput.instance.m_inputMode = ZInput.InputMode.Mouse;
            Player = Create<Player>("Player");
            Player.m_localPlayer = Player;
            Map = Create<Minimap>("Minimap");
            Hud = Create<Hud>("Hud");
            Gui = Create<InventoryGui>("InventoryGui");
            Create<DamageText>("DamageText");
            Step(Frame);
        }

        // Adds a game object the next NewWorld clears.
        public static T Create<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            World.Add(go);
            return go.AddComponent<T>();
        }

        public static void Step(float seconds, float dt = Frame)
        {
            for (float t = 0f; t < seconds - 0.0001f; t += dt)
                EngineLoop.Step(dt);
        }

        public static Dictionary<ConfigDefinition, ConfigEntryBase> Entries()
            => (Dictionary<ConfigDefinition, ConfigEntryBase>)typeof(BepInEx.Configuration.ConfigFile)
                .GetProperty("Entries", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Plugin.Config);

        public static CanvasGroup Group(string path) => Hud.m_rootObject.transform.Find(path).GetComponent<CanvasGroup>();
    }
}

namespace MyLittleUI
{
    // The UI add-on's panel, which the plugin reads by reflection.
    public static class InventoryPanel
    {
        public static GameObject weight;
        public static GameObject slots;
    }
}
