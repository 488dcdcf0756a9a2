using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace SolneDex.Tests
{
    // J25-J29: buttons, build-menu tiles, tooltips, map pins and panels as the player sees them move.
    [Collection("Game")]
    public class MenuMotionTests
    {
        public MenuMotionTests() => Game.NewWorld();

        static float Ease(float t) => 1f - (1f - t) * (1f - t) * (1f - t);
        static float Smooth(float t) => 3f * t * t - 2f * t * t * t;
        static float S(Component c) => c.transform.localScale.x;
        static float Alpha(Component c) => c.GetComponent<CanvasGroup>().alpha;
        static void Send<T>(Component c, ExecuteEvents.EventFunction<T> f) where T : IEventSystemHandler
            => ExecuteEvents.Execute(c.gameObject, new PointerEventData(null), f);

        // J25: a pause-menu button grows on hover, shrinks while pressed and is put back when the
        // option goes off; a scale the game gives it meanwhile is kept; hidden, it eases back.
        [Fact]
        public void ButtonsGrowOnHoverShrinkOnPressAndRestoreWhenOff()
        {
            Menu menu = Game.Create<Menu>("Menu");
            Game.Step(Game.Frame);
            menu.Show();
            Button quit = menu.m_menuDialog.transform.Find("Quit").GetComponent<Button>();
            Send(quit, ExecuteEvents.pointerEnterHandler);
            Game.Step(0.5f);
            Assert.Equal(1.025f, S(quit), 4);
            Send(quit, ExecuteEvents.pointerDownHandler);
            Game.Step(0.5f);
            Assert.Equal(0.975f, S(quit), 4);
            Send(quit, ExecuteEvents.pointerUpHandler);
            Game.Step(0.5f);
            Assert.Equal(1.025f, S(quit), 4);
            SolneDexPlugin.ButtonAnimations.Value = false;
            Assert.Equal(1f, S(quit));

            SolneDexPlugin.ButtonAnimations.Value = true;
            Send(quit, ExecuteEvents.pointerEnterHandler);
            Game.Step(0.1f);
            quit.transform.localScale = new Vector3(2f, 2f, 1f);
            Send(quit, ExecuteEvents.pointerExitHandler);
            Game.Step(0.5f);
            Assert.Equal(new Vector3(2f, 2f, 1f), quit.transform.localScale);

            Button logout = menu.m_menuDialog.transform.Find("Logout").GetComponent<Button>();
            Send(logout, ExecuteEvents.pointerEnterHandler);
            Game.Step(0.5f);
            menu.Hide();
            Game.Step(0.5f);
            Assert.Equal(1f, S(logout));
        }

        // J25: buttons inside inventory slots, on the hotbar and in the build menu are not scaled
        // as buttons (the build menu's own motion is off here).
        [Fact]
        public void InventoryHotbarAndBuildMenuButtonsAreLeftOut()
        {
            SolneDexPlugin.BuildMenuAnimations.Value = false;
            BuildUi build = Game.Create<BuildUi>("BuildUi");
            Game.Gui.Show();
            Game.Step(Game.Frame);
            build.Show();
            var buttons = new System.Collections.Generic.List<Button>
            {
                build.GetComponentInChildren<BuildUiPieceButton>().GetComponent<Button>(),
                build.GetComponentInChildren<BuildUiTagButton>().GetComponent<Button>(),
                build.m_favoriteCheck.GetComponent<Button>(),
            };
            foreach (Component parent in new Component[] { Game.Gui.m_playerGrid.GetComponentInChildren<InventoryElement>(), Game.Hud.GetComponentInChildren<HotkeyBar>() })
            {
                var go = new GameObject("Extra", typeof(RectTransform));
                go.transform.SetParent(parent.transform, false);
                buttons.Add(go.AddComponent<Button>());
            }
            foreach (Button b in buttons) Send(b, ExecuteEvents.pointerEnterHandler);
            Game.Step(0.5f);
            foreach (Button b in buttons) Assert.Equal(1f, S(b));
        }

        // J26: a build tile grows on hover and lags behind the moving pointer (sway and tilt),
        // shrinks when pressed, settles back (where the game last put it), and grows less when the
        // gamepad selects it; a pointer hover does not count then.
        [Fact]
        public void BuildMenuTilesScaleSwayAndSettle()
        {
            BuildUi build = Game.Create<BuildUi>("BuildUi");
            Game.Step(Game.Frame);
            build.Show();
            Game.Step(0.3f);
            Transform tile = build.GetComponentInChildren<BuildUiPieceButton>().transform;
            Vector3 rest = tile.localPosition;
            Input.mousePosition = Vector3.zero;
            Send(tile, ExecuteEvents.pointerEnterHandler);
            for (int i = 1; i <= 40; i++)
            {
                Input.mousePosition = new Vector3(36f * i, 0f, 0f);
                Game.Step(Game.Frame);
            }
            Assert.Equal(1.08f, S(tile), 3);
            Assert.Equal(rest.x - 1.65f, tile.localPosition.x, 2);
            Assert.Equal(Quaternion.Euler(0f, 0f, -1.15f).z, tile.localRotation.z, 3);
            Game.Step(1f);
            Assert.Equal(rest.x, tile.localPosition.x, 2);
            Send(tile, ExecuteEvents.pointerDownHandler);
            Game.Step(0.5f);
            Assert.Equal(0.965f, S(tile), 3);
            tile.localPosition = rest + new Vector3(0f, 30f, 0f);
            Send(tile, ExecuteEvents.pointerUpHandler);
            Send(tile, ExecuteEvents.pointerExitHandler);
            Game.Step(1f);
            Assert.Equal(Vector3.one, tile.localScale);
            Assert.Equal(rest + new Vector3(0f, 30f, 0f), tile.localPosition);
            Assert.Equal(Quaternion.identity, tile.localRotation);

            ZInput.instance.m_inputMode = ZInput.InputMode.Gamepad;
            ExecuteEvents.Execute(tile.gameObject, new BaseEventData(null), ExecuteEvents.selectHandler);
            Game.Step(0.5f);
            Assert.Equal(1.06f, S(tile), 3);
            ExecuteEvents.Execute(tile.gameObject, new BaseEventData(null), ExecuteEvents.deselectHandler);
            Send(tile, ExecuteEvents.pointerEnterHandler);
            Game.Step(1f);
            Assert.Equal(Vector3.one, tile.localScale);
        }

        // J27: a tooltip fades and scales in over its entrance time (eased); an alpha the game sets
        // meanwhile is where it ends.
        [Fact]
        public void TooltipsFadeAndScaleIn()
        {
            Game.Gui.Show();
            UITooltip tip = Game.Gui.m_craftButton.GetComponent<UITooltip>();
            Send(tip, ExecuteEvents.pointerEnterHandler);
            Game.Step(3 * Game.Frame);
            Transform shown = tip.transform.root.Find("Tooltip");
            float e = Ease(0.05f / 0.12f);
            Assert.Equal(e, Alpha(shown), 3);
            Assert.Equal(0.96f + 0.04f * e, S(shown.GetChild(0)), 3);
            Game.Step(0.1f);
            Assert.Equal(1f, Alpha(shown));
            Assert.Equal(Vector3.one, shown.GetChild(0).localScale);

            Send(tip, ExecuteEvents.pointerExitHandler);
            Send(tip, ExecuteEvents.pointerEnterHandler);
            Game.Step(2 * Game.Frame);
            shown = tip.transform.root.Find("Tooltip");
            shown.GetComponent<CanvasGroup>().alpha = 0.6f;
            Game.Step(0.2f);
            Assert.Equal(0.6f, Alpha(shown), 4);
        }

        // J28: a new pin pops in (0.72 up to 1.24, then settling to 1), a click that checks a pin
        // punches it, a filter icon punches, and the pin name box pops.
        [Fact]
        public void MapPinsPopAndPunch()
        {
            Minimap map = Game.Map;
            map.SetMapMode(Minimap.MapMode.Large);
            Game.Step(0.5f);
            Minimap.PinData pin = map.AddPin(new Vector3(100f, 0f, 100f), Minimap.PinType.Icon1, "camp", true, false);
            Game.Step(2 * Game.Frame);
            Assert.Equal(0.72f + 0.52f * Ease(2f / 60f / 0.2f / 0.44f), S(pin.m_uiElement), 3);
            Game.Step(4 * Game.Frame);
            Assert.Equal(1.24f - 0.24f * Smooth(0.06f / 0.56f), S(pin.m_uiElement), 3);
            Game.Step(0.1f);
            Assert.Equal(Vector3.one, pin.m_uiElement.localScale);

            Input.mousePosition = pin.m_uiElement.position;
            map.OnMapLeftClick();
            Assert.True(pin.m_checked);
            Assert.Equal(0.92f, S(pin.m_uiElement), 4);
            Game.Step(0.2f);
            Assert.Equal(1f, S(pin.m_uiElement));

            map.ToggleIconFilter(Minimap.PinType.Icon2);
            Assert.Equal(0.95f, S(map.m_selectedIcon2.transform.parent), 4);
            map.ShowPinNameInput(Vector3.zero);
            Assert.Equal(0.92f, S(map.m_nameInput), 4);
            Assert.Equal(0f, Alpha(map.m_nameInput));
            Game.Step(0.2f);
            Assert.Equal(1f, S(map.m_nameInput));
            Assert.Equal(1f, Alpha(map.m_nameInput));
        }

        // J28: a saved pin added while the map is closed (as when loading) does not pop, nor does a
        // ping (the game animates it), an unsaved pin pops on the minimap, and a pin of a hidden
        // type pops once its filter shows it.
        [Fact]
        public void PinsPopOnlyWhenNewAndShown()
        {
            Minimap map = Game.Map;
            Minimap.PinData loaded = map.AddPin(new Vector3(50f, 0f, 0f), Minimap.PinType.Icon0, "", true, false);
            Minimap.PinData placed = map.AddPin(new Vector3(-50f, 0f, 0f), Minimap.PinType.Icon0, "", false, false);
            Minimap.PinData ping = map.AddPin(Vector3.zero, Minimap.PinType.Ping, "", false, false);
            Game.Step(Game.Frame);
            Assert.Equal(1f, S(loaded.m_uiElement));
            Assert.Equal(1f, S(ping.m_uiElement));
            Assert.True(S(placed.m_uiElement) < 1f);

            map.SetMapMode(Minimap.MapMode.Large);
            map.ToggleIconFilter(Minimap.PinType.Icon3);
            Minimap.PinData hidden = map.AddPin(Vector3.zero, Minimap.PinType.Icon3, "", true, false);
            Game.Step(0.5f);
            Assert.Null(hidden.m_uiElement);
            map.ToggleIconFilter(Minimap.PinType.Icon3);
            Assert.Equal(0.72f, S(hidden.m_uiElement), 4);
        }

        // J29: the skills frame scales in; the visible skill rows rise and fade in one after another,
        // starting the frame after the dialog opens; rows below the view and a dialog closed before
        // that frame are left alone.
        [Fact]
        public void SkillsScaleInAndVisibleRowsRiseIn()
        {
            Game.Gui.Show();
            Game.Gui.OnOpenSkills();
            Game.Gui.m_skillsDialog.SetActive(false);
            Game.Step(Game.Frame);
            Transform content = Game.Gui.m_skillsDialog.GetComponentInChildren<ScrollRect>(true).content;
            Transform first = content.GetChild(0), fourth = content.GetChild(3), last = content.GetChild(17);
            Vector3 firstRest = first.localPosition, fourthRest = fourth.localPosition, lastRest = last.localPosition;
            Assert.Null(first.GetComponent<CanvasGroup>());

            Game.Gui.m_skillsDialog.SetActive(true);
            Transform frame = Game.Gui.m_skillsDialog.transform.Find("Frame");
            Assert.Equal(0.93f, S(frame), 4);
            Assert.Equal(firstRest, first.localPosition);
            Game.Step(Game.Frame);
            Assert.Equal(firstRest.y - 8f * (1f - Ease(1f / 60f / 0.22f)), first.localPosition.y, 3);
            Assert.Equal(fourthRest.y - 8f, fourth.localPosition.y, 3);
            Assert.Equal(0f, Alpha(fourth));
            Assert.Null(last.GetComponent<CanvasGroup>());
            Game.Step(5 * Game.Frame);
            Assert.Equal(0.93f + 0.07f * Ease(0.1f / 0.18f), S(frame), 3);
            Assert.Equal(fourthRest.y - 8f * (1f - Ease((6f / 60f - 0.075f) / 0.22f)), fourth.localPosition.y, 3);
            Game.Step(0.6f);
            Assert.Equal(1f, S(frame));
            Assert.Equal(fourthRest, fourth.localPosition);
            Assert.Equal(1f, Alpha(fourth));
            Assert.Equal(lastRest, last.localPosition);
        }

        // J29: dialogs, the build menu, build HUD (on a canvas of its own), text input, large map,
        // pause menu and settings scale and/or fade in as they open.
        [Fact]
        public void PanelsScaleAndFadeInAsTheyOpen()
        {
            Menu menu = Game.Create<Menu>("Menu");
            TextInput input = Game.Create<TextInput>("TextInput");
            BuildUi build = Game.Create<BuildUi>("BuildUi");
            Game.Gui.Show();
            Game.Step(Game.Frame);
            void Opened(Component panel, float scale, bool fades)
            {
                Assert.Equal(scale, S(panel), 4);
                if (fades) Assert.Equal(0f, Alpha(panel));
                Game.Step(0.3f);
                Assert.Equal(1f, S(panel));
                if (fades) Assert.Equal(1f, Alpha(panel));
            }
            Game.Gui.m_textsDialog.SetActive(true);
            Opened(Game.Gui.m_textsDialog.transform, 0.95f, true);
            build.Show();
            Opened(build, 0.93f, false);
            input.RequestText("Sign", 50);
            Opened(input.m_panel.transform, 0.95f, true);
            Game.Map.SetMapMode(Minimap.MapMode.Large);
            Opened(Game.Map.m_largeRoot.transform, 0.95f, true);
            menu.Show();
            Opened(menu.m_menuDialog.transform, 0.95f, true);
            menu.OnQuit();
            Opened(menu.m_quitDialog.transform, 0.95f, true);
            Opened(Game.Create<Settings>("Settings"), 0.97f, true);

            GameObject buildHud = Game.Hud.m_buildHud;
            Game.Player.m_rightItem = new ItemDrop.ItemData { m_shared = { m_buildPieces = true } };
            Game.Step(Game.Frame);
            Assert.True(buildHud.activeSelf);
            Assert.NotNull(buildHud.GetComponent<Canvas>());
            Assert.NotNull(buildHud.GetComponent<GraphicRaycaster>());
            Assert.Equal(Ease(1f / 60f / 0.18f), Alpha(buildHud.transform), 3);
            Game.Step(0.3f);
            Assert.Equal(1f, Alpha(buildHud.transform));
        }

        // J29: a tab page animates on a real tab change only: not when its tab is re-selected and
        // not in the build menu.
        [Fact]
        public void TabPagesAnimateOnARealChange()
        {
            Settings settings = Game.Create<Settings>("Settings");
            BuildUi build = Game.Create<BuildUi>("BuildUi");
            Game.Step(Game.Frame);
            build.Show();
            Game.Step(0.3f);
            TabHandler tabs = settings.m_tabHandler;
            tabs.SetActiveTab(1);
            Assert.Equal(0.98f, S(tabs.m_tabs[1].m_page), 4);
            Assert.Equal(0f, Alpha(tabs.m_tabs[1].m_page));
            Game.Step(0.3f);
            tabs.SetActiveTab(1);
            Assert.Equal(1f, S(tabs.m_tabs[1].m_page));
            Assert.Equal(1f, Alpha(tabs.m_tabs[1].m_page));
            build.m_categoryTabs.SetActiveTab(2);
            Assert.Equal(1f, S(build.m_categoryTabs.m_tabs[2].m_page));
        }

        // UiMotion: when the game sets an entering element's position, scale or alpha itself, that
        // value is where the element comes to rest.
        [Fact]
        public void ValuesTheGameSetsMidEntranceWin()
        {
            Game.Gui.Show();
            Game.Gui.OnOpenSkills();
            Game.Gui.m_textsDialog.SetActive(true);
            Game.Step(3 * Game.Frame);
            Transform row = Game.Gui.m_skillsDialog.GetComponentInChildren<ScrollRect>().content.GetChild(0);
            Transform frame = Game.Gui.m_skillsDialog.transform.Find("Frame");
            row.localPosition = new Vector3(5f, -50f, 0f);
            frame.localScale = new Vector3(1.2f, 1.2f, 1f);
            Game.Gui.m_textsDialog.GetComponent<CanvasGroup>().alpha = 0.6f;
            Game.Step(0.5f);
            Assert.Equal(new Vector3(5f, -50f, 0f), row.localPosition);
            Assert.Equal(new Vector3(1.2f, 1.2f, 1f), frame.localScale);
            Assert.Equal(0.6f, Alpha(Game.Gui.m_textsDialog.transform), 4);
        }
    }
}
