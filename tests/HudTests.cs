// Tests of the dynamic HUD (J5-J11): hotbar and add-on quick slots, health, food, stamina/eitr/adrenaline,
// Forsaken power, the UI add-on's weight and slots blocks, and the HUD master switch.
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CDEV.EquipmentSlots
{
    // The CDEV quick-slot add-on's selection, which the plugin reads by reflection.
    public static class GamepadQuickSlots
    {
        public static int Selected { get; set; }
    }
}

namespace SolneDex.Tests
{
    [Collection("Game")]
    public class HudTests
    {
        public HudTests() => Game.NewWorld();

        static Hud H => Game.Hud;
        static Player P => Game.Player;
        static void Activator(bool down) => Input.SetKey(KeyCode.BackQuote, down);
        static float A(Graphic g) => g.canvasRenderer.GetAlpha();
        static Image Bar(GuiBar bar) => bar.m_bar.GetComponent<Image>();
        static void Shown(float alpha) => Assert.Equal(1f, alpha, 3);
        static void Hidden(float alpha) => Assert.Equal(0f, alpha, 3);
        static Color Rgb(Color c, float a) => new Color(c.r, c.g, c.b, a);

        static ItemDrop.ItemData Item(ItemDrop.ItemData.ItemType type, float equipSeconds = 0f, float food = 0f, float burn = 1800f)
            => new ItemDrop.ItemData { m_shared = { m_itemType = type, m_equipDuration = equipSeconds, m_food = food, m_foodBurnTime = burn } };

        static GameObject HudChild(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(H.m_rootObject.transform, false);
            return go;
        }

        static StatusEffect Power(Sprite icon) => new StatusEffect { m_name = "GP_Eikthyr", m_icon = icon, m_cooldown = 300f };

        // J5: hidden, shown while the activator is held, fading over the hotbar's fade duration.
        [Fact]
        public void HotbarShowsWhileTheActivatorIsHeld()
        {
            CanvasGroup hotbar = Game.Group("HotKeyBar");
            Game.Step(0.5f);
            Hidden(hotbar.alpha);
            Activator(true);
            Game.Step(0.1f);
            Assert.InRange(hotbar.alpha, 0.35f, 0.65f);
            Game.Step(0.2f);
            Shown(hotbar.alpha);
            Activator(false);
            Game.Step(0.3f);
            Hidden(hotbar.alpha);
        }

        // J5: combat, an equip action and its 0.25 s tail, 0.75 s after an instant equipment change,
        // a held item, 1 s after controller cycling; interactable kept and touch-only raycasts.
        [Fact]
        public void HotbarRevealsForCombatEquippingHeldItemsAndCycling()
        {
            CanvasGroup hotbar = Game.Group("HotKeyBar");
            Game.Step(0.3f);
            Assert.True(hotbar.interactable);
            Assert.False(hotbar.blocksRaycasts);

            P.OnTargeted(true, false);
            Game.Step(0.5f);
            Shown(hotbar.alpha);
            Assert.False(hotbar.blocksRaycasts);
            ZInput.instance.m_inputMode = ZInput.InputMode.Touch;
            Game.Step(Game.Frame);
            Assert.True(hotbar.blocksRaycasts);
            ZInput.instance.m_inputMode = ZInput.InputMode.Mouse;
            Game.Step(1.3f);
            Hidden(hotbar.alpha);

            ItemDrop.ItemData helmet = Item(ItemDrop.ItemData.ItemType.Helmet, 0.5f);
            P.QueueEquipAction(helmet);
            Game.Step(0.3f);
            Shown(hotbar.alpha);
            Game.Step(0.4f);
            Assert.True(helmet.m_equipped);
            Shown(hotbar.alpha);
            Game.Step(0.4f);
            Hidden(hotbar.alpha);

            P.UnequipItem(helmet, true);
            Game.Step(0.6f);
            Shown(hotbar.alpha);
            Game.Step(0.5f);
            Hidden(hotbar.alpha);

            ItemDrop.ItemData sword = Item(ItemDrop.ItemData.ItemType.OneHandedWeapon);
            P.EquipItem(sword, true);
            Game.Step(2f);
            Shown(hotbar.alpha);
            P.UnequipItem(sword, true);
            Game.Step(1.2f);
            Hidden(hotbar.alpha);

            ZInput.instance.m_inputMode = ZInput.InputMode.Gamepad;
            Input.SetKey(KeyCode.JoystickButton12, true);
            Game.Step(Game.Frame);
            Input.SetKey(KeyCode.JoystickButton12, false);
            Game.Step(0.9f);
            Shown(hotbar.alpha);
            Game.Step(0.4f);
            Hidden(hotbar.alpha);
        }

