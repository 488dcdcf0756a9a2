// Stand-in for the game's own classes (characters, the local player, ships, input): just the members the plugin calls and the host needs, so it runs here.
using System.Collections.Generic;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public interface Hoverable
{
    string GetHoverText();
}

public class Ship : MonoBehaviour
{
    // Wind direction relative to the ship's heading, in degrees.
    public float m_windAngle;
    public float GetWindAngle() => m_windAngle;
}

public class Character : MonoBehaviour
{
    public float m_health = 100f, m_maxHealth = 100f;
    public bool m_crouchToggled;
    private readonly List<StatusEffect> m_statusEffectList = new List<StatusEffect>();

    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public bool IsCrouching() => m_crouchToggled;
    public List<StatusEffect> GetStatusEffects() => m_statusEffectList;

    public StatusEffect AddStatusEffect(StatusEffect se)
    {
        if (se == null) return null;
        RemoveStatusEffect(se.NameHash());
        StatusEffect copy = se.Clone();
        copy.m_time = 0f;
        m_statusEffectList.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash) => m_statusEffectList.RemoveAll(se => se.NameHash() == nameHash) > 0;

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        foreach (StatusEffect se in m_statusEffectList) se.m_time += dt;
        m_statusEffectList.RemoveAll(se => se.IsDone());
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem;
    public Attack m_currentAttack;
    public bool m_weaponLoaded = true;
    // Held attack input: a bow draws while it is held and fires when it is let go.
    public bool m_attackHold;
    protected float m_attackDrawTime;
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    protected HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;
    public Inventory GetInventory() => m_inventory;
    public bool IsWeaponLoaded() => m_weaponLoaded;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return m_rightItem;
    }

    /// <summary>
    /// triggerEquipEffects is ignored in this stub, so equipping never plays an effect, unlike the
    /// game, which triggers the item's equip effects when that argument is true.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item.m_equipped || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false);
                if (IsTwoHanded(m_leftItem)) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (IsTwoHanded(m_rightItem)) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        if (item.m_shared.m_attack.m_requiresReload) m_weaponLoaded = false;
        UpdateEquipmentStatusEffects();
        return true;
    }

    /// <summary>
    /// triggerEquipEffects is ignored here as well, so unequipping plays no effect, unlike the
    /// game, which triggers the item's unequip effects when that argument is true.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
        UpdateEquipmentStatusEffects();
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item) => item != null &&
        (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);

    // Keeps one status effect per equipped item that grants one, and the set of their sources.
    private void UpdateEquipmentStatusEffects()
    {
        var now = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
            if (item != null && item.m_shared.m_equipStatusEffect != null) now.Add(item.m_shared.m_equipStatusEffect);
        foreach (StatusEffect se in m_equipmentStatusEffects)
            if (!now.Contains(se)) RemoveStatusEffect(se.NameHash());
        foreach (StatusEffect se in now)
            if (!m_equipmentStatusEffects.Contains(se)) AddStatusEffect(se);
        m_equipmentStatusEffects = now;
    }

    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_leftItem })
            if (item != null) armor += item.m_shared.m_armor;
        return armor;
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || m_currentAttack != null) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (attack.m_requiresReload && !m_weaponLoaded) return false;
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }

    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        return Mathf.Clamp01(m_attackDrawTime / Mathf.Max(0.01f, weapon.m_shared.m_attack.m_drawDurationMin));
    }

    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_attack.m_bowDraw && m_currentAttack == null)
        {
            if (m_attackHold) m_attackDrawTime += dt;
            else if (m_attackDrawTime > 0f)
            {
                StartAttack(null, false);
                m_attackDrawTime = 0f;
            }
        }
        else if (!m_attackHold) m_attackDrawTime = 0f;
        m_currentAttack?.Update(dt);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public string m_progressText = "";
        public float m_time, m_duration;
    }

    public float m_stamina = 100f, m_maxStamina = 100f, m_eitr, m_maxEitr, m_adrenaline, m_maxAdrenaline;
    public float m_stealthFactor = 0.5f;
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;
    // What the crosshair points at; the host sets it as the camera would.
    public GameObject m_hovering;
    public bool m_attached;
    public Transform m_attachPoint, m_attachPointCamera;
    public List<Recipe> m_knownRecipes = new List<Recipe>();
    private Ship m_shipControl;
    private readonly List<Food> m_foods = new List<Food>();
    private List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    private float m_timeSinceTargeted = 999f, m_timeSinceSensed = 999f;

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public float GetAdrenaline() => m_adrenaline;
    public float GetMaxAdrenaline() => m_maxAdrenaline;
    public float GetStealthFactor() => m_stealthFactor;
    public List<Food> GetFoods() => m_foods;
    public GameObject GetHoverObject() => m_hovering;
    public bool IsAttached() => m_attached;
    public Transform GetAttachCameraPoint() => m_attachPointCamera;
    public Ship GetControlledShip() => m_shipControl;
    public void StartShipControl(Ship ship) => m_shipControl = ship;
    public void StopShipControl() => m_shipControl = null;
    public bool InPlaceMode() => m_rightItem != null && m_rightItem.m_shared.m_buildPieces;
    public bool IsTargeted() => m_timeSinceTargeted < 1f;
    public bool IsSensed() => m_timeSinceSensed < 1f;

    // An enemy reports it senses (and, when alerted, targets) this player; each report lasts a second.
    public void OnTargeted(bool sensed, bool alerted)
    {
        if (sensed) m_timeSinceSensed = 0f;
        if (alerted) m_timeSinceTargeted = 0f;
    }

    public void AttachStart(Transform attachPoint, Transform cameraPoint)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachPointCamera = cameraPoint;
    }

    public void AttachStop()
    {
        m_attached = false;
        m_attachPoint = null;
        m_attachPointCamera = null;
    }

    public void OnSpawned() => m_actionQueue.Clear();

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    public bool ActivateGuardianPower()
    {
        if (m_guardianSE == null || m_guardianPowerCooldown > 0f) return false;
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        AddStatusEffect(m_guardianSE);
        return true;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_foodEitr <= 0f) return false;
        Food food = m_foods.Find(f => f.m_name == shared.m_name);
        if (food != null && !food.CanEatAgain()) return false;
        if (food == null)
        {
            if (m_foods.Count >= 3)
            {
                food = m_foods.Find(f => f.CanEatAgain());
                if (food == null) return false;
            }
            else m_foods.Add(food = new Food());
        }
        food.m_name = shared.m_name;
        food.m_item = item;
        food.m_time = shared.m_foodBurnTime;
        food.m_health = shared.m_food;
        food.m_stamina = shared.m_foodStamina;
        food.m_eitr = shared.m_foodEitr;
        return true;
    }

    // A click on an item in the inventory or hotbar: eat it, or queue its equip/unequip.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (EatFood(item)) (inventory ?? m_inventory).RemoveOneItem(item);
        }
        else if (item.m_equipped) QueueUnequipAction(item);
        else QueueEquipAction(item);
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        foreach (MinorActionData action in m_actionQueue)
            if (action.m_item == item && action.m_type != MinorActionData.ActionType.Reload) return true;
        return false;
    }

    // Queues an equip (taking the item's equip time); queueing an item already queued cancels it.
    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (IsEquipActionQueued(item)) { RemoveEquipAction(item); return; }
        if (item.m_shared.m_equipDuration <= 0f) { EquipItem(item); return; }
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Equip, m_item = item, m_duration = item.m_shared.m_equipDuration, m_progressText = "Equipping" });
    }

    public void QueueUnequipAction(ItemDrop.ItemData item)
    {
        if (item == null || !item.m_equipped) return;
        if (IsEquipActionQueued(item)) { RemoveEquipAction(item); return; }
        if (item.m_shared.m_equipDuration <= 0f) { UnequipItem(item); return; }
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Unequip, m_item = item, m_duration = item.m_shared.m_equipDuration, m_progressText = "Unequipping" });
    }

    public void QueueReloadAction()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || m_actionQueue.Exists(a => a.m_type == MinorActionData.ActionType.Reload)) return;
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Reload, m_item = weapon, m_duration = weapon.m_shared.m_attack.m_reloadTime, m_progressText = "Reloading" });
    }

    public void RemoveEquipAction(ItemDrop.ItemData item)
    {
        if (item != null) m_actionQueue.RemoveAll(a => a.m_item == item && a.m_type != MinorActionData.ActionType.Reload);
    }

    public void ClearActionQueue() => m_actionQueue.Clear();

    public void GetActionProgress(out string name, out float progress, out MinorActionData data)
    {
        data = m_actionQueue.Count > 0 ? m_actionQueue[0] : null;
        name = data != null ? data.m_progressText : "";
        progress = data == null ? 0f : data.m_duration <= 0f ? 1f : Mathf.Clamp01(data.m_time / data.m_duration);
    }

    public bool HaveRequirements(Recipe recipe, int quality)
    {
        foreach (Piece.Requirement req in recipe.m_resources)
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(quality)) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (Piece.Requirement req in requirements)
            if (req.m_resItem != null && req.GetAmount(qualityLevel) > 0)
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel));
    }

    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        m_timeSinceTargeted += dt;
        m_timeSinceSensed += dt;
        m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        foreach (Food food in m_foods) food.m_time -= dt * Game.m_foodRate;
        m_foods.RemoveAll(f => f.m_time <= 0f);
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_attack.m_requiresReload && !m_weaponLoaded && m_currentAttack == null) QueueReloadAction();
        if (m_actionQueue.Count == 0) return;
        MinorActionData action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Equip) EquipItem(action.m_item);
        else if (action.m_type == MinorActionData.ActionType.Unequip) UnequipItem(action.m_item);
        else m_weaponLoaded = true;
    }
}

