/*
 * Holds an IsCuInstalled flag and a set of version strings for the CU, OcsCore, server, mediation
 * server and UCMA, all kept as text rather than parsed versions.
 */
using System.ServiceProcess;

namespace TeamsSbaConfig.Model.Responses
{
    public class CuInstallStatusResponse
    {
        public bool IsCuInstalled { get; set; }
        public string CuVersion { get; set; }
        public string OcsCoreVersion { get; set; }
        public string ServerVersion { get; set; }
        public string MediationServerVersion { get; set; }
        public string UcmaVersion { get; set; }
    }
}
