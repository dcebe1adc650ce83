/*
 * Sends alarm notifications by email using SMTP settings loaded from the database. ReloadSettings,
 * called from Init, caches the settings in a static field. SendTrap checks those settings, looks
 * up the alarm definition in AlarmsData, has EmailMessageBuilder build the subject, body and
 * attachment, and passes the result to SendWithSmtpClient. Each step reports its outcome as an
 * ErrorCodes value rather than throwing.
 */
using MainAgent.Model.Cache;
using MainAgent.SQLiteDBAccessLayer;
using NLog;
using System;
using System.Net;
using System.Net.Mail;

namespace MainAgent.SmtpLayer
{
    using SmtpSettingsModel = Model.Rest.SmtpSettingsModel;

    internal class EmailHandler
    {
        static readonly Logger log = LogManager.GetCurrentClassLogger();
        private static volatile EmailHandler _instance = null;
        private static readonly object _syncRoot = new object();

        //members
        private static SmtpSettingsModel _smtpDetails;

        public EmailHandler()
        {

        }

        public static EmailHandler Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            try
                            {
                                log.Info("EmailHandler: Starting...");
                                _instance = new EmailHandler();
                            }
                            catch (Exception e)
                            {
                                log.Fatal(e, "EmailHandler: Error");
                                throw;
                            }
                        }
                    }
                }

                return _instance;
            }
        }

        public void Init()
        {
            log.Info(",EmailHandler: Init");
            ReloadSettings();
        }

        public void Dispose()
        {
            log.Info(",EmailHandler: Dispose");

            lock (_syncRoot)
            {
            }
        }

        /// <summary>
        /// Can be called again after the settings change. A missing settings record leaves the
        /// field null, which makes SendTrap drop every alarm.
        /// </summary>
        public void ReloadSettings()
        {
            _smtpDetails = DbUtilsWrapper.GetSmtpSettings();
            if (_smtpDetails == null)
            {
                log.Warn(",EmailHandler: Reload no SMTP settings");
                return;
            }
            else
            {
                log.Info(",EmailHandler: Reload SMTP settings found");
                return;
            }
        }

        //PUBLIC

        public int SendTrap(TrapData trap)
        {
            // Missing or disabled settings and ignored alarm names return NoContent, which is
            // distinct from the ActionFailed returned when building or sending fails.
            if (_smtpDetails == null || !_smtpDetails.IsEnabled)
            {
                log.Warn("EmailHandler: Smtp layer is not initialized - Alarm Dropped!!!!!");
                return ErrorCodes.NoContent;
            }

            if (EmailMessageBuilder.ShouldIgnoreAlarm(trap.Name))
            {
                log.Warn("EmailHandler: Alarm {0} ignored", trap.Name);
                return ErrorCodes.NoContent;
            }

            AlarmInfo alarmData;
            // For an undefined name, alarmData stays at its default and is still passed to the
            // builder.
            AlarmsData.Instance.GetAlarmInfoByMibName(trap.Name, out alarmData);

            EmailMessageBuilder msgBuilder = new EmailMessageBuilder(trap, alarmData);
            Model.EmailMsgParts email = msgBuilder.BuildEmailMessage();

            if (msgBuilder.HasBuildErrors)
            {
                log.Error("EmailHandler: SendTrap has build errors - msg not sent");
                return ErrorCodes.ActionFailed;
            }

            email.Recips = _smtpDetails.Recips.Split(',');

            return SendWithSmtpClient(email);
        }

        //STATIC

        static int SendWithSmtpClient(Model.EmailMsgParts email)
        {
            // Any failure, from a malformed address to a refused connection, is logged and
            // returned as ActionFailed; Success is returned only after Send completes.
            try
            {
                SmtpClient client = new SmtpClient(_smtpDetails.Host, _smtpDetails.Port);
                client.UseDefaultCredentials = false;
                client.Credentials = new NetworkCredential(_smtpDetails.Email, _smtpDetails.Passward);

                MailMessage mail = new MailMessage();
                // The configured account address serves as both the sender and the login name.
                mail.From = new MailAddress(_smtpDetails.Email);
                foreach (var rcp in email.Recips)
                {
                    mail.To.Add(rcp);
                }
                mail.Body = email.Body;
                mail.Subject = email.Subject;
                if (email.AttachmentPath != null)
                {
                    Attachment attachment = new Attachment(email.AttachmentPath);
                    mail.Attachments.Add(attachment);
                }
                client.Send(mail);
            }
            catch (Exception e)
            {
                log.Error(",EmailHandler: SendWithSmtpClient failed to send a message to SMTP server {0}", e.Message);
                return ErrorCodes.ActionFailed;
            }

            return ErrorCodes.Success;
        }
    }
}
