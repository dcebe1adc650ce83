/*
 * Plain result holder that pairs a Path string with two boolean flags, IsAdComputer and
 * IsSbaTopology, and has no behavior.
 */
using System.Management.Automation;

namespace TeamsSbaConfig.Model.Responses
{
    public class AdComputerInfoResponse
    {
        public string Path { get; set; }
        public bool IsAdComputer { get; set; }
        public bool IsSbaTopology { get; set; }
    }
}
