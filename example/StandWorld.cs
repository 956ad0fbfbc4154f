/*
 * A console driver that builds a small world of a player, a seven-slot armor stand and an item
 * database with both plug-ins loaded, then turns text commands into game events. Run picks a
 * command by its verb and argument count, and those commands carry or wear items, use stand slots,
 * step time, toggle blocking, modifier keys and a ward, or print state. Each frame sets Time.time
 * from a frame count and sends Update to the loader's object, so the plug-ins see time pass. The
 * engine's statics outlive a world, so the constructor clears them before anything is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVo.ArmorStandSwap;
using BrasaVo.Core;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.Example
{
    // Does the host's part: the loader starts the plug-ins, the game builds the world, calls
    // the stand's slots on E or a hotbar use, and runs a frame every 0.1 s.
    public class StandWorld
    {
        /// <summary>
        /// Printed for an unknown command, a wrong argument count or a bad argument.
        /// </summary>
        private const string Usage = "usage: carry|wear NAME TYPE, use SLOT NAME, down SLOT, up, wait SECONDS, " +
            "block on|off, key Alt|Shift|Ctrl on|off, ward on|off, show";

        /// <summary>
        /// Reads the stand's private slot list, so Use and Show index slots 0 to 6 in the order the
        /// stand built them.
        /// </summary>
        private static readonly AccessTools.FieldRef<ArmorStand, List<ArmorStand.ArmorStandSlot>> Slots =
            AccessTools.FieldRefAccess<ArmorStand, List<ArmorStand.ArmorStandSlot>>("m_slots");
        /// <summary>
        /// The order of the "worn" line; Show maps "legs" to m_legItem.
        /// </summary>
        private static readonly string[] WornFields =
            { "helmet", "chest", "legs", "shoulder", "utility", "trinket", "right", "left" };

        public readonly GameObject Loader = new GameObject("BepInEx_Manager");
        public readonly Player Player;
        public readonly ArmorStand Stand;
        private GameObject _ward;
        /// <summary>
        /// Frames run since this world started; Time.time is derived from it.
        /// </summary>
        private int _frame;

        public StandWorld()
        {
            // The world is static, as in the engine: a new one starts with nothing held or lying about.
            Time.time = 0f;
            Input.Held.Clear();
            ZInput.Held.Clear();
            ItemDrop.s_instances.Clear();
            PrivateArea.m_allAreas.Clear();

            // The hard dependency first, as the loader orders them.
            Loader.AddComponent<CorePlugin>();
            Loader.AddComponent<ArmorStandSwapPlugin>();
            // ObjectDB.instance must exist before Carry is used.
            new GameObject("_GameMain").AddComponent<ObjectDB>();
            // Player's Awake sets Player.m_localPlayer, which the stand uses when it takes an
            // item.
            Player = new GameObject("Player").AddComponent<Player>();
            var stand = new GameObject("ArmorStand");
            // Added before ArmorStand because the stand's Awake finds it with GetComponent; the
            // other order would leave the stand without its saved data.
            stand.AddComponent<ZNetView>();
            Stand = stand.AddComponent<ArmorStand>();
        }

        public static int Main()
        {
            var world = new StandWorld();
            string line;
            while ((line = Console.ReadLine()) != null) world.Run(line);
            world.Close();
            return 0;
        }

        public void Run(string line)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Bad numbers, unknown enum names, slot indexes out of range, a missing item and a
            // full inventory all print the usage; any other exception reaches the caller.
            try
            {
                // The key is the verb plus the argument count, so "use 0 HelmetBronze" gives "use
                // 2", and an empty line gives "", which goes to default.
                switch (w.Length > 0 ? w[0] + " " + (w.Length - 1) : "")
                {
                    case "carry 2": Carry(w[1], w[2]); break;
                    // A fresh copy is carried and then equipped, replacing whatever held the same
                    // field.
                    case "wear 2": Player.EquipItem(Carry(w[1], w[2])); break;
                    case "use 2":
                        // First throws when no carried item has that name.
                        ItemDrop.ItemData item = Player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == w[2]);
                        Use(w[1], item);
                        break;
                    case "down 1":
                        // The button stays held until "up", so the plug-ins can time the press.
                        ZInput.Held.Add("Use");
                        Use(w[1], null);
                        break;
                    case "up 0":
                        ZInput.Held.Remove("Use");
                        // One frame runs after the release, so Update sees it.
                        Frame();
                        break;
                    case "wait 1":
                        // Ten frames per second, rounded: "wait 0.5" runs 5 frames and "wait 1"
                        // runs 10; a negative time runs none.
                        for (int i = (int)Math.Round(float.Parse(w[1]) * 10); i > 0; i--) Frame();
                        break;
                    case "block 1": Player.m_blocking = On(w[1]); break;
                    case "key 2":
                        // "Alt", "Shift" and "Ctrl" become LeftAlt, LeftShift and LeftControl; any
                        // other name throws.
                        var key = Enum.Parse<KeyCode>("Left" + (w[1] == "Ctrl" ? "Control" : w[1]));
                        if (On(w[2])) Input.Held.Add(key); else Input.Held.Remove(key);
                        break;
                    case "ward 1":
                        // There is at most one ward, and destroying it takes it out of m_allAreas.
                        if (_ward != null) UnityEngine.Object.Destroy(_ward);
                        // A new object sits at the origin, as the stand does, so the ward covers
                        // the stand.
                        if (On(w[1])) (_ward = new GameObject("guard_stone")).AddComponent<PrivateArea>();
                        break;
                    case "show 0": Show(); break;
                    default: Console.WriteLine(Usage); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException)
            {
                Console.WriteLine(Usage);
            }
        }

        // Destroying the loader's object unloads the plug-ins.
        public void Close() => UnityEngine.Object.Destroy(Loader);

        /// <summary>
        /// Only "on" and "off" are accepted.
        /// </summary>
        private static bool On(string word) => word == "on" ? true : word == "off" ? false : throw new FormatException();

        private void Frame()
        {
            // Pre-increment, so frame 1 is 0.1 s and frame 10 is 1.0 s.
            Time.time = ++_frame / 10f;
            // Calls Update on every component of the loader's object; a destroyed plug-in is
            // skipped.
            Loader.SendMessage("Update");
        }

        private void Use(string slot, ItemDrop.ItemData item)
        {
            Switch use = Slots(Stand)[int.Parse(slot)].m_switch;
            // The item is null for an E press and the carried item for a hotbar use.
            use.m_onUse(use, Player, item);
        }

        // The item's prefab is made the first time its name is seen.
        private ItemDrop.ItemData Carry(string name, string type)
        {
            // Parsed before anything is made, so a bad type leaves no prefab behind.
            var itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(type);
            GameObject prefab = ObjectDB.instance.m_items.Find(p => p.name == name);
            // A name that was seen before reuses its prefab, and the type given this time is
            // ignored.
            if (prefab == null)
            {
                prefab = new GameObject(name);
                ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_name = name;
                shared.m_itemType = itemType;
                ObjectDB.instance.m_items.Add(prefab);
            }
            // Each carry gets its own copy, linked to its prefab so the stand can store the
            // prefab's name hash.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // The prefab stays registered even when the item doesn't fit.
            if (!Player.GetInventory().AddItem(item)) throw new InvalidOperationException("inventory full");
            return item;
        }

        private void Show()
        {
            // Each slot's stored hash is looked up in the database; an empty slot or an unknown
            // hash prints "-".
            Console.WriteLine("stand: " + string.Join(", ", Slots(Stand).Select((s, i) =>
                i + " " + (ObjectDB.instance.GetItemPrefab(Stand.GetAttachedItem(i))?.name ?? "-"))));
            Console.WriteLine("worn: " + string.Join(", ", WornFields.Select(f =>
                f + " " + (Traverse.Create(Player).Field<ItemDrop.ItemData>("m_" + (f == "legs" ? "leg" : f) + "Item").Value?.m_shared.m_name ?? "-"))));
            Inventory inventory = Player.GetInventory();
            // The free-cell count comes first, then name, grid x,y and * when equipped, e.g. "31
            // free, HelmetBronze 0,0*".
            Console.WriteLine("inventory: " + string.Join(", ", inventory.GetAllItems().Select(i =>
                i.m_shared.m_name + " " + i.m_gridPos.x + "," + i.m_gridPos.y + (i.m_equipped ? "*" : ""))
                .Prepend(inventory.GetEmptySlots() + " free")));
            // Every item dropped in this world, by name.
            Console.WriteLine("ground: " + string.Join(", ", ItemDrop.s_instances.Select(d => d.m_itemData.m_shared.m_name)));
        }
    }
}
