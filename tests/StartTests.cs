using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SolneDex.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        public StartTests() => Game.NewWorld();

        [Fact]
        public void HotbarShowsWhileTheActivatorIsHeld()
        {
            CanvasGroup hotbar = Game.Group("HotKeyBar");
            Game.Step(0.5f);
            Assert.Equal(0f, hotbar.alpha, 3);
            Input.SetKey(KeyCode.BackQuote, true);
            Game.Step(0.5f);
            Assert.Equal(1f, hotbar.alpha, 3);
            Input.SetKey(KeyCode.BackQuote, false);
            Game.Step(0.5f);
            Assert.Equal(0f, hotbar.alpha, 3);
        }
    }
}