        // J5: the Azu quick access bar and the CDEV quick slots follow the hotbar; a CDEV selection
        // change reveals only while the gamepad is active; the Azu option off leaves its bar shown;
        // a CDEV slot gone leaves the others their base (J11: the master switch restores it).
        [Fact]
        public void QuickSlotAddOnsFollowTheHotbar()
        {
            try
            {
                GameObject azuBar = HudChild("AzuEPI_QuickAccessBar");
                azuBar.AddComponent<HotkeyBar>();
                CanvasGroup azu = azuBar.AddComponent<CanvasGroup>();
                var cdev = new CanvasGroup[3];
                for (int i = 0; i < 3; i++) cdev[i] = HudChild("CDEV_QuickSlot" + (i + 1)).AddComponent<CanvasGroup>();
                CanvasGroup hotbar = Game.Group("HotKeyBar");
                Game.Step(1.2f);
                Hidden(azu.alpha);
                Assert.False(azu.interactable);
                Assert.All(cdev, g => Hidden(g.alpha));

                Activator(true);
                Game.Step(0.3f);
                Shown(azu.alpha);
                Assert.All(cdev, g => Shown(g.alpha));
                Activator(false);
                Game.Step(0.3f);
                Hidden(cdev[2].alpha);

                CDEV.EquipmentSlots.GamepadQuickSlots.Selected = 1;
                Game.Step(Game.Frame);
                ZInput.instance.m_inputMode = ZInput.InputMode.Gamepad;
                Game.Step(0.3f);
                Hidden(hotbar.alpha);
                CDEV.EquipmentSlots.GamepadQuickSlots.Selected = 2;
                Game.Step(0.5f);
                Shown(hotbar.alpha);
                Shown(cdev[0].alpha);
                Game.Step(1f);
                Hidden(cdev[0].alpha);

                SolneDexPlugin.DynamicAzuQuickbar.Value = false;
                Game.Step(Game.Frame);
                Shown(azu.alpha);
                Hidden(hotbar.alpha);

                Object.Destroy(cdev[1].gameObject);
                Game.Step(1.2f);
                Activator(true);
                Game.Step(0.3f);
                Shown(cdev[0].alpha);
                Shown(cdev[2].alpha);
                Activator(false);
                Game.Step(0.3f);
                SolneDexPlugin.HudEnabled.Value = false;
                Game.Step(Game.Frame);
                Shown(cdev[2].alpha);
            }
            finally { CDEV.EquipmentSlots.GamepadQuickSlots.Selected = 0; }
        }

        // J6: hidden at full health, shown with the inventory open, fading over its duration.
        [Fact]
        public void HealthShowsWithTheInventory()
        {
            Image fast = Bar(H.m_healthBarFast);
            Game.Step(0.3f);
            Hidden(A(fast));
            Assert.False(fast.raycastTarget);
            Game.Gui.Show();
            Game.Step(0.1f);
            Assert.InRange(A(fast), 0.35f, 0.65f);
            Game.Step(0.2f);
            Shown(A(fast));
            Assert.True(fast.raycastTarget);
            Game.Gui.Hide();
            Game.Step(0.3f);
            Hidden(A(H.m_healthText));
        }

