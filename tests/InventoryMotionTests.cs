/*
 * Checks the inventory's motion effects by driving the shared game harness and reading transforms
 * afterwards. Each test builds a fresh world, fills the player's bag and opens the panel. It then
 * sends pointer or key input to grid slots and advances time with Game.Step before reading scales,
 * positions, tilts and fill amounts. Item builds bare item data, Open adds it and waits for the
 * panel to settle, and Send and Click call UI handlers directly through ExecuteEvents. Tilt and
 * AtRest turn a transform into a signed angle and a resting check. The "Game" collection keeps
 * xUnit from running these tests in parallel with others that share the static Game state.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace SolneDex.Tests
{
    // J20-J24: slots, item feedback, equip progress fill, armor number pop and the dragged item.
    [Collection("Game")]
    public class InventoryMotionTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so this runs before each fact and every test
        /// starts from a newly made world.
        /// </summary>
        public InventoryMotionTests() => Game.NewWorld();

        /// <summary>
        /// Read on every use rather than cached, so it always follows the player made by the latest
        /// NewWorld.
        /// </summary>
        static Inventory Bag => Game.Player.GetInventory();

        /// <summary>
        /// Only name, type, stack, armor and a max stack of 50 are set; the 50 is why a stack of 5
        /// plus 3 reads "8/50".
        /// </summary>
        static ItemDrop.ItemData Item(string name, ItemType type = ItemType.Material, int stack = 1, float armor = 0f)
            => new ItemDrop.ItemData { m_stack = stack, m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_maxStackSize = 50, m_armor = armor } };

        // Puts the items in the bag (row by row), opens the inventory and lets their entry pops end.
        static void Open(params ItemDrop.ItemData[] items)
        {
            // Tests rely on this placement: the first item lands at (0, 0), the second at (1, 0),
            // and so on.
            foreach (ItemDrop.ItemData item in items) Bag.AddItem(item);
            Game.Gui.Show();
            // Every later scale, position and tilt check is measured from the resting state this
            // step leaves.
            Game.Step(0.5f);
        }

        /// <summary>
        /// Arguments are column then row, as in Slot(3, 1) and Slot(5, 2).
        /// </summary>
        static InventoryElement Slot(int x, int y) => Game.Gui.m_playerGrid.GetElement(x, y);

        /// <summary>
        /// Calls the slot's handler directly with a PointerEventData built on no event system, so
        /// no raycast decides which slot is hit. Tests that depend on pointer position set
        /// Input.mousePosition themselves.
        /// </summary>
        static void Send<T>(InventoryElement slot, ExecuteEvents.EventFunction<T> handler) where T : IEventSystemHandler
            => ExecuteEvents.Execute(slot.gameObject, new PointerEventData(null), handler);

        // A left click as the pointer gives it: enter, down and up over the slot.
        static void Click(InventoryElement slot)
        {
            Send(slot, ExecuteEvents.pointerEnterHandler);
            Send(slot, ExecuteEvents.pointerDownHandler);
            Send(slot, ExecuteEvents.pointerUpHandler);
        }

        /// <summary>
        /// Quaternion.Angle is never negative, so the sign comes from the rotation's z component. A
        /// 5 degree turn about +z reads +5 and a -5 degree turn reads -5. A rotation with no z part
        /// reads 0.
        /// </summary>
        static float Tilt(Transform t) => Quaternion.Angle(t.localRotation, Quaternion.identity) * Math.Sign(t.localRotation.z);

        /// <summary>
        /// A rest check: position within 0.01 of the given point, x scale equal to the given scale
        /// to three decimals, and no tilt to two decimals.
        /// </summary>
        static void AtRest(Transform t, Vector3 position, float scale = 1f)
        {
            Assert.True((t.localPosition - position).magnitude < 0.01f, "position " + t.localPosition);
            Assert.Equal(scale, t.localScale.x, 3);
            Assert.Equal(0f, Tilt(t), 2);
        }

        /// <summary>
        /// Walks one slot through hover (scale 1.08), a lean against pointer motion, press (0.965),
        /// then carrying (an empty slot grows to 1.11 as a drop target). Each slot returns to rest
        /// once the pointer leaves it.
        /// </summary>
        [Fact]
        public void SlotsGrowOnHoverShrinkOnPressSwayWithTheMouseAndGrowAsDropTargets()
        {
            Open(Item("Sword", ItemType.OneHandedWeapon));
            InventoryElement sword = Slot(0, 0), empty = Slot(3, 1);
            Vector3 rest = sword.transform.localPosition, emptyRest = empty.transform.localPosition;
            // Puts the pointer on the slot's own world position, so the 20 unit move below starts
            // from the slot's center.
            Input.mousePosition = sword.transform.position;
            Send(sword, ExecuteEvents.pointerEnterHandler);
            Game.Step(0.5f);
            Assert.Equal(1.08f, sword.transform.localScale.x, 2);

            // The pointer moves right over the slot: it leans back against the motion, then settles.
            Input.mousePosition += new Vector3(20f, 0f, 0f);
            Game.Step(Game.Frame);
            // One frame after the move to the right, the slot has shifted more than 0.1 to the
            // left and tilts negatively: both go against the pointer.
            Assert.True(sword.transform.localPosition.x < rest.x - 0.1f);
            Assert.True(Tilt(sword.transform) < -0.1f);

            Send(sword, ExecuteEvents.pointerDownHandler);
            Game.Step(0.5f);
            Assert.Equal(0.965f, sword.transform.localScale.x, 3);

            // The click picks the sword up; an empty slot under the dragged item grows as a drop target.
            Send(sword, ExecuteEvents.pointerUpHandler);
            Send(sword, ExecuteEvents.pointerExitHandler);
            Send(empty, ExecuteEvents.pointerEnterHandler);
            Game.Step(0.5f);
            Assert.Equal(1.11f, empty.transform.localScale.x, 2);
            // The sword's own slot, which the pointer has left, must be back at its recorded place
            // with scale 1 and no tilt while the sword is carried.
            AtRest(sword.transform, rest);

            Send(empty, ExecuteEvents.pointerExitHandler);
            Game.Step(0.5f);
            AtRest(empty.transform, emptyRest);
        }

        /// <summary>
        /// In gamepad mode the selected slot, not a hovered one, is scaled to 1.06. Moving the
        /// selection passes that scale to the next slot, and the selection is kept across hiding
        /// and showing the panel.
        /// </summary>
        [Fact]
        public void GamepadSelectionGrowsTheSelectedSlot()
        {
            // The bag is empty here, so the selection scale does not depend on a slot holding an
            // item.
            Open();
            ZInput.instance.m_inputMode = ZInput.InputMode.Gamepad;
            Game.Step(0.5f);
            Assert.Equal(1.06f, Slot(0, 0).transform.localScale.x, 2);

            Input.SetKey(KeyCode.JoystickButton14, true); // d-pad right
            // The key is held for exactly one frame, so the selection moves one step, from (0, 0)
            // to (1, 0).
            Game.Step(Game.Frame);
            Input.SetKey(KeyCode.JoystickButton14, false);
            Game.Step(0.5f);
            Assert.Equal(1f, Slot(0, 0).transform.localScale.x, 3);
            Assert.Equal(1.06f, Slot(1, 0).transform.localScale.x, 2);

            // Closed and opened again, the same selected slot grows again.
            Game.Gui.Hide();
            Game.Step(0.5f);
            Game.Gui.Show();
            Game.Step(0.5f);
            Assert.Equal(1.06f, Slot(1, 0).transform.localScale.x, 2);
        }

        /// <summary>
        /// The 0.965 press scale is applied only when the pointer-down would act. A down on an
        /// empty slot with nothing carried, or an alt-click, keeps the 1.08 hover scale.
        /// </summary>
        [Fact]
        public void PressShrinksOnlyWhenTheClickActs()
        {
            Open(Item("Sword", ItemType.OneHandedWeapon));
            InventoryElement sword = Slot(0, 0), empty = Slot(3, 1);
            Send(empty, ExecuteEvents.pointerEnterHandler);
            Send(empty, ExecuteEvents.pointerDownHandler);
            Game.Step(0.5f);
            Assert.Equal(1.08f, empty.transform.localScale.x, 2); // nothing to pick up: hover only
            Send(empty, ExecuteEvents.pointerUpHandler);
            Send(empty, ExecuteEvents.pointerExitHandler);

            // Alt is held only across enter and down. It is released before pointer up, so the up
            // acts as a plain click.
            Input.SetKey(KeyCode.LeftAlt, true);
            Send(sword, ExecuteEvents.pointerEnterHandler);
            Send(sword, ExecuteEvents.pointerDownHandler);
            Game.Step(0.5f);
            Assert.Equal(1.08f, sword.transform.localScale.x, 2); // alt-click does not press
            Input.SetKey(KeyCode.LeftAlt, false);
            Send(sword, ExecuteEvents.pointerUpHandler); // picks the sword up
            Send(sword, ExecuteEvents.pointerExitHandler);

            // While dragging, a click on an empty slot drops there, so it presses.
            Send(empty, ExecuteEvents.pointerEnterHandler);
            Send(empty, ExecuteEvents.pointerDownHandler);
            Game.Step(0.5f);
            Assert.Equal(0.965f, empty.transform.localScale.x, 3);
        }

        /// <summary>
        /// The game moves and scales the slot 0.1 s into its hover growth. The animation takes
        /// those values as its new base, so hover reads 0.5 × 1.08 = 0.54, and after exit the slot
        /// rests at (30, -40) with scale 0.5 instead of going back to its old place.
        /// </summary>
        [Fact]
        public void ASlotMovedOrScaledByTheGameMidAnimationRestsThere()
        {
            Open(Item("Sword", ItemType.OneHandedWeapon));
            Transform slot = Slot(0, 0).transform;
            Send(Slot(0, 0), ExecuteEvents.pointerEnterHandler);
            Game.Step(0.1f);
            slot.localPosition = new Vector3(30f, -40f, 0f);
            slot.localScale = Vector3.one * 0.5f;
            Game.Step(0.5f);
            Assert.Equal(0.54f, slot.localScale.x, 2); // hover scale on the new base
            Send(Slot(0, 0), ExecuteEvents.pointerExitHandler);
            Game.Step(0.5f);
            AtRest(slot, new Vector3(30f, -40f, 0f), 0.5f);
        }

        /// <summary>
        /// Covers four kinds of item feedback. The count pulses when an existing stack grows, and a
        /// new icon pops in from below full scale. A moved item's icon starts near its old slot,
        /// and a grid refreshed only on change still eases every frame.
        /// </summary>
        [Fact]
        public void NewItemsPopInStacksPulseAndMovedItemsSlideFromTheirOldSlot()
        {
            // The stone is kept in a variable because MoveItemToThis is given this same item
            // object.
            ItemDrop.ItemData stone = Item("Stone");
            Open(Item("Wood", stack: 5), stone);
            Transform wood = Slot(0, 0).m_amount.transform;
            // This merges into the wood stack at (0, 0) instead of taking a new slot, so 5 + 3
            // shows as "8/50" and the amount text pulses above scale 1.15.
            Bag.AddItem(Item("Wood", stack: 3));
            Game.Step(0.08f);
            Assert.Equal("8/50", Slot(0, 0).m_amount.text);
            Assert.True(wood.localScale.x > 1.15f, "amount " + wood.localScale.x);

            Bag.AddItem(Item("Resin"));
            Game.Step(Game.Frame);
            // Resin goes to (2, 0) because (0, 0) and (1, 0) already hold wood and stone.
            Transform resin = Slot(2, 0).m_icon.transform;
            Assert.True(resin.localScale.x < 0.95f, "pop " + resin.localScale.x);

            Vector3 from = Slot(1, 0).transform.position, to = Slot(5, 2).transform.position;
            // Both slot positions are read before the move, so the check below can compare the
            // icon's distance to the old slot and to the new one.
            Bag.MoveItemToThis(Bag, stone, 1, 5, 2);
            Game.Step(Game.Frame);
            Vector3 icon = Slot(5, 2).m_icon.transform.position;
            // One frame after the move, the icon is nearer its old slot than its new one, so it
            // slides across rather than appearing in place.
            Assert.True((icon - from).magnitude < (icon - to).magnitude, "slide " + icon);

            Game.Step(0.5f);
            foreach (InventoryElement slot in new[] { Slot(0, 0), Slot(2, 0), Slot(5, 2) })
            {
                AtRest(slot.m_icon.transform, Vector3.zero);
                Assert.Equal(1f, slot.m_amount.transform.localScale.x, 3);
            }

            // A grid that its panel refreshes only when the inventory changes eases each frame too.
            var box = new Inventory("Chest", 4, 2);
            ItemDrop.ItemData coins = Item("Coins");
            var grid = new GameObject("ContainerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
            grid.transform.SetParent(Game.Gui.m_inventoryRoot.transform, false);
            // The first call builds the grid for the empty 4 × 2 box. The second, after AddItem,
            // shows the coins in the first slot, so the move has a known starting point.
            grid.UpdateInventory(box, Game.Player, null);
            box.AddItem(coins);
            grid.UpdateInventory(box, Game.Player, null);
            Game.Step(0.5f);
            to = grid.GetElement(3, 1).transform.position;
            box.MoveItemToThis(box, coins, 1, 3, 1);
            grid.UpdateInventory(box, Game.Player, null);
            Game.Step(Game.Frame);
            icon = grid.GetElement(3, 1).m_icon.transform.position;
            // Each of the five frames must bring the icon strictly closer to the target slot with
            // no further UpdateInventory call, so the easing is driven every frame.
            for (int frame = 0; frame < 5; frame++)
            {
                Game.Step(Game.Frame);
                Vector3 next = grid.GetElement(3, 1).m_icon.transform.position;
                Assert.True((next - to).magnitude < (icon - to).magnitude, "eases in " + next);
                icon = next;
            }
        }

        /// <summary>
        /// Queuing an equip pops in the queued marker. Equipping pops in the equip marker and tilts
        /// the new item's icon one way and the removed item's icon the other way. Clearing a queued
        /// unequip pops the item's icon above full scale.
        /// </summary>
        [Fact]
        public void EquipFlashesAndQueueChangesPopTheMarkers()
        {
            ItemDrop.ItemData sword = Item("Sword", ItemType.OneHandedWeapon), axe = Item("Axe", ItemType.OneHandedWeapon);
            Open(sword, axe);
            InventoryElement swordSlot = Slot(0, 0), axeSlot = Slot(1, 0);
            Game.Player.QueueEquipAction(sword);
            Game.Step(Game.Frame);
            Assert.True(swordSlot.m_queued.transform.localScale.x < 0.9f, "queued marker pops in");

            // One second lets the queued sword equip finish. Equipping the axe then takes the
            // sword off, which the opposite tilt checked at the sword's slot shows.
            Game.Step(1f); // equipped
            Game.Player.EquipItem(axe);
            Game.Step(0.05f);
            Assert.True(axeSlot.m_equiped.enabled);
            Assert.True(axeSlot.m_equiped.transform.localScale.x < 0.95f, "equip marker pops in " + axeSlot.m_equiped.transform.localScale.x);
            Assert.True(Tilt(axeSlot.m_icon.transform) < -1f, "icon flashes");
            Assert.True(Tilt(swordSlot.m_icon.transform) > 1f, "the unequipped sword flashes the other way");

            Game.Step(0.5f);
            Game.Player.QueueUnequipAction(axe);
            Game.Step(0.5f);
            Game.Player.ClearActionQueue();
            Game.Step(0.08f);
            Assert.True(axeSlot.m_icon.transform.localScale.x > 1.01f, "clearing the queue pops the item back");
            Game.Step(0.5f);
            // At the end, the icon, equip marker and queue marker of both slots are back at local
            // zero, scale 1 and no tilt.
            foreach (InventoryElement slot in new[] { swordSlot, axeSlot })
                foreach (Component part in new Component[] { slot.m_icon, slot.m_equiped, slot.m_queued })
                    AtRest(part.transform, Vector3.zero);
        }

        /// <summary>
        /// Same base-following rule as for slots, applied to an item icon that the game moves and
        /// scales 0.05 s into its pop.
        /// </summary>
        [Fact]
        public void AnItemMovedOrScaledByTheGameMidAnimationRestsThere()
        {
            Open();
            Bag.AddItem(Item("Resin"));
            Game.Step(0.05f);
            Transform icon = Slot(0, 0).m_icon.transform;
            icon.localPosition = new Vector3(3f, 4f, 0f);
            icon.localScale = Vector3.one * 0.5f;
            Game.Step(0.5f);
            AtRest(icon, new Vector3(3f, 4f, 0f), 0.5f);
        }

        /// <summary>
        /// While an equip or unequip is in progress, the queued image in the slot and on the hotbar
        /// switches to a filled type, and its fill follows the progress. When the change finishes,
        /// the image goes back to a simple type at full fill.
        /// </summary>
        [Fact]
        public void QueuedImageFillsWhileEquippingAndDrainsWhileUnequipping()
        {
            ItemDrop.ItemData sword = Item("Sword", ItemType.OneHandedWeapon);
            Open(sword);
            Image slot = Slot(0, 0).m_queued;
            // The hotbar copy is found by path under the HUD root, in the hotbar's first slot.
            Image hotbar = Game.Hud.m_rootObject.transform.Find("HotKeyBar/slot0/queued").GetComponent<Image>();
            Game.Player.UseItem(Bag, sword, true);
            Game.Step(0.25f);
            foreach (Image queued in new[] { slot, hotbar })
            {
                Assert.Equal(Image.Type.Filled, queued.type);
                Assert.Equal(0.156f, queued.fillAmount, 2); // smoothstep(0.25)
            }

            Game.Step(1f);
            Assert.True(sword.m_equipped);
            Assert.Equal(Image.Type.Simple, slot.type);
            Assert.Equal(1f, slot.fillAmount);

            // Unequipping runs the fill the other way: 0.844 at 0.25 s is 1 − 0.156, the mirror of
            // the fill at the same point while equipping.
            Game.Player.UseItem(Bag, sword, true);
            Game.Step(0.25f);
            foreach (Image queued in new[] { slot, hotbar })
                Assert.Equal(0.844f, queued.fillAmount, 2);
            Assert.False(Slot(0, 0).m_equiped.enabled); // the fill alone shows the state

            Game.Step(1f);
            Assert.False(sword.m_equipped);
            Assert.Equal(Image.Type.Simple, hotbar.type);
            Assert.Equal(1f, hotbar.fillAmount);
        }

        /// <summary>
        /// Equipping armor pops the HUD armor number above scale 1. The number settles back to 1
        /// showing the total "10", and removing the armor pops it again.
        /// </summary>
        [Fact]
        public void ArmorNumberPopsWhenArmourIsEquippedOrRemoved()
        {
            ItemDrop.ItemData chest = Item("Chest", ItemType.Chest, armor: 10f);
            Open(chest);
            Transform armor = Game.Gui.m_armor.transform;
            Game.Player.EquipItem(chest);
            Game.Step(0.05f);
            Assert.True(armor.localScale.x > 1.05f, "pop " + armor.localScale.x);
            Game.Step(0.5f);
            Assert.Equal(1f, armor.localScale.x, 3);
            Assert.Equal("10", Game.Gui.m_armor.text);

            Game.Player.UnequipItem(chest);
            Game.Step(0.05f);
            Assert.True(armor.localScale.x > 1.05f);
        }

        /// <summary>
        /// Two cases must not pop the armor number: an equip during a quiet period after OnSpawned,
        /// and equipping an item with no armor. Here the chest equip 1 s after spawning falls
        /// inside that period, and the unequip about 2.1 s after spawning falls outside it.
        /// </summary>
        [Fact]
        public void ArmorNumberStaysStillJustAfterSpawningAndForUnarmouredItems()
        {
            ItemDrop.ItemData chest = Item("Chest", ItemType.Chest, armor: 10f), sword = Item("Sword", ItemType.OneHandedWeapon);
            Open(chest, sword);
            Transform armor = Game.Gui.m_armor.transform;
            Game.Player.OnSpawned();
            Game.Step(1f);
            Game.Player.EquipItem(chest);
            Game.Step(0.05f);
            Assert.Equal(1f, armor.localScale.x, 3);

            Game.Step(1f); // past the quiet window
            // The sword has no armor, so the total stays at 10 and the number must stay at scale
            // 1.
            Game.Player.EquipItem(sword);
            Game.Step(0.05f);
            Assert.Equal(1f, armor.localScale.x, 3);
            Game.Player.UnequipItem(chest);
            Game.Step(0.05f);
            Assert.True(armor.localScale.x > 1.05f);
        }

        /// <summary>
        /// The carried item is drawn by a "drag" object under the inventory GUI. It pops in, trails
        /// the pointer, tilts against the motion and then settles. On a drop, the target slot's
        /// icon starts from where that object was.
        /// </summary>
        [Fact]
        public void DraggedItemFollowsThePointerWithLagSwayAndTiltAndLandsFromTheDrop()
        {
            Open(Item("Sword", ItemType.OneHandedWeapon));
            InventoryElement sword = Slot(0, 0), target = Slot(3, 1);
            Input.mousePosition = sword.transform.position;
            // Clicking the sword picks it up, which creates the "drag" object found on the next
            // line.
            Click(sword);
            Transform ghost = Game.Gui.transform.Find("drag");
            Game.Step(Game.Frame);
            Assert.True(ghost.localScale.x < 0.97f, "pop " + ghost.localScale.x);
            Game.Step(0.5f);
            Assert.Equal(1f, ghost.localScale.x, 3);

            Vector3 start = Input.mousePosition;
            Input.mousePosition = start + new Vector3(20f, 0f, 0f);
            Game.Step(Game.Frame);
            // One frame after a 20 unit jump, the ghost has moved between 1 and 15 units: it lags
            // the pointer instead of jumping.
            Assert.InRange(ghost.position.x, start.x + 1f, start.x + 15f);
            Game.Step(2f * Game.Frame);
            // The tilt builds over two more frames and is negative for rightward motion, the same
            // sign as the slot lean in the first test.
            Assert.True(Tilt(ghost) < -0.5f, "tilt " + Tilt(ghost));
            Game.Step(1f);
            // After a second, the ghost sits on the pointer with no tilt.
            Assert.True((ghost.position - Input.mousePosition).magnitude < 0.1f);
            Assert.Equal(0f, Tilt(ghost), 1);

            // Carried above the target, then dropped on it while the ghost still trails the pointer:
            // the sword comes down from where it was let go, not across from its old slot.
            Input.mousePosition = target.transform.position + new Vector3(0f, 200f, 0f);
            // Half a second above the target lets the ghost catch up before the pointer drops 200
            // units onto the slot.
            Game.Step(0.5f);
            Input.mousePosition = target.transform.position;
            // Only one frame passes before the click, so the ghost is still well above the target
            // when the drop happens.
            Game.Step(Game.Frame);
            Click(target);
            Game.Step(Game.Frame);
            Vector3 icon = target.m_icon.transform.position - target.transform.position;
            // The icon's offset from its new slot points almost straight up (x under 1, y over
            // 20), so it starts near the released ghost rather than from slot (0, 0).
            Assert.True(Mathf.Abs(icon.x) < 1f && icon.y > 20f, "from the drop " + icon);
            Game.Step(0.5f);
            // Unity's overloaded == treats a destroyed object as null, so this checks that the
            // ghost was destroyed after the drop.
            Assert.True(ghost == null);
            AtRest(target.m_icon.transform, Vector3.zero);
        }
    }
}
