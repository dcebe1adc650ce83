/*
 * Runs a named PowerShell script file in an in-process PowerShell instance and turns its output
 * and streams into a typed response object. Each public Get method only picks a creator, and
 * RunScript does the work: it logs the arguments with password values masked, reads the shared
 * common-environment script and the named script from disk, and runs them with the non-null
 * parameters. It then passes the instance and its output to the creator. A script that leaves
 * records in the error stream ends in PowerShellInvokeException carrying the built response, and
 * so does a terminating RuntimeException once the creator can still collect its errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Threading.Tasks;
using NLog;
using TeamsSbaConfig.Model.Responses;

namespace TeamsSbaConfig.PowerShellHosting
{
    public class PowerShellHost
    {
        private static readonly Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set once by the constructor and never null afterwards, because the constructor rejects
        /// null; exposed read-only through Settings.
        /// </summary>
        private PowerShellHostSettings _settings;

        /// <summary>
        /// Written with Windows separators; each path built from it swaps backslashes for the
        /// platform separator.
        /// </summary>
        public const string ScriptDirName = "Resources\\Scripts";
        public const string CommonEnvScriptName = "@Common-Env@.ps1";

        public static readonly string ScriptsDirPath;

        private static string s_commonEnvScriptPath;

        static PowerShellHost()
        {
            ScriptsDirPath = Path.Combine(Environment.CurrentDirectory, ScriptDirName.Replace('\\', Path.DirectorySeparatorChar));
            s_commonEnvScriptPath = Path.Combine(ScriptsDirPath, CommonEnvScriptName);
        }
        
        public PowerShellHostSettings Settings
        {
            get { return _settings; }
        }

        public PowerShellHost(PowerShellHostSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("PowerShellHostSettings");
            }
            _settings = settings;
        }

        #region Single Invocation methods

        /// <summary>
        /// Each Get method only chooses the creator. The cast on the awaited result holds because
        /// that creator's Create always builds exactly this response type.
        /// </summary>
        public async Task<ScriptResponseProperties> GetScriptResponseProperties(string scriptName, Dictionary<string, object> scriptParams = null)
        {
            return (ScriptResponseProperties)await RunScript(scriptName, scriptParams, new ScriptResponsePropertiesCreator());
        }

        public async Task<ScriptResponseNoResult> GetScriptResponseNoResult(string scriptName, Dictionary<string, object> scriptParams = null)
        {
            return (ScriptResponseNoResult)await RunScript(scriptName, scriptParams, new ScriptResponseNoResultCreator());
        }

        public async Task<ScriptResponsePrimitiveOrString<T>> GetScriptPrimitiveOrString<T>(string scriptName, Dictionary<string, object> scriptParams = null)
        {
            return (ScriptResponsePrimitiveOrString<T>)await RunScript(scriptName, scriptParams, new ScriptResponsePrimitiveOrStringCreator<T>());
        }

        public async Task<ScriptSingleResponse<T>> GetScriptSingleResponse<T>(string scriptName, Dictionary<string, object> scriptParams = null)
            where T : new()
        {
            return (ScriptSingleResponse<T>)await RunScript(scriptName, scriptParams, new ScriptSingleResponseCreator<T>());
        }

        public async Task<ScriptMultiResponse<T>> GetScriptMultiResponse<T>(string scriptName, Dictionary<string, object> scriptParams = null)
            where T : new()
        {
            return (ScriptMultiResponse<T>)await RunScript(scriptName, scriptParams, new ScriptMultiResponseCreator<T>());
        }

        /// <summary>
        /// The report string is never passed to the script as a parameter; the creator only copies
        /// it into the response's Report property.
        /// </summary>
        public async Task<ScriptResponseWithReport> GetScriptResponseWithReport(string scriptName, string report, Dictionary<string, object> scriptParams = null)
        {
            return (ScriptResponseWithReport)await RunScript(scriptName, scriptParams, new ScriptResponseWithReportCreator(report));
        }

        public async Task<ScriptResponseNoResultWithReport> GetScriptResponseNoResultWithReport(string scriptName, string report, Dictionary<string, object> scriptParams = null)
        {
            return (ScriptResponseNoResultWithReport)await RunScript(scriptName, scriptParams, new ScriptResponseNoResultWithReportCreator(report));
        }
        
        public async Task<ScriptSingleResponseWithReport<T>> GetScriptSingleResponseWithReport<T>(string scriptName, string report, Dictionary<string, object> scriptParams = null)
            where T : new()
        {
            return (ScriptSingleResponseWithReport<T>)await RunScript(scriptName, scriptParams, new ScriptSingleResponseWithReportCreator<T>(report));
        }

        public async Task<ScriptMultiResponseWithReport<T>> GetScriptMultiResponseWithReport<T>(string scriptName, string report, Dictionary<string, object> scriptParams = null)
            where T : new()
        {
            return (ScriptMultiResponseWithReport<T>)await RunScript(scriptName, scriptParams, new ScriptMultiResponseWithReportCreator<T>(report));
        }
        #endregion Single Invocation methods

        #region RunScript methods
        /// <summary>
        /// Same as the overload below with null scriptParams, so the script runs with no
        /// parameters.
        /// </summary>
        protected Task<ScriptResponseBase> RunScript(string scriptName, ScriptResponseBaseCreator creator)
        {
            return RunScript(scriptName, null, creator);
        }

        /// <summary>
        /// Writes one Info line per run. Any key containing "password" in any letter case has its
        /// value replaced by asterisks.
        /// </summary>
        private static void LogScriptInvoke(String scriptName, Dictionary<string, object> scriptParams)
        {
            string inputArgs;
            if (scriptParams == null)
            {
                inputArgs = "<none>";
            }
            else
            {
                // Masks a copy, so the caller's dictionary, which RunScript still passes on to
                // PowerShell, keeps the real values.
                Dictionary<string, object> filteredScriptParams = new Dictionary<string, object>(scriptParams);
                // Iterates a snapshot of the keys because values are reassigned inside the loop.
                foreach(string key in filteredScriptParams.Keys.ToList())
                {
                    if (key.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        filteredScriptParams[key] = "*****";
                    }
                }

                // Joining the KeyValuePair entries gives their "[key, value]" form. Example:
                // {User: "a", AdminPassword: "x"} logs as "[User, a];[AdminPassword, *****]".
                inputArgs = string.Join(";", filteredScriptParams);
            }

            log.Info("Starting PowerShell script '{0}' with args '{1}'", scriptName, inputArgs);
        }


        /// <summary>
        /// Returns the creator's response only when the error stream is empty. If the script wrote
        /// errors, or threw a RuntimeException whose errors the creator could still collect, it
        /// throws PowerShellInvokeException with that response. Any other failure is rethrown as it
        /// is.
        /// </summary>
        protected async Task<ScriptResponseBase> RunScript(string scriptName, Dictionary<string, object> scriptParams, ScriptResponseBaseCreator creator)
        {
            LogScriptInvoke(scriptName, scriptParams);

            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Both files are read before the try block, so a missing or unreadable script fails
            // with an IO exception and skips the warning and timing logs below.
            using (StreamReader commonEnvReader = new StreamReader(s_commonEnvScriptPath))
            {
                string commonEnvText = await commonEnvReader.ReadToEndAsync();

                // Unlike the common script, the named script is resolved from the relative folder
                // against the current directory at call time. The Replace also covers backslashes
                // inside scriptName, so "Teams\\Get.ps1" works on any platform.
                var scriptPath = Path.Combine(ScriptDirName, scriptName).Replace('\\', Path.DirectorySeparatorChar);
                using (StreamReader scriptReader = new StreamReader(scriptPath))
                {
                    string scriptText = await scriptReader.ReadToEndAsync();

                    using (PowerShell powershell = PowerShell.Create())
                    {
                        // The two scripts become two commands of one pipeline. AddParameter
                        // targets the most recently added command, so the parameters below bind to
                        // the named script and never to the common one.
                        powershell.AddScript(commonEnvText);
                        powershell.AddScript(scriptText);

                        Dictionary<string, object> psScriptParams = new Dictionary<string, object>();

                        if (scriptParams != null)
                        {
                            foreach (var param in scriptParams)
                            {
                                // Null values are dropped, so the parameter is not passed at all
                                // and the script's own default applies.
                                if (param.Value != null)
                                {
                                    psScriptParams.Add(param.Key, param.Value);
                                }
                            }
                        }

                        foreach (var param in psScriptParams)
                        {
                            powershell.AddParameter(param.Key, param.Value);
                        }

                        // Decides after the try whether the result is returned or wrapped in
                        // PowerShellInvokeException.
                        bool hasPsNoErrors = false;

                        ScriptResponseBase result;
                        try
                        {
                            // The output collection is disposed right after Create, so creators
                            // copy what they keep into their own lists and objects.
                            using (var invokeResult = await powershell.InvokeAsync())
                            {
                                // Counted before Create runs because SetPsLogsResult disposes the
                                // stream collections it reads.
                                hasPsNoErrors = powershell.Streams.Error.Count == 0;

                                result = creator.Create(powershell, invokeResult);
                            }
                        }
                        catch (RuntimeException re)
                        {
                            // A terminating script error lands here. The response is then rebuilt
                            // from the streams alone, with null output.
                            hasPsNoErrors = false;

							if (re.ErrorRecord != null)
							{
								log.Warn(re, "Powershell '{0}' error. ErrorRecord: '{1}', ScriptStackTrace: '{2}'",
									re.GetType().Name, re.ErrorRecord.ToString(), re.ErrorRecord.ScriptStackTrace);
							}
							else
							{
								log.Warn(re, "Powershell '{0}' error. Null ErrorRecord", re.GetType().Name);
							}

							// Creators that reject null output, such as the primitive one, throw
							// at Create. Whether Create throws or collects no errors, the catch
							// below throws re, so callers see the script's own exception and not a
							// creator error.
							try
                            {
                                result = creator.Create(powershell, null);
                                if (result.ScriptLogs.Errors == null)
                                {
                                    throw;
                                }
                            }
                            catch
                            {
                                // Throw original exception
                                throw re;
                            }
                        }
                        catch (Exception e)
                        {
                            // Handles failures of InvokeAsync other than RuntimeException and any
                            // exception from Create on the normal path, such as the
                            // ArgumentException for output from a no-result script. Exceptions
                            // thrown inside the RuntimeException handler above do not reach this
                            // block.
                            log.Warn(e, "Powershell invocation error. Cannot continue");
                            throw;
                        }

                        sw.Stop();
                        log.Info("PowerShell script '{0}' processing completed after {1} ms", scriptName,
                            sw.ElapsedMilliseconds);

                        // Example: a script that calls Write-Error once but then finishes still
                        // gets a response, yet the error count is 1. The caller therefore receives
                        // PowerShellInvokeException wrapping that response and its
                        // ScriptLogs.Errors.
                        if (hasPsNoErrors)
                        {
                            return result;
                        }

                        throw new PowerShellInvokeException(result);
                    }
                }
            }
        }

        private static ScriptLogs GetPsLogs(PSDataStreams psDataStreams)
        {
            ScriptLogs scriptLogs = new ScriptLogs();

            using (PSDataCollection<ErrorRecord> errors = psDataStreams.Error)
            {
                if (errors != null)
                {
                    if (errors.Count > 0)
                    {
                        var errRecs = new List<string>();
                        foreach (ErrorRecord err in errors)
                        {
                            string msg = err.ToString();
                            log.Warn("Powershell ERROR: {0}", msg);

                            errRecs.Add(msg);
                        }

                        scriptLogs.Errors = errRecs;
                    }
                }
            }

            using (PSDataCollection<WarningRecord> warnings = psDataStreams.Warning)
            {
                if (warnings != null)
                {
                    if (warnings.Count > 0)
                    {
                        var psWarnings = new List<string>();
                        foreach (WarningRecord warn in warnings)
                        {
                            string msg = warn.ToString();
                            log.Warn("Powershell Warning: {0}", msg);

                            psWarnings.Add(msg);
                        }

                        scriptLogs.Warnings = psWarnings;
                    }
                }
            }

            using (PSDataCollection<VerboseRecord> verboses = psDataStreams.Verbose)
            {
                if (verboses != null)
                {
                    if (verboses.Count > 0)
                    {
                        var psVerboses = new List<string>();
                        foreach (VerboseRecord verbose in verboses)
                        {
                            string msg = verbose.ToString();
                            log.Info("Powershell Verbose: {0}", msg);

                            psVerboses.Add(msg);
                        }

                        scriptLogs.Verbose = psVerboses;
                    }
                }
            }

            return scriptLogs;
        }
        #endregion RunScript methods

        // Maps all the request's properties that are not null and
        // have a value that is different than the default value for its type.
        public static void MapRequestToPsParams(object request, Dictionary<string, object> psParams)
        {
            foreach (var prop in request.GetType().GetProperties())
            {
                // Each property's default is built from its declared type, so boxed values compare
                // by value. Example: int 0, bool false and a null string are skipped, while int 5
                // and an empty string "" are added, since the default of string is null.
                var currentValue = prop.GetValue(request);
                var defaultValue = GetDefault(prop.PropertyType);
                if (currentValue != null && !currentValue.Equals(defaultValue))
                {
                    // Dictionary.Add throws ArgumentException if psParams already holds a key with
                    // this property name.
                    psParams.Add(prop.Name, currentValue);
                }
            }
        }

        private static object GetDefault(Type t)
        {
            // Produces default(t) at run time by closing the generic method over t. Value types
            // yield a boxed zero value and reference types yield null.
            return typeof(PowerShellHost).GetMethod("GetDefaultGeneric", BindingFlags.Public | BindingFlags.Static)
                            .MakeGenericMethod(t).Invoke(null, null);
        }

        /// <summary>
        /// Must stay public and static with this exact name, because GetDefault looks it up by that
        /// name with Public and Static binding flags.
        /// </summary>
        public static T GetDefaultGeneric<T>()
        {
            return default(T);
        }
    }

}