        // J6: below 95.1% of max (or below 100% by choice); while hidden the slow bar and the
        // overlapping food base bar take the fast bar's colour (keeping their alpha); both backing
        // images are off only mid-fade.
        [Fact]
        public void HealthThresholdUnderfillColourAndBackings()
        {
            Image fast = Bar(H.m_healthBarFast), slow = Bar(H.m_healthBarSlow);
            Image foodBase = H.m_foodBaseBar.GetComponent<Image>();
            P.m_maxHealth = 200f;
            P.m_health = 190f;
            Game.Step(0.3f);
            Shown(A(fast));
            Assert.True(slow.enabled && foodBase.enabled);
            Color slowColor = slow.color, baseColor = foodBase.color;

            P.m_health = 190.3f;
            Game.Step(0.1f);
            Assert.InRange(A(fast), 0.35f, 0.65f);
            Assert.False(slow.enabled || foodBase.enabled);
            Assert.Equal(Rgb(fast.color, slowColor.a), slow.color);
            Assert.Equal(Rgb(fast.color, baseColor.a), foodBase.color);
            Game.Step(0.2f);
            Hidden(A(fast));
            Assert.True(slow.enabled && foodBase.enabled);

            P.m_health = 199f;
            Game.Step(0.3f);
            Hidden(A(fast));
            SolneDexPlugin.HealthThresholdChoice.Value = "100.0%";
            Game.Step(0.1f);
            Assert.False(slow.enabled);
            Assert.Equal(slowColor, slow.color);
            Assert.Equal(baseColor, foodBase.color);
            Game.Step(0.2f);
            Shown(A(fast));
            P.m_health = 200f;
            Game.Step(0.3f);
            Hidden(A(fast));
        }

        // J7: hidden, shown with the inventory, and for 1 s after eating.
        [Fact]
        public void FoodShowsWithTheInventoryAndAfterEating()
        {
            Image food = H.m_foodBars[0];
            Game.Step(0.3f);
            Hidden(A(food));
            Game.Gui.Show();
            Game.Step(0.3f);
            Shown(A(food));
            Game.Gui.Hide();
            Game.Step(0.3f);
            Hidden(A(food));

            P.UseItem(P.GetInventory(), Item(ItemDrop.ItemData.ItemType.Consumable, food: 30f), true);
            Game.Step(0.8f);
            Shown(A(food));
            Game.Step(0.5f);
            Hidden(A(food));
        }

        // J7: the final minute counts in food-rate seconds; replaceable foods show with the option;
        // a food that becomes replaceable reveals for 1 s.
        [Fact]
        public void FoodFinalMinuteReplaceableAndItsEdge()
        {
            Image icon = H.m_foodIcons[0];
            try
            {
                P.EatFood(Item(ItemDrop.ItemData.ItemType.Consumable, food: 30f, burn: 200f));
                Player.Food food = P.GetFoods()[0];
                food.m_time = 110f;
                Game.Step(1.5f);
                Hidden(A(icon));
                global::Game.m_foodRate = 2f;
                Game.Step(0.3f);
                Shown(A(icon));

                global::Game.m_foodRate = 1f;
                food.m_time = 150f;
                Game.Step(0.3f);
                Hidden(A(icon));
                SolneDexPlugin.FoodStateChanges.Value = false;
                SolneDexPlugin.FoodReplaceable.Value = true;
                food.m_time = 90f;
                Game.Step(2f);
                Shown(A(icon));

                SolneDexPlugin.FoodReplaceable.Value = false;
                SolneDexPlugin.FoodStateChanges.Value = true;
                Game.Step(0.3f);
                Hidden(A(icon));
                food.m_time = 150f;
                Game.Step(0.3f);
                Hidden(A(icon));
                food.m_time = 95f;
                Game.Step(0.8f);
                Shown(A(icon));
                Game.Step(0.5f);
                Hidden(A(icon));
            }
            finally { global::Game.m_foodRate = 1f; }
        }

        // J8: stamina fades in below max, stays 1 s after refilling, then fades out.
        [Fact]
        public void StaminaShowsBelowMaxAndLingers()
        {
            CanvasGroup stamina = Game.Group("StaminaBar");
            Game.Step(0.3f);
            Hidden(stamina.alpha);
            P.m_stamina = 50f;
            Game.Step(0.3f);
            Shown(stamina.alpha);
            P.m_stamina = 100f;
            Game.Step(0.9f);
            Shown(stamina.alpha);
            Game.Step(0.4f);
            Hidden(stamina.alpha);
        }

