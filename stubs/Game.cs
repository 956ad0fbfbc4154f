// Stand-in for the game's own classes, which can't be had here: only the members that the
// plug-in and the start call, with the game's plain behaviour.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

// One object's saved data, and the session that owns it.
public class ZDO
{
    private readonly Dictionary<string, object> _data = new Dictionary<string, object>();
    public long m_owner;

    public void Set(string key, object value) => _data[key] = value;

    public T Get<T>(string key, T defaultValue = default) =>
        _data.TryGetValue(key, out object value) ? (T)value : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    // This client's session.
    private const long LocalSession = 1;
    private ZDO m_zdo;

    private void Awake() { m_zdo = new ZDO(); }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo.m_owner == LocalSession;
    public void ClaimOwnership() { m_zdo.m_owner = LocalSession; }
}

public static class ZInput
{
    // The buttons the start holds down.
    public static readonly HashSet<string> Held = new HashSet<string>();

    public static bool GetButton(string name) => Held.Contains(name);
}

// A ward: it refuses the local player within its radius.
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;

    private void Awake() { m_allAreas.Add(this); }
    private void OnDestroy() { m_allAreas.Remove(this); }

    /// <summary>
    /// flash and wardCheck are ignored and every ward in range refuses, where the game's ward lets
    /// its permitted players through and ignores a disabled ward.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) =>
        !m_allAreas.Any(a => Vector3.Distance(a.transform.position, point) <= a.m_radius + radius);
}

public class MessageHud
{
    public enum MessageType { Center }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(p => Hash(p.name) == hash);

    // A hash that stays the same from run to run, unlike string.GetHashCode.
    public static int Hash(string name)
    {
        int hash = 17;
        foreach (char c in name) hash = hash * 31 + c;
        return hash;
    }
}

public class ItemDrop : MonoBehaviour
{
    // What lies on the ground.
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    public static void DropItem(ItemData item)
    {
        var drop = new GameObject(item.m_dropPrefab.name).AddComponent<ItemDrop>();
        drop.m_itemData = item;
        s_instances.Add(drop);
    }

    public static void SaveToZDO(int slot, ItemData item, ZDO zdo)
    {
        zdo.Set(slot + "_durability", item.m_durability);
        zdo.Set(slot + "_quality", item.m_quality);
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo, int slot)
    {
        item.m_durability = zdo.Get(slot + "_durability", item.m_durability);
        item.m_quality = zdo.Get(slot + "_quality", item.m_quality);
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public float m_durability = 100f;
        public int m_quality = 1;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType
        {
            Material, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, TwoHandedWeapon, Torch, Shoulder,
            Utility, Tool, Trinket,
        }

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;

    public Inventory(int width, int height) { m_width = width; m_height = height; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    // Into the first free cell, row by row.
    public bool AddItem(ItemDrop.ItemData item)
    {
        // Never stacks: each item takes a cell of its own, where the game first tops up a stack of
        // the same item.
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (AddItem(item, new Vector2i(x, y))) return true;
        return false;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        return true;
    }
}

public class Humanoid : MonoBehaviour
{
    protected ItemDrop.ItemData m_helmetItem, m_chestItem, m_legItem, m_shoulderItem,
        m_utilityItem, m_trinketItem, m_rightItem, m_leftItem;
    private readonly Inventory m_inventory = new Inventory(8, 4);
    public bool m_blocking;
    public float m_health = 100f;

    public Inventory GetInventory() => m_inventory;
    public bool IsBlocking() => m_blocking;
    public bool IsDead() => m_health <= 0f;

    /// <summary>
    /// Always true and changes only one field, where the game's EquipItem also frees the left hand
    /// for a two-handed weapon.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        ref ItemDrop.ItemData field = ref Field(item);
        if (field != null) field.m_equipped = false;
        field = item;
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        ref ItemDrop.ItemData field = ref Field(item);
        if (field == item) field = null;
        item.m_equipped = false;
    }

    // Weapons, bows, torches and tools go in the right hand, shields in the left.
    private ref ItemDrop.ItemData Field(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemType.Helmet: return ref m_helmetItem;
            case ItemType.Chest: return ref m_chestItem;
            case ItemType.Legs: return ref m_legItem;
            case ItemType.Shoulder: return ref m_shoulderItem;
            case ItemType.Utility: return ref m_utilityItem;
            case ItemType.Trinket: return ref m_trinketItem;
            case ItemType.Shield: return ref m_leftItem;
            default: return ref m_rightItem;
        }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private void Awake() { m_localPlayer = this; }

    // The HUD.
    public void Message(MessageHud.MessageType type, string msg) { Console.WriteLine(msg); }
}

// One slot's use point: the game calls m_onUse on E (no item) and on a hotbar use (the item).
public class Switch : MonoBehaviour
{
    public Func<Switch, Humanoid, ItemDrop.ItemData, bool> m_onUse;
}

public class ArmorStand : MonoBehaviour
{
    private List<ArmorStandSlot> m_slots;
    private ZNetView m_nview;
    private ItemDrop.ItemData m_queuedItem;
    private int m_queuedSlot;

