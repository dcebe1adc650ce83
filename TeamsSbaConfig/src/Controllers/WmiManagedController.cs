using System;
using System.Collections.Generic;
using System.Management;
using System.Management.Automation;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Reflection;
using System.Text;
using TeamsSbaConfig.Util;
using NLog;

namespace TeamsSbaConfig.Controllers
{
    /// <summary>
    /// Base class for WMI calling clases. Provides shared logic.
    /// </summary>
    public class WmiManagedController : ApiController
    {
        /// <summary>
        /// A static logger shared by every derived controller.
        /// </summary>
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Uses WMI and object mapper to query the specified scope and path using the specified wmi queryString.
        /// </summary>
        /// <typeparam name="T">The type of the WMI result mapping operand which must have a default constructor.</typeparam>
        /// <param name="scopeString">The WMI namespace to query.</param>
        /// <param name="pathString">The WMI path string.</param>
        protected IEnumerable<T> GetWmiMultiResults<T>(string scopeString, string pathString) where T : new()
        {
            log.Debug("Starting WMI single instance query '{0}', '{1}'", scopeString, pathString);
            try
            {
                // Execute WMI query & Mapping
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scopeString, pathString))
                using (ManagementObjectCollection moCollection = searcher.Get())
                {
                    // Count runs the enumeration once to size the list, and the loop below
                    // enumerates again.
                    List<T> results = new List<T>(moCollection.Count);
                    foreach (ManagementObject wmiInstance in moCollection)
                    {
                        // Each instance is disposed as soon as it has been mapped, so a mapping
                        // failure still releases it.
                        using (wmiInstance)
                        {
                            results.Add(MapWmiResults<T>(wmiInstance));
                        }
                    }
                    return results;
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex, "WMI query error");
                throw;
            }
        }


        /// <summary>
        /// Uses WMI and object mapper to queries the specified scoped and queryString using the specified wmi queryString.
        /// </summary>
        /// <typeparam name="T">The type of the WMI result mapping operand which must have a default constructor.</typeparam>
        /// <param name="scopeString">The WMI namespace to query.</param>
        /// <param name="queryString">The WMI query string.</param>
        protected T GetWmiSingleInstanceResult<T>(string scopeString, string queryString) where T : new()
        {
            log.Debug("Starting WMI single instance query '{0}', '{1}'", scopeString, queryString);
            try
            {
                // Execute WMI query & Mapping
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scopeString, queryString))
                using (ManagementObjectCollection moCollection = searcher.Get())
                {
                    // Exactly one result is required; zero or several results throw, and the catch
                    // below logs that error and rethrows it.
                    switch (moCollection.Count)
                    {
                        case 1: // Dispose wmi instance after use
                            using (ManagementObject wmiInstance = moCollection.Cast<ManagementObject>().First())
                            {
                                return MapWmiResults<T>(wmiInstance);
                            }
                        default: throw new ManagementException(String.Format("{0} results for single instance WMI query", moCollection.Count));
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex, "WMI query error");
                throw;
            }
        }

        /// <summary>
        /// Invokes the WMI method of a Windows managed object which returns a UINT32 value indicating the result of the invocation.
        /// </summary>
        /// <param name="scopeString">The WMI scopeString of the method.</param>
        /// <param name="pathString">The WMI path of the method.</param>
        /// <param name="methodName">The name of the WMI method.</param>
        /// <param name="parameters">The parameter values to use when invoking the method.</param>
        protected void InvokeUint32ReturnMethod(string scopeString, string pathString, string methodName, object[] parameters)
        {
            // Only the strings are checked; a null parameters array is allowed and means the
            // method is invoked without arguments.
            if (string.IsNullOrEmpty(scopeString) || string.IsNullOrEmpty(pathString) || string.IsNullOrEmpty(methodName))
            { throw new ArgumentException("null/empty args"); }

            try
            {
                if (parameters != null)
                {
                    // Print parameters as {p1},{p2},{p3} or {param,param,param}
                    StringBuilder sb = new StringBuilder(256);
                    foreach (object parameter in parameters)
                    {
                        sb.Append('{');
                        // Strings are IEnumerable but are printed whole, not character by
                        // character. Example: parameters {"a", [1,2]} log as {a}{(1,2,)}.
                        if (parameter is System.Collections.IEnumerable && !(parameter is string))
                        {
                            var ia = (System.Collections.IEnumerable)parameter;
                            sb.Append('(');
                            foreach (var paramElement in ia)
                            {
                                sb.Append(paramElement);
                                sb.Append(',');
                            }
                            sb.Append(')');
                        }
                        else
                        {
                            sb.Append(parameter);
                        }
                        sb.Append('}');
                    }

                    log.Info("Invoking {0} {1} method {2} with parameters '{3}'",
                        scopeString, pathString, methodName, sb.ToString());
                }
                else
                {
                    log.Info("Invoking {0} {1} method {2} without parameters", scopeString,
                        pathString, methodName);
                }

                using (ManagementObject instance = new ManagementObject(scopeString, pathString, null))
                {
                    // The cast assumes the method returns a uint32; any other return type throws
                    // InvalidCastException, which the catch logs and rethrows.
                    uint wmiReturnValue = (uint)instance.InvokeMethod(methodName, parameters);
                    if (wmiReturnValue == 0)
                    {
                        log.Debug("Method '{0}' returned success {1}", methodName, wmiReturnValue);
                    }
                    else
                    {
                        // A failure while looking up the description, such as a missing qualifier,
                        // replaces the error report with the lookup exception.
                        string returnDescription = GetWmiMethodErrorDescription(scopeString, instance.Path.ClassName, methodName, wmiReturnValue);
                        string report = string.Format("Method '{0}' returned error {1}: '{2}'", methodName, wmiReturnValue,
                            returnDescription);
                        log.Warn(report);
                        // Thrown inside the try, so the catch also logs it before it reaches the
                        // caller as a 500 response.
                        throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, report));
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Error invoking method '{0}'", methodName);
                throw;
            }
        }

        /// <summary>
        /// ValueMap and Values are parallel arrays: the index of the code in ValueMap selects the
        /// text in Values. First() throws when the method or a qualifier is absent.
        /// </summary>
        private string GetWmiMethodErrorDescription(string scopeString, string className, string methodName, uint errorCode)
        {
            // Use the amended qualifiers of the method, which sometimes provide the decoding table
            // of its return values.
            using (ManagementClass instance = new ManagementClass(
                scopeString,
                className,
                new ObjectGetOptions() { UseAmendedQualifiers = true }))
            {
                MethodData wantedMethod = instance.Methods.Cast<MethodData>().First(m => m.Name == methodName);
                string[] decodingTable = wantedMethod.Qualifiers.Cast<QualifierData>()
                    .First(q => q.Name == "ValueMap").Value as string[];
                // Codes are matched as decimal strings, e.g. 5 matches the entry "5".
                int i = Array.IndexOf(decodingTable, errorCode.ToString());
                if (i >= 0)
                {
                    return (wantedMethod.Qualifiers.Cast<QualifierData>().First(q => q.Name == "Values")
                        .Value as string[])[i];
                }
                else
                {
                    return string.Format("WMI class '{0}', method: '{1}', Unknown error: {2}",
                        className, methodName, errorCode);
                }
            }
        }

        private T MapWmiResults<T>(ManagementObject wmiInstance) where T : new()
        {
            // Every public property of T must exist on the WMI object and be settable, so a model
            // cannot carry extra properties.
            T t = new T();
            Type resultType = typeof(T);
            PropertyInfo[] mappedProperties = resultType.GetProperties();
            foreach (PropertyInfo prop in mappedProperties)
            {
                object value;
                try
                {
                    //  Get the value from WMI
                    value = wmiInstance.GetPropertyValue(prop.Name);
                }
                catch (Exception ex)
                {
                    throw new ManagementException(string.Format("Cannot find property '{0}' in WMI result", prop.Name), ex);
                }
                try
                {
                    // Set the value in the mapped model. Set will throw if the type is wrong or if
                    // the model property has a getter but no setter (the model is not a code first POCO)
                    prop.SetValue(t, value);
                }
                catch (Exception ex)
                {
                    throw new ManagementException(String.Format("Cannot set property '{0}' value '{1}' from WMI in result",
                        prop.Name, value), ex);
                }
            }
            return t;
        }
    }
}
