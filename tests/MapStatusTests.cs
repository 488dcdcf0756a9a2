using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace SolneDex.Tests
{
    [Collection("Game")]
    public class MapStatusTests
    {
        // The small map's place in the stand-in HUD, and where it waits: its width plus 80 to the right.
        const float Home = 800f, Away = 800f + 256f + 80f;
        const KeyCode Activator = KeyCode.BackQuote;

        public MapStatusTests() => Game.NewWorld();

        static float MapX => ((RectTransform)Game.Map.m_smallRoot.transform).anchoredPosition.x;

        static void Press(KeyCode key, float seconds)
        {
            Input.SetKey(key, true);
            Game.Step(seconds);
            Input.SetKey(key, false);
        }

        // J12: the minimap slides in while the activator is held or a ship is steered, and back out.
        [Fact]
        public void MinimapSlidesInWithTheActivatorOrASteeredShip()
        {
            Assert.Equal(Away, MapX, 2);
            Input.SetKey(Activator, true);
            Game.Step(0.05f);
            Assert.InRange(MapX, Home + 1f, Away - 1f);
            Game.Step(0.1f);
            Assert.Equal(Home, MapX, 2);
            Input.SetKey(Activator, false);
            Game.Step(0.3f);
            Assert.Equal(Away, MapX, 2);

            Game.Player.StartShipControl(Game.Create<Ship>("Ship"));
            Game.Step(0.2f);
            Assert.Equal(Home, MapX, 2);
            Game.Player.StopShipControl();
            Game.Step(0.3f);
            Assert.Equal(Away, MapX, 2);
        }

        // J12: a release mid-slide turns back from where the map is; only a full reveal keeps the retreat window.
        [Fact]
        public void SlideTurnsBackMidWayAndOnlyAFullRevealKeepsTheRetreatWindow()
        {
            Press(Activator, 0.05f);
            float mid = MapX;
            Game.Step(Game.Frame);
            Assert.InRange(MapX, mid + 1f, mid + 20f);
            Game.Step(0.15f);
            Assert.Equal(Away, MapX, 2);

            Press(Activator, 0.2f);
            Game.Step(0.05f);
            Assert.Equal(Home, MapX, 2);
            Game.Step(0.2f);
            Assert.Equal(Away, MapX, 2);
        }

        // J12: the shortcut needs all its modifiers (extra keys don't matter); Toggle mode flips on each press.
        [Fact]
        public void ActivatorShortcutNeedsItsModifiersAndTogglesInToggleMode()
        {
            SolneDexPlugin.MapInfoHotkey.Value = new KeyboardShortcut(KeyCode.K, KeyCode.LeftControl);
            Input.SetKey(KeyCode.K, true);
            Game.Step(0.2f);
            Assert.Equal(Away, MapX, 2);
            Input.SetKey(KeyCode.LeftControl, true);
            Input.SetKey(KeyCode.LeftShift, true);
            Game.Step(0.2f);
            Assert.Equal(Home, MapX, 2);
            Input.SetKey(KeyCode.LeftShift, false);
            Input.SetKey(KeyCode.K, false);
            Game.Step(0.3f);
            Assert.Equal(Away, MapX, 2);

            SolneDexPlugin.ActivatorBehavior.Value = ActivatorBehaviorMode.Toggle;
            Press(KeyCode.K, Game.Frame);
            Game.Step(0.3f);
            Assert.Equal(Home, MapX, 2);
            Press(KeyCode.K, 0.1f);
            Game.Step(0.3f);
            Assert.Equal(Away, MapX, 2);
        }

        // J12: the controller button counts only after it was first seen released, and only with a gamepad.
        [Fact]
        public void ControllerButtonIsArmedAfterItsFirstReleaseAndNeedsAGamepad()
        {
            KeyCode button = SolneDexPlugin.MapInfoControllerHotkey.Value;
            // A new HUD wakes while the button is already down.
            Object.DestroyImmediate(Game.Hud.gameObject);
            ZInput.instance.m_inputMode = ZInput.InputMode.Gamepad;
            Input.SetKey(button, true);
            Game.Hud = Game.Create<Hud>("Hud");
            Game.Step(0.3f);
            Assert.Equal(Away, MapX, 2);
            Input.SetKey(button, false);
            Game.Step(Game.Frame);
            Press(button, 0.2f);
            Assert.Equal(Home, MapX, 2);
            Game.Step(0.3f);

            ZInput.instance.m_inputMode = ZInput.InputMode.Mouse;
            Input.SetKey(button, true);
            Game.Step(0.3f);
            Assert.Equal(Away, MapX, 2);
        }

        // J13: the UI add-on's clock, forecast and winds fade in only once the activator has the map fully in.
        [Fact]
        public void MapInfoFadesInOnceTheActivatorHasTheMinimapIn()
        {
            var parent = new GameObject("MyLittleUI_Parent", typeof(RectTransform));
            parent.transform.SetParent(Game.Hud.m_rootObject.transform, false);
            CanvasGroup[] info = new[] { "Clock", "Forecast", "Winds" }.Select(name =>
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(parent.transform, false);
                return go.AddComponent<CanvasGroup>();
            }).ToArray();
            // Bound on the driver's next once-a-second retry.
            Game.Step(1.1f);
            Assert.All(info, g => Assert.Equal(0f, g.alpha));

            // A steered ship brings the map in, but not the map info.
            Game.Player.StartShipControl(Game.Create<Ship>("Ship"));
            Game.Step(0.3f);
            Assert.Equal(Home, MapX, 2);
            Assert.All(info, g => Assert.Equal(0f, g.alpha));
            Game.Player.StopShipControl();
            Game.Step(0.3f);

            Input.SetKey(Activator, true);
            Game.Step(0.05f);
            Assert.All(info, g => Assert.Equal(0f, g.alpha));
            Game.Step(0.2f);
            Assert.All(info, g => Assert.Equal(1f, g.alpha));
            Input.SetKey(Activator, false);
            Game.Step(0.15f);
            Assert.All(info, g => Assert.Equal(0f, g.alpha));
        }

        // J14: the ship wind HUD fades out when steering stops; with the dynamic HUD off the game hides it at once.
        [Fact]
        public void ShipWindHudFadesOutWhenSteeringStops()
        {
            GameObject shipHud = Game.Hud.m_shipHudRoot;
            CanvasGroup group = shipHud.GetComponent<CanvasGroup>();
            var ship = Game.Create<Ship>("Ship");
            Game.Player.StartShipControl(ship);
            Game.Step(0.3f);
            Assert.Equal(1f, group.alpha);
            Game.Player.StopShipControl();
            Game.Step(0.1f);
            Assert.True(shipHud.activeSelf);
            Assert.InRange(group.alpha, 0.3f, 0.7f);
            Game.Step(0.15f);
            Assert.False(shipHud.activeSelf);

            SolneDexPlugin.HudEnabled.Value = false;
            Game.Player.StartShipControl(ship);
            Game.Step(0.1f);
            Assert.Equal(1f, group.alpha);
            Game.Player.StopShipControl();
            Game.Step(Game.Frame);
            Assert.False(shipHud.activeSelf);
        }

        // J15: a new effect shows for 1 s, a timed one in its last 5 s, all with the activator once the
        // map is in; hidden effects take no icon, and an equipment effect is left out before the game draws.
        [Fact]
        public void StatusEffectsShowWhenNewOrEndingOrWithTheActivator()
        {
            Player player = Game.Player;
            player.AddStatusEffect(new StatusEffect { m_name = "Hidden", m_hidden = true });
            player.AddStatusEffect(new StatusEffect { m_name = "Rested" });
            player.AddStatusEffect(new StatusEffect { m_name = "Wet", m_ttl = 8f });
            var helmet = new ItemDrop.ItemData();
            helmet.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Helmet;
            helmet.m_shared.m_equipStatusEffect = new StatusEffect { m_name = "SetBonus" };
            player.EquipItem(helmet);
            Game.Step(0.5f);
            Transform list = Game.Hud.m_statusEffectListRoot;
            Assert.Equal(2, list.childCount);
            CanvasGroup rested = list.GetChild(0).GetComponent<CanvasGroup>(), wet = list.GetChild(1).GetComponent<CanvasGroup>();
            Assert.Equal(1f, rested.alpha);
            Assert.Equal(1f, wet.alpha);
            Game.Step(1f);
            Assert.Equal(0f, rested.alpha);
            Assert.Equal(0f, wet.alpha);
            Game.Step(2f);
            Assert.Equal(0f, rested.alpha);
            Assert.Equal(1f, wet.alpha);

            Input.SetKey(Activator, true);
            Game.Step(0.05f);
            Assert.Equal(0f, rested.alpha);
            Game.Step(0.2f);
            Assert.Equal(1f, rested.alpha);
            Input.SetKey(Activator, false);
            Game.Step(0.3f);
            Assert.Equal(0f, rested.alpha);
            Assert.Equal(1f, wet.alpha);
        }

        // J15: an effect that moves to another icon slot keeps the base the game gave that slot, not
        // the plugin's fade, with the activator and when the dynamic HUD is switched off.
        [Fact]
        public void MovedStatusIconsKeepTheirSlotsBase()
        {
            Player player = Game.Player;
            foreach (string name in new[] { "Warm", "Rested", "Sheltered" })
                player.AddStatusEffect(new StatusEffect { m_name = name });
            Game.Step(1.5f);
            Transform list = Game.Hud.m_statusEffectListRoot;
            CanvasGroup rested = list.GetChild(0).GetComponent<CanvasGroup>(), sheltered = list.GetChild(1).GetComponent<CanvasGroup>();
            Assert.Equal(0f, rested.alpha);
            player.RemoveStatusEffect(new StatusEffect { m_name = "Warm" }.NameHash());
            Input.SetKey(Activator, true);
            Game.Step(0.5f);
            Assert.Equal(1f, rested.alpha);
            Assert.Equal(1f, sheltered.alpha);
            Input.SetKey(Activator, false);
            Game.Step(0.5f);
            Assert.Equal(0f, sheltered.alpha);
            SolneDexPlugin.HudEnabled.Value = false;
            Game.Step(Game.Frame);
            Assert.Equal(1f, sheltered.alpha);

            // A status moving up a slot keeps its own reveal: a new one its full second, and with
            // the activator held it does not blink.
            SolneDexPlugin.HudEnabled.Value = true;
            player.AddStatusEffect(new StatusEffect { m_name = "Wet" });
            Game.Step(0.3f);
            player.RemoveStatusEffect(new StatusEffect { m_name = "Rested" }.NameHash());
            Game.Step(0.5f);
            Assert.Equal(1f, sheltered.alpha);
            Input.SetKey(Activator, true);
            Game.Step(0.5f);
            player.RemoveStatusEffect(new StatusEffect { m_name = "Sheltered" }.NameHash());
            Game.Step(Game.Frame);
            Assert.Equal(1f, rested.alpha);
        }
    }
}
