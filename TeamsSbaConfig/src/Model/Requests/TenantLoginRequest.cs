namespace TeamsSbaConfig.Model.Requests
{
    /// <summary>
    /// The tenant login a user made, kept with the user between requests.
    /// </summary>
    public class TenantLoginRequest
    {
    }
}
