/*
 * Loads a JSON email template from the config folder into a static property and formats one trap's
 * subject and body from it. Init must succeed before ShouldIgnoreAlarm or BuildEmailMessage runs,
 * since both read the static template and a null template throws. Each instance wraps one trap and
 * its alarm info. BuildEmailMessage fills the template from anonymous objects that mix trap fields
 * with settings read from the database at build time. A failure in either part is caught, replaced
 * by placeholder text and recorded in HasBuildErrors.
 */
using MainAgent.Model;
using MainAgent.Model.Cache;
using MainAgent.SQLiteDBAccessLayer;
using MainAgent.Utilities;
using Newtonsoft.Json;
using NLog;
using System;
using System.Configuration;
using System.IO;

using static MainAgent.ServerLogic.ServerLogicDefs;

namespace MainAgent.SmtpLayer
{
    /// <summary>
    /// Fills the subject and body from the JSON email template; template and ignore list are static
    /// and shared by all instances.
    /// </summary>
    internal class EmailMessageBuilder
    {
        static readonly Logger log = LogManager.GetCurrentClassLogger();

        // members
        private TrapData _trap;
        private AlarmInfo _alarm;

        public static EmailConfig EmailTemplate { get; private set; }

        public bool HasBuildErrors { get; private set; }

        public static void Init()
        {
            log.Info("EmailMessageBuilder: Init");
            // A failed read at startup is fatal: the exception stops component start-up instead of
            // running with no template.
            if (!ReadEmailTemplate())
            {
                log.Error("EmailMessageBuilder: Init failed - component exit");
                throw new ConfigurationErrorsException("EmailMessageBuilder failed to load alarms from configuration file");
            }
        }

        /// <summary>
        /// Any read or parse failure returns false and leaves the previously loaded template in
        /// place.
        /// </summary>
        public static bool ReadEmailTemplate()
        {
            log.Info("EmailMessageBuilder: ReadEmailTemplate");
            bool soFarSoGood = true;
            string emailTemplateFile = "";
            try
            {
                emailTemplateFile = Path.Combine(ConfigFolder, EmailTemplateFileName);
                using (StreamReader file = new StreamReader(emailTemplateFile))
                {
                    // Assigned only after the whole file has been read and parsed, so an exception
                    // in either step leaves the previous template untouched.
                    EmailTemplate = JsonConvert.DeserializeObject<EmailConfig>(file.ReadToEnd());
                }
                log.Info("EmailMessageBuilder: ReadEmailTemplate succeed.");
            }
            catch (Exception e)
            {
                log.Error(",EmailMessageBuilder: ReadEmailTemplate failed to read email template file {0}, {1}, {2}", emailTemplateFile, e.Message, e.StackTrace);
                return false;
            }
            return soFarSoGood;
        }

        /// <summary>
        /// Exact, case-sensitive match against the template's ignore list; a template without that
        /// list makes this throw.
        /// </summary>
        public static bool ShouldIgnoreAlarm(string mibName)
        {
            foreach (string alarmMibName in EmailTemplate.ignoreAlarmList)
            {
                if (alarmMibName.Equals(mibName))
                {
                    return true;
                }
            }
            return false;
        }

        public EmailMessageBuilder(TrapData trap, AlarmInfo alarm)
        {
            _trap = trap;
            // The alarm can be null when the trap name has no entry in the alarms data; the
            // resulting null access happens in the build methods, where it is caught.
            _alarm = alarm;
            HasBuildErrors = false;
        }

        /// <summary>
        /// Each part catches its own failure, so the caller must check HasBuildErrors rather than
        /// rely on an exception.
        /// </summary>
        public EmailMsgParts BuildEmailMessage()
        {
            return new EmailMsgParts()
            {
                Subject = BuildEmailMessageSubject(),
                Body = BuildEmailMessageBody()
            };
        }

        string BuildEmailMessageSubject()
        {
            try
            {
                // Placeholders in the template are filled from this object's member names, so
                // renaming a member changes what the template can reference.
                var dataObj = new
                {
                    AlarmName = _alarm.AlarmName,
                    DeviceFqdn = DBUtils.GetSettingByName(DbDefs.SystemNameKey),
                    Severity = _trap.Severity.ToString()
                };
                return EmailTemplate.msgSubject.FormatWith(dataObj);
            }
            catch (Exception e)
            {
                log.Error(",EmailMessageBuilder: BuildEmailMessageSubject failed for alarm {0} error: {1}, {2}", _trap.Name, e.Message, e.StackTrace);
                HasBuildErrors = true;
                // Placeholder text keeps the message object buildable; HasBuildErrors, not this
                // text, is what stops the mail from being sent.
                return "Error Build Subject";
            }
        }

        string BuildEmailMessageBody()
        {
            try
            {
                var dataObj = new
                {
                    AlarmName = _alarm.AlarmName,
                    AlarmDateTime = _trap.dateTime.ToUniversalTime().ToString("HH:mm:ss MMM dd, yyyy"),
                    AlarmSource = _trap.Source,
                    Severity = _trap.Severity.ToString(),
                    ID = _trap.UniqID.ToString(),
                    Type = _trap.Type.ToString(),
                    Category = "other",
                    Description = _trap.Text,
                    AdditionalInfo1 = _trap.AdditionalInfo1,
                    AdditionalInfo2 = _trap.AdditionalInfo2,
                    DeviceFqdn = DBUtils.GetSettingByName(DbDefs.SystemNameKey),
                    SbcVersion = DBUtils.GetSettingByName(DbDefs.ProductVerKey),
                    SbcSn = DBUtils.GetSettingByName(DbDefs.SerialNumberKey)
                };

                // msgBody is stored as a string array and turned into one string before its
                // placeholders are filled.
                return StringUtils.ConvertStringArrayToString(EmailTemplate.msgBody).FormatWith(dataObj);
                
            }
            catch (Exception e)
            {
                // Unlike the subject path, the stack trace is not logged here, only the message.
                log.Error("EmailMessageBuilder: BuildEmailMessageBody failed for alarm {0} error: {1}", _trap.Name, e.Message);
                HasBuildErrors = true;
                return "Error Build Body";
            }
        }
    }
}
