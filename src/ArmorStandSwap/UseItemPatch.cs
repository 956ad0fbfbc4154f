/*
 * Takes over an empty-handed use of an armour stand by the local player and exchanges items
 * between the stand and the player's equipment instead. The prefix either swaps straight away or,
 * while Use is still down, records a PendingPress that Tick settles each frame: a release before
 * HoldSeconds means a swap, and a hold past it re-invokes the game's UseItem with _passToGame set,
 * so the prefix steps aside. Swap first plans every exchange, then checks free inventory space,
 * and only then carries them out in order. Private stand fields and methods are reached through
 * Harmony AccessTools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BrasaVo.Core;
using UnityEngine;

namespace BrasaVo.ArmorStandSwap
{
    [HarmonyPatch(typeof(ArmorStand), nameof(ArmorStand.UseItem))]
    public static class UseItemPatch
    {
        /// <summary>
        /// Assigned in the plugin's Awake and still null if Awake stopped early; every reader
        /// checks for null.
        /// </summary>
        public static Setting<bool> Enabled;
        public static Setting<ModifierKey> FullSwapModifier;
        public static Setting<float> HoldSeconds;

        /// <summary>
        /// References into ArmorStand's private fields, resolved by name once; Swap sets QueuedItem
        /// and QueuedSlot together just before it invokes UpdateAttach.
        /// </summary>
        private static readonly AccessTools.FieldRef<ArmorStand, List<ArmorStand.ArmorStandSlot>> Slots =
            AccessTools.FieldRefAccess<ArmorStand, List<ArmorStand.ArmorStandSlot>>("m_slots");
        private static readonly AccessTools.FieldRef<ArmorStand, ZNetView> NView =
            AccessTools.FieldRefAccess<ArmorStand, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<ArmorStand, ItemDrop.ItemData> QueuedItem =
            AccessTools.FieldRefAccess<ArmorStand, ItemDrop.ItemData>("m_queuedItem");
        private static readonly AccessTools.FieldRef<ArmorStand, int> QueuedSlot =
            AccessTools.FieldRefAccess<ArmorStand, int>("m_queuedSlot");

        private static readonly MethodInfo UpdateAttach =
            AccessTools.Method(typeof(ArmorStand), "UpdateAttach");
        private static readonly MethodInfo CanAttach =
            AccessTools.Method(typeof(ArmorStand), "CanAttach");
        /// <summary>
        /// Tick calls UseItem through this, so the call goes through the prefix again, which lets
        /// it pass because _passToGame is set.
        /// </summary>
        private static readonly MethodInfo StandUseItem =
            AccessTools.Method(typeof(ArmorStand), "UseItem");

        private static bool Prefix(
            ArmorStand __instance, Switch caller, Humanoid user, ItemDrop.ItemData item,
            ref bool __result)
        {
            // Each early true gives the press to the game unchanged: feature off, a hotbar item
            // being used, someone other than the local player, access refused by
            // PrivateArea.CheckAccess, or a stand without a valid network view.
            if (Enabled == null || !Enabled.Value) return true;
            if (item != null) return true;

            var player = user as Player;
            if (player == null || player != Player.m_localPlayer) return true;

            if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false))
                return true;

            var nview = NView(__instance);
            if (nview == null || !nview.IsValid()) return true;

            // True only while Tick re-invokes UseItem, so a long hold reaches the original method.
            if (_passToGame) return true;

            // Still held, so the press can't be judged yet. A repeated call for the same stand
            // keeps the first record, so Since and Everything aren't reset; a different stand
            // replaces it.
            if (UseButtonHeld())
            {
                if (_pending == null || _pending.Stand != __instance)
                {
                    _pending = new PendingPress
                    {
                        Stand = __instance,
                        Caller = caller,
                        Everything = FullSwapHeld(player),
                        Since = Time.time,
                    };
                }
                __result = true; // Keep the press; Tick decides what it turns out to mean.
                return false;
            }

            // Already released on this call: swap now, claiming ownership of the stand's network
            // object first.
            if (!nview.IsOwner()) nview.ClaimOwnership();
            __result = Swap(__instance, player, nview, FullSwapHeld(player));
            return false;
        }

        private static bool UseButtonHeld()
        {
            // Keyboard or controller Use binding; both the prefix and Tick judge how long a press
            // lasts by this.
            return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
        }

        // Called once a frame from the plugin. A press held long enough goes to the game,
        // a released one swaps, and one whose player or stand went away is dropped.
        internal static void Tick()
        {
            PendingPress pending = _pending;
            if (pending == null) return;

            Player player = Player.m_localPlayer;
            // The stand was destroyed, or the player is gone or dead: drop the press without
            // acting.
            if (pending.Stand == null || player == null || player.IsDead())
            {
                _pending = null;
                return;
            }

            if (UseButtonHeld())
            {
                // Example: pressed at Time.time 10.0 with HoldSeconds 1, a frame at 10.4 returns
                // here; from 11.0 on, the press goes to the game.
                float wait = HoldSeconds != null ? HoldSeconds.Value : 1f;
                if (Time.time - pending.Since < wait) return;

                // _pending is cleared before the call, and _passToGame is reset in finally, so an
                // exception inside UseItem cannot leave the prefix switched off.
                _pending = null;
                _passToGame = true;
                try
                {
                    // The arguments follow UseItem(caller, user, item) with a null item, so the
                    // game's own empty-handed behaviour runs.
                    StandUseItem.Invoke(pending.Stand, new object[] { pending.Caller, player, null });
                }
                finally
                {
                    _passToGame = false;
                }
                return;
            }

            // Released in time: the prefix's checks are repeated against the stand's current state
            // before swapping.
            _pending = null;
            ZNetView nview = NView(pending.Stand);
            if (nview == null || !nview.IsValid()) return;
            if (!PrivateArea.CheckAccess(pending.Stand.transform.position, 0f, true, false)) return;
            if (!nview.IsOwner()) nview.ClaimOwnership();
            // Uses Everything as captured at press time, not the keys held now.
            Swap(pending.Stand, player, nview, pending.Everything);
        }

        /// <summary>
        /// Key name for the empty-stand message, with the Mac names on macOS; null for None and
        /// Always, which makes Swap show the block-only text. A null setting counts as Alt, the
        /// config default.
        /// </summary>
        private static string ModifierName()
        {
            bool mac = Application.platform == RuntimePlatform.OSXPlayer ||
                       Application.platform == RuntimePlatform.OSXEditor;
            switch (FullSwapModifier != null ? FullSwapModifier.Value : ModifierKey.Alt)
            {
                case ModifierKey.Shift: return "Shift";
                case ModifierKey.Ctrl: return mac ? "Control" : "Ctrl";
                case ModifierKey.Alt: return mac ? "Option" : "Alt";
                default: return null;
            }
        }

        private static bool FullSwapHeld(Player player)
        {
            // Blocking counts whatever the setting is, so with None a full swap is still possible
            // by blocking.
            if (player != null && player.IsBlocking()) return true;

            switch (FullSwapModifier != null ? FullSwapModifier.Value : ModifierKey.Alt)
            {
                case ModifierKey.Always: return true;
                // Either the left or the right key counts; Input.GetKey reads the physical key,
                // not a game binding.
                case ModifierKey.Shift: return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                case ModifierKey.Ctrl: return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                case ModifierKey.Alt: return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                default: return false;
            }
        }

        // Every equipment field on the player, weapons included.
        private static readonly string[] WornFields =
        {
            "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem",
            "m_utilityItem", "m_trinketItem", "m_rightItem", "m_leftItem",
        };
        /// <summary>
        /// One FieldRef per name, built once; Held and Worn both look names up here, so every
        /// HeldFields name must also be in WornFields.
        /// </summary>
        private static readonly Dictionary<string, AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>> WornRefs =
            WornFields.ToDictionary(n => n, n => AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>(n));

        // Only the hands.
        private static readonly string[] HeldFields = { "m_rightItem", "m_leftItem" };

        /// <summary>
        /// Yields in array order, nulls for empty hands included; callers skip the nulls.
        /// </summary>
        private static IEnumerable<ItemDrop.ItemData> Held(Player player)
        {
            foreach (string name in HeldFields)
                yield return WornRefs[name](player);
        }

        private static IEnumerable<ItemDrop.ItemData> Worn(Player player)
        {
            foreach (string name in WornFields)
                yield return WornRefs[name](player);
        }

        /// <summary>
        /// One planned change on stand slot Slot: FromStand goes into the inventory and FromPlayer
        /// onto the stand, and either may be null. PlayerSlot is the grid cell of FromPlayer, where
        /// FromStand is put back; (-1,-1) means none.
        /// </summary>
        private struct Exchange
        {
            public int Slot;
            public ItemDrop.ItemData FromStand;
            public ItemDrop.ItemData FromPlayer;
            public Vector2i PlayerSlot;
        }

        // A press that is still held. Tick finishes it.
        private sealed class PendingPress
        {
            public ArmorStand Stand;
            public Switch Caller;
            public bool Everything;
            /// <summary>
            /// Time.time at the first held call; Tick compares it with HoldSeconds.
            /// </summary>
            public float Since;
        }

        /// <summary>
        /// At most one press pending at a time, and only for the local player.
        /// </summary>
        private static PendingPress _pending;
        private static bool _passToGame;

        /// <summary>
        /// Returns true when at least one exchange went through. Example without a full swap: the
        /// stand holds a helmet, and the player wears a helmet and holds a sword. The helmets
        /// trade, then the sword goes onto a free slot that accepts it.
        /// </summary>
        private static bool Swap(ArmorStand stand, Player player, ZNetView nview, bool everything)
        {
            List<ArmorStand.ArmorStandSlot> slots = Slots(stand);
            Inventory inventory = player.GetInventory();

            // One entry per thing changing hands: either direction, or both at once.
            var plan = new List<Exchange>();
            var wornUsed = new List<ItemDrop.ItemData>();

            for (int i = 0; i < slots.Count; i++)
            {
                ItemDrop.ItemData fromStand = ReadAttachedItem(stand, nview, i);
                // A slot holding an unknown item is not empty: nothing is put over it.
                if (fromStand == null && stand.GetAttachedItem(i) != 0) continue;
                // Without a full swap, empty stand slots are skipped, so only occupied slots
                // trade; with one, an empty slot can take a worn piece.
                if (fromStand == null && !everything) continue;

                // wornUsed keeps one worn piece from being planned for two slots.
                ItemDrop.ItemData fromPlayer = FindWornFor(player, stand, slots[i], wornUsed);
                if (fromStand == null && fromPlayer == null) continue;

                if (fromPlayer != null) wornUsed.Add(fromPlayer);
                plan.Add(new Exchange
                {
                    Slot = i,
                    FromStand = fromStand,
                    FromPlayer = fromPlayer,
                    PlayerSlot = fromPlayer != null ? fromPlayer.m_gridPos : new Vector2i(-1, -1)
                });
            }

            // Whatever is still in hand goes onto a free slot of the stand.
            int noRoom = 0;
            // Hands not already planned for a trade go onto a free slot; noRoom counts those no
            // slot would take.
            foreach (ItemDrop.ItemData held in Held(player))
            {
                if (held == null || wornUsed.Contains(held)) continue;

                int slot = FreeSlotFor(stand, slots, held, plan);
                if (slot < 0) { noRoom++; continue; }

                wornUsed.Add(held);
                plan.Add(new Exchange { Slot = slot, FromStand = null, FromPlayer = held });
            }

            // Nothing planned: the message says whether a held item had no room, a full swap found
            // nothing, or which key or blocking would have let empty slots be filled.
            if (plan.Count == 0)
            {
                string needs = ModifierName();
                player.Message(MessageHud.MessageType.Center, noRoom > 0
                    ? Texts.Get("brasavo_stand_noroom_held")
                    : everything ? Texts.Get("brasavo_stand_nothing")
                    : needs == null ? Texts.Get("brasavo_stand_empty_block")
                    : Texts.Get("brasavo_stand_empty_key", needs));
                return false;
            }

            // Each item coming off the stand with nothing going back needs a free slot;
            // all trades together need one more.
            int needed = plan.Count(p => p.FromStand != null && p.FromPlayer == null);
            int trades = plan.Count(p => p.FromStand != null && p.FromPlayer != null);
            // Example: two trades and one item coming off with nothing going back give needed 1,
            // trades 2, transient 2, so two empty slots are required.
            int transient = needed + (trades > 0 ? 1 : 0);
            if (transient > inventory.GetEmptySlots())
            {
                player.Message(MessageHud.MessageType.Center, transient == 1
                    ? Texts.Get("brasavo_stand_need_slot")
                    : Texts.Get("brasavo_stand_need_slots", transient.ToString(), needed.ToString()));
                CorePlugin.Log.LogInfo("ArmorStandSwap: refused, " + inventory.GetEmptySlots() + " free slot(s) but " +
                    transient + " needed (" + trades + " trade(s) sharing one slot, " + needed + " arriving " +
                    "with no counterpart)");
                return false;
            }

            int done = 0;
            foreach (Exchange exchange in plan)
            {
                ItemDrop.ItemData leaving = null;
                if (exchange.FromStand != null)
                {
                    // A failed AddItem stops the loop here: earlier exchanges stay done, later
                    // ones are not attempted, and done counts only those that went through.
                    if (inventory.AddItem(exchange.FromStand)) leaving = exchange.FromStand;
                    if (leaving == null)
                    {
                        player.Message(MessageHud.MessageType.Center, Texts.Get("brasavo_stand_full"));
                        break;
                    }

                    // The attachment is destroyed only once its item is in the inventory.
                    stand.DestroyAttachment(exchange.Slot);
                }
                if (exchange.FromPlayer != null)
                {
                    // Queues the player's item on the stand's private fields for this slot, and
                    // UpdateAttach then attaches it in place of what was just removed.
                    QueuedItem(stand) = exchange.FromPlayer;
                    QueuedSlot(stand) = exchange.Slot;
                    UpdateAttach.Invoke(stand, null);
                }

                // The piece from the stand goes back to the cell its counterpart held, then is
                // equipped.
                if (leaving != null)
                {
                    MoveToSlot(inventory, leaving, exchange.PlayerSlot);
                    player.EquipItem(leaving);
                }
                done++;
            }

            if (done > 0)
            {
                CorePlugin.Log.LogInfo("ArmorStandSwap: swapped " + done + " slot(s)" +
                    (everything ? " (full swap)" : "") +
                    (noRoom > 0 ? ", " + noRoom + " held item(s) had nowhere to go" : ""));
                // Message by count, with a note when a held item found no room.
                player.Message(MessageHud.MessageType.Center, noRoom > 0
                    ? done == 1 ? Texts.Get("brasavo_stand_swapped_one_noroom") : Texts.Get("brasavo_stand_swapped_noroom", done.ToString())
                    : done == 1 ? Texts.Get("brasavo_stand_swapped_one") : Texts.Get("brasavo_stand_swapped", done.ToString()));
            }

            return done > 0;
        }

        // Rebuilds the item on a stand slot from its prefab and saved data, as a fresh copy.
        private static ItemDrop.ItemData ReadAttachedItem(ArmorStand stand, ZNetView nview, int slot)
        {
            // A prefab id of 0 marks an empty slot.
            int prefab = stand.GetAttachedItem(slot);
            if (prefab == 0) return null;

            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                CorePlugin.Log.LogWarning("ArmorStandSwap: unknown item " + prefab +
                    " on stand slot " + slot + "; leaving it alone");
                // Not read, so it cannot end up in the inventory; Swap keeps its slot out of the plan.
                return null;
            }

            // Cloned so the prefab's shared item data is left untouched; LoadFromZDO then restores
            // this slot's saved data from the stand's ZDO, and stack and equipped state are forced
            // to 1 and false.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = go;
            ItemDrop.LoadFromZDO(item, nview.GetZDO(), slot);
            item.m_stack = 1;
            item.m_equipped = false;
            return item;
        }

        // The first worn piece not yet claimed that the stand accepts on this slot.
        private static ItemDrop.ItemData FindWornFor(Player player, ArmorStand stand,
            ArmorStand.ArmorStandSlot slot, List<ItemDrop.ItemData> alreadyClaimed)
        {
            // Worn order decides ties, so the first match in WornFields wins.
            foreach (ItemDrop.ItemData item in Worn(player))
            {
                if (item == null || alreadyClaimed.Contains(item)) continue;
                // MethodInfo.Invoke returns the bool boxed, hence the cast.
                if ((bool)CanAttach.Invoke(stand, new object[] { slot, item })) return item;
            }
            return null;
        }

        // A free, empty slot this item may be placed on. A slot already planned this pass
        // does not count as free.
        private static int FreeSlotFor(ArmorStand stand, List<ArmorStand.ArmorStandSlot> slots,
            ItemDrop.ItemData item, List<Exchange> plan)
        {
            for (int i = 0; i < slots.Count; i++)
            {
                // Checks the raw attached id, so a slot holding an item that ReadAttachedItem
                // could not rebuild still counts as taken.
                if (stand.GetAttachedItem(i) != 0) continue;
                // A slot already in the plan is taken, including an empty slot a worn piece is
                // headed for.
                if (plan.Any(p => p.Slot == i)) continue;
                if ((bool)CanAttach.Invoke(stand, new object[] { slots[i], item })) return i;
            }
            return -1;
        }

        // Puts an item back where it came from if that cell is free, and leaves it
        // wherever the game's own AddItem put it otherwise.
        private static void MoveToSlot(Inventory inventory, ItemDrop.ItemData item, Vector2i slot)
        {
            // x below 0 means there is no origin cell; an item already in place needs nothing.
            if (slot.x < 0 || item.m_gridPos.x == slot.x && item.m_gridPos.y == slot.y) return;
            // The origin cell is occupied, so the item stays where AddItem put it.
            if (inventory.GetItemAt(slot.x, slot.y) != null) return;
            if (!inventory.RemoveItem(item)) return;
            // If placing it at the cell fails, a plain AddItem puts it anywhere, so it isn't left
            // out of the inventory.
            if (!inventory.AddItem(item, slot)) inventory.AddItem(item);
        }
    }
}
