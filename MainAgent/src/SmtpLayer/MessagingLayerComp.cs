/*
 * Starts the messaging layer by loading SMTP settings, then the alarm definitions, then the
 * message builder; an unreadable alarm definitions file throws out of Start before the builder is
 * initialised. Stop only logs.
 */
using NLog;

namespace MainAgent.SmtpLayer
{
    internal class MessagingLayerComp : IAppComponent
    {
        static readonly Logger log = LogManager.GetCurrentClassLogger();

        public MessagingLayerComp()
        {
        }

        public string Name
        {
            get { return "Messaging Layer"; }
        }

        public void Start()
        {
            log.Info(",Starting Messaging Layer ");

            EmailHandler.Instance.Init();
            AlarmsData.Instance.Init();
            EmailMessageBuilder.Init();
        }

        public void Stop()
        {
            log.Info(",Stop Messaging Layer ");
        }
    }
}
