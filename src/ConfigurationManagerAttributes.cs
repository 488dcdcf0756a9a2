namespace SolneDex
{
    // Configuration Manager collects settings by convention.
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Nullable fields left unset keep the manager's default for that property.
        /// </summary>
        public bool? Browsable;
        public string DispName;
        public int? Order;
        public string Category;
    }
}
