/*
 * Describes a replica by FQDN and product version with an UpToDate flag, and both timestamps are
 * nullable so a missing report or update stays null.
 */
using System;

namespace TeamsSbaConfig.Model.Responses
{
    public class ReplicaStateResponse
    {
        public bool UpToDate { get; set; }
        public string ReplicaFqdn { get; set; }
        public DateTime? LastStatusReport { get; set; }
        public DateTime? LastUpdateCreation { get; set; }
        public string ProductVersion { get; set; }
    }
}
