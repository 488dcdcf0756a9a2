/*
 * Fades groups of HUD elements in and out each frame, based on combat, an open inventory, a held
 * activator input, resource levels and short timed reveal windows. Initialize stores the Hud and
 * registers with HudVisibilityReworkSystem. It then builds canvas fade gates for the hotbar and
 * the resource bars, and graphic fade sets for the health, food and guardian power graphics,
 * before binding gates for UI objects that other plugins add. LateUpdate retries those plugin
 * bindings at most once per second, works out a wanted flag for each group and drives that group's
 * gate or set with the frame delta. A group whose toggle is off is restored instead. Tinted
 * underfill colors and disabled backing images are recorded in parallel lists so every restore
 * path can put them back, and OnDestroy restores everything before unregistering.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SolneDex;

/// <summary>
/// Attached beside a Hud. All of its state is per instance except the cached quick slot property
/// lookup, which is static.
/// </summary>
internal sealed class SmoothUIHudVisibilityReworkDriver : MonoBehaviour
{
    private Hud _hud;
    private HotkeyBar _hotbar;
    private HotkeyBar _quickbar;
    /// <summary>
    /// Gates for up to three quick slot objects found next to the guardian power root. They are
    /// dropped and rebuilt as a whole group, never one at a time.
    /// </summary>
    private readonly List<HudVisibilityReworkSystem.CanvasFadeGate> _cdevGates = new();

    private HudVisibilityReworkSystem.CanvasFadeGate _hotbarGate;
    private HudVisibilityReworkSystem.CanvasFadeGate _quickbarGate;
    private HudVisibilityReworkSystem.CanvasFadeGate _staminaGate;
    private HudVisibilityReworkSystem.CanvasFadeGate _eitrGate;
    private HudVisibilityReworkSystem.CanvasFadeGate _adrenalineGate;
    private HudVisibilityReworkSystem.CanvasFadeGate _mluiWeightGate;
    private HudVisibilityReworkSystem.CanvasFadeGate _mluiSlotsGate;
    private HudVisibilityReworkSystem.GraphicFadeSet _healthSet;
    private HudVisibilityReworkSystem.GraphicFadeSet _foodSet;
    private HudVisibilityReworkSystem.GraphicFadeSet _forsakenSet;
    /// <summary>
    /// Parallel to _healthFadeOriginalColors: entry i of that list is the color image i had before
    /// it was first tinted. Both lists are always added to and cleared together.
    /// </summary>
    private readonly List<Image> _healthFadeUnderfills = new();
    private readonly List<Color> _healthFadeOriginalColors = new();
    /// <summary>
    /// Parallel to _backingOriginalEnabled, which holds each image's enabled flag from the moment
    /// it was first hidden.
    /// </summary>
    private readonly List<Image> _hiddenHealthBackings = new();
    private readonly List<bool> _backingOriginalEnabled = new();
    /// <summary>
    /// Each current food mapped to its CanEatAgain result from the previous frame, so that a
    /// false-to-true change can be detected. Foods no longer eaten are pruned every frame.
    /// </summary>
    private readonly Dictionary<Player.Food, bool> _foodReplaceableState = new();
    /// <summary>
    /// Scratch list reused each frame, because keys cannot be removed from _foodReplaceableState
    /// while it is being enumerated.
    /// </summary>
    private readonly List<Player.Food> _staleFoods = new();
    /// <summary>
    /// Cache key for _forsakenUnavailableSprite. The derived sprite is rebuilt only when the power
    /// or its icon changes.
    /// </summary>
    private StatusEffect _forsakenCachedPower;
    private Sprite _forsakenOriginalSprite;
    private Sprite _forsakenUnavailableSprite;

    /// <summary>
    /// Unscaled time before which a non-forced compatibility bind is skipped.
    /// </summary>
    private float _nextCompatibilityBind;
    /// <summary>
    /// Unscaled-time deadlines start at -999 so they already count as expired on the first frame.
    /// </summary>
    private float _foodReplaceableRevealUntil = -999f;
    private float _hotbarRevealUntil = -999f;
    private bool _hotbarActionWasActive;
    /// <summary>
    /// -1 means no cooldown has been sampled yet, which stops a use reveal on the first frame.
    /// </summary>
    private float _lastForsakenCooldown = -1f;
    private float _forsakenOnUseUntil = -999f;
    private int _lastCdevSelected = -1;
    /// <summary>
    /// Order matters here. The vanilla targets must exist before the forced compatibility bind,
    /// which skips the one-second throttle so that plugin UI present at startup is gated at once.
    /// </summary>
    internal void Initialize(Hud hud)
    {
        _hud = hud;
        HudVisibilityReworkSystem.Register(this);
        BindVanillaTargets();
        TryBindCompatibility(force: true);
    }
    /// <summary>
    /// Each gate and set takes its toggle's value at the time it is built; later toggle changes are
    /// handled by the Update methods. The stamina, eitr and adrenaline gates are built even when
    /// their root is null, in which case a null GameObject is passed.
    /// </summary>
    private void BindVanillaTargets()
    {
        if (_hud == null)
            return;

        Transform root = _hud.m_rootObject != null ? _hud.m_rootObject.transform : null;
        // The hotbar is located by a child name under the HUD root object. If that child is
        // absent, _hotbarGate stays null and UpdateHotbars skips it.
        Transform hotbar = root != null ? root.Find("HotKeyBar") : null;
        if (hotbar != null)
        {
            _hotbar = hotbar.GetComponent<HotkeyBar>();
            _hotbarGate = new HudVisibilityReworkSystem.CanvasFadeGate(
                hotbar.gameObject,
                SolneDexPlugin.DynamicHotbar.Value,
                preserveInteractable: true,
                touchOnlyRaycasts: true);
        }

        _staminaGate = new HudVisibilityReworkSystem.CanvasFadeGate(
            _hud.m_staminaBar2Root != null ? _hud.m_staminaBar2Root.gameObject : null,
            SolneDexPlugin.DynamicStamina.Value,
            preserveInteractable: false,
            touchOnlyRaycasts: false);

        _eitrGate = new HudVisibilityReworkSystem.CanvasFadeGate(
            _hud.m_eitrBarRoot != null ? _hud.m_eitrBarRoot.gameObject : null,
            SolneDexPlugin.DynamicEitr.Value,
            preserveInteractable: false,
            touchOnlyRaycasts: false);

        _adrenalineGate = new HudVisibilityReworkSystem.CanvasFadeGate(
            _hud.m_adrenalineBarRoot != null ? _hud.m_adrenalineBarRoot.gameObject : null,
            SolneDexPlugin.DynamicAdrenaline.Value,
            preserveInteractable: false,
            touchOnlyRaycasts: false);

        // Food graphics are collected first because health collection leaves out any graphic
        // already in the food set, so no graphic is claimed by both fade sets.
        HashSet<Graphic> foodGraphics = CollectFoodGraphics();
        HashSet<Graphic> healthGraphics = CollectHealthGraphics(foodGraphics);
        HashSet<Graphic> powerGraphics = new HashSet<Graphic>();
        if (_hud.m_gpRoot != null)
            AddGraphicsUnder(_hud.m_gpRoot, powerGraphics);

        _foodSet = new HudVisibilityReworkSystem.GraphicFadeSet(foodGraphics, SolneDexPlugin.DynamicFood.Value);
        _healthSet = new HudVisibilityReworkSystem.GraphicFadeSet(healthGraphics, SolneDexPlugin.DynamicHealth.Value);
        _forsakenSet = new HudVisibilityReworkSystem.GraphicFadeSet(powerGraphics, SolneDexPlugin.DynamicForsakenPower.Value);
    }

    /// <summary>
    /// Builds a deduplicated list of seed transforms from the HUD's food fields. For each seed it
    /// adds every graphic below the seed and below its widest ancestor that holds no health bar.
    /// Finally it adds any graphic under the health panel whose name, sprite or near ancestors
    /// mention food.
    /// </summary>
    private HashSet<Graphic> CollectFoodGraphics()
    {
        HashSet<Graphic> result = new HashSet<Graphic>();
        if (_hud == null)
            return result;

        List<Transform> seeds = new List<Transform>(16);
        AddSeed(seeds, _hud.m_foodBarRoot);
        AddSeed(seeds, _hud.m_foodBaseBar);
        if (_hud.m_foodIcon != null)
            AddSeed(seeds, _hud.m_foodIcon.transform);
        if (_hud.m_foodText != null)
            AddSeed(seeds, _hud.m_foodText.transform);

        if (_hud.m_foodBars != null)
            for (int i = 0; i < _hud.m_foodBars.Length; ++i)
                if (_hud.m_foodBars[i] != null)
                    AddSeed(seeds, _hud.m_foodBars[i].transform);

        if (_hud.m_foodIcons != null)
            for (int i = 0; i < _hud.m_foodIcons.Length; ++i)
                if (_hud.m_foodIcons[i] != null)
                    AddSeed(seeds, _hud.m_foodIcons[i].transform);

        if (_hud.m_foodTime != null)
            for (int i = 0; i < _hud.m_foodTime.Length; ++i)
                if (_hud.m_foodTime[i] != null)
                    AddSeed(seeds, _hud.m_foodTime[i].transform);

        for (int i = 0; i < seeds.Count; ++i)
        {
            Transform seed = seeds[i];
            AddGraphicsUnder(seed, result);

            // Example: a food icon under a group that sits directly in the health panel climbs to
            // that group if the health bar root is not inside it, so the group's sibling frames
            // and backgrounds are faded too. The HashSet absorbs graphics added twice.
            Transform checkpoint = FindHighestFoodOnlyBranch(seed);
            if (checkpoint != null)
                AddGraphicsUnder(checkpoint, result);
        }

        // A name match catches food graphics that are not reachable from any of the HUD's food
        // fields.
        if (_hud.m_healthPanel != null)
        {
            Graphic[] graphics = _hud.m_healthPanel.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; ++i)
            {
                Graphic graphic = graphics[i];
                if (graphic != null && LooksFoodRelated(graphic))
                    result.Add(graphic);
            }
        }
        return result;
    }

    /// <summary>
    /// Takes graphics under the health bar root and its widest food-free ancestor, plus the health
    /// text. It then adds health-named graphics in the health panel that are not already in
    /// foodGraphics.
    /// </summary>
    private HashSet<Graphic> CollectHealthGraphics(HashSet<Graphic> foodGraphics)
    {
        HashSet<Graphic> result = new HashSet<Graphic>();
        if (_hud == null)
            return result;

        if (_hud.m_healthBarRoot != null)
        {
            AddGraphicsUnder(_hud.m_healthBarRoot, result);
            Transform healthOnly = FindHighestHealthOnlyBranch(_hud.m_healthBarRoot);
            if (healthOnly != null)
                AddGraphicsUnder(healthOnly, result);
        }

        if (_hud.m_healthText != null)
            result.Add(_hud.m_healthText);

        if (_hud.m_healthPanel != null)
        {
            Graphic[] graphics = _hud.m_healthPanel.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; ++i)
            {
                Graphic graphic = graphics[i];
                // The panel's own graphic is skipped so the shared panel background is not faded
                // along with health.
                if (graphic == null || graphic.transform == _hud.m_healthPanel)
                    continue;
                if (foodGraphics != null && foodGraphics.Contains(graphic))
                    continue;
                if (LooksHealthRelated(graphic))
                    result.Add(graphic);
            }
        }
        return result;
    }

    /// <summary>
    /// Climbs from the seed until the next parent is the health panel or the top of the hierarchy,
    /// stopping early below any ancestor that contains the health bar root. IsChildOf is also true
    /// for the transform itself, so an ancestor that is the health bar root stops the climb as
    /// well. If the seed is not under the panel, the climb can reach the hierarchy's top transform.
    /// </summary>
    private Transform FindHighestFoodOnlyBranch(Transform seed)
    {
        if (seed == null)
            return null;
        Transform parent = _hud != null ? _hud.m_healthPanel : null;
        Transform healthBarRoot = _hud != null ? _hud.m_healthBarRoot : null;

        // Never climb into a branch that also holds the health bar.
        Transform best = seed;
        while (best.parent != null && best.parent != parent)
        {
            Transform candidate = best.parent;
            if (healthBarRoot != null && healthBarRoot.IsChildOf(candidate))
            {
                break;
            }

            best = candidate;
        }
        return best;
    }

    /// <summary>
    /// Works like FindHighestFoodOnlyBranch, except that the climb stops below any ancestor
    /// containing the food bar root or the food icon, so health fading never takes in food
    /// elements.
    /// </summary>
    private Transform FindHighestHealthOnlyBranch(Transform seed)
    {
        if (seed == null)
            return null;
        Transform parent = _hud != null ? _hud.m_healthPanel : null;
        Transform foodBarRoot = _hud != null ? _hud.m_foodBarRoot : null;
        Transform foodIcon = _hud != null && _hud.m_foodIcon != null ? _hud.m_foodIcon.transform : null;
        Transform best = seed;
        while (best.parent != null && best.parent != parent)
        {
            Transform candidate = best.parent;
            if ((foodBarRoot != null && foodBarRoot.IsChildOf(candidate))
                || (foodIcon != null && foodIcon.IsChildOf(candidate)))
            {
                break;
            }

            best = candidate;
        }
        return best;
    }

    /// <summary>
    /// Linear duplicate check that compares with Unity's == operator, so the same transform added
    /// twice through different HUD fields becomes one seed. Null input is ignored.
    /// </summary>
    private static void AddSeed(List<Transform> seeds, Transform transform)
    {
        if (seeds == null || transform == null)
            return;
        for (int i = 0; i < seeds.Count; ++i)
            if (seeds[i] == transform)
                return;
        seeds.Add(transform);
    }

    /// <summary>
    /// Passing true includes inactive children, so graphics that are hidden at bind time are still
    /// faded once they become active.
    /// </summary>
    private static void AddGraphicsUnder(Transform root, HashSet<Graphic> output)
    {
        if (root == null || output == null)
            return;

        Graphic[] graphics = root.GetComponentsInChildren<Graphic>(true);
        for (int i = 0; i < graphics.Length; ++i)
            if (graphics[i] != null)
                output.Add(graphics[i]);
    }

    /// <summary>
    /// Matches on the graphic's name, its sprite's name, or any of up to four ancestors. Example:
    /// an Image named "Bar" whose parent is "FoodBar" matches on the first ancestor step.
    /// </summary>
    private static bool LooksFoodRelated(Graphic graphic)
    {
        if (graphic == null)
            return false;
        if (NameContains(graphic.name, "food", "fork", "hunger"))
            return true;
        Image image = graphic as Image;
        if (image != null && image.sprite != null && NameContains(image.sprite.name, "food", "fork", "hunger"))
            return true;

        Transform parent = graphic.transform.parent;
        for (int i = 0; parent != null && i < 4; ++i, parent = parent.parent)
            if (NameContains(parent.name, "food", "fork", "hunger"))
                return true;
        return false;
    }

    /// <summary>
    /// Same three checks as LooksFoodRelated, using the health keywords. The keywords are plain
    /// substrings, so any name containing those letters matches.
    /// </summary>
    private static bool LooksHealthRelated(Graphic graphic)
    {
        if (graphic == null)
            return false;
        if (NameContains(graphic.name, "health", "heart", "hp"))
            return true;
        Image image = graphic as Image;
        if (image != null && image.sprite != null && NameContains(image.sprite.name, "health", "heart", "hp"))
            return true;

        Transform parent = graphic.transform.parent;
        for (int i = 0; parent != null && i < 4; ++i, parent = parent.parent)
            if (NameContains(parent.name, "health", "heart", "hp"))
                return true;
        return false;
    }

    /// <summary>
    /// Case-insensitive ordinal substring test for any of three keywords; a null or empty value
    /// never matches.
    /// </summary>
    private static bool NameContains(string value, string a, string b, string c)
    {
        if (string.IsNullOrEmpty(value))
            return false;
        return value.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0
               || value.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0
               || value.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Finds a loaded BepInEx plugin by GUID and resolves the named type inside that plugin's
    /// assembly. It then reads a public static field, falling back to a public static property. A
    /// missing plugin, type or member, or any exception, gives null, so the caller only sees
    /// whether a value was found.
    /// </summary>
    private static object TryGetPluginStaticMember(string pluginGuid, string typeName, string memberName)
    {
        try
        {
            if (!Chainloader.PluginInfos.TryGetValue(pluginGuid, out PluginInfo info) || info == null || info.Instance == null)
                return null;
            Assembly assembly = info.Instance.GetType().Assembly;
            Type type = assembly.GetType(typeName, false);
            if (type == null)
                return null;
            FieldInfo field = type.GetField(memberName, BindingFlags.Static | BindingFlags.Public);
            if (field != null)
                return field.GetValue(null);
            PropertyInfo property = type.GetProperty(memberName, BindingFlags.Static | BindingFlags.Public);
            if (property != null)
                return property.GetValue(null, null);
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Accepts either a GameObject or any Component, using its GameObject. Any other value, or
    /// null, gives null.
    /// </summary>
    private static GameObject TryGetGameObject(object value)
    {
        if (value is GameObject gameObject)
            return gameObject;
        if (value is Component component)
            return component.gameObject;
        return null;
    }

    /// <summary>
    /// Throttled to one attempt per unscaled second unless forced. Each attempt rebuilds only gates
    /// that are null or no longer alive, so gates that are still valid keep the state they
    /// captured.
    /// </summary>
    private void TryBindCompatibility(bool force)
    {
        if (_hud == null || _hud.m_rootObject == null)
            return;
        if (!force && Time.unscaledTime < _nextCompatibilityBind)
            return;
        // The deadline is set before the lookups run, so a bind that finds nothing is retried one
        // second later rather than every frame.
        _nextCompatibilityBind = Time.unscaledTime + 1f;

        Transform root = _hud.m_rootObject.transform;

        BindCdevQuickSlots();

        if (_quickbar == null || _quickbarGate == null || !_quickbarGate.IsAlive)
        {
            // The quick access bar is found by a child name under the HUD root and shares the
            // hotbar's toggle, without keeping interactability.
            Transform azu = root.Find("AzuEPI_QuickAccessBar");
            if (azu != null)
            {
                _quickbar = azu.GetComponent<HotkeyBar>();
                _quickbarGate = new HudVisibilityReworkSystem.CanvasFadeGate(
                    azu.gameObject,
                    SolneDexPlugin.DynamicHotbar.Value,
                    preserveInteractable: false,
                    touchOnlyRaycasts: true);
            }
        }

        if (_mluiWeightGate == null || !_mluiWeightGate.IsAlive)
        {
            // The weight and slot panels come from another plugin's static members through
            // reflection, so they are bound only once that plugin has created them.
            GameObject weight = TryGetGameObject(TryGetPluginStaticMember("shudnal.MyLittleUI", "MyLittleUI.InventoryPanel", "weight"));
            if (weight != null)
                _mluiWeightGate = new HudVisibilityReworkSystem.CanvasFadeGate(weight, SolneDexPlugin.DynamicMluiWeight.Value, preserveInteractable: false, touchOnlyRaycasts: false);
        }
        if (_mluiSlotsGate == null || !_mluiSlotsGate.IsAlive)
        {
            GameObject slots = TryGetGameObject(TryGetPluginStaticMember("shudnal.MyLittleUI", "MyLittleUI.InventoryPanel", "slots"));
            if (slots != null)
                _mluiSlotsGate = new HudVisibilityReworkSystem.CanvasFadeGate(slots, SolneDexPlugin.DynamicMluiSlots.Value, preserveInteractable: false, touchOnlyRaycasts: false);
        }
    }

    /// <summary>
    /// Runs in one of three modes. With the HUD feature off, everything is restored except the
    /// resource bars, which follow the separate smooth UI switch. With no local player, everything
    /// is restored. Otherwise each group computes its own visibility from shared combat, inventory
    /// and activator flags.
    /// </summary>
    private void LateUpdate()
    {
        if (_hud == null)
            return;

        TryBindCompatibility(force: false);

        if (!SolneDexPlugin.HudEnabled.Value)
        {
            RestoreDynamicOnly();
            Player idlePlayer = Player.m_localPlayer;
            if (SolneDexPlugin.Enabled.Value && idlePlayer != null)
            {
                // The dynamic HUD system is disabled, so only the Smooth UI
                // resource bars remain active.
                UpdateResourceBars(idlePlayer, MapStatusVisibilitySystem.ActivatorHeld, SolneDexPlugin.Dt);
            }
            else
            {
                RestoreResourceBars();
            }
            return;
        }

        Player player = Player.m_localPlayer;
        if (player == null)
        {
            RestoreEverything();
            return;
        }

        float dt = SolneDexPlugin.Dt;
        // These three flags are computed once and shared by all the groups, so every group sees
        // the same frame state.
        bool inventoryOpen = InventoryGui.IsVisible();
        bool combat = HudVisibilityReworkSystem.IsCombatRelevant(player);
        bool activator = MapStatusVisibilitySystem.ActivatorHeld;

        UpdateHotbars(player, combat, activator, dt);
        UpdateHealth(player, combat, inventoryOpen, activator, dt);
        UpdateFood(player, combat, inventoryOpen, activator, dt);
        // The resource bars depend on the general enabled switch rather than a HUD toggle, which
        // matches their handling in the disabled branch above.
        if (SolneDexPlugin.Enabled.Value)
            UpdateResourceBars(player, activator, dt);
        else
            RestoreResourceBars();
        UpdateForsakenPower(player, combat, inventoryOpen, activator, dt);
        UpdateMlui(inventoryOpen, activator, dt);
    }

    // Selected slot of CDEV Gamepad Quick Slots.
    // Resolved by name at runtime; harmless no-op if CDEV is not installed.
    private static PropertyInfo s_cdevSelected;
    /// <summary>
    /// Set once the lookup has been tried. Because it is static, a missing type is looked up only
    /// once per process.
    /// </summary>
    private static bool s_cdevLooked;

    /// <summary>
    /// Returns the selected quick slot index, or -1 when the type or property is absent. If a read
    /// throws, for example when the value is not an int, the property is cleared and later calls
    /// return -1 at once.
    /// </summary>
    private static int CdevSelected()
    {
        if (!s_cdevLooked)
        {
            s_cdevLooked = true;
            Type t = AccessTools.TypeByName("CDEV.EquipmentSlots.GamepadQuickSlots");
            s_cdevSelected = t != null ? AccessTools.Property(t, "Selected") : null;
        }
        if (s_cdevSelected == null)
            return -1;
        try
        {
            return (int)s_cdevSelected.GetValue(null);
        }
        catch
        {
            s_cdevSelected = null;
            return -1;
        }
    }

    private void BindCdevQuickSlots()
    {
        // allAlive is false for an empty list, so the slots are rescanned every bind tick until at
        // least one is found. One dead gate drops and rebuilds all of them; the live ones give back
        // their base first, so the new gates capture it and not the plugin's fade.
        bool allAlive = _cdevGates.Count > 0;
        foreach (HudVisibilityReworkSystem.CanvasFadeGate gate in _cdevGates)
            allAlive &= gate.IsAlive;
        if (allAlive || _hud.m_gpRoot == null)
            return;

        RestoreCdevQuickSlots();
        _cdevGates.Clear();
        Transform parent = _hud.m_gpRoot.parent;
        // Quick slots are looked up by name with suffixes 1 to 3, as siblings of the guardian
        // power root.
        for (int i = 1; i <= 3; ++i)
        {
            Transform slot = parent != null ? parent.Find("CDEV_QuickSlot" + i) : null;
            if (slot != null)
                _cdevGates.Add(new HudVisibilityReworkSystem.CanvasFadeGate(
                    slot.gameObject,
                    SolneDexPlugin.DynamicHotbar.Value,
                    preserveInteractable: false,
                    touchOnlyRaycasts: true));
        }
    }

    private void RestoreCdevQuickSlots()
    {
        foreach (HudVisibilityReworkSystem.CanvasFadeGate gate in _cdevGates)
            gate.Restore();
    }

    /// <summary>
    /// Several sources make the hotbar wanted: combat, the activator, an active equip action, a
    /// held item, or a timed reveal window. _hotbarRevealUntil is only ever pushed later with
    /// Mathf.Max, so a short reveal never cuts a longer one short. Turning the toggle off restores
    /// every hotbar gate and clears the reveal state.
    /// </summary>
    private void UpdateHotbars(Player player, bool combat, bool activator, float dt)
    {
        if (!SolneDexPlugin.DynamicHotbar.Value)
        {
            _hotbarGate?.Restore();
            _quickbarGate?.Restore();
            RestoreCdevQuickSlots();
            _hotbarActionWasActive = false;
            _hotbarRevealUntil = -999f;
            return;
        }

        // Re-show on d-pad cycling.
        if (SolneDexPlugin.HotbarCycle.Value
            && ZInput.IsGamepadActive()
            && !ZInput.GetButton("JoyAltKeys")
            && !InventoryGui.IsVisible()
            && !Menu.IsVisible()
            && !Minimap.IsOpen()
            && !Hud.IsPieceSelectionVisible()
            && !StoreGui.IsVisible()
            && !Console.IsVisible()
            && !Hud.InRadial()
            && (Chat.instance == null || !Chat.instance.HasFocus())
            && (ZInput.GetButtonDown("JoyHotbarLeft") || ZInput.GetButtonDown("JoyHotbarRight")))
        {
            _hotbarRevealUntil = Mathf.Max(_hotbarRevealUntil, Time.unscaledTime + HudVisibilityReworkSystem.HotbarHideDelay);
        }
        // Any change in the quick slot selection extends the reveal when a gamepad is active. If
        // slots exist and the index differs from the initial -1, the first frame counts as a
        // change.
        int selected = CdevSelected();
        if (selected != _lastCdevSelected)
        {
            if (SolneDexPlugin.HotbarCycle.Value && ZInput.IsGamepadActive())
                _hotbarRevealUntil = Mathf.Max(_hotbarRevealUntil, Time.unscaledTime + HudVisibilityReworkSystem.HotbarHideDelay);
            _lastCdevSelected = selected;
        }

        // When an equip action ends, the falling edge holds the hotbar for
        // HotbarPostActionHoldSeconds so the result stays visible.
        bool commandReveal = SolneDexPlugin.HotbarEquipActions.Value && HudVisibilityReworkSystem.ActiveEquipActionItem(player) != null;
        if (_hotbarActionWasActive && !commandReveal)
            _hotbarRevealUntil = Mathf.Max(_hotbarRevealUntil, Time.unscaledTime + HudVisibilityReworkSystem.HotbarPostActionHoldSeconds);
        _hotbarActionWasActive = commandReveal;

        bool heldItemReveal = SolneDexPlugin.HotbarHeldItem.Value
                              && (player.RightItem != null || player.LeftItem != null);

        bool wanted = (SolneDexPlugin.HotbarCombat.Value && combat)
                      || (SolneDexPlugin.HotbarActivator.Value && activator)
                      || commandReveal
                      || heldItemReveal
                      || Time.unscaledTime < _hotbarRevealUntil;

        // Uses no hide delay and the same fade duration for both fade parameters. Quick slot gates
        // that have died are skipped until the next bind rebuilds them.
        if (_hotbarGate != null)
            _hotbarGate.Update(wanted, dt, 0f, SolneDexPlugin.HotbarFadeSeconds.Value, SolneDexPlugin.HotbarFadeSeconds.Value);
        foreach (HudVisibilityReworkSystem.CanvasFadeGate gate in _cdevGates)
            if (gate.IsAlive)
                gate.Update(wanted, dt, 0f, SolneDexPlugin.HotbarFadeSeconds.Value, SolneDexPlugin.HotbarFadeSeconds.Value);

        // The quick access bar follows the same wanted flag but has its own toggle, and it is
        // restored when that toggle is off.
        if (SolneDexPlugin.DynamicAzuQuickbar.Value)
        {
            if (_quickbarGate != null)
                _quickbarGate.Update(wanted, dt, 0f, SolneDexPlugin.HotbarFadeSeconds.Value, SolneDexPlugin.HotbarFadeSeconds.Value);
        }
        else
        {
            _quickbarGate?.Restore();
        }
    }

    /// <summary>
    /// Axis-aligned test on world corners, where index 0 is bottom-left and 2 is top-right. Strict
    /// comparisons mean rectangles that only touch edges do not overlap.
    /// </summary>
    private static bool FadeRectsOverlap(RectTransform a, RectTransform b)
    {
        if (a == null || b == null)
            return false;
        Vector3[] ca = new Vector3[4];
        Vector3[] cb = new Vector3[4];
        a.GetWorldCorners(ca);
        b.GetWorldCorners(cb);
        return ca[0].x < cb[2].x && ca[2].x > cb[0].x
               && ca[0].y < cb[2].y && ca[2].y > cb[0].y;
    }

    /// <summary>
    /// Puts back each recorded original color and clears both lists, so the next tint records a
    /// fresh original.
    /// </summary>
    private void RestoreHealthUnderfillColors()
    {
        for (int i = 0; i < _healthFadeUnderfills.Count; ++i)
            if (_healthFadeUnderfills[i] != null)
                _healthFadeUnderfills[i].color = _healthFadeOriginalColors[i];
        _healthFadeUnderfills.Clear();
        _healthFadeOriginalColors.Clear();
    }

    /// <summary>
    /// The original color is recorded only the first time an image is tinted. The RGB comes from
    /// the fast bar while the original alpha is kept, and the color is assigned only when it
    /// differs from the current one.
    /// </summary>
    private void TintHealthUnderfill(Image underfill, Color fast)
    {
        if (underfill == null)
            return;
        int existing = _healthFadeUnderfills.IndexOf(underfill);
        if (existing < 0)
        {
            _healthFadeUnderfills.Add(underfill);
            _healthFadeOriginalColors.Add(underfill.color);
            existing = _healthFadeOriginalColors.Count - 1;
        }
        Color original = _healthFadeOriginalColors[existing];
        Color wanted = new Color(fast.r, fast.g, fast.b, original.a);
        if (underfill.color != wanted)
            underfill.color = wanted;
    }

    /// <summary>
    /// While health is not wanted, the slow bar, and the food base bar if it overlaps the health
    /// bar, take on the fast bar's color. When health is wanted, or the fast bar is missing, the
    /// original colors are restored.
    /// </summary>
    private void UpdateHealthUnderfillColor(bool wanted)
    {
        if (wanted || _hud == null || _hud.m_healthBarFast == null)
        {
            RestoreHealthUnderfillColors();
            return;
        }
        Color fast = _hud.m_healthBarFast.GetColor();
        if (_hud.m_healthBarSlow != null && _hud.m_healthBarSlow.m_bar != null)
            TintHealthUnderfill(_hud.m_healthBarSlow.m_bar.GetComponent<Image>(), fast);
        if (_hud.m_foodBaseBar != null && FadeRectsOverlap(_hud.m_healthBarRoot, _hud.m_foodBaseBar))
            TintHealthUnderfill(_hud.m_foodBaseBar.GetComponent<Image>(), fast);
    }

    /// <summary>
    /// Puts back each image's recorded enabled flag and clears both parallel lists.
    /// </summary>
    private void RestoreHealthBackingImages()
    {
        for (int i = 0; i < _hiddenHealthBackings.Count; ++i)
        {
            Image image = _hiddenHealthBackings[i];
            if (image != null)
                image.enabled = _backingOriginalEnabled[i];
        }
        _hiddenHealthBackings.Clear();
        _backingOriginalEnabled.Clear();
    }

    /// <summary>
    /// The enabled flag is recorded once, before the first hide. Repeated calls only disable the
    /// image again if something has re-enabled it.
    /// </summary>
    private void HideHealthBackingImage(Image image)
    {
        if (image == null)
            return;

        if (!_hiddenHealthBackings.Contains(image))
        {
            _hiddenHealthBackings.Add(image);
            _backingOriginalEnabled.Add(image.enabled);
        }

        if (image.enabled)
            image.enabled = false;
    }

    /// <summary>
    /// The caller passes true once the fade has settled at its target. The backing images therefore
    /// stay disabled only while a fade is in progress and are restored when it settles.
    /// </summary>
    private void KeepHealthBackingHiddenDuringFade(bool fullyVisible)
    {
        if (fullyVisible || _hud == null)
        {
            RestoreHealthBackingImages();
            return;
        }

        if (_hud.m_healthBarSlow != null && _hud.m_healthBarSlow.m_bar != null)
            HideHealthBackingImage(_hud.m_healthBarSlow.m_bar.GetComponent<Image>());

        if (_hud.m_foodBaseBar != null)
            HideHealthBackingImage(_hud.m_foodBaseBar.GetComponent<Image>());
    }

    private void UpdateHealth(Player player, bool combat, bool inventoryOpen, bool activator, float dt)
    {
        if (_healthSet == null)
            return;

        if (!SolneDexPlugin.DynamicHealth.Value)
        {
            RestoreHealthBackingImages();
            RestoreHealthUnderfillColors();
            _healthSet.Restore();
            return;
        }

        // Mathf.Max keeps the threshold positive when max health reads 0.
        float hp = player.GetHealth();
        float maxHp = Mathf.Max(1f, player.GetMaxHealth());
        // Example with max health 100: the "100.0%" choice reveals below 100 HP, and any other
        // choice reveals below 95.1 HP.
        bool lowHealth = hp < maxHp * (SolneDexPlugin.HealthThresholdChoice.Value == "100.0%" ? 1f : 0.951f);
        bool wanted = (SolneDexPlugin.HealthCombat.Value && combat)
                      || (SolneDexPlugin.HealthInventory.Value && inventoryOpen)
                      || (SolneDexPlugin.HealthActivator.Value && activator)
                      || lowHealth;
        UpdateHealthUnderfillColor(wanted);
        _healthSet.Update(wanted, dt, 0f, SolneDexPlugin.HealthFadeSeconds.Value);
        // The settled state means fully visible while wanted or fully hidden while not wanted;
        // every other state is mid-fade.
        KeepHealthBackingHiddenDuringFade((wanted && _healthSet.IsFullyVisible) || (!wanted && _healthSet.IsFullyHidden));
    }

    /// <summary>
    /// Food is wanted for combat, an open inventory, the activator, a food in its final stretch,
    /// any food that can be eaten again, or a recent change of state. A change means a food
    /// becoming eatable again, or a recent meal as reported by HudVisibilityReworkSystem.
    /// </summary>
    private void UpdateFood(Player player, bool combat, bool inventoryOpen, bool activator, float dt)
    {
        if (_foodSet == null)
            return;

        if (!SolneDexPlugin.DynamicFood.Value)
        {
            _foodSet.Restore();
            return;
        }

        List<Player.Food> foods = player.GetFoods();
        bool refreshed = false;
        bool replaceable = false;
        bool finalMinute = false;
        if (foods != null)
        {
            for (int i = 0; i < foods.Count; ++i)
            {
                Player.Food food = foods[i];
                if (food == null || food.m_item == null)
                    continue;

                // A food seen for the first time is only recorded, so foods already eatable when
                // bound do not trigger the replaceable reveal.
                bool canEatAgain = food.CanEatAgain();
                if (canEatAgain)
                    replaceable = true;
                if (_foodReplaceableState.TryGetValue(food, out bool previous))
                {
                    if (!previous && canEatAgain)
                        refreshed = true;
                    _foodReplaceableState[food] = canEatAgain;
                }
                else
                {
                    _foodReplaceableState.Add(food, canEatAgain);
                }

                // Remaining time is divided by the food rate, with a floor of 0.001. Example:
                // m_time 30 at a rate of 0.5 gives 60 seconds, which is compared with
                // FoodExpiryFlashSeconds.
                float seconds = food.m_time / Mathf.Max(0.001f, Game.m_foodRate);
                if (SolneDexPlugin.FoodFinalMinute.Value && seconds > 0f && seconds < HudVisibilityReworkSystem.FoodExpiryFlashSeconds)
                    finalMinute = true;
            }
        }

        // Entries for foods that are no longer held are removed, so a food eaten again later is
        // treated as new.
        _staleFoods.Clear();
        foreach (KeyValuePair<Player.Food, bool> pair in _foodReplaceableState)
            if (foods == null || !foods.Contains(pair.Key))
                _staleFoods.Add(pair.Key);
        for (int i = 0; i < _staleFoods.Count; ++i)
            _foodReplaceableState.Remove(_staleFoods[i]);

        // Each false-to-true change resets the reveal window to the full
        // FoodReplaceableRevealSeconds from now.
        if (refreshed && SolneDexPlugin.FoodStateChanges.Value)
            _foodReplaceableRevealUntil = Time.unscaledTime + HudVisibilityReworkSystem.FoodReplaceableRevealSeconds;
        bool stateChangeReveal = SolneDexPlugin.FoodStateChanges.Value
                                 && (Time.unscaledTime < _foodReplaceableRevealUntil
                                     || HudVisibilityReworkSystem.FoodRecentlyEaten);
        bool wanted = (SolneDexPlugin.FoodCombat.Value && combat)
                      || (SolneDexPlugin.FoodInventory.Value && inventoryOpen)
                      || (SolneDexPlugin.FoodActivator.Value && activator)
                      || (SolneDexPlugin.FoodFinalMinute.Value && finalMinute)
                      || (SolneDexPlugin.FoodReplaceable.Value && replaceable)
                      || stateChangeReveal;
        _foodSet.Update(wanted, dt, 0f, SolneDexPlugin.FoodFadeSeconds.Value);
    }

    /// <summary>
    /// Stamina and eitr use ResourceHideDelay and a 0.001 tolerance. Example: a max of 100 with
    /// 99.9995 left does not count as below max. Adrenaline instead shows while above 0.001 and
    /// hides with no delay.
    /// </summary>
    private void UpdateResourceBars(Player player, bool activator, float dt)
    {
        if (_staminaGate != null)
        {
            if (SolneDexPlugin.DynamicStamina.Value)
            {
                float value = player.GetStamina();
                float max = Mathf.Max(0f, player.GetMaxStamina());
                // Stamina and eitr show when at least 0.001 below max or on the activator, and stay
                // 1 s after. A max of 0.001 or less keeps them hidden even with the activator
                // held.
                bool wanted = max > 0.001f && ((SolneDexPlugin.StaminaActivator.Value && activator) || value < max - 0.001f);
                _staminaGate.Update(wanted, dt, hideDelay: HudVisibilityReworkSystem.ResourceHideDelay, SolneDexPlugin.ResourceFadeSeconds.Value, SolneDexPlugin.ResourceFadeSeconds.Value);
            }
            else
            {
                _staminaGate.Restore();
            }
        }

        if (_eitrGate != null)
        {
            if (SolneDexPlugin.DynamicEitr.Value)
            {
                float value = player.GetEitr();
                float max = Mathf.Max(0f, player.GetMaxEitr());
                bool wanted = max > 0.001f && ((SolneDexPlugin.EitrActivator.Value && activator) || value < max - 0.001f);
                _eitrGate.Update(wanted, dt, hideDelay: HudVisibilityReworkSystem.ResourceHideDelay, SolneDexPlugin.ResourceFadeSeconds.Value, SolneDexPlugin.ResourceFadeSeconds.Value);
            }
            else
            {
                _eitrGate.Restore();
            }
        }

        if (_adrenalineGate != null)
        {
            if (SolneDexPlugin.DynamicAdrenaline.Value)
            {
                float value = Mathf.Max(0f, player.GetAdrenaline());
                float max = Mathf.Max(0f, player.GetMaxAdrenaline());
                bool wanted = max > 0.001f && ((SolneDexPlugin.AdrenalineActivator.Value && activator) || value > 0.001f);
                _adrenalineGate.Update(wanted, dt, hideDelay: 0f, SolneDexPlugin.ResourceFadeSeconds.Value, SolneDexPlugin.ResourceFadeSeconds.Value);
            }
            else
            {
                _adrenalineGate.Restore();
            }
        }
    }

    /// <summary>
    /// A sudden jump in cooldown is treated as a use of the power. Example: a cooldown going from 0
    /// to 300 is more than 2 above the last sample and over 5, which opens a 1.25 second reveal.
    /// The first sample is -1, so it cannot trigger this.
    /// </summary>
    private void UpdateForsakenPower(Player player, bool combat, bool inventoryOpen, bool activator, float dt)
    {
        if (_forsakenSet == null)
            return;

        if (!SolneDexPlugin.DynamicForsakenPower.Value)
        {
            _forsakenSet.Restore();
            return;
        }

        player.GetGuardianPowerHUD(out StatusEffect power, out float cooldown);
        bool hasPower = power != null;
        bool onCooldown = cooldown > 0f;

        if (_lastForsakenCooldown >= 0f && cooldown > _lastForsakenCooldown + 2f && cooldown > 5f)
            _forsakenOnUseUntil = Time.unscaledTime + 1.25f;
        _lastForsakenCooldown = cooldown;

        bool forsakenReveal = SolneDexPlugin.ForsakenOnUse.Value
                              && Time.unscaledTime < _forsakenOnUseUntil;

        bool cooldownEnding = SolneDexPlugin.ForsakenCooldownEnding.Value
                              && onCooldown
                              && cooldown <= HudVisibilityReworkSystem.ForsakenPreviewSeconds;

        // Without a power, the icon group is never wanted, whatever the other conditions.
        bool wanted = hasPower
                      && ((SolneDexPlugin.ForsakenCombat.Value && combat)
                          || (SolneDexPlugin.ForsakenInventory.Value && inventoryOpen)
                          || (SolneDexPlugin.ForsakenActivator.Value && activator)
                          || forsakenReveal
                          || cooldownEnding);

        // While on cooldown the icon shows a derived unavailable sprite, otherwise the power's own
        // icon. The color is forced to white, so the sprite alone shows availability.
        if (hasPower && _hud.m_gpIcon != null)
        {
            Sprite original = power.m_icon;
            if (_forsakenCachedPower != power || _forsakenOriginalSprite != original)
            {
                _forsakenCachedPower = power;
                _forsakenOriginalSprite = original;
                _forsakenUnavailableSprite = HudVisibilityReworkSystem.GetForsakenUnavailableSprite(original);
            }

            // A null derived sprite leaves the current icon in place instead of clearing it.
            Sprite wantedSprite = onCooldown ? _forsakenUnavailableSprite : _forsakenOriginalSprite;
            if (wantedSprite != null && _hud.m_gpIcon.sprite != wantedSprite)
                _hud.m_gpIcon.sprite = wantedSprite;
            if (_hud.m_gpIcon.color != Color.white)
                _hud.m_gpIcon.color = Color.white;
        }
        else
        {
            _forsakenCachedPower = null;
            _forsakenOriginalSprite = null;
            _forsakenUnavailableSprite = null;
        }

        _forsakenSet.Update(wanted, dt, 0f, SolneDexPlugin.ForsakenFadeSeconds.Value);
    }

    /// <summary>
    /// Each panel from the other plugin is wanted only with the inventory open or the activator
    /// held, depending on its own options. Each one is restored when its toggle is off.
    /// </summary>
    private void UpdateMlui(bool inventoryOpen, bool activator, float dt)
    {
        if (_mluiWeightGate != null)
        {
            if (SolneDexPlugin.DynamicMluiWeight.Value)
            {
                bool wanted = (SolneDexPlugin.MluiWeightInventory.Value && inventoryOpen)
                              || (SolneDexPlugin.MluiWeightActivator.Value && activator);
                _mluiWeightGate.Update(wanted, dt, 0f, SolneDexPlugin.MluiFadeSeconds.Value, SolneDexPlugin.MluiFadeSeconds.Value);
            }
            else
            {
                _mluiWeightGate.Restore();
            }
        }

        if (_mluiSlotsGate != null)
        {
            if (SolneDexPlugin.DynamicMluiSlots.Value)
            {
                bool wanted = (SolneDexPlugin.MluiSlotsInventory.Value && inventoryOpen)
                              || (SolneDexPlugin.MluiSlotsActivator.Value && activator);
                _mluiSlotsGate.Update(wanted, dt, 0f, SolneDexPlugin.MluiFadeSeconds.Value, SolneDexPlugin.MluiFadeSeconds.Value);
            }
            else
            {
                _mluiSlotsGate.Restore();
            }
        }
    }

    /// <summary>
    /// Used when the dynamic resource bars are switched off while the rest of the HUD handling
    /// continues or is disabled.
    /// </summary>
    private void RestoreResourceBars()
    {
        _staminaGate?.Restore();
        _eitrGate?.Restore();
        _adrenalineGate?.Restore();
    }
    /// <summary>
    /// Matches RestoreEverything except for the stamina, eitr and adrenaline gates, which can stay
    /// active while the HUD feature is off.
    /// </summary>
    private void RestoreDynamicOnly()
    {
        RestoreHealthUnderfillColors();
        _hotbarGate?.Restore();
        _quickbarGate?.Restore();
        RestoreCdevQuickSlots();
        _hotbarActionWasActive = false;
        _hotbarRevealUntil = -999f;
        _mluiWeightGate?.Restore();
        _mluiSlotsGate?.Restore();
        RestoreHealthBackingImages();
        _healthSet?.Restore();
        _foodSet?.Restore();
        _forsakenSet?.Restore();
    }
    /// <summary>
    /// Restores every gate and set, puts back tinted colors and hidden backings, and clears the
    /// hotbar reveal state. A later LateUpdate fades them again if conditions call for it.
    /// </summary>
    internal void RestoreEverything()
    {
        RestoreHealthUnderfillColors();
        _hotbarGate?.Restore();
        _quickbarGate?.Restore();
        RestoreCdevQuickSlots();
        _hotbarActionWasActive = false;
        _hotbarRevealUntil = -999f;
        _staminaGate?.Restore();
        _eitrGate?.Restore();
        _adrenalineGate?.Restore();
        _mluiWeightGate?.Restore();
        _mluiSlotsGate?.Restore();
        RestoreHealthBackingImages();
        _healthSet?.Restore();
        _foodSet?.Restore();
        _forsakenSet?.Restore();
    }

    /// <summary>
    /// Extends the hotbar reveal when equipment changes. If an equip action was active, it uses the
    /// longer post-action hold, otherwise the short instant-equip window. Mathf.Max never shortens
    /// a window that is already running.
    /// </summary>
    internal void NotifyHotbarEquipmentChanged()
    {
        if (!SolneDexPlugin.HotbarEquipActions.Value)
            return;
        float seconds = _hotbarActionWasActive
            ? HudVisibilityReworkSystem.HotbarPostActionHoldSeconds
            : HudVisibilityReworkSystem.HotbarInstantEquipRevealSeconds;
        _hotbarRevealUntil = Mathf.Max(_hotbarRevealUntil, Time.unscaledTime + seconds);
    }

    /// <summary>
    /// Restores before unregistering so that no faded or tinted element is left behind once the
    /// component is gone.
    /// </summary>
    private void OnDestroy()
    {
        RestoreEverything();
        HudVisibilityReworkSystem.Unregister(this);
    }
}
