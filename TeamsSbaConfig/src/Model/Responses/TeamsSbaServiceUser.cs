/*
 * Pairs a SIP URI string with the user's last active time.
 */
using System;

namespace TeamsSbaConfig.Model.Responses
{
    public class TeamsSbaServiceUser
    {
        public string sipUri { get; set; }
        public DateTime lastActiveTime { get; set; }
    }
}
