/*
 * Describes one network adapter by hardware text, AdapterType, integer index, names and connection
 * ID, and VlanID is a nullable unsigned integer so an adapter can report no VLAN.
 */
using System;

namespace TeamsSbaConfig.Model.Responses
{
    public class NetworkAdapterMappingResponse
    {
        public string Hardware { get; set; }
        public AdapterType AdapterType { get; set; }
        public int Index { get; set; }
        public string Name { get; set; }
        public string NetConnectionID{ get; set; }
        public string DisplayName { get; set; }
        public uint? VlanID { get; set; }
    }
}
