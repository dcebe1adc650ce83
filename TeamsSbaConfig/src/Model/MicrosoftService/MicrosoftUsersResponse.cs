/*
 * Holds one user record: an identifier, a SIP URI, and two times kept as unparsed strings.
 */
namespace TeamsSbaConfig.Model.MicrosoftService
{
    public class MicrosoftUsersResponse
    {
        public string userId { get; set; }
        public string sipUri { get; set; }
        public string lastActiveTime { get; set; }
        public string lastSyncTime { get; set; }
    }
}
