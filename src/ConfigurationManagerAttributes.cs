using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Input = UnityEngine.Input;

namespace SolneDex
{
    // Configuration Manager collects settings by convention.
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Nullable fields left unset keep the manager's default for that property.
        /// </summary>
        public bool? Browsable;
        public string DispName;
        public int? Order;
        public string Category;
    }
}
