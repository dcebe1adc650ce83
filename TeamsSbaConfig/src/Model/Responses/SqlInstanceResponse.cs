/*
 * Describes a SQL instance by name, service name, service status, edition and version, all held as
 * strings.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public class SqlInstanceResponse
    {
        public string Name { get; set; }
        public string ServiceName { get; set; }
        public string ServiceStatus { get; set; }
        public string Edition { get; set; }
        public string Version { get; set; }
    }
}