        // J8: a zero-max bar stays hidden even with the activator; adrenaline shows above zero and
        // hides without delay; hidden bars neither interact nor block; the game's own hide of the
        // animator is overridden while animations are on, whatever the dynamic HUD switch, unless
        // the fading option is off.
        [Fact]
        public void ResourceBarRules()
        {
            CanvasGroup stamina = Game.Group("StaminaBar"), eitr = Game.Group("EitrBar"), adrenaline = Game.Group("AdrenalineBar");
            Activator(true);
            Game.Step(0.5f);
            Shown(stamina.alpha);
            Assert.True(stamina.interactable && stamina.blocksRaycasts);
            Hidden(eitr.alpha);
            Hidden(adrenaline.alpha);
            Activator(false);
            Game.Step(1.5f);
            Hidden(stamina.alpha);
            Assert.False(stamina.interactable || stamina.blocksRaycasts);
            Assert.True(H.m_staminaAnimator.GetBool("Visible"));

            P.m_maxAdrenaline = 100f;
            P.m_adrenaline = 10f;
            Game.Step(0.3f);
            Shown(adrenaline.alpha);
            P.m_adrenaline = 0f;
            Game.Step(0.3f);
            Hidden(adrenaline.alpha);

            SolneDexPlugin.HudEnabled.Value = false;
            Game.Step(Game.Frame);
            Assert.True(H.m_staminaAnimator.GetBool("Visible"));
            SolneDexPlugin.HudEnabled.Value = true;
            SolneDexPlugin.Enabled.Value = false;
            Game.Step(Game.Frame);
            Assert.False(H.m_staminaAnimator.GetBool("Visible"));
            SolneDexPlugin.Enabled.Value = true;

            SolneDexPlugin.ResourceFading.Value = false;
            Game.Step(Game.Frame);
            Shown(stamina.alpha);
            Assert.False(H.m_staminaAnimator.GetBool("Visible"));
        }

        // J9: hidden, shown with the activator, for 1.25 s after use; grey while on cooldown.
        [Fact]
        public void ForsakenPowerShowsWithTheActivatorAndAfterUse()
        {
            Sprite icon = H.m_gpIcon.sprite;
            P.m_guardianSE = Power(icon);
            Game.Step(0.3f);
            Hidden(A(H.m_gpIcon));
            Activator(true);
            Game.Step(0.3f);
            Shown(A(H.m_gpIcon));
            Activator(false);
            Game.Step(0.3f);
            Hidden(A(H.m_gpIcon));

            Assert.True(P.ActivateGuardianPower());
            Game.Step(1f);
            Shown(A(H.m_gpName));
            Assert.NotSame(icon, H.m_gpIcon.sprite);
            Game.Step(0.5f);
            Hidden(A(H.m_gpIcon));
        }

