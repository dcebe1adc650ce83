/*
 * Runs PowerShell scripts from the Scripts folder and turns their output objects into property
 * dictionaries and typed results. The local RunScript reads the common environment script and the
 * named script, queues both on one PowerShell instance (using the shared runspace pool when asked
 * and a runspace is free), awaits the run, copies each output object's properties into a
 * dictionary and gathers the error, warning and verbose streams into ScriptLogs. The remote
 * overload sends the script text to another host over WS-Management instead. Derived classes then
 * call MapToSingleResponse or MapToMultiResponse, which fill new T objects by matching public
 * property names to dictionary keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Threading.Tasks;
using MainAgent.Config;
using MainAgent.Model;
using NLog;

namespace MainAgent.PowerShellLayer
{
    public class PowerShellAccess
    {
        /// <summary>
        /// The folder name is used twice: in the absolute common-script path fixed by the static
        /// constructor, and in the relative path each RunScript builds for the named script.
        /// </summary>
        public const string ScriptDirName = "Scripts";
        public const string CommonEnvScriptName = "@Common-Env@.ps1";

        private static readonly Logger log;

        /// <summary>
        /// Both paths are fixed once, from the process's current directory when the type is first
        /// used; changing the current directory later does not move them.
        /// </summary>
        private static string s_scriptsDirPath;
        private static string s_commonEnvScriptPath;

        static PowerShellAccess()
        {
            log = LogManager.GetCurrentClassLogger();
            s_scriptsDirPath = Path.Combine(Environment.CurrentDirectory, ScriptDirName);
            s_commonEnvScriptPath = Path.Combine(s_scriptsDirPath, CommonEnvScriptName);
        }

        protected Task<ScriptResponseProperties> RunScript(string scriptName, bool useRunspace)
        {
            return RunScript(scriptName, null, useRunspace);
        }

        /// <summary>
        /// Returns one dictionary per output object, in output order, plus the collected stream
        /// logs. A missing script file, a failed read or a failing invocation raises to the caller;
        /// only problems while copying result properties are caught and logged.
        /// </summary>
        protected async Task<ScriptResponseProperties>  RunScript(string scriptName, Dictionary<string, object> scriptParams, bool useRunspace)
        {
            // String.Join formats each dictionary pair as [key, value]; for example {Name: x,
            // Count: 2} is logged as '[Name, x];[Count, 2]'.
            log.Info("Starting PowerShell script '{0}' with args '{1}'",
                scriptName,
                scriptParams != null ? String.Join(";", scriptParams) : "<none>");

            Stopwatch sw = Stopwatch.StartNew();

            using (StreamReader commonEnvReader = new StreamReader(s_commonEnvScriptPath))
            {
                string commonEnvText = await commonEnvReader.ReadToEndAsync();
                // Unlike the common script's absolute path, this path is relative, so it resolves
                // against the current directory at the time of the call.
                string scriptRelativePath = Path.Combine(ScriptDirName, scriptName);

                using (StreamReader scriptReader = new StreamReader(scriptRelativePath))
                {
                    string scriptText = await scriptReader.ReadToEndAsync();

                    using (PowerShell powershell = PowerShell.Create())
                    {
                        // If no pooled runspace is free, the pool is not assigned and the instance
                        // runs without it instead of waiting; the shortage is only logged.
                        if (useRunspace)
                        {
                            if (PowerShellSettings.Instance.RunspacePool.GetAvailableRunspaces() == 0)
                            {
                                log.Warn("No more available PowerShell runspaces in pool!");
                            }
                            else
                                powershell.RunspacePool = PowerShellSettings.Instance.RunspacePool;
                        }
                        // Both scripts become commands in one pipeline, with the common script
                        // first. AddParameter binds to the most recently added command, so the
                        // parameters below reach only the named script.
                        powershell.AddScript(commonEnvText);
                        powershell.AddScript(scriptText);
                        if (scriptParams != null)
                        {
                            foreach (var scriptParam in scriptParams)
                            {
                                powershell.AddParameter(scriptParam.Key, scriptParam.Value);
                            }
                        }

                        ScriptResponseProperties response = new ScriptResponseProperties();
                        //read result

                        var resultList = new List<Dictionary<string, object>>();
                        // Assigned before invoking, so a run whose results cannot be read still
                        // returns a list rather than null.
                        response.ResultProperties = resultList;

                        // Awaited outside the try below, so any exception it throws reaches the caller.
                        PSDataCollection<PSObject> invokeResults = await powershell.InvokeAsync();

                        try
                        {
                            using (PSDataCollection<PSObject> psResults = invokeResults)
                            {
                                //collect properties from each result
                                foreach (PSObject psResult in psResults)
                                {
                                    // The dictionary is added before it is filled, so if a
                                    // property copy throws, the partly filled dictionary still
                                    // stays in the returned list.
                                    Dictionary<string, object> propertyDict = new Dictionary<string, object>();
                                    resultList.Add(propertyDict);

                                    foreach (PSPropertyInfo prop in psResult.Properties)
                                    {
                                        // Dictionary.Add throws on a repeated property name; the
                                        // catch below logs it, and the list keeps whatever was
                                        // copied up to that point.
                                        propertyDict.Add(prop.Name, prop.Value);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error(ex, "PowerShell script '{0}': problem occured with the result", scriptName);
                        }

                        // The streams are read after the run has finished, so they hold everything
                        // the scripts wrote; GetPsLogs disposes these stream collections.
                        response.ScriptLogs = GetPsLogs(powershell.Streams);

                        sw.Stop();
                        log.Info("PowerShell script '{0}' processing completed after {1} ms", scriptName, sw.ElapsedMilliseconds);

                        return response;
                    }
                }
            }
        }
 
        /// <summary>
        /// Remote variant: runs the named script on machineAddress through WS-Management with the
        /// configured port and credentials. It uses no runspace pool and invokes synchronously, and
        /// the response it returns has only ResultProperties set.
        /// </summary>
        protected async Task<ScriptResponseProperties> RunScript(string scriptName, Dictionary<string, object> scriptParams, string machineAddress)
        {
            log.Info("Starting PowerShell script '{0}' with args '{1}'",
                scriptName,
                scriptParams != null ? String.Join(";", scriptParams) : "<none>");

            Stopwatch sw = Stopwatch.StartNew();

            using (StreamReader commonEnvReader = new StreamReader(s_commonEnvScriptPath))
            {
                string commonEnvText = await commonEnvReader.ReadToEndAsync();
                string scriptRelativePath = Path.Combine(ScriptDirName, scriptName);

                using (StreamReader scriptReader = new StreamReader(scriptRelativePath))
                {
                    string scriptText = await scriptReader.ReadToEndAsync();

                    //Set connection to remote host
                    string shellUri = "http://schemas.microsoft.com/powershell/Microsoft.PowerShell";
                    
                    var credentials = PowerShellSettings.Instance.GetCredentials;
                    // The false argument selects plain HTTP rather than SSL; the port comes from
                    // configuration, and /wsman is the application path.
                    var connectionInfo = new WSManConnectionInfo(false, machineAddress, AppConfig.Instance.SystemConfig.powerShellPort, "/wsman", shellUri, credentials);

                    using (Runspace runspace = RunspaceFactory.CreateRunspace(connectionInfo))
                    {
                        // Connection and credential failures throw here and reach the caller.
                        runspace.Open();

                        Pipeline pipeline = runspace.CreatePipeline();
                        //Use the following line if you're trying to run a .ps1 script
                        Command command = new Command(scriptText, true);

                        // Because the command is built with isScript set to true, the script text
                        // itself is the command, so each parameter binds to that script's
                        // parameters.
                        if (scriptParams != null)
                        {
                            foreach (var scriptParam in scriptParams)
                            {
                                command.Parameters.Add(new CommandParameter(scriptParam.Key, scriptParam.Value));
                            }
                        }

                        pipeline.Commands.Add(command);

                        // Blocks the calling thread until the remote run ends; exceptions from the
                        // invocation propagate instead of being logged below.
                        Collection<PSObject> psResults = pipeline.Invoke();

                        ScriptResponseProperties response = new ScriptResponseProperties();
                        //read result

                        var resultList = new List<Dictionary<string, object>>();

                        // This is the same copy as in the local path: a repeated property name
                        // stops the loop, the error is logged, and the partly filled list is still
                        // returned.
                        try
                        {
                                //collect properties from each result
                                foreach (PSObject psResult in psResults)
                                {
                                    Dictionary<string, object> propertyDict = new Dictionary<string, object>();
                                    resultList.Add(propertyDict);

                                    foreach (PSPropertyInfo prop in psResult.Properties)
                                    {
                                        propertyDict.Add(prop.Name, prop.Value);
                                    }
                                }
                        }
                        catch (Exception ex)
                        {
                            log.Error(ex, "PowerShell script '{0}': problem occured with the result", scriptName);
                        }

                        response.ResultProperties = resultList;

                        sw.Stop();
                        log.Info("PowerShell script '{0}' processing completed after {1} ms", scriptName, sw.ElapsedMilliseconds);

                        return response;
                    }
                }
            }
        }

        /// <summary>
        /// Turns the error, warning and verbose streams into lists of each record's text and logs
        /// every entry: errors and warnings at warning level, verbose at info. A list is assigned
        /// only when its stream has entries, so an empty stream leaves the matching ScriptLogs
        /// property as ScriptLogs itself initialises it. Each stream collection is disposed after
        /// it is read.
        /// </summary>
        private static ScriptLogs GetPsLogs(PSDataStreams psDataStreams)
        {
            ScriptLogs scriptLogs = new ScriptLogs();

            PSDataCollection<ErrorRecord> errorStream = psDataStreams.Error;
            if (errorStream != null)
            {
                using (errorStream)
                {
                    if (errorStream.Count > 0)
                    {
                        List<string> errors = new List<string>();
                        foreach (ErrorRecord errorRecord in errorStream)
                        {
                            string errorText = errorRecord.ToString();
                            log.Warn("Powershell ERROR: {0}", errorText);
                            errors.Add(errorText);
                        }

                        scriptLogs.Errors = errors;
                    }
                }
            }

            PSDataCollection<WarningRecord> warningStream = psDataStreams.Warning;
            if (warningStream != null)
            {
                using (warningStream)
                {
                    if (warningStream.Count > 0)
                    {
                        List<string> warnings = new List<string>();
                        foreach (WarningRecord warningRecord in warningStream)
                        {
                            string warningText = warningRecord.ToString();
                            log.Warn("Powershell Warning: {0}", warningText);
                            warnings.Add(warningText);
                        }

                        scriptLogs.Warnings = warnings;
                    }
                }
            }

            PSDataCollection<VerboseRecord> verboseStream = psDataStreams.Verbose;
            if (verboseStream != null)
            {
                using (verboseStream)
                {
                    if (verboseStream.Count > 0)
                    {
                        List<string> verbose = new List<string>();
                        foreach (VerboseRecord verboseRecord in verboseStream)
                        {
                            string verboseText = verboseRecord.ToString();
                            log.Info("Powershell Verbose: {0}", verboseText);
                            verbose.Add(verboseText);
                        }

                        scriptLogs.Verbose = verbose;
                    }
                }
            }

            return scriptLogs;
        }

        /// <summary>
        /// Requires exactly one result object. For example, a script that output nothing throws
        /// 'Cannot map 0 response properties to single response', and two objects give the same
        /// message with 2.
        /// </summary>
        protected ScriptSingleResponse<T> MapToSingleResponse<T>(ScriptResponseProperties scriptResponseProperties) where T : new()
        {
            if (scriptResponseProperties.ResultProperties.Count() != 1)
            {
                throw new InvalidOperationException(
                    $"Cannot map {scriptResponseProperties.ResultProperties.Count()} response properties to single response");
            }

            var result = new ScriptSingleResponse<T>
            {
                ScriptLogs = scriptResponseProperties.ScriptLogs,
                Result = MapPropDict<T>(scriptResponseProperties.ResultProperties.First())
            };

            return result;
        }

        /// <summary>
        /// Maps each dictionary to a new T, in order. Zero results give an empty list rather than
        /// an error, and a dictionary missing any property of T throws from MapPropDict.
        /// </summary>
        protected ScriptMultiResponse<T> MapToMultiResponse<T>(ScriptResponseProperties scriptResponseProperties) where T : new()
        {
            var result = new ScriptMultiResponse<T>();
            result.ScriptLogs = scriptResponseProperties.ScriptLogs;

            List<T> resList = new List<T>();
            foreach (var propertyDict in scriptResponseProperties.ResultProperties)
            {
                resList.Add(MapPropDict<T>(propertyDict));
            }

            result.Results = resList;

            return result;
        }

        /// <summary>
        /// Creates T through its parameterless constructor and sets every public property from the
        /// entry with the same name. A property with no entry throws, and extra entries are
        /// ignored. Values are assigned without conversion, so each entry's type must fit its
        /// property or SetValue throws.
        /// </summary>
        private static T MapPropDict<T>(IDictionary<string, object> properties) where T : new()
        {
            T conf = new T();
            foreach (PropertyInfo propInfo in typeof(T).GetProperties())
            {
                object val;
                if (!properties.TryGetValue(propInfo.Name, out val))
                {
                    throw new InvalidOperationException($"Cannot find PS result property '{propInfo.Name}'");
                }

                // Enum values are replaced by their name text, so the target property has to
                // accept a string; null values pass through unchanged.
                if (val != null && val.GetType().IsEnum)
                {
                    val = val.ToString();
                }

                propInfo.SetValue(conf, val);
            }

            return conf;
        }

        /// <summary>
        /// Accepts a collection holding exactly one object: 0 results throw ItemNotFoundException,
        /// 1 is mapped, and 2 or more throw InvalidOperationException naming the count and T.
        /// </summary>
        private static T MapPsResults<T>(PSDataCollection<PSObject> psResults) where T: new()
        {
            switch (psResults.Count)
            {
                case 0:
                    throw new ItemNotFoundException("no results returned");
                case 1:
                    return MapPsObject<T>(psResults[0]);
                default:
                    throw new InvalidOperationException($"Cannot map {psResults.Count} PS results to type '{typeof(T).Name}'");
            }
        }

        /// <summary>
        /// An empty collection throws ItemNotFoundException; otherwise each object is mapped to T
        /// in order and returned as an array.
        /// </summary>
        private static T[] MapMultiPsResults<T>(PSDataCollection<PSObject> psResults) where T : new()
        {
            if (psResults.Count == 0)
            {
                throw new ItemNotFoundException("no results returned");
            }

            List<T> result = new List<T>(psResults.Count);
            foreach (PSObject psResult in psResults)
            {
                result.Add(MapPsObject<T>(psResult));
            }

            return result.ToArray();
        }

        /// <summary>
        /// maps single Dictionary.First() or property to PS result. Case-sensitive.
        /// </summary>
        private static T MapPsObject<T>(PSObject psObject) where T : new()
        {
            T conf = new T();

            // When T is a Dictionary<string, object>, every property of the PS object is copied
            // under its own name and no names are required; for any other T, each public property
            // must exist on the object.
            Dictionary<string, object> asDictionary = conf as Dictionary<string, object>;

            if (asDictionary != null)
            {
                foreach (PSPropertyInfo prop in psObject.Properties)
                {
                    asDictionary.Add(prop.Name, prop.Value);
                }
            }
            else
            {
                foreach (PropertyInfo propInfo in typeof (T).GetProperties())
                {
                    // The name indexer returns null for an absent property; that case is turned
                    // into an exception rather than leaving the property at its default.
                    PSPropertyInfo expectedProp = psObject.Properties[propInfo.Name];

                    if (expectedProp == null)
                    {
                        throw new InvalidOperationException($"Cannot find PS result property '{propInfo.Name}'");
                    }

                    object val = expectedProp.Value;
                    if (val != null && val.GetType().IsEnum)
                    {
                        val = val.ToString();
                    }

                    propInfo.SetValue(conf, val);
                }
            }

            return conf;
        }
    }
}
