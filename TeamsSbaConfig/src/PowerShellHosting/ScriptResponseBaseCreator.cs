/*
 * Defines how a response is built from a finished PowerShell pipeline and its output. It also
 * provides the shared step that copies the error, warning and verbose streams into the response's
 * ScriptLogs while logging each record.
 */
using System.Management.Automation;
using TeamsSbaConfig.Model.Responses;
using NLog;
using System.Collections.Generic;

namespace TeamsSbaConfig.PowerShellHosting
{
    public abstract class ScriptResponseBaseCreator
    {
        private static readonly Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// invokeResult is null when RunScript rebuilds a response after a terminating script
        /// error, so overrides must decide how to treat null.
        /// </summary>
        public abstract ScriptResponseBase Create(PowerShell powerShell, PSDataCollection<PSObject> invokeResult);

        protected void SetPsLogsResult(PowerShell powerShell, ScriptResponseBase result)
        {
            ScriptLogs scriptLogs = new ScriptLogs();
            // Attached before it is filled, so the response has a non-null ScriptLogs even when
            // every stream is empty.
            result.ScriptLogs = scriptLogs;

            var psDataStreams = powerShell.Streams;

            // Each using disposes the stream collection it reads. That is why RunScript counts
            // errors before calling Create.
            using (PSDataCollection<ErrorRecord> errors = psDataStreams.Error)
            {
                if (errors != null)
                {
                    // An empty stream leaves its list null, not empty. RunScript relies on Errors
                    // being null to tell that a fallback response collected no errors.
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
                            // Verbose records go to the Info level, while errors and warnings
                            // above go to Warn.
                            log.Info("Powershell Verbose: {0}", msg);

                            psVerboses.Add(msg);
                        }

                        scriptLogs.Verbose = psVerboses;
                    }
                }
            }
        }
    }
}