    public class ArmorStandSlot
    {
        public Switch m_switch;
        public List<ItemType> m_supportedTypes;
    }

    // The stand's prefab: helmet, chest, legs, shoulder, utility, right hand, left hand.
    private static readonly ItemType[][] SlotTypes =
    {
        new[] { ItemType.Helmet }, new[] { ItemType.Chest }, new[] { ItemType.Legs }, new[] { ItemType.Shoulder },
        new[] { ItemType.Utility }, new[] { ItemType.OneHandedWeapon, ItemType.TwoHandedWeapon, ItemType.Bow, ItemType.Torch },
        new[] { ItemType.Shield, ItemType.Torch },
    };

    private void Awake()
    {
        m_nview = gameObject.GetComponent<ZNetView>();
        m_slots = SlotTypes.Select((types, i) => new ArmorStandSlot
        {
            m_switch = new GameObject("slot" + i).AddComponent<Switch>(),
            m_supportedTypes = types.ToList(),
        }).ToList();
        foreach (ArmorStandSlot slot in m_slots) slot.m_switch.m_onUse = UseItem;
    }

    public bool UseItem(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        int slot = m_slots.FindIndex(s => s.m_switch == caller);
        if (item == null)
        {
            // E on a slot drops its piece.
            int hash = GetAttachedItem(slot);
            if (hash == 0) return false;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop.ItemData dropped = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            dropped.m_dropPrefab = prefab;
            ItemDrop.LoadFromZDO(dropped, m_nview.GetZDO(), slot);
            DestroyAttachment(slot);
            ItemDrop.DropItem(dropped);
            return true;
        }
        if (GetAttachedItem(slot) != 0 || !CanAttach(m_slots[slot], item)) return false;
        m_queuedItem = item;
        m_queuedSlot = slot;
        UpdateAttach();
        return true;
    }

    private bool CanAttach(ArmorStandSlot slot, ItemDrop.ItemData item) =>
        slot.m_supportedTypes.Contains(item.m_shared.m_itemType);

    private void UpdateAttach()
    {
        if (m_queuedItem == null) return;
        Player.m_localPlayer.UnequipItem(m_queuedItem);
        Player.m_localPlayer.GetInventory().RemoveItem(m_queuedItem);
        m_nview.GetZDO().Set(m_queuedSlot + "_item", ObjectDB.Hash(m_queuedItem.m_dropPrefab.name));
        ItemDrop.SaveToZDO(m_queuedSlot, m_queuedItem, m_nview.GetZDO());
        m_queuedItem = null;
    }

    public int GetAttachedItem(int slot) => m_nview.GetZDO().Get(slot + "_item", 0);

    public void DestroyAttachment(int slot) { m_nview.GetZDO().Set(slot + "_item", 0); }
}
