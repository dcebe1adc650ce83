namespace PublicOvocConnectorService.Model
{
    /// <summary>
    /// A network adapter: Description tells its kind (the driver's description on Windows, the
    /// interface name on Linux), NetConnectionID is the name its IP settings are set by.
    /// </summary>
    public class NetworkAdaptersInfo
    {
        public string Description { get; set; }
        public string NetConnectionID { get; set; }
    }
}
