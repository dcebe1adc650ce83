/*
 * Captures the assembly name, the deployment build number from configuration and the linker
 * timestamp once at construction, and exposes them as a data contract.
 */
using System;
using System.Runtime.Serialization;
using System.Reflection;

using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.Core;

namespace TrouterLibrary.Trouter.Stats
{
    [DataContract]
    public class VersionStats
    {
        public VersionStats(ITrouterConfiguration config)
        {
            // GetExecutingAssembly returns the assembly that contains this class, so Name is this
            // library's name and not the host application's.
            Assembly asm = Assembly.GetExecutingAssembly();
            this.BuildVersion = config.Microsoft_WindowsAzure_Deployment_BuildNumber;
            this.Name = asm.GetName().Name;
            this.BuildDate = Util.RetrieveLinkerTimestamp();
        }

        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "buildVersion")]
        public string BuildVersion { get; private set; }

        [DataMember(Name = "buildDate")]
        public DateTime BuildDate { get; private set; }
    }
}
