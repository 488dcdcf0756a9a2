using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SolneDex.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        public StartTests() => Game.NewWorld();
    }
}