// The game's input layer: which input is in use, named buttons bound to keys, and the pointer.
public class ZInput
{
    public enum InputMode { Mouse, Gamepad, Touch }

    public static ZInput instance;
    public InputMode m_inputMode = InputMode.Mouse;
    private readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "JoyAltKeys", KeyCode.JoystickButton4 }, { "JoyHotbarLeft", KeyCode.JoystickButton11 }, { "JoyHotbarRight", KeyCode.JoystickButton12 },
        { "JoyDPadLeft", KeyCode.JoystickButton13 }, { "JoyDPadRight", KeyCode.JoystickButton14 }, { "JoyDPadUp", KeyCode.JoystickButton15 },
        { "JoyDPadDown", KeyCode.JoystickButton16 }, { "JoyRStickUp", KeyCode.JoystickButton17 }, { "JoyRStickDown", KeyCode.JoystickButton18 }
    };

    public static void Initialize()
    {
        if (instance == null) instance = new ZInput();
    }

    private static InputMode Mode => instance != null ? instance.m_inputMode : InputMode.Mouse;
    public static bool IsMouseActive() => Mode == InputMode.Mouse;
    public static bool IsGamepadActive() => Mode == InputMode.Gamepad;
    public static bool IsExclusiveGamepadActive() => Mode == InputMode.Gamepad;
    public static bool IsTouchActive() => Mode == InputMode.Touch;
    public static Vector3 pointerPosition => Input.mousePosition;

    public static bool GetButton(string name) => instance != null && instance.m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => instance != null && instance.m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
}
