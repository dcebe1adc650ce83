/*
 * Reports a database check by server FQDN, instance, database name and data source, keeps the
 * expected and installed versions side by side, and has a Succeed flag that defaults to false.
 */
using System;

namespace TeamsSbaConfig.Model.Responses
{
    public class TestDatabaseResponse
    {
        public String SqlServerFqdn { get; set; }
        public String SqlInstanceName { get; set; }
        public String DatabaseName { get; set; }
        public String DataSource { get; set; }
        public String SQLServerVersion { get; set; }
        public String ExpectedVersion { get; set; }
        public String InstalledVersion { get; set; }
        public Boolean Succeed { get; set; }
    }
}
