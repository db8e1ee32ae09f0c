namespace VellaRa
{
    /// <summary>
    /// Attached to a setting's description tags; the settings manager reads these fields by name to
    /// label the entry, so their names must stay as they are.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public string Category;
        public string DispName;
        public object DefaultValue;
        public string Description;
    }
}
