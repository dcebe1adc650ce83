namespace TrouterLibrary.Interfaces
{
    /// <summary>
    /// Values are hard-coded in TrouterRequestSourceExtensions, so keep the numbers stable.
    /// </summary>
    public enum TrouterRequestSource
    {
        /// <summary>
        /// Trouter requests that come from Forwarder
        /// </summary>
        Forwarder = 0,
        /// <summary>
        /// Trouter requests that come from Message Store
        /// </summary>
        MessageStore = 1
    }
}
