/*
 * Collects restart indicators for a named computer: three plain booleans, three nullable flags
 * (CBServicing, CCMClientSDK, PendFileRename) that can stay unknown, and a string array of values.
 */
using System;

namespace TeamsSbaConfig.Model.Responses
{
    public class PendingRestartResponse
    {
        public String Computer { get; set; }
        public Boolean RebootPending { get; set; }
        public Boolean PendComputerRename { get; set; }
        public bool? CBServicing { get; set; }
        public bool WindowsUpdate { get; set; }
        public bool? CCMClientSDK { get; set; }
        public bool? PendFileRename { get; set; }
        public string[] PendFileRenVal { get; set; }
    }
}
