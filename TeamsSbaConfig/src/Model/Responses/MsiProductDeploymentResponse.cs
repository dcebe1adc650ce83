/*
 * Holds a deployed flag and a product name, and keeps the MSI version and the installed version
 * side by side as strings.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public class MsiProductDeploymentResponse
    {
        public bool IsDeployed { get; set; }
        public string ProductName { get; set; }
        public string MsiVersion { get; set; }
        public string InstalledVersion { get; set; }
    }
}
