using System.Collections.Generic;
using TrouterLibrary.Interfaces;

namespace Common.Config
{
    public static class ConfigurationExtensions
    {
        /// <summary>
        ///     Extension method to return a standard set of default request identifiers to be included when making requests to
        ///     the ECS. Includes DeploymentName and optionally details about the environment (located in a datacenter
        ///     region, an instance number, for example).
        /// </summary>
        /// <param name="config">The configuration object that is the source of the values that the dictionary should be populated with.</param>
        /// <param name="environmentInfo">The object providing information about this process instance's environment.</param>
        /// <returns>A dictionary of string key/value pairs of the set of default request identifiers configured for this cluster.</returns>
        public static Dictionary<string, string> GetEcsDefaultRequestIdentifiers(this ITrouterConfiguration config, IEnvironmentInfo environmentInfo)
        {
            // DeploymentName is always present, even outside the cloud.
            var result = new Dictionary<string, string>()
            {
                { "DeploymentName", config.DeploymentName }
            };
            // Outside the cloud only DeploymentName is sent, so experiment targeting there cannot
            // use region, environment or machine.
            if (environmentInfo.IsInCloud)
            {
                var dataCenterRegion = config.Microsoft_WindowsAzure_Deployment_DataCenterRegion;
                var environmentType = config.Microsoft_WindowsAzure_Deployment_EnvironmentType;
                // For example, instance 3 of deployment "east" gives "3-east", so machine ids stay
                // unique across deployments that share instance numbers.
                var machineId = $"{environmentInfo.InstanceNumber}-{config.DeploymentName}";

                result.Add("DataCenterLocation", dataCenterRegion);
                result.Add("Environment", environmentType);
                // The lowercase key "machineid" differs in casing from the other keys; keep it
                // exactly as it is, because the dictionary uses the default case-sensitive
                // comparer.
                result.Add("machineid", machineId);
            }

            return result;
        }
    }
}
