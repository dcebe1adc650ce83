namespace RestModel.Request
{
    /// <summary>
    /// Sets one value of the agent's "System" configuration section; Name is the property name
    /// as GET api/config/system lists it.
    /// </summary>
    public class SetSystemConfigValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
