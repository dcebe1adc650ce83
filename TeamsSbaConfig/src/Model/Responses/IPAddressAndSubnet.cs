/*
 * Pairs an IP address string with its subnet string, with no parsing or validation.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public class IPAddressAndSubnet
    {
        public string IPAddress { get; set; }
        public string IPSubnet { get; set; }
    }
}
