namespace TeamsSbaConfig.Model.Responses
{
    /// <summary>
    /// Computer name and domain or workgroup membership.
    /// </summary>
    public class ComputerNameDomainWorkgroupResponse
    {
        /// <summary>
        /// Fqdn of the device
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The name of the domain the device is part of
        /// </summary>
        public string Domain { get; set; }
        /// <summary>
        /// The name of the workgroup the device is part of
        /// </summary>
        public string Workgroup { get; set; }
        /// <summary>
        /// Indicates if the device is part of AD domain
        /// </summary>
        public bool PartOfDomain { get; set; }
    }
}
