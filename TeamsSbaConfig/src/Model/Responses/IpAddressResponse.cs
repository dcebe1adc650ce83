/*
 * Response shape holding a sequence of IP address and subnet entries, with no logic of its own.
 */
using System.Collections.Generic;

namespace TeamsSbaConfig.Model.Responses
{
    public class IpAddressResponse
    {
        #region Properties
        public IEnumerable<IPAddressAndSubnet> IPAddressAndSubnet
        {
            get;
            set;
        }

        #endregion

    }
}