        // J9: the grey icon is made from the icon's own pixels (its atlas region), darkened grey;
        // a cooldown rise of 2 s or less is no use; the last 5 s of cooldown show; ready restores
        // the icon.
        [Fact]
        public void ForsakenGreyIconOnUseAndCooldownEnding()
        {
            var atlas = new Texture2D(64, 32, TextureFormat.RGBA32, false);
            var pixels = new Color32[64 * 32];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = i % 64 < 32 ? new Color32(200, 0, 0, 255) : new Color32(40, 140, 220, 255);
            pixels[40] = new Color32(40, 140, 220, 128);
            atlas.SetPixels32(pixels);
            atlas.Apply();
            Sprite icon = Sprite.Create(atlas, new UnityEngine.Rect(32f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            P.m_guardianSE = Power(icon);
            P.m_guardianPowerCooldown = 10f;
            var screen = new RenderTexture(4, 4, 0);
            RenderTexture.active = screen;
            Game.Step(1.5f);
            Assert.Same(screen, RenderTexture.active);
            Hidden(A(H.m_gpIcon));
            Assert.Equal(Color.white, H.m_gpIcon.color);
            Texture2D grey = H.m_gpIcon.sprite.texture;
            Assert.Equal(32, grey.width);
            var rt = new RenderTexture(32, 32, 0);
            Graphics.Blit(grey, rt);
            var copy = new Texture2D(32, 32);
            copy.ReadPixels(new UnityEngine.Rect(0f, 0f, 32f, 32f), 0, 0);
            RenderTexture.active = null;
            Color32[] read = copy.GetPixels32();
            Assert.Equal(new Color32(72, 72, 72, 255), read[5 * 32 + 5]);
            Assert.Equal(new Color32(72, 72, 72, 128), read[8]);

            P.m_guardianPowerCooldown = 10f;
            Game.Step(0.3f);
            Hidden(A(H.m_gpIcon));
            P.m_guardianPowerCooldown = 13f;
            Game.Step(0.3f);
            Shown(A(H.m_gpIcon));
            Game.Step(1.2f);
            Hidden(A(H.m_gpIcon));

            P.m_guardianPowerCooldown = 5.5f;
            Game.Step(0.3f);
            Hidden(A(H.m_gpIcon));
            Game.Step(0.5f);
            Shown(A(H.m_gpIcon));
            Game.Step(5f);
            Hidden(A(H.m_gpIcon));
            Assert.Same(icon, H.m_gpIcon.sprite);
        }

        // J10: the add-on's blocks bind within a second, hidden; shown with the inventory or the
        // activator, fading to their own base alpha at a speed scaled by it.
        [Fact]
        public void AddOnWeightAndSlotsShowWithTheInventoryOrActivator()
        {
            CanvasGroup weight = Game.Create<CanvasGroup>("Weight"), slots = Game.Create<CanvasGroup>("Slots");
            weight.alpha = 0.6f;
            MyLittleUI.InventoryPanel.weight = weight.gameObject;
            MyLittleUI.InventoryPanel.slots = slots.gameObject;
            Game.Step(1.2f);
            Hidden(weight.alpha);
            Hidden(slots.alpha);
            Assert.False(slots.interactable);

            Game.Gui.Show();
            Game.Step(0.1f);
            Assert.InRange(weight.alpha, 0.2f, 0.4f);
            Game.Step(0.2f);
            Assert.Equal(0.6f, weight.alpha, 4);
            Shown(slots.alpha);
            Assert.True(slots.interactable);
            Game.Gui.Hide();
            Game.Step(0.3f);
            Hidden(slots.alpha);
            Hidden(weight.alpha);

            Activator(true);
            Game.Step(0.3f);
            Shown(slots.alpha);
            Assert.Equal(0.6f, weight.alpha, 4);
        }

        // J11: the HUD master switch off restores every dynamic element in one frame (mid-fade
        // backings and underfill colours too) while the resource bars are still driven; with the
        // animations switch off too they are restored.
        [Fact]
        public void HudMasterSwitchOffRestoresEverything()
        {
            CanvasGroup weight = Game.Create<CanvasGroup>("Weight");
            weight.alpha = 0.6f;
            MyLittleUI.InventoryPanel.weight = weight.gameObject;
            P.m_guardianSE = Power(H.m_gpIcon.sprite);
            Image slow = Bar(H.m_healthBarSlow);
            CanvasGroup hotbar = Game.Group("HotKeyBar"), stamina = Game.Group("StaminaBar");
            Activator(true);
            Game.Step(1.2f);
            Color slowColor = slow.color;
            Activator(false);
            Game.Step(0.1f);
            Assert.False(slow.enabled);
            Assert.NotEqual(slowColor, slow.color);

            SolneDexPlugin.HudEnabled.Value = false;
            Game.Step(Game.Frame);
            Shown(hotbar.alpha);
            Assert.Equal(0.6f, weight.alpha, 4);
            Assert.True(weight.interactable);
            Shown(A(Bar(H.m_healthBarFast)));
            Shown(A(H.m_foodBars[0]));
            Shown(A(H.m_gpIcon));
            Assert.True(slow.enabled);
            Assert.Equal(slowColor, slow.color);

            Game.Step(1.5f);
            Hidden(stamina.alpha);
            Shown(hotbar.alpha);
            P.m_stamina = 50f;
            Game.Step(0.3f);
            Shown(stamina.alpha);

            P.m_stamina = 100f;
            SolneDexPlugin.Enabled.Value = false;
            Game.Step(2f);
            Shown(stamina.alpha);
        }
    }
}
