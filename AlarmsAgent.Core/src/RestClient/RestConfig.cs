/*
 * Holds the base URL and the request timeout, in milliseconds, for REST clients.
 */
namespace AlarmsAgent.Core.RestClient
{
    /// <summary>
    /// Rest config
    /// </summary>
    public class RestConfig
    {
        public string BaseUrl { get; set; }    
        public int RestClientTimeoutMiliseconds { get; set; }
    }
}
