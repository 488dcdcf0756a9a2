// Stand-in for the game's own classes (items, inventory, recipes, attacks, status effects): just the members the plugin calls and the host needs, so it runs here.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Gives the plugin a small game model: item data with shared definitions, a grid inventory,
/// recipes whose costs and station level grow with quality, status-effect timers and a timed
/// attack. An Attack is armed by Start and then advanced by Update with the frame time. It fires
/// its first burst at the trigger time and each further burst one burst interval later. It stops
/// once both its duration and its last burst have passed, and stopping clears the character's
/// current attack. Inventory holds its items in one list, and each item carries its own grid
/// position, so slot lookups scan that list. Its add, move and remove methods report changes
/// through Changed, which invokes m_onChanged.
/// </summary>
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class Game : MonoBehaviour
{
    // Food timers run down this much per second.
    public static float m_foodRate = 1f;
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim }
}

public class StatusEffect
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl, m_time, m_cooldown;
    public bool m_hidden;

    public int NameHash()
    {
        int hash = 23;
        foreach (char c in m_name ?? "") hash = hash * 31 + c;
        return hash;
    }

    public float GetRemaningTime() => m_ttl - m_time;
    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_projectileBursts = 1;
    public float m_burstInterval = 0.1f;
    // Bows draw while the attack is held and fire on release; crossbows need a reload after each shot.
    public bool m_bowDraw, m_requiresReload;
    public float m_drawDurationMin = 1f, m_reloadTime = 2f;
    // Seconds from start until the (first) projectile or hit, and until the attack ends.
    public float m_triggerTime = 0.4f, m_duration = 0.8f;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private float m_time;
    private int m_fired;
    private bool m_done;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (character == null || weapon == null) return false;
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        m_fired = 0;
        m_done = false;
        // A reloading weapon spends its load as the attack starts.
        if (m_requiresReload) character.m_weaponLoaded = false;
        return true;
    }

    public void Update(float dt)
    {
        if (m_done) return;
        m_time += dt;
        // The attack triggers once, firing its first burst; the later bursts follow on its own update.
        if (m_fired == 0 && m_time >= m_triggerTime) OnAttackTrigger();
        while (!m_done && m_fired > 0 && m_fired < m_projectileBursts && m_time >= m_triggerTime + m_fired * m_burstInterval)
            m_fired++;
        if (!m_done && m_fired >= m_projectileBursts && m_time >= Mathf.Max(m_duration, m_triggerTime + (m_projectileBursts - 1) * m_burstInterval))
            Stop();
    }

    public void OnAttackTrigger()
    {
        m_fired++;
    }

    public void Stop()
    {
        if (m_done) return;
        m_done = true;
        if (m_character != null && m_character.m_currentAttack == this) m_character.m_currentAttack = null;
    }

    public bool IsDone() => m_done;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, TwoHandedWeapon, Torch, Shoulder, Utility, Tool, TwoHandedWeaponLeft }

        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public float m_armor, m_equipDuration = 1f, m_maxDurability = 100f;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime = 1800f;
            public bool m_teleportable = true;
            // True for a build tool: holding it puts the player in placement mode (the game keeps a piece table here).
            public bool m_buildPieces;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public StatusEffect m_equipStatusEffect;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public float m_durability = 100f;

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }

        public bool IsEquipable() => IsWeapon() || m_shared.m_itemType >= ItemType.Shield && m_shared.m_itemType != ItemType.Ammo;

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    // 0: no crafting station needed; otherwise the station level for quality 1 (one more per quality).
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetRequiredStationLevel(int quality) => m_minStationLevel <= 0 ? 0 : m_minStationLevel + Mathf.Max(0, quality - 1);
}

public class Inventory
{
    public Action m_onChanged;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;

    public Inventory(string name, int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void Changed() => m_onChanged?.Invoke();

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }


    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    // Stacks onto matching items first, then takes the first free slot (row by row).
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (other == item || other.m_shared.m_name != item.m_shared.m_name || other.m_quality != item.m_quality) continue;
            int move = Mathf.Min(item.m_shared.m_maxStackSize - other.m_stack, item.m_stack);
            if (move <= 0) continue;
            other.m_stack += move;
            item.m_stack -= move;
        }
        if (item.m_stack > 0)
        {
            Vector2i? free = FindEmptySlot();
            if (free == null) { Changed(); return false; }
            item.m_gridPos = free.Value;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    private Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    // Drops `amount` of `item` (from `fromInventory`) on slot x,y: moves into an empty slot, stacks onto a matching item, or swaps.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData target = GetItemAt(x, y);
        if (target == item) return true;
        amount = Mathf.Clamp(amount, 1, item.m_stack);
        if (target == null)
        {
            if (amount < item.m_stack)
            {
                ItemDrop.ItemData split = item.Clone();
                split.m_stack = amount;
                split.m_equipped = false;
                item.m_stack -= amount;
                AddItem(split, new Vector2i(x, y));
                fromInventory?.Changed();
                return true;
            }
            fromInventory?.m_inventory.Remove(item);
            item.m_gridPos = new Vector2i(x, y);
            if (!m_inventory.Contains(item)) m_inventory.Add(item);
        }
        else if (target.m_shared.m_name == item.m_shared.m_name && target.m_quality == item.m_quality && target.m_stack < target.m_shared.m_maxStackSize)
        {
            int move = Mathf.Min(target.m_shared.m_maxStackSize - target.m_stack, amount);
            target.m_stack += move;
            item.m_stack -= move;
            if (item.m_stack <= 0) fromInventory?.m_inventory.Remove(item);
        }
        else if (fromInventory == this && amount == item.m_stack)
        {
            target.m_gridPos = item.m_gridPos;
            item.m_gridPos = new Vector2i(x, y);
        }
        else return false;
        if (fromInventory != this) fromInventory?.Changed();
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) Changed();
        return removed;
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
    }

    public void RemoveItem(string name, int amount)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name) continue;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i);
        }
        Changed();
    }
}
