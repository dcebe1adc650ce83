/*
 * Runs PowerShell to find out which of two server product names applies on this machine, then
 * searches the registry uninstall keys for entries whose display name contains it. The public
 * async method pushes all the blocking work onto a thread-pool task. That task first calls
 * GetServerName, which opens its own PowerShell instance, and then runs the registry query in a
 * second instance. Each returned name and version pair is copied into a LyncCuUnit. The result
 * list is built inside the task and returned only after the await, so no other code touches it
 * while it is being filled.
 */
namespace AlarmsAgent.Core.PowerShellHelepr
{
    #region using directives

    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Management.Automation;
    using System.Threading.Tasks;

    #endregion using directives

    public class PowerShellHandler
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        private const string c_ImportModuleLync = "Import-Module lync";
        private const string c_ServerVersionScript = "Get-CsServerVersion";
        /// <summary>
        /// The doubled braces are escapes for string.Format, so only {0} is replaced. For a server
        /// name N, the filter becomes ?{$_.DisplayName -like "*N*"}, which matches any display name
        /// that contains N.
        /// </summary>
        private const string c_LyncServerComponentsVersionScript = @"Get-ItemProperty HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall\* |  ?{{$_.DisplayName -like ""*{0}*""}} | Sort-Object DisplayName | Select DisplayName, DisplayVersion";

        private const string c_LyncServer = "Lync Server";
        private const string c_SkypeForBusinessServer = "Skype for Business Server";

        public PowerShellHandler()
        { }  

        public async Task<List<LyncCuUnit>> GetLyncComponentsVerAsync()
        {
            List<LyncCuUnit> answer = new List<LyncCuUnit>();
       
            // PowerShell Invoke blocks, so it runs inside Task.Run. The caller awaits the whole
            // search, and answer is read only after the task has finished.
            await Task.Run(() =>
            {
                string serverName = GetServerName();
                string script = string.Format(c_LyncServerComponentsVersionScript, serverName);
                using (PowerShell ps = PowerShell.Create())
                {
                    // The module import goes in ahead of the query script on the same PowerShell
                    // instance.
                    ps.AddScript(c_ImportModuleLync);
                    ps.AddScript(script);
                
                    Collection<PSObject> capturedResults = ps.Invoke();
                    if (capturedResults != null)
                    {
                        foreach (PSObject result in capturedResults)
                        {
                            // Entries that lack either property are skipped, and so are entries
                            // whose values are not non-empty strings (checked at the next step).
                            // If nothing matches, the method returns an empty list rather than
                            // null.
                            if (result != null && result.Members != null && result.Members["DisplayName"] != null && result.Members["DisplayVersion"] != null)
                            {
                                string displayName = result.Members["DisplayName"].Value as string;
                                string displayVersion = result.Members["DisplayVersion"].Value as string;

                                if (!string.IsNullOrEmpty(displayName) && !string.IsNullOrEmpty(displayVersion))
                                {
                                    LyncCuUnit lyncCuUnit = new LyncCuUnit();
                                    lyncCuUnit.ComponentName = displayName;
                                    lyncCuUnit.Version = displayVersion;
                                    answer.Add(lyncCuUnit);
                                }
                            }
                        }
                    }
                }
            });
         
            return answer;
        }

        private string GetServerName()
        {
            string serverName = null;
            string resutls = string.Empty;
            using (PowerShell ps = PowerShell.Create())
            {
                ps.AddScript(c_ImportModuleLync);
                ps.AddScript(c_ServerVersionScript);
               
                Collection<PSObject> capturedResults = ps.Invoke();
              
                if (capturedResults != null)
                {
                    foreach (PSObject result in capturedResults)
                    {
                        if (result != null && result.ImmediateBaseObject != null)
                        {                           
                            // The loop keeps the first output object whose base object is a
                            // non-empty string.
                            resutls = result.ImmediateBaseObject as string;
                            if (!string.IsNullOrEmpty(resutls))
                            {
                                break;
                            }                          
                        }
                    }
                }
            }


            // string.Contains is ordinal and case-sensitive. Any other text falls through to the
            // second name, including no output at all, where resutls stays empty.
            if (resutls.Contains(c_LyncServer))
            {
                serverName = c_LyncServer;
            }
            else
            {
                serverName = c_SkypeForBusinessServer;
            }

            return serverName;
        }

    }

    public class LyncCuUnit
    {
        public string ComponentName { get; set; }
        public string Version { get; set; }
    }
}
