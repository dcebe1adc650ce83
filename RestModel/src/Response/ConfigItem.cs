namespace RestModel.Response
{
    /// <summary>
    /// One value of a configuration section, with its default, as text.
    /// </summary>
    public class ConfigItem
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string DefaultValue { get; set; }
    }
}
