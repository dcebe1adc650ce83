using System.Collections.Generic;

namespace MainAgent.Model.Cache
{
    /// <summary>
    /// The e-mail template (Config/EmailTemplate_AIM.json): subject and body lines with {Name}
    /// placeholders, and the MIB names of alarms that send no e-mail.
    /// </summary>
    public class EmailConfig
    {
        public string msgSubject { get; set; }
        public string[] msgBody { get; set; }
        public List<string> ignoreAlarmList { get; set; }
    }
}
