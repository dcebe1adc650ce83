/*
 * Holds one SIP domain name and a flag that says whether it is the default.
 */
using System;

namespace TeamsSbaConfig.Model.Responses
{
    public class SipDomainsResponse
    {
        public String Name { get; set; }
        public Boolean IsDefault { get; set; }
    }
}
