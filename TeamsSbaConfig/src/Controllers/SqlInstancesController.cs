/*
 * Discovers SQL database engine instances through WMI and reports, for each one, its instance
 * name, service name, current service status, version and edition. EnumerateSQLInstances drives
 * the work: GetAllSqlWmiNamespaces lists the ComputerManagement namespaces, each is probed for the
 * SqlServiceAdvancedProperty class, and namespaces that have it are queried for engine services.
 * Version and edition each cost one more WMI query per service, and status comes from the service
 * controller. Both endpoints rerun the full enumeration on every request; the single-instance
 * endpoint only filters its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Http;
using NLog;
using ServiceController = System.ServiceProcess.ServiceController;

namespace TeamsSbaConfig.Controllers
{
    using Model.Responses;
    using static System.Linq.Enumerable;

    /// <summary>
    /// SQL instances configuration, enumerated via WMI.
    /// </summary>
    [RoutePrefix("api/sql")]
    public class SqlInstancesController : ApiController
    {
        /// <summary>
        /// Shared by all requests; warnings about missing namespaces and stopped or unreadable
        /// services go here.
        /// </summary>
        static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Enumerates SQL service instance info.
        /// </summary>
        /// <returns>SQL instances.</returns>
        [Route("")]  // specify exact route to enable external access
        public Task<IEnumerable<SqlInstanceResponse>> GetAllSqlInstances()
        {
            // The enumeration runs synchronously on the request thread before the completed task
            // is created.
            return Task.FromResult(EnumerateSQLInstances());
        }

        /// <summary>
        /// Gets the SQL service instance info.
        /// </summary>
        /// <param name="name">The SQL instance name</param>
        /// <returns></returns>
        [Route("{name}")]
        public Task<SqlInstanceResponse> GetSqlInstance(string name)
        {
            // Matches on the instance name case-insensitively; the default instance is matched as
            // MSSQLSERVER, and if two namespaces report the same name the first one enumerated
            // wins.
            var result = EnumerateSQLInstances().FirstOrDefault(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // No match becomes an HTTP 404 carrying the requested name.
            if (result == null)
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, 
                    $"SQL instance '{name}' not found"));
            
            return Task.FromResult(result);
        }

        #region Private methods

        /// <summary>
        /// Returns an empty list, never null, when no namespaces or instances are found.
        /// </summary>
        public static IEnumerable<SqlInstanceResponse> EnumerateSQLInstances()
        {
            var result = new List<SqlInstanceResponse>();

            // Enumerate WMI SQL Namespaces
            var wmiNamespaces = GetAllSqlWmiNamespaces();
            // Without any ComputerManagement namespace there is nothing to probe, so the empty
            // list returns at once.
            if (!wmiNamespaces.Any())
                return result;

            foreach (var wmiNamespace in wmiNamespaces)
            {
                // Determine whether we can use the SqlServiceAdvancedProperty class. If so this is SQL2005 or newer
                bool supportsAdvancedProperties = false;
                // Querying meta_class by __Class asks whether the class exists in this namespace
                // without reading any instances; a single returned class sets the flag.
                using (var searcher = new ManagementObjectSearcher(new ManagementScope(wmiNamespace),
                    new WqlObjectQuery("SELECT * FROM meta_class WHERE __Class = 'SqlServiceAdvancedProperty'"), null))
                {
                    foreach (ManagementClass managementClass in searcher.Get())
                    {
                        // The using block still disposes the class when break leaves the loop.
                        using (managementClass)
                        {
                            supportsAdvancedProperties = true;
                            break;
                        }
                    }
                }

                // This is SQL2005 or newer, we support all instances of the database engine having a ProperyName instanceID
                if (supportsAdvancedProperties)
                {
                    // Each engine service has one instanceID row, so this yields one row per
                    // instance in the namespace.
                    string queryString = @"select * from SqlServiceAdvancedProperty where SQLServiceType = 1 and PropertyName = 'instanceID'";
                    using (var s = new ManagementObjectSearcher(wmiNamespace, queryString))
                    {
                        // For each instance query specific information
                        foreach (ManagementObject io in s.Get())
                        {
                            using (io)
                            {
                                var serviceName = io["ServiceName"].ToString();

                                // Determine instanceName from serviceName
                                var instanceName = GetInstanceNameFromServiceName(serviceName); // Query WMI namespace for instance version specificinformation

                                // Each property is a separate WMI query and comes back as an empty
                                // string when no row matches.
                                var version = GetWmiPropertyValueForEngineService(serviceName, wmiNamespace, "Version");
                                var edition = GetWmiPropertyValueForEngineService(serviceName, wmiNamespace, "SKUNAME");

                                string serviceStatus;
                                // Failure to open the service does not stop the enumeration; the
                                // instance is still reported, with the error text in place of a
                                // status.
                                try
                                {
                                    using (var sc = new ServiceController(serviceName))
                                    {
                                        var status = sc.Status;
                                        // A service that is not running is only logged; it is
                                        // still returned with its actual status.
                                        if (status != ServiceControllerStatus.Running)
                                            log.Warn("SQL service '{0}' status is '{1}'", serviceName, status);
                                        serviceStatus = sc.Status.ToString();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    log.Warn(ex, "Cannot open service '{0}'", serviceName);
                                    // ServiceStatus therefore holds either a status name such as
                                    // Running or an exception message.
                                    serviceStatus = ex.Message;
                                }

                                var response = new SqlInstanceResponse
                                {
                                    Name = instanceName,
                                    ServiceName = serviceName,
                                    ServiceStatus = serviceStatus,
                                    Version = version,
                                    Edition = edition
                                };

                                result.Add(response);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Takes the part after the first '$': MSSQL$SQLEXPRESS has '$' at index 5, so Substring(6,
        /// 16 - 5 - 1 = 10) gives SQLEXPRESS. Without a '$', IndexOf returns -1 and Substring(0,
        /// Length) keeps the whole name. Null or empty input gives an empty string.
        /// </summary>
        static string GetInstanceNameFromServiceName(string serviceName)
        {
            if (string.IsNullOrEmpty(serviceName))
                return string.Empty;

            // The default instance keeps its service name; named instances take the part after "$"
            return string.Equals(serviceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? serviceName :
                serviceName.Substring(serviceName.IndexOf('$') + 1, serviceName.Length - serviceName.IndexOf('$') - 1);
        }

        /// <summary>
        /// Returns PropertyStrValue of the matching engine-service row, or an empty string when
        /// there is none.
        /// </summary>
        static string GetWmiPropertyValueForEngineService(string serviceName, string wmiNamespace, string propertyName)
        {
            string result = string.Empty;

            // Both values go through EscapeWql because they are placed inside quoted WQL literals,
            // and serviceName comes from WMI data.
            string query = $@"select * from SqlServiceAdvancedProperty where SQLServiceType = 1 and PropertyName = '{EscapeWql(propertyName)}' and ServiceName = '{EscapeWql(serviceName)}'";

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiNamespace, query))
            {
                foreach (ManagementObject io in searcher.Get())
                {
                    using (io)
                    {
                        // If several rows match, each assignment overwrites the last, so the final
                        // row's value is returned.
                        result = io["PropertyStrValue"].ToString();
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped; in the other order the backslash
        /// added before a quote would itself be doubled. For example, a'b becomes a\'b. Null passes
        /// through unchanged.
        /// </summary>
        static string EscapeWql(string value)
        {
            return value == null ? value : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Lists only the direct child namespaces of the root and keeps the ones holding
        /// ComputerManagement, one per installed version.
        /// </summary>
        static IEnumerable<string> GetAllSqlWmiNamespaces()
        {
            string rootWmiNamespace = @"root\Microsoft\sqlserver";
            var deepestWmiNamespaces = new List<string>();
            var namespaces = new List<string>();
            const string WMINAME = "Name";

            try
            {
                // Instances of __namespace in a scope are its immediate child namespaces.
                using (var nsClass = new ManagementClass(new ManagementScope(rootWmiNamespace), new ManagementPath("__namespace"), null))
                {
                    foreach (ManagementObject ns in nsClass.GetInstances())
                    {
                        using (ns)
                        {
                            namespaces.Add(ns[WMINAME].ToString());
                        }
                    }
                }
            }
            catch (ManagementException e)
            {
                // When the root namespace is absent or unreadable, the exception is only logged
                // and the empty list flows through, so the callers report no instances.
                log.Warn(e, "ManagementException");
            }

            // We define the "deepest WMI namespaces" as the namespaces that contain ComputerManagement, and those are the namespaces for each instance
            foreach (string n in namespaces)
            {
                // A case-sensitive substring test, so a versioned name such as
                // ComputerManagement12 also qualifies.
                if (n.Contains("ComputerManagement"))
                {
                    // Builds the full path, for example
                    // root\Microsoft\sqlserver\ComputerManagement12.
                    deepestWmiNamespaces.Add(rootWmiNamespace + "\\" + n);
                }
            }

            return deepestWmiNamespaces;
        }

        #endregion
    }
}
