/*
 * Loads a Valheim UI-animation plugin under BepInEx: it binds every setting, carries values from
 * superseded keys into their replacement settings, and applies the Harmony patches defined in its
 * own assembly. Settings live in static ConfigEntry fields, so the animation and visibility
 * systems read them directly once Awake has bound them. Awake must bind configuration before
 * attaching change handlers and before patching, and OnDestroy asks each system to restore what it
 * changed before removing the patches. The class also holds small shared timing helpers (a capped
 * frame delta, exponential damping and easing curves) used for frame-rate-independent motion.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SolneDex
{
    /// <summary>
    /// Entry plugin class. The soft dependencies do not require those plugins, but if they are
    /// installed BepInEx loads them first. That ordering is what lets Awake find the reticle plugin
    /// listed as a dependency in Chainloader.PluginInfos and remove patches it has already applied.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("shudnal.MyLittleUI", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuExtendedPlayerInventory", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.equipmentandquickslots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("shudnal.ExtraSlots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("brenvik.valheim.dynamicreticle", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class SolneDexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as the BepInEx plugin id, the config file name and the Harmony id used by
        /// UnpatchAll. Changing it orphans existing settings.
        /// </summary>
        public const string PluginGuid = "nordel.valheim.smoothui";
        /// <summary>
        /// Shown in the load message at the end of Awake.
        /// </summary>
        public const string PluginName = "Nordel's Smooth UI";
        public const string PluginVersion = "0.6.12";

        /// <summary>
        /// Shared static settings that other systems read without a reference to the plugin
        /// instance. Each entry is null until it is bound during Awake, so code that runs earlier
        /// must not read .Value.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, HudEnabled, HideDamageNumbers, HotbarCycle, DynamicAzuQuickbar, FoodReplaceable, ForsakenOnUse, ResourceFading, ResourceActivator;
        internal static ConfigEntry<string> HealthThresholdChoice;
        internal static ConfigEntry<ActivatorBehaviorMode> ActivatorBehavior;
        internal static ConfigEntry<float> ReticleFadeIn, ResourceFadeSeconds, HotbarFadeSeconds, HealthFadeSeconds, FoodFadeSeconds, ForsakenFadeSeconds, MinimapMoveSeconds, StatusFadeSeconds, StatusActivatorFadeSeconds, MluiFadeSeconds;
        internal static ConfigEntry<bool> ItemAnimations, EquipProgressFill, PanelAnimations, CraftingAnimations, HideEmptyMaterialSlots;
        internal static ConfigEntry<bool> SmoothScrolling;
        internal static ConfigEntry<float> ScrollGlide;
        internal static ConfigEntry<bool> SlotAnimations;
        internal static ConfigEntry<float> DropTargetScale, GamepadSelectionScale, HoverScale, HoverResponse;
        internal static ConfigEntry<bool> SlotSway;
        internal static ConfigEntry<float> SwayPixels, SwayDegrees;
        internal static ConfigEntry<float> ItemMoveDuration, ItemAppearDuration, StackPulseScale;
        internal static ConfigEntry<bool> DragPhysics;
        internal static ConfigEntry<float> DragFollow, DragRotation;
        internal static ConfigEntry<bool> ButtonAnimations;
        internal static ConfigEntry<float> ButtonHoverScale, ButtonResponse;
        internal static ConfigEntry<bool> TooltipAnimations;
        internal static ConfigEntry<float> TooltipDuration, TooltipStartScale;
        internal static ConfigEntry<bool> CrosshairAnimations;
        internal static ConfigEntry<bool> CrosshairActivator;
        internal static ConfigEntry<bool> ShowHoverCrosshair;
        internal static ConfigEntry<bool> CrosshairWithTools;
        internal static ConfigEntry<bool> CrosshairWithRanged;
        internal static ConfigEntry<bool> CrosshairWithMelee;
        internal static ConfigEntry<bool> CrosshairYellowHover;
        internal static ConfigEntry<bool> DisableStealthIndicator;
        internal static ConfigEntry<float> CrosshairFade;
        internal static ConfigEntry<bool> ProjectileReticle;
        internal static ConfigEntry<DynamicReticleSystem.EasingMode> ReticleEasing;
        internal static ConfigEntry<bool> BuildMenuAnimations;
        internal static ConfigEntry<float> BuildMenuHoverScale, BuildMenuResponse;
        internal static ConfigEntry<bool> BuildMenuInertia;
        internal static ConfigEntry<bool> MapPinAnimations;
        internal static ConfigEntry<float> MapPinPopScale;
        internal static ConfigEntry<float> MapPinPopDuration;
        internal static ConfigEntry<bool> DynamicHotbar;
        internal static ConfigEntry<bool> HotbarActivator;
        internal static ConfigEntry<bool> HotbarCombat;
        internal static ConfigEntry<bool> HotbarEquipActions;
        internal static ConfigEntry<bool> HotbarHeldItem;
        internal static ConfigEntry<bool> DynamicHealth, HealthActivator, HealthCombat, HealthInventory, HealthDamaged;
        internal static ConfigEntry<bool> DynamicFood, FoodActivator, FoodCombat, FoodInventory, FoodStateChanges, FoodFinalMinute;
        internal static ConfigEntry<bool> DynamicStamina, StaminaActivator, StaminaUseState;
        internal static ConfigEntry<bool> DynamicEitr, EitrActivator, EitrUseState;
        internal static ConfigEntry<bool> DynamicAdrenaline, AdrenalineActivator, AdrenalineUseState;
        internal static ConfigEntry<bool> DynamicForsakenPower, ForsakenActivator, ForsakenCombat, ForsakenInventory, ForsakenCooldownEnding;
        internal static ConfigEntry<bool> DynamicMluiWeight, MluiWeightActivator, MluiWeightInventory;
        internal static ConfigEntry<bool> DynamicMluiSlots, MluiSlotsActivator, MluiSlotsInventory;
        internal static ConfigEntry<bool> DynamicMinimap, MinimapActivator, MinimapShip;
        internal static ConfigEntry<bool> DynamicMapInfo, MapInfoActivator;
        internal static ConfigEntry<bool> DynamicStatusEffects, StatusEffectsActivator, StatusEffectsNew, StatusEffectsEnding, HidePermanentStatusEffects;
        internal static ConfigEntry<KeyboardShortcut> MapInfoHotkey;
        internal static ConfigEntry<KeyCode> MapInfoControllerHotkey;

        /// <summary>
        /// Kept so OnDestroy can remove patches under the same id that Awake used to apply them.
        /// </summary>
        Harmony _harmony;

        /// <summary>
        /// Order matters: entries are bound before SettingChanged handlers are attached, because
        /// the handlers dereference the static fields. The driver is woken before patching, and
        /// each patch class is applied on its own, so one failing class is logged and does not stop
        /// the rest.
        /// </summary>
        void Awake()
        {
            BindConfig();
            // Runs after BindConfig, so it receives a ConfigFile whose entries already exist.
            SmoothUIConfigRework.Apply(Config);
            // Only acts when the dependency id is present among loaded plugins; without it nothing
            // is unpatched.
            if (Chainloader.PluginInfos.ContainsKey("brenvik.valheim.dynamicreticle"))
            {
                // UnpatchAll with an id removes only patches registered under that id. The
                // temporary Harmony instance uses this plugin's own id, and its own patches are
                // not applied until later in Awake.
                new Harmony(PluginGuid).UnpatchAll("brenvik.valheim.dynamicreticle");
                Logger.LogInfo("Legacy Nordel's Dynamic Reticles detected; its patches were disabled because the feature is now built into Smooth UI.");
            }
            // Enabled has two independent handlers, one waking the driver and one refreshing empty
            // material slots. Both run on any change, on or off.
            Enabled.SettingChanged += delegate { SmoothUIDriver.Wake(); };
            Enabled.SettingChanged += delegate { EmptyMaterialSlots.Refresh(); };
            HideEmptyMaterialSlots.SettingChanged += delegate { EmptyMaterialSlots.Refresh(); };
            // Only turning the option off has an effect here; turning it back on waits for the
            // scrolling system's own checks.
            SmoothScrolling.SettingChanged += delegate { if (!SmoothScrolling.Value) SmoothScrollSystem.Stop(); };
            ButtonAnimations.SettingChanged += delegate { if (!ButtonAnimations.Value) ButtonAnimationSystem.RestoreAll(); };
            // Woken unconditionally, so the driver starts even when no setting changes this
            // session.
            SmoothUIDriver.Wake();

            // Same id as PluginGuid, so OnDestroy's UnpatchAll(PluginGuid) removes exactly these
            // patches.
            _harmony = new Harmony(PluginGuid);
            // Every type in this assembly is tried, not just patch classes. The class processor
            // applies patches only for types that carry Harmony patch annotations.
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(SolneDexPlugin).Assembly))
            {
                // An exception here is logged with the type name and the loop moves on to the next
                // type, so the plugin still loads with partial patching.
                try { _harmony.CreateClassProcessor(type).Patch(); }
                catch (System.Exception ex) { Logger.LogError("Couldn't apply " + type.Name + ": " + ex.Message); }
            }

            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        /// <summary>
        /// Systems restore UI objects they altered while the patches are still in place. Harmony
        /// unpatching is last, and the null-conditional covers an Awake that threw before _harmony
        /// was assigned.
        /// </summary>
        void OnDestroy()
        {
            VisualSystems.RestoreEverything();
            ItemAnimationSystem.Shutdown();
            SlotAnimationSystem.Shutdown();
            ButtonAnimationSystem.Shutdown();
            BuildMenuAnimationSystem.Shutdown();
            MapPinAnimationSystem.Shutdown();
            DynamicReticleSystem.Shutdown();
            EquipFillSystem.RestoreAll();
            UiMotion.RestoreAll();
            HudVisibilityReworkSystem.Shutdown();
            MapStatusVisibilitySystem.Shutdown();
            SmoothScrollSystem.Shutdown();
            _harmony?.UnpatchAll(PluginGuid);
        }

        void BindConfig()
        {
            // Master switch. Its SettingChanged handlers are attached in Awake.
            Enabled = Config.Bind("General", "Enabled", true, "Master switch for all Nordel's Smooth UI visuals.");

            SlotAnimations = Config.Bind("Inventory Slots", "Enabled", true,
                "Animate the whole slot and everything inside it on mouse hover, press, valid drag targets, and gamepad selection.");
            // BindFloat attaches an AcceptableValueRange, so BepInEx clamps out-of-range values. A
            // hand-edited 1.5 here becomes 1.20.
            HoverScale = BindFloat("Inventory Slots", "Hover scale", 1.08f, 1.00f, 1.20f,
                "How large a hovered inventory slot becomes.");
            // Used as the response argument of Damp. At 60 fps, 18 moves about 26% of the
            // remaining distance each frame.
            HoverResponse = BindFloat("Inventory Slots", "Response", 18f, 5f, 40f,
                "How quickly slot motion catches up. Higher values feel snappier.");
            SlotSway = Config.Bind("Inventory Slots", "Mouse inertia", true,
                "Let hovered slots lean and sway slightly with mouse movement.");
            SwayPixels = BindFloat("Inventory Slots", "Inertia distance", 2.25f, 0f, 8f,
                "Maximum hovered-slot movement caused by mouse inertia, in UI pixels.");
            SwayDegrees = BindFloat("Inventory Slots", "Inertia rotation", 1.8f, 0f, 8f,
                "Maximum hovered-slot rotation caused by mouse inertia, in degrees.");
            DropTargetScale = BindFloat("Inventory Slots", "Valid drop target scale", 1.11f, 1.00f, 1.25f,
                "How large a valid destination slot becomes while dragging an item over it.");
            GamepadSelectionScale = BindFloat("Inventory Slots", "Gamepad selection scale", 1.06f, 1.00f, 1.15f,
                "How large the currently selected inventory slot becomes when using a gamepad.");

            ItemAnimations = Config.Bind("Item Feedback", "Enabled", true,
                "Animate item appearance, moves, landing, stack changes, equip state, and queued actions.");
            ItemMoveDuration = BindFloat("Item Feedback", "Move and landing duration", 0.14f, 0.05f, 0.4f,
                "How long moved or swapped items glide into the destination and settle.");
            ItemAppearDuration = BindFloat("Item Feedback", "Appear and grab duration", 0.16f, 0.05f, 0.4f,
                "How long new items and newly grabbed drag icons take to pop into place.");
            StackPulseScale = BindFloat("Item Feedback", "Stack change pulse", 1.08f, 1.00f, 1.20f,
                "Peak item scale when a stack amount changes. The number itself receives a slightly stronger pop.");

            DragPhysics = Config.Bind("Dragging", "Physics sway", true,
                "Give dragged items spring-like lag, sway, and rotation when the cursor accelerates or changes direction.");
            DragFollow = BindFloat("Dragging", "Follow speed", 26f, 8f, 50f,
                "How quickly the dragged item follows the cursor. Lower values create more trailing inertia.");
            // The default equals the maximum of the range, so it can only be lowered.
            DragRotation = BindFloat("Dragging", "Physics rotation", 16f, 0f, 16f,
                "Maximum spring-like rotation of a dragged item when the cursor changes direction.");

            ButtonAnimations = Config.Bind("Buttons", "Enabled", true,
                "Give ordinary Valheim UI buttons a subtle hover and press response. Inventory slots use their own animation system.");
            ButtonHoverScale = BindFloat("Buttons", "Hover scale", 1.025f, 1.00f, 1.10f,
                "Relative scale of hovered non-inventory buttons.");
            ButtonResponse = BindFloat("Buttons", "Response", 20f, 5f, 40f,
                "How quickly button hover and press motion responds.");

            TooltipAnimations = Config.Bind("Tooltips", "Enabled", true,
                "Softly fade and scale tooltips in when they appear.");
            TooltipDuration = BindFloat("Tooltips", "Entrance duration", 0.12f, 0.05f, 0.4f,
                "Tooltip entrance duration in seconds.");
            TooltipStartScale = BindFloat("Tooltips", "Opening scale", 0.96f, 0.8f, 1.0f,
                "Tooltip scale at the start of its entrance.");

            // Reads the value under the old section and key, then drops that key. Its value seeds
            // the new setting below.
            bool legacyCrosshairEnabled = TakeLegacyBool("Crosshair & Reticles", "Enabled", true);
            bool legacyCrosshairHover = TakeLegacyBool("Crosshair & Reticles", "Show on hover", true);
            // Bound directly rather than through TakeLegacyBool because it is an enum.
            // HammerRanged is the fallback when the key is absent.
            ConfigEntry<HeldCrosshairMode> legacyHeld = Config.Bind("Crosshair & Reticles", "Held item crosshair", HeldCrosshairMode.HammerRanged, "Legacy Smooth UI setting.");
            // The value is captured before Remove so the entry is gone from the file on the next
            // save.
            HeldCrosshairMode legacyHeldValue = legacyHeld.Value; Config.Remove(legacyHeld.Definition);
            // The seed from the old key is only the default. Once "Dynamic - Crosshair" exists in
            // the file, the saved value wins and the old key no longer matters.
            CrosshairAnimations = Config.Bind("Dynamic - Crosshair", "Dynamic", legacyCrosshairEnabled, "Dynamically show and hide the normal crosshair.");
            CrosshairActivator = Config.Bind("Dynamic - Crosshair", "Activator key", false, "Show the normal crosshair while the Activator key is held.");
            ShowHoverCrosshair = Config.Bind("Dynamic - Crosshair", "Appear on hover", legacyCrosshairHover, "Show the normal crosshair for an in-range hover target or interactable.");
            // Tools and ranged both follow the same rule: None gives false, HammerRanged and
            // Everything give true.
            CrosshairWithTools = Config.Bind("Dynamic - Crosshair", "Appear with tools", legacyHeldValue != HeldCrosshairMode.None, "Show the normal crosshair while holding a tool such as the Hammer.");
            CrosshairWithRanged = Config.Bind("Dynamic - Crosshair", "Appear with ranged weapons", legacyHeldValue != HeldCrosshairMode.None, "Show the normal crosshair while holding a ranged or projectile weapon.");
            // Only Everything turns melee on. With the HammerRanged fallback it starts false.
            CrosshairWithMelee = Config.Bind("Dynamic - Crosshair", "Appear with melee weapons", legacyHeldValue == HeldCrosshairMode.Everything, "Show the normal crosshair while holding a melee weapon.");
            CrosshairYellowHover = Config.Bind("Dynamic - Crosshair", "Yellow hover highlight", false, "Use Valheim's yellow, full-opacity crosshair highlight on interactable hover.");
            // Stays in the old "Crosshair & Reticles" section, unlike the toggles moved to
            // "Dynamic - Crosshair".
            DisableStealthIndicator = Config.Bind("Crosshair & Reticles", "Hide stealth indicator", true,
                "Hide Valheim's crouch/stealth eye indicator.");
            // Range 0 to 1 second with a default of 0.
            CrosshairFade = BindFloat("Crosshair & Reticles", "Crosshair fade seconds", 0f, 0f, 1f,
                "Fade time for the normal contextual crosshair.");

            // Section shared with the stealth and fade options above, not the Dynamic section.
            ProjectileReticle = Config.Bind("Crosshair & Reticles", "Projectile reticle", true,
                "Animate Valheim's bow-circle language for bows, crossbows, thrown spears, and projectile magic.");
            ReticleEasing = Config.Bind("Crosshair & Reticles", "Reticle easing", DynamicReticleSystem.EasingMode.SineInOut,
                "Scale/color easing for the projectile reticle.");

            BuildMenuAnimations = Config.Bind("Build & Dish Menus", "Enabled", true,
                "Give Valheim's build-piece, feast/dish, food and mead selection tiles Smooth UI motion. These menus share the same BuildUi system.");
            BuildMenuHoverScale = BindFloat("Build & Dish Menus", "Hover scale", 1.08f, 1.00f, 1.20f,
                "How large a hovered build/dish selection tile becomes.");
            BuildMenuResponse = BindFloat("Build & Dish Menus", "Response", 18f, 5f, 40f,
                "How quickly build/dish tile motion responds.");
            BuildMenuInertia = Config.Bind("Build & Dish Menus", "Mouse inertia", true,
                "Let hovered build/dish selection tiles lean slightly with mouse movement.");

            MapPinAnimations = Config.Bind("Map Pins", "Enabled", true,
                "Animate newly placed map pins and other newly-created visible map markers.");
            MapPinPopScale = BindFloat("Map Pins", "Placement pop scale", 1.24f, 1.00f, 1.60f,
                "Peak scale reached by a newly placed map pin.");
            MapPinPopDuration = BindFloat("Map Pins", "Placement pop duration", 0.20f, 0.05f, 0.5f,
                "Duration of the map-pin placement pop.");

            // Each old visibility key is read and removed here. Its value seeds the matching
            // "Dynamic" toggle further down.
            bool hotbar = TakeLegacyBool("HUD Visibility", "Dynamic hotbar and Azu quickslots", true);
            bool health = TakeLegacyBool("HUD Visibility", "Dynamic health", true);
            // Stamina, eitr and adrenaline fall back to false, so those three bars stay static
            // unless an old key said otherwise.
            bool stamina = TakeLegacyBool("HUD Visibility", "Fade stamina", false);
            bool eitr = TakeLegacyBool("HUD Visibility", "Fade eitr", false);
            bool adrenaline = TakeLegacyBool("HUD Visibility", "Fade adrenaline", false);
            bool food = TakeLegacyBool("HUD Visibility", "Dynamic food", true);
            bool forsaken = TakeLegacyBool("HUD Visibility", "Dynamic Forsaken power", true);
            bool mluiWeight = TakeLegacyBool("HUD Visibility", "Dynamic MLUI weight", true);
            bool mluiSlots = TakeLegacyBool("HUD Visibility", "Dynamic MLUI slots", true);
            bool minimap = TakeLegacyBool("HUD Visibility", "Dynamic minimap and map info", true);
            bool hide = TakeLegacyBool("HUD Visibility", "Hide permanent equipment effects", true);
            // Bound and removed without reading the value, only so that key is not written back on
            // save.
            ConfigEntry<MapRevealScope> legacyScope = Config.Bind("HUD Visibility", "Minimap reveal scope", MapRevealScope.FullHud, "Legacy Smooth UI setting.");
            Config.Remove(legacyScope.Definition);
            ConfigEntry<KeyboardShortcut> legacyKey = Config.Bind("HUD Visibility", "Minimap reveal hotkey", new KeyboardShortcut(KeyCode.BackQuote), "Legacy Smooth UI setting.");
            // The old hotkey value is captured before removal and becomes the default of the
            // Activator key below. BackQuote is used when the old key is absent.
            KeyboardShortcut legacyKeyValue = legacyKey.Value; Config.Remove(legacyKey.Definition);
            ConfigEntry<KeyCode> legacyController = Config.Bind("HUD Visibility", "Minimap reveal controller button", KeyCode.JoystickButton6, "Legacy Smooth UI setting.");
            // Same pattern for the controller button, falling back to JoystickButton6.
            KeyCode legacyControllerValue = legacyController.Value;
            Config.Remove(legacyController.Definition);
            // The Activator key and controller button are shared by every element whose own
            // "Activator key" option is on.
            MapInfoHotkey = Config.Bind("Activator", "Activator key", legacyKeyValue, "Hold this key to reveal any dynamic element whose Activator key option is enabled.");
            MapInfoControllerHotkey = Config.Bind("Activator", "Activator controller button", legacyControllerValue, "Controller equivalent of the Activator key.");
            DynamicHotbar = Config.Bind("Dynamic - Hotbar", "Dynamic", hotbar, "Dynamically show and hide the vanilla hotbar and Azu quickbar.");
            HotbarActivator = Config.Bind("Dynamic - Hotbar", "Activator key", true, "Show the hotbar while the Activator key is held.");
            HotbarCombat = Config.Bind("Dynamic - Hotbar", "Appear in combat", true, "Show the hotbar while an enemy is targeting or sensing you.");
            HotbarEquipActions = Config.Bind("Dynamic - Hotbar", "Appear while equipping or unequipping", true, "Show the hotbar while an item is actively being equipped or unequipped.");
            // This toggle covers items held in either hand, whichever slot they came from.
            HotbarHeldItem = Config.Bind("Dynamic - Hotbar", "Appear while holding an item", true, "Keep the hotbar visible while an item is held in either hand, even if it did not come from the hotbar.");

            DynamicHealth = Config.Bind("Dynamic - Health", "Dynamic", health, "Dynamically show and hide health.");
            HealthActivator = Config.Bind("Dynamic - Health", "Activator key", true, "Show health while the Activator key is held.");
            HealthCombat = Config.Bind("Dynamic - Health", "Appear in combat", true, "Show health while an enemy is targeting or sensing you.");
            HealthInventory = Config.Bind("Dynamic - Health", "Appear with inventory", true, "Show health while the inventory is open.");
            // The 95% threshold in this description is enforced by the code that reads this
            // toggle, not by the setting itself.
            HealthDamaged = Config.Bind("Dynamic - Health", "Appear below 95%", true, "Show health while current health is below 95% of maximum.");

            DynamicFood = Config.Bind("Dynamic - Food", "Dynamic", food, "Dynamically show and hide the food HUD.");
            FoodActivator = Config.Bind("Dynamic - Food", "Activator key", true, "Show food while the Activator key is held.");
            FoodCombat = Config.Bind("Dynamic - Food", "Appear in combat", true, "Show food while an enemy is targeting or sensing you.");
            FoodInventory = Config.Bind("Dynamic - Food", "Appear with inventory", true, "Show food while the inventory is open.");
            FoodStateChanges = Config.Bind("Dynamic - Food", "Appear when state changes", true, "Briefly show food after eating or when a food first becomes replaceable.");
            // Only the feature switch ("Dynamic") takes an old value. Every "Appear ..." and
            // "Activator key" toggle starts from its fixed default.
            FoodFinalMinute = Config.Bind("Dynamic - Food", "Appear in final minute", true, "Show food during Valheim's final flashing minute before a food expires.");

            DynamicStamina = Config.Bind("Dynamic - Stamina", "Dynamic", stamina, "Dynamically show and hide stamina.");
            StaminaActivator = Config.Bind("Dynamic - Stamina", "Activator key", true, "Show stamina while the Activator key is held.");
            StaminaUseState = Config.Bind("Dynamic - Stamina", "Appear when not full", true, "Show stamina whenever stamina is below maximum.");

            DynamicEitr = Config.Bind("Dynamic - Eitr", "Dynamic", eitr, "Dynamically show and hide eitr.");
            EitrActivator = Config.Bind("Dynamic - Eitr", "Activator key", true, "Show eitr while the Activator key is held.");
            EitrUseState = Config.Bind("Dynamic - Eitr", "Appear when not full", true, "Show eitr whenever eitr is below maximum.");

            DynamicAdrenaline = Config.Bind("Dynamic - Adrenaline", "Dynamic", adrenaline, "Dynamically show and hide adrenaline.");
            AdrenalineActivator = Config.Bind("Dynamic - Adrenaline", "Activator key", true, "Show adrenaline while the Activator key is held.");
            AdrenalineUseState = Config.Bind("Dynamic - Adrenaline", "Appear while active", true, "Show adrenaline whenever the adrenaline meter contains any amount.");

            DynamicForsakenPower = Config.Bind("Dynamic - Forsaken Power", "Dynamic", forsaken, "Dynamically show and hide the selected Forsaken power.");
            ForsakenActivator = Config.Bind("Dynamic - Forsaken Power", "Activator key", true, "Show Forsaken power while the Activator key is held.");
            ForsakenCombat = Config.Bind("Dynamic - Forsaken Power", "Appear in combat", true, "Show Forsaken power while an enemy is targeting or sensing you.");
            ForsakenInventory = Config.Bind("Dynamic - Forsaken Power", "Appear with inventory", true, "Show Forsaken power while the inventory is open.");
            // The five-second window in this description is applied by the code that reads this
            // toggle.
            ForsakenCooldownEnding = Config.Bind("Dynamic - Forsaken Power", "Appear at end of cooldown", true, "Show Forsaken power during the final five seconds of cooldown.");

            DynamicMluiWeight = Config.Bind("Dynamic - MLUI Weight", "Dynamic", mluiWeight, "Dynamically show and hide My Little UI's Weight block.");
            MluiWeightActivator = Config.Bind("Dynamic - MLUI Weight", "Activator key", true, "Show MLUI Weight while the Activator key is held.");
            MluiWeightInventory = Config.Bind("Dynamic - MLUI Weight", "Appear with inventory", true, "Show MLUI Weight while the inventory is open.");

            DynamicMluiSlots = Config.Bind("Dynamic - MLUI Slots", "Dynamic", mluiSlots, "Dynamically show and hide My Little UI's Slots block.");
            MluiSlotsActivator = Config.Bind("Dynamic - MLUI Slots", "Activator key", true, "Show MLUI Slots while the Activator key is held.");
            MluiSlotsInventory = Config.Bind("Dynamic - MLUI Slots", "Appear with inventory", true, "Show MLUI Slots while the inventory is open.");

            DynamicMinimap = Config.Bind("Dynamic - Minimap", "Dynamic", minimap, "Dynamically show and hide the small minimap.");
            MinimapActivator = Config.Bind("Dynamic - Minimap", "Activator key", true, "Show the minimap while the Activator key is held.");
            MinimapShip = Config.Bind("Dynamic - Minimap", "Appear while steering ship", true, "Keep the minimap visible while actively steering a ship.");

            // The single old minimap key seeds three toggles: minimap, map info, and status
            // effects below.
            DynamicMapInfo = Config.Bind("Dynamic - Map Info", "Dynamic", minimap, "Dynamically show and hide My Little UI day/time, forecast and wind information around the minimap.");
            MapInfoActivator = Config.Bind("Dynamic - Map Info", "Activator key", true, "Show map information while the Activator key is held.");

            // Seeded from the minimap value rather than a status-effect key, because no separate
            // old key is read for it.
            DynamicStatusEffects = Config.Bind("Dynamic - Status Effects", "Dynamic", minimap, "Dynamically show and hide temporary status-effect icons.");
            StatusEffectsActivator = Config.Bind("Dynamic - Status Effects", "Activator key", true, "Show status effects while the Activator key is held.");
            StatusEffectsNew = Config.Bind("Dynamic - Status Effects", "Appear when added", true, "Briefly show a status effect when it first appears.");
            StatusEffectsEnding = Config.Bind("Dynamic - Status Effects", "Appear near expiry", true, "Show a temporary status effect during its final five seconds.");
            // The only status-effect toggle seeded from its own old key.
            HidePermanentStatusEffects = Config.Bind("Dynamic - Status Effects", "Hide permanent equipment effects", hide, "Hide persistent status effects supplied by equipped gear and equipment sets.");
            // Writes the file without the removed keys, so on the next launch TakeLegacyBool finds
            // nothing and returns its fallback. By then the new keys already hold their values.
            Config.Save();
        }

        /// <summary>
        /// Bind returns the value saved in the file, or the fallback when the key is absent. Remove
        /// then drops the entry so the next save omits it. Example: an old file containing "Fade
        /// stamina = true" returns true once, and afterwards the fallback.
        /// </summary>
        bool TakeLegacyBool(string section, string key, bool fallback)
        {
            ConfigEntry<bool> legacy = Config.Bind(section, key, fallback, "Legacy Smooth UI setting.");
            bool value = legacy.Value;
            Config.Remove(legacy.Definition);
            return value;
        }

        /// <summary>
        /// Wraps Bind with a min/max range so out-of-range values are clamped by BepInEx.
        /// </summary>
        ConfigEntry<float> BindFloat(string section, string key, float defaultValue, float min, float max, string description)
            => Config.Bind(section, key, defaultValue, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));

        /// <summary>
        /// Unscaled time keeps animations running when timeScale is 0. The 0.05 cap limits a frame
        /// hitch: a 0.4 s stall advances motion as if only 0.05 s passed.
        /// </summary>
        internal static float Dt => Mathf.Min(Time.unscaledDeltaTime, 0.05f);

        /// <summary>
        /// Exponential smoothing: each call covers 1 - e^(-response*Dt) of the gap, which gives the
        /// same curve at any frame rate. With response 18 at 60 fps that is about 0.26; at the 0.05
        /// cap it is about 0.59. The 0.01 floor keeps the fraction positive, so zero or negative
        /// responses still creep toward the target.
        /// </summary>
        internal static float Damp(float current, float target, float response)
            => Mathf.Lerp(current, target, 1f - Mathf.Exp(-Mathf.Max(0.01f, response) * Dt));

        /// <summary>
        /// Vector2 form of the same damping, applied to both axes with one fraction.
        /// </summary>
        internal static Vector2 Damp(Vector2 current, Vector2 target, float response)
            => Vector2.Lerp(current, target, 1f - Mathf.Exp(-Mathf.Max(0.01f, response) * Dt));

        /// <summary>
        /// Input is clamped to 0..1. The curve falls off quickly: t = 0.5 gives 1 - 0.125 = 0.875.
        /// </summary>
        internal static float EaseOutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            float inverse = 1f - t;
            return 1f - inverse * inverse * inverse;
        }

        /// <summary>
        /// Eases from startScale to 1 and adds a sine bump peaking at +0.055 halfway. With
        /// startScale 0.9 and t = 0.5: 0.9 + 0.1*0.875 + 0.055 = 1.0425. At t = 0 the result is
        /// startScale and at t = 1 it is 1, apart from float error in sin(PI).
        /// </summary>
        internal static float PopScale(float t, float startScale)
        {
            t = Mathf.Clamp01(t);
            float settle = EaseOutCubic(t);
            float bounce = Mathf.Sin(t * Mathf.PI) * 0.055f;
            return Mathf.Lerp(startScale, 1f, settle) + bounce;
        }
    }

    /// <summary>
    /// Value type of the ActivatorBehavior config entry.
    /// </summary>
    internal enum ActivatorBehaviorMode
    {
        Hold,
        Toggle
    }

    /// <summary>
    /// Legacy held-item crosshair modes, read once to seed the per-category crosshair toggles.
    /// </summary>
    internal enum HeldCrosshairMode
    {
        /// <summary>
        /// Seeds the tool, ranged and melee crosshair toggles all to false.
        /// </summary>
        None,
        /// <summary>
        /// Fallback when the old key is absent: tools and ranged on, melee off.
        /// </summary>
        HammerRanged,
        /// <summary>
        /// Seeds all three held-item crosshair toggles to true.
        /// </summary>
        Everything
    }

    /// <summary>
    /// Exists only so the old reveal-scope key can be bound with a typed value and then removed.
    /// Its single member is the bind default.
    /// </summary>
    internal enum MapRevealScope
    {
        FullHud
    }
}
