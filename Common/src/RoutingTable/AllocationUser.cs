namespace Common.RoutingTable
{
    /// <summary>
    /// The user an allocation was made for, kept per connection so that later requests on the
    /// connection can be told whose they are.
    /// </summary>
    public sealed class AllocationUser
    {
        public AllocationUser(string username, string epid, string tenantId)
        {
            Username = username;
            Epid = epid;
            TenantId = tenantId;
        }

        public string Username { get; }

        /// <summary>The client's endpoint id.</summary>
        public string Epid { get; }

        /// <summary>Null when the user has no tenant.</summary>
        public string TenantId { get; }
    }
}
