/*
 * Tests the plugin's startup, its config migrations, its live setting changes and its unload, all
 * through the Game test harness. The constructor gives each test a fresh world. Tests patch
 * Harmony directly to shape what Game.Load sees, then read back the patch owners, the load log and
 * the written config file. Tests that leave the plugin altered end with a plain Game.Load() so the
 * next test starts from a normally loaded plugin with defaults.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace SolneDex.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so the shared Harmony patch table
    /// and the static plugin settings are never changed by two tests at once.
    /// </summary>
    [Collection("Game")]
    public class StartTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with its own new world.
        /// </summary>
        public StartTests() => Game.NewWorld();

        /// <summary>
        /// True only when the method carries a patch whose owners include the plugin's GUID. An
        /// unpatched method gives null patch info, which the ?. and == true turn into false.
        /// </summary>
        static bool Owns(MethodBase method) => Harmony.GetPatchInfo(method)?.Owners.Contains(SolneDexPlugin.PluginGuid) == true;

        /// <summary>
        /// An empty postfix put on the crosshair under the "other.mod" owner, so that owner's patch
        /// must survive the load.
        /// </summary>
        static void OtherPostfix() { }

        // The file's key = value lines, without comments.
        static string[] Values(string text) => text.Split('\n').Where(l => l.Contains(" = ") && !l.StartsWith("#")).ToArray();

        /// <summary>
        /// Header lines such as "[Keybinds]", trimmed and kept in file order so their order can be
        /// compared.
        /// </summary>
        static string[] Sections(string text)
            => text.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("[") && l.EndsWith("]")).ToArray();

        // J1: the legacy reticle plugin's patches go, another mod's stay, every class applies.
        [Fact]
        public void LoadRemovesOnlyTheLegacyPatchesAndAppliesItsOwn()
        {
            MethodInfo crosshair = AccessTools.Method(typeof(Hud), "UpdateCrosshair");
            var postfix = new HarmonyMethod(typeof(LegacyReticlePlugin), nameof(LegacyReticlePlugin.Postfix));
            // The crosshair method is patched under the legacy plugin's own GUID, which the load
            // has to find and remove.
            new Harmony(LegacyReticlePlugin.Guid).Patch(crosshair, postfix: postfix);
            var other = new Harmony("other.mod");
            other.Patch(crosshair, postfix: new HarmonyMethod(typeof(StartTests), nameof(OtherPostfix)));
            Game.Load();
            var owners = Harmony.GetPatchInfo(crosshair).Owners;
            // The other mod is unpatched before any Assert can throw, so its patch never outlives
            // this test.
            other.UnpatchAll("other.mod");
            Assert.DoesNotContain(LegacyReticlePlugin.Guid, owners);
            Assert.Contains("other.mod", owners);
            Assert.Contains(SolneDexPlugin.PluginGuid, owners);
            Assert.Contains("detected; its patches were disabled", Game.LoadLog);
            Assert.Contains(SolneDexPlugin.PluginName + " " + SolneDexPlugin.PluginVersion + " loaded.", Game.LoadLog);
            Assert.DoesNotContain("Couldn't apply", Game.LoadLog);

            // The loaded plugin drives a world built after it: the hotbar is hidden.
            Game.NewWorld();
            // Half a second in a world built after loading is enough for the hotbar to fade; alpha
            // is compared to 3 decimal places.
            Game.Step(0.5f);
            Assert.Equal(0f, Game.Group("HotKeyBar").alpha, 3);
        }

        /// <summary>
        /// A prefix on Harmony's PatchClassProcessor.Patch. The triple-underscore parameter
        /// receives the processor's containerType field. Throwing only for DamageNumbers makes that
        /// one patch class fail with the message "refused".
        /// </summary>
        static void FailDamageNumbers(System.Type ___containerType)
        {
            if (___containerType == typeof(DamageNumbers)) throw new System.InvalidOperationException("refused");
        }

        // J1: a patch class that fails is logged and the others still apply.
        [Fact]
        public void AFailingPatchClassIsLoggedAndTheRestStillApply()
        {
            var harmony = new Harmony("tests.failing");
            harmony.Patch(AccessTools.Method(typeof(PatchClassProcessor), "Patch"),
                prefix: new HarmonyMethod(typeof(StartTests), nameof(FailDamageNumbers)));
            // The finally removes the failing prefix even if Load throws. Without it, every later
            // load would keep refusing DamageNumbers.
            try { Game.Load(); }
            finally { harmony.UnpatchAll("tests.failing"); }
            Assert.Contains("Couldn't apply DamageNumbers: refused", Game.LoadLog);
            // AddInworldText stays unpatched because DamageNumbers failed, while the crosshair
            // patch from another class is still applied.
            Assert.False(Owns(AccessTools.Method(typeof(DamageText), nameof(DamageText.AddInworldText))));
            Assert.True(Owns(AccessTools.Method(typeof(Hud), "UpdateCrosshair")));
            // Loading again without the prefix leaves every patch class applied for later tests.
            Game.Load();
        }

        // J2: a file from before the migrations comes out in the new layout, once.
        [Fact]
        public void LegacyConfigIsMigratedOnceAndANewInstallGetsDefaults()
        {
            // A file with the old section names and neither migration flag, so both migrations run
            // on it.
            Game.Load(string.Join("\n",
                "[General]", "Enabled = true",
                "[Crosshair & Reticles]", "Enabled = false", "Show on hover = false",
                "Held item crosshair = Everything", "Crosshair fade seconds = 0.1",
                "[HUD Visibility]", "Dynamic hotbar and Azu quickslots = false", "Dynamic minimap and map info = false",
                "Minimap reveal scope = FullHud", "Minimap reveal hotkey = K + LeftControl",
                "[Inventory Slots]", "Hover scale = 1.15",
                "[Dragging]", "Physics rotation = 8", ""));
            // Old keys land on new entries, some with new values. For example, the fade of 0.1
            // becomes 0, the physics rotation of 8 becomes 16, and the old hotkey moves to
            // MapInfoHotkey.
            Assert.False(SolneDexPlugin.CrosshairAnimations.Value);
            Assert.False(SolneDexPlugin.ShowHoverCrosshair.Value);
            Assert.True(SolneDexPlugin.CrosshairWithMelee.Value);
            Assert.Equal(0f, SolneDexPlugin.CrosshairFade.Value);
            Assert.False(SolneDexPlugin.DynamicHotbar.Value);
            Assert.False(SolneDexPlugin.DynamicMinimap.Value);
            Assert.False(SolneDexPlugin.DynamicStatusEffects.Value);
            Assert.Equal(new KeyboardShortcut(KeyCode.K, KeyCode.LeftControl), SolneDexPlugin.MapInfoHotkey.Value);
            Assert.Equal(1.15f, SolneDexPlugin.HoverScale.Value);
            Assert.Equal(16f, SolneDexPlugin.DragRotation.Value);

            string text = File.ReadAllText(Game.ConfigFile);
            // None of the old section names or keys may remain in the rewritten file.
            foreach (string gone in new[] { "[General]", "[Crosshair & Reticles]", "[HUD Visibility]", "[Inventory Slots]", "[Dragging]",
                "Held item crosshair", "Minimap reveal", "Dynamic - " })
                Assert.DoesNotContain(gone, text);
            // Both flags are written, so a later start skips both migrations.
            Assert.Contains("Migrated settings to 0.5.1 = true", text);
            Assert.Contains("Migrated settings to 0.5.2 = true", text);
            string[] order = { "[Keybinds]", "[Global Toggles]", "[Crosshair (Dynamic HUD)]", "[Yellow reticles (Animations)]",
                "[Stamina/Eitr/Adrenaline (Animations)]", "[Food stack (Dynamic HUD)]", "[Forsaken power (Dynamic HUD)]",
                "[Health (Dynamic HUD)]", "[Hotbar (Dynamic HUD)]", "[Minimap (Dynamic HUD)]", "[Status Effects (Dynamic HUD)]",
                "[Inventory Slots (Animations)]", "[Item Feedback (Animations)]", "[Map Pins (Animations)]", "[Tooltips (Animations)]",
                "[Build & Dish Menus (Animations)]", "[Menus (Animations)]", "[Buttons (Animations)]", "[Dragging (Animations)]",
                "[Mod support]", "[Internal]" };
            // Where(order.Contains) keeps only the listed headers, in file order. Other sections
            // may sit between them; only their relative order is checked.
            Assert.Equal(order, Sections(text).Where(order.Contains));

            // A second start with the migrated file changes no value.
            Game.Load(null, Paths.ConfigPath);
            // The key = value lines must match the text saved after the first migration, one by
            // one.
            Assert.Equal(Values(text), Values(File.ReadAllText(Game.ConfigFile)));

            // A new install gets every default; the run goes on with it.
            Game.Load();
            // Internal is skipped because it holds the migration flags, which a fresh load sets
            // away from their defaults.
            Assert.All(Game.Entries().Values.Where(e => e.Definition.Section != "Internal"),
                e => Assert.Equal(e.DefaultValue, e.BoxedValue));
        }

        // J2: a 0.5.1-era file keeps its activator bindings and renamed keys, and old 0.5 s fades become 0.2 s.
        [Fact]
        public void A051ConfigKeepsItsActivatorKeyAndGetsTheNewFadeDefaults()
        {
            // The 0.5.1 flag is already set, so only the 0.5.2 migration runs on this file.
            Game.Load(string.Join("\n",
                "[Keybinds]", "Activator key = K", "Activator controller button = JoystickButton2",
                "[Hotbar (Dynamic HUD)]", "Affected by Activator key = false", "Fade duration = 0.5",
                "[Health (Dynamic HUD)]", "Fade duration = 0.35",
                "[Internal]", "Migrated settings to 0.5.1 = true", ""));
            Assert.Equal(KeyCode.K, SolneDexPlugin.MapInfoHotkey.Value.MainKey);
            Assert.Equal(KeyCode.JoystickButton2, SolneDexPlugin.MapInfoControllerHotkey.Value);
            Assert.False(SolneDexPlugin.HotbarActivator.Value);
            // Only the old 0.5 fade is replaced by 0.2. The health fade of 0.35 is kept as it was.
            Assert.Equal(0.2f, SolneDexPlugin.HotbarFadeSeconds.Value);
            Assert.Equal(0.35f, SolneDexPlugin.HealthFadeSeconds.Value);
            string text = File.ReadAllText(Game.ConfigFile);
            // The leading newline matches only a line that starts with the old key.
            Assert.DoesNotContain("\nActivator key", text);
            Assert.DoesNotContain("Affected by Activator", text);
            Assert.Contains("Migrated settings to 0.5.2 = true", text);
            // Reloading with defaults leaves no migrated values for later tests.
            Game.Load();
        }

        // J3: the master switch, empty material slots, smooth scrolling and button switches act at once.
        [Fact]
        public void LiveSettingChangesApplyAtOnce()
        {
            Button button = Game.Create<Button>("Button");
            ExecuteEvents.Execute(button.gameObject, new PointerEventData(null), ExecuteEvents.pointerEnterHandler);
            Game.Step(0.05f);
            // A 0.05 s step after pointer enter is enough for the hover scale to pass 1.005.
            Assert.True(button.transform.localScale.x > 1.005f);
            // Single throws unless exactly one driver exists.
            var driver = UnityEngine.Object.FindObjectsByType<SmoothUIDriver>(FindObjectsSortMode.None).Single();
            Assert.Equal("SolneDexDriver", driver.gameObject.name);
            SolneDexPlugin.Enabled.Value = false;
            Game.Step(Game.Frame);
            // With the master switch off, the button is back at scale 1 after one frame and the
            // driver is disabled.
            Assert.Equal(1f, button.transform.localScale.x);
            Assert.False(driver.enabled);
            SolneDexPlugin.Enabled.Value = true;
            // No step comes between the setting change and this check, so the driver is re-enabled
            // by the change itself.
            Assert.True(driver.enabled);

            // Hovered again, then button animations off: back to rest without a frame.
            ExecuteEvents.Execute(button.gameObject, new PointerEventData(null), ExecuteEvents.pointerExitHandler);
            ExecuteEvents.Execute(button.gameObject, new PointerEventData(null), ExecuteEvents.pointerEnterHandler);
            Game.Step(0.05f);
            SolneDexPlugin.ButtonAnimations.Value = false;
            // The scale is back at 1 with no frame stepped, so turning button animations off
            // resets it at once.
            Assert.Equal(1f, button.transform.localScale.x);

            // No recipe needs materials: the slot frames are hidden until the option goes off.
            Image frame = Game.Gui.m_recipeRequirementList[0].GetComponent<Image>();
            // With no known recipes in the fresh world, the first requirement frame is hidden.
            Assert.False(frame.enabled);
            SolneDexPlugin.HideEmptyMaterialSlots.Value = false;
            Assert.True(frame.enabled);

            // A wheel glide stops where it is when smooth scrolling goes off.
            for (int i = 0; i < 40; i++) Game.Player.m_knownRecipes.Add(new Recipe { m_item = Game.Create<ItemDrop>("Item" + i) });
            Game.Gui.Show();
            Game.Step(1f);
            ScrollRect scroll = Game.Gui.m_recipeEnsureVisible.GetComponent<ScrollRect>();
            scroll.OnScroll(new PointerEventData(null) { scrollDelta = new Vector2(0f, -3f) });
            Game.Step(0.05f);
            float y = scroll.content.anchoredPosition.y;
            // After 0.05 s the content has moved at least 1 unit and less than 119, so the glide
            // is still under way.
            Assert.InRange(y, 1f, 119f);
            SolneDexPlugin.SmoothScrolling.Value = false;
            Game.Step(0.3f);
            // With smooth scrolling off, 0.3 s more leaves the content exactly where it was.
            Assert.Equal(y, scroll.content.anchoredPosition.y);
        }

        // J4: destroying the plugin puts back what it changed, for good, and removes its patches.
        [Fact]
        public void UnloadRestoresVisualsAndRemovesPatches()
        {
            CanvasGroup hotbar = Game.Group("HotKeyBar");
            var map = (RectTransform)Game.Map.m_smallRoot.transform;
            Button button = Game.Create<Button>("Button");
            ExecuteEvents.Execute(button.gameObject, new PointerEventData(null), ExecuteEvents.pointerEnterHandler);
            Game.Step(0.5f);
            Assert.Equal(0f, hotbar.alpha, 3);
            // Before unloading, the hotbar has faded, the minimap has moved away from x = 800 and
            // the button has grown.
            Assert.NotEqual(800f, map.anchoredPosition.x);
            Assert.True(button.transform.localScale.x > 1.01f);

            Game.Unload();
            // The checks run right after Unload and again one frame later, so nothing starts
            // animating again after the plugin is destroyed.
            for (int frame = 0; frame < 2; frame++)
            {
                Assert.Equal(1f, hotbar.alpha);
                Assert.Equal(new Vector2(800f, 380f), map.anchoredPosition);
                Assert.Equal(1f, button.transform.localScale.x);
                Game.Step(Game.Frame);
            }
            // No method Harmony knows about may still carry a patch owned by the plugin.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), Owns);
            // Loads the plugin again so later tests start with it loaded.
            Game.Load();
        }
    }
}
