// Crafting panel motion (J30), empty material slots (J31) and smooth scrolling (J32), driven
// through the loaded plugin and the game's inventory panel.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace SolneDex.Tests
{
    /// <summary>
    /// xUnit never runs tests in the same collection in parallel. These tests all drive the shared
    /// static Game world, player and inventory panel, so they must run one at a time.
    /// </summary>
    [Collection("Game")]
    public class CraftingScrollTests
    {
        readonly InventoryGui gui;
        readonly ItemDrop wood, stone;

        /// <summary>
        /// xUnit builds a fresh instance for every fact. Each test therefore starts from a new
        /// world in which the player carries exactly 50 wood and 50 stone.
        /// </summary>
        public CraftingScrollTests()
        {
            Game.NewWorld();
            gui = Game.Gui;
            wood = Item("Wood", 50);
            stone = Item("Stone", 50);
            Carry(wood, 50);
            Carry(stone, 50);
        }

        static ItemDrop Item(string name, int maxStack = 1)
        {
            // Every item gets a 4×4 sprite so that recipe rows and material slots have an icon to
            // show. maxStack defaults to 1, so crafted results such as swords do not stack.
            ItemDrop drop = Game.Create<ItemDrop>(name);
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            drop.m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f)) };
            return drop;
        }

        static void Carry(ItemDrop drop, int stack)
        {
            // The template's item data is cloned so the inventory holds its own item and setting
            // the stack does not change the template ItemDrop.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = stack;
            Game.Player.GetInventory().AddItem(item);
        }

        // Teaches a recipe for a new item at a station level, with materials given as item, amount, ...
        static Recipe Learn(string name, int level, params object[] materials)
        {
            // Materials come in pairs, and each pair is cast to ItemDrop and int. For example,
            // ("Axe", 2, wood, 2, stone, 1) gives two requirements, wood ×2 and stone ×1, and
            // needs a level-2 station.
            var recipe = new Recipe { m_item = Item(name), m_minStationLevel = level, m_resources = new Piece.Requirement[materials.Length / 2] };
            for (int i = 0; i < materials.Length; i += 2)
                recipe.m_resources[i / 2] = new Piece.Requirement { m_resItem = (ItemDrop)materials[i], m_amount = (int)materials[i + 1] };
            Game.Player.m_knownRecipes.Add(recipe);
            return recipe;
        }

        List<Transform> Rows()
        {
            var rows = new List<Transform>();
            // Direct children of the list root are read in sibling order, so index i is the row
            // for the i-th known recipe. The tests depend on that order, for instance rows[1] is
            // the Axe.
            foreach (Transform row in gui.m_recipeListRoot)
                if (row != null) rows.Add(row);
            return rows;
        }

        Transform Slot(int i) => gui.m_recipeRequirementList[i].transform;
        /// <summary>
        /// ListY is the list's vertical offset. It starts at 0 and grows as the list scrolls down;
        /// one wheel notch down adds 40.
        /// </summary>
        float ListY => gui.m_recipeListRoot.anchoredPosition.y;
        /// <summary>
        /// A component without a CanvasGroup counts as fully shown, so rows the plugin leaves
        /// untouched read as 1. The g != null check uses Unity's null test, which treats a
        /// destroyed group as missing.
        /// </summary>
        static float Alpha(Component c) => c.GetComponent<CanvasGroup>() is CanvasGroup g && g != null ? g.alpha : 1f;
        static float X(Component c) => c.transform.localPosition.x;
        static float Scale(Component c) => c.transform.localScale.x;
        /// <summary>
        /// The click goes straight to the object through ExecuteEvents, with no raycast or
        /// EventSystem. A click lands even when something overlaps the target.
        /// </summary>
        static void Click(Component c) => ExecuteEvents.Execute(c.gameObject, new PointerEventData(null), ExecuteEvents.pointerClickHandler);
        static void Wheel(ScrollRect scroll, float notches)
            => ExecuteEvents.Execute(scroll.gameObject, new PointerEventData(null) { scrollDelta = new Vector2(0f, notches) }, ExecuteEvents.scrollHandler);

        static void FinishCraft(InventoryGui gui)
        {
            gui.OnCraftPressed();
            while (gui.m_craftProgressPanel.activeSelf) Game.Step(Game.Frame);
            Game.Step(Game.Frame);
        }

        ScrollRect LongList(int count)
        {
            // Each recipe costs 1 wood, which the player always has. The one-second step lets the
            // entry wave finish, so the scroll tests start with the list still at 0.
            for (int i = 0; i < count; i++) Learn("Item" + i, 1, wood, 1);
            gui.Show();
            Game.Step(1f);
            return gui.m_recipeEnsureVisible.GetComponent<ScrollRect>();
        }

        [Fact]
        public void CraftingPanelMovesAsThePlayerUsesIt()
        {
            Recipe sword = Learn("Sword", 1, wood, 2);
            sword.m_item.m_itemData.m_shared.m_maxQuality = 3;
            Learn("Axe", 2, wood, 2, stone, 1);
            // Twenty recipes in all. Rows are 30 apart and 28 tall, so a 480 view holds rows 0–15
            // (row 15 spans 450..478) and row 16 starts outside it.
            for (int i = 0; i < 18; i++) Learn("Club" + i, 1, wood, 2);
            Carry(sword.m_item, 1);
            gui.Show();
            Game.Step(Game.Frame);
            List<Transform> rows = Rows();
            // One frame in, row 0 is mid-fade and still offset to the left. Row 15, the last
            // visible row, has not had its turn yet. Row 16 lies outside the view and shows at
            // once with no animation.
            Assert.InRange(Alpha(rows[0]), 0.01f, 0.99f);
            Assert.True(X(rows[0]) < X(rows[16]));
            Assert.Equal(0f, Alpha(rows[15]));
            Assert.Equal(1f, Alpha(rows[16]));
            Game.Step(1f);
            Assert.Equal(1f, Alpha(rows[15]));
            Assert.Equal(X(rows[16]), X(rows[0]));

            // Picking the axe: its icon pops, its highlight fades in, what changed slides in.
            float nameX = X(gui.m_recipeName), typeX = X(gui.m_itemCraftType), woodX = X(Slot(0)), stoneX = X(Slot(1));
            gui.OnSelectedRecipe(rows[1].gameObject);
            Game.Step(Game.Frame);
            // The Axe needs a level-2 station against the Sword's level 1, so the level text pops.
            // The wood slot (2 wood in both recipes) and the craft type stay put, while the new
            // stone slot and the name slide.
            Assert.True(Scale(rows[1].Find("icon")) > 1f);
            Assert.Equal(1f, Scale(rows[0].Find("icon")));
            Assert.InRange(Alpha(rows[1].Find("selected")), 0.01f, 0.99f);
            Assert.True(X(gui.m_recipeName) > nameX);
            Assert.True(X(Slot(1)) > stoneX);
            Assert.Equal(typeX, X(gui.m_itemCraftType));
            Assert.Equal(woodX, X(Slot(0)));
            Assert.NotEqual(1f, Scale(gui.m_minStationLevelText));

            // Switching to Upgrade pops the tab label and waves the new list in.
            Game.Step(1f);
            Click(gui.m_tabUpgrade);
            Game.Step(Game.Frame);
            Assert.NotEqual(1f, Scale(gui.m_tabUpgrade.GetComponentInChildren<TMP_Text>()));
            Assert.InRange(Alpha(Rows()[0]), 0.01f, 0.99f);

            // An upgrade keeps the selection; what it changed slides in again.
            Game.Step(1f);
            float upgradeX = X(gui.m_upgradeItemName);
            nameX = X(gui.m_recipeName);
            // The sword was carried at its first quality, so the Upgrade tab lists it. After the
            // upgrade the panel already offers the next step, 2 > 3.
            FinishCraft(gui);
            Assert.Equal("Sword 2 > 3", gui.m_upgradeItemName.text);
            Assert.True(X(gui.m_upgradeItemName) > upgradeX);
            Assert.Equal(nameX, X(gui.m_recipeName));
            // The selection is kept, so the row's icon does not pop again. The recipe name did not
            // change and stays put, while the upgrade name and the level text animate.
            Assert.Equal(1f, Scale(Rows()[0].Find("icon")));
            Assert.NotEqual(1f, Scale(gui.m_minStationLevelText));
        }

        [Fact]
        public void OnlyRowsInsideTheViewEnterAndTheWaveStartsAtTheFirstOfThem()
        {
            // Thirty rows at 30 apart. With the list offset by 88, the view covers 88..568.
            for (int i = 0; i < 30; i++) Learn("Item" + i, 1, wood, 1);
            // Scrolled so that row 2 (60..88 down the list) ends exactly at the view's top edge.
            gui.m_recipeListRoot.anchoredPosition = new Vector2(0f, 88f);
            gui.Show();
            List<Transform> rows = Rows();
            // The row is hidden before any frame runs, so the plugin has to skip inactive rows
            // when it assigns wave turns.
            rows[4].gameObject.SetActive(false);
            Game.Step(2 * Game.Frame);
            Assert.Equal(1f, Alpha(rows[2]));
            Assert.InRange(Alpha(rows[3]), 0.01f, 0.99f);
            // The hidden row takes no turn: row 5 is second (0.025 s), row 6 third (0.05 s).
            Assert.True(Alpha(rows[5]) > 0f);
            Assert.Equal(0f, Alpha(rows[6]));
            // Row 18 (540..568) is the last inside the view and has not started yet. Row 19
            // (570..598) is outside the view and shows fully at once.
            Assert.Equal(0f, Alpha(rows[18]));
            Assert.Equal(1f, Alpha(rows[19]));
        }

        [Fact]
        public void OnlyDetailsThatChangedSlideIn()
        {
            // The three recipes differ on purpose. The Bow needs two materials, the Club needs
            // only the same 2 wood, and the Torch needs no station level, which lets each step
            // vary one detail.
            Learn("Bow", 1, wood, 2, stone, 1);
            Learn("Club", 1, wood, 2);
            Learn("Torch", 0, wood, 2);
            gui.Show();
            Game.Step(1f);
            Transform level = gui.m_minStationLevelText.transform;
            float nameX = X(gui.m_recipeName), typeX = X(gui.m_itemCraftType), woodX = X(Slot(0)), stoneX = X(Slot(1));

            gui.SetRecipe(1, false);
            Game.Step(Game.Frame);
            Assert.True(X(gui.m_recipeName) > nameX);
            Assert.Equal(typeX, X(gui.m_itemCraftType));
            Assert.Equal(woodX, X(Slot(0)));
            // The Bow and the Club both need level 1, so the level text does not pop.
            Assert.Equal(1f, Scale(level));

            // Back to the bow: the stone slot was emptied, so it slides in though it shows what it
            // showed before, as the third changed part (0.05 s: still parts leave no gaps).
            Game.Step(1f);
            gui.SetRecipe(0, false);
            // After 0.1 s the stone slot is still sliding: it sits between 0.1 and 10 to the right
            // of its resting place.
            Game.Step(0.1f);
            Assert.InRange(X(Slot(1)) - stoneX, 0.1f, 10f);
            Assert.Equal(woodX, X(Slot(0)));
            Assert.Equal(1f, Scale(level));

            // The same station level pops again after a recipe that needs none.
            Game.Step(1f);
            gui.SetRecipe(2, false);
            Game.Step(1f);
            gui.SetRecipe(0, false);
            Game.Step(Game.Frame);
            Assert.NotEqual(1f, Scale(level));
        }

        [Fact]
        public void OnlyAnUpgradeThatTookMaterialsReplaysAndOnlyATabSwitchWavesTheList()
        {
            // maxQuality 3 makes the sword upgradable. On the Craft tab, FinishCraft makes a new
            // sword, which replays nothing.
            Learn("Sword", 1, wood, 2).m_item.m_itemData.m_shared.m_maxQuality = 3;
            gui.Show();
            Game.Step(1f);
            TMP_Text amount = Slot(0).Find("res_amount").GetComponent<TMP_Text>();
            float woodX = X(Slot(0));
            FinishCraft(gui);
            // 50 − 2 = 48 wood remain. The slot does not slide and the rows do not wave, because
            // crafting is not an upgrade and not a tab switch.
            Assert.Equal("48/2", amount.text);
            Assert.Equal(woodX, X(Slot(0)));
            Assert.Equal(1f, Alpha(Rows()[0]));

            // In the Upgrade tab another caller takes the wood, so the upgrade fails and replays nothing.
            Click(gui.m_tabUpgrade);
            Game.Step(1f);
            // Taking all 48 remaining wood leaves none, so the upgrade cannot pay and its slot
            // shows 0/1.
            Game.Player.ConsumeResources(new[] { new Piece.Requirement { m_resItem = wood, m_amount = 48 } }, 1);
            FinishCraft(gui);
            Assert.Equal("0/1", amount.text);
            Assert.Equal(woodX, X(Slot(0)));
        }

        [Fact]
        public void AnotherModsTabBesideCraftAndUpgradePopsAndWavesTheList()
        {
            for (int i = 0; i < 3; i++) Learn("Item" + i, 1, wood, 1);
            gui.Show();
            Game.Step(1f);
            // The extra tab is a sibling of the Craft tab with its own TMP label. It is added
            // after the panel is already open, and the test expects the plugin to treat it as a
            // tab when it is clicked.
            var tab = new GameObject("TabCook", typeof(RectTransform));
            tab.transform.SetParent(gui.m_tabCraft.transform.parent, false);
            Button extra = tab.AddComponent<Button>();
            var label = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(tab.transform, false);

            // The craft button shares the panel but is not a tab. Clicking it neither waves the
            // list nor pops its own label.
            Click(gui.m_craftButton);
            Game.Step(Game.Frame);
            Assert.Equal(1f, Alpha(Rows()[0]));
            Assert.Equal(1f, Scale(gui.m_craftButton.GetComponentInChildren<TMP_Text>()));

            Click(extra);
            Game.Step(Game.Frame);
            Assert.NotEqual(1f, Scale(label));
            Assert.InRange(Alpha(Rows()[0]), 0.01f, 0.99f);
        }

        [Fact]
        public void UnusedMaterialSlotsAndAnUnneededLevelBoxAreHidden()
        {
            // The Torch uses two of the four slots and needs no station, so the level box is both
            // transparent and non-blocking. The Axe uses one slot and needs level 2.
            Learn("Torch", 0, wood, 1, stone, 1);
            Learn("Axe", 2, wood, 1);
            gui.Show();
            Game.Step(Game.Frame);
            Image[] frames = Array.ConvertAll(gui.m_recipeRequirementList, s => s.GetComponent<Image>());
            bool[] Shown() => Array.ConvertAll(frames, f => f.enabled);
            CanvasGroup box = gui.m_minStationLevelIcon.transform.parent.GetComponent<CanvasGroup>();
            Assert.Equal(new[] { true, true, false, false }, Shown());
            Assert.Equal(0f, box.alpha);
            Assert.False(box.blocksRaycasts);

            // No frame is stepped between the setting change and the check, so the plugin applies
            // the change immediately.
            SolneDexPlugin.HideEmptyMaterialSlots.Value = false;
            Assert.Equal(new[] { true, true, true, true }, Shown());
            Assert.Equal(1f, box.alpha);
            SolneDexPlugin.HideEmptyMaterialSlots.Value = true;
            Assert.Equal(new[] { true, true, false, false }, Shown());
            Assert.Equal(0f, box.alpha);

            gui.OnSelectedRecipe(Rows()[1].gameObject);
            Assert.Equal(new[] { true, false, false, false }, Shown());
            Assert.Equal(1f, box.alpha);
            Assert.True(box.blocksRaycasts);

            // A button another mod puts in an unused slot keeps its frame; a frame another mod
            // turned off stays off when the setting is toggled.
            new GameObject("ModButton", typeof(RectTransform)).transform.SetParent(Slot(3), false);
            Game.Step(Game.Frame);
            Assert.True(frames[3].enabled);
            frames[0].enabled = false;
            SolneDexPlugin.HideEmptyMaterialSlots.Value = false;
            SolneDexPlugin.HideEmptyMaterialSlots.Value = true;
            // Slot 0 stays off because another mod turned it off, and slot 3 stays on because it
            // holds the mod's button. Slots 1 and 2 are unused by the Axe, so they stay hidden.
            Assert.Equal(new[] { false, false, false, true }, Shown());
        }

        [Fact]
        public void WheelAndGamepadScrollingGlideAndHoldingStopsAGlide()
        {
            ScrollRect scroll = LongList(40);
            Wheel(scroll, -1f);
            // A notch does not jump. The list is still at 0 straight after the wheel event and
            // only part way there 0.1 s later.
            Assert.Equal(0f, ListY);
            Game.Step(0.1f);
            Assert.InRange(ListY, 1f, 39f);
            Game.Step(1.5f);
            Assert.Equal(40f, ListY, 2);

            // At its floor the glide is quick, yet it settles.
            SolneDexPlugin.ScrollGlide.Value = 0f;
            Wheel(scroll, -1f);
            Game.Step(0.5f);
            Assert.Equal(80f, ListY, 2);
            // The glide strength is set back to 0.3 for the rest of the test.
            SolneDexPlugin.ScrollGlide.Value = 0.3f;

            // The right stick picks the next recipe and the list glides to centre it.
            gui.OnSelectedRecipe(Rows()[24].gameObject);
            ZInput.instance.m_inputMode = ZInput.InputMode.Gamepad;
            // The button is held for a single frame, so the selection moves by exactly one row, to
            // row 25. That row spans 750..778, with its centre at 764. Centring it in the 480 view
            // gives 764 − 240 = 524.
            Input.SetKey(KeyCode.JoystickButton18, true);
            Game.Step(Game.Frame);
            Input.SetKey(KeyCode.JoystickButton18, false);
            Assert.InRange(ListY, 41f, 500f);
            Game.Step(1.5f);
            Assert.Equal(524f, ListY, 2);

            ZInput.instance.m_inputMode = ZInput.InputMode.Mouse;
            Wheel(scroll, -1f);
            Game.Step(2 * Game.Frame);
            // A mouse press two frames into a glide from 524 toward 564 freezes the list where it
            // is. That point lies somewhere between the two ends.
            Input.SetMouseButton(0, true);
            Game.Step(Game.Frame);
            float held = ListY;
            Game.Step(0.5f);
            Assert.Equal(held, ListY);
            Assert.InRange(held, 525f, 560f);
            Input.SetMouseButton(0, false);

            ZInput.instance.m_inputMode = ZInput.InputMode.Touch;
            // In touch mode a wheel notch does not move the list at all.
            Wheel(scroll, -1f);
            Game.Step(0.5f);
            Assert.Equal(held, ListY);
        }

        [Fact]
        public void WheelNotchesAddUpAndTheListStaysWithinItsEnds()
        {
            ScrollRect scroll = LongList(40);
            Wheel(scroll, -1f);
            Game.Step(3 * Game.Frame);
            // The second notch arrives mid-glide and adds to the remaining target instead of
            // restarting from the current position: 40 + 40 = 80.
            Wheel(scroll, -1f);
            Game.Step(1.5f);
            Assert.Equal(80f, ListY, 2);

            // After the player drags the list, the next notch starts from where it was left.
            gui.m_recipeListRoot.anchoredPosition = new Vector2(0f, 300f);
            Wheel(scroll, -1f);
            Game.Step(1.5f);
            Assert.Equal(340f, ListY, 2);

            // 1200 of content in a 480 view: never past 720 going down, nor past 0 going up.
            foreach (float notch in new[] { -1f, 1f })
            {
                // Thirty notches would ask for 1200, far past either end. Sampling every frame for
                // 90 frames shows that the glide never overshoots 0 or 720 on the way.
                for (int i = 0; i < 30; i++) Wheel(scroll, notch);
                float low = float.MaxValue, high = float.MinValue;
                for (int i = 0; i < 90; i++)
                {
                    Game.Step(Game.Frame);
                    low = Mathf.Min(low, ListY);
                    high = Mathf.Max(high, ListY);
                }
                Assert.Equal(notch < 0f ? 720f : 0f, ListY, 2);
                Assert.InRange(low, -0.01f, 720.01f);
                Assert.InRange(high, -0.01f, 720.01f);
            }

            // A list shorter than its view does not move.
            Game.Player.m_knownRecipes.RemoveRange(5, 35);
            gui.Hide();
            gui.Show();
            Game.Step(1f);
            Wheel(scroll, -1f);
            Game.Step(1f);
            Assert.Equal(0f, ListY);
        }
    }
}
