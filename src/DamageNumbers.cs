using HarmonyLib;

namespace SolneDex
{
    // Vanilla floating damage numbers, hideable: skipping the spawn leaves the
    // DamageText path otherwise untouched.
    [HarmonyPatch(typeof(DamageText), nameof(DamageText.AddInworldText))]
    internal static class DamageNumbers
    {
        /// <summary>
        /// Returning false skips the spawn. An unbound setting keeps the numbers shown.
        /// </summary>
        private static bool Prefix() => SolneDexPlugin.HideDamageNumbers == null || !SolneDexPlugin.HideDamageNumbers.Value;
    }
}
