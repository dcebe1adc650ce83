/*
 * Component start-up for the server logic. Start loads the topology cache before it initializes
 * the alarm, client agent and admin handlers. The SBC and Ovoc connector handlers start only when
 * their database settings allow it.
 */
using MainAgent.Config;
using System;
using System.Linq;

//The component from the service's point of view
namespace MainAgent.ServerLogic
{
    public class ServerLogicComp : IAppComponent
    {
        NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
       
      
        public ServerLogicComp()
        {
            
        }

        public string Name { get { return "Server Logic"; } }

        public void Start()
        {
            log.Info("Starting server logic ");
            TopologyHandler.Instance.Init();
            AlarmsHandler.Instance.Init();
            ClientAgentHandler.Instance.Init();
            AdminHandler.Instance.Init();
            var isSbcManaged = SQLiteDBAccessLayer.DBUtils.GetSettingByName("ManagedSBC");
            // Exact, case-sensitive match, so "true" or "TRUE" leaves the SBC handler off.
            if(isSbcManaged.Equals("True"))
            {
                SbcHandler.Instance.Init();
            }
            else
            {
                log.Info("ServerLogicComp: SBC is not managed by EMS");
            }
            string OvocPublicIp = SQLiteDBAccessLayer.DBUtils.GetSettingByName("OvocPublicIp");
            // Any non-empty setting value starts the connector; an empty string skips it.
            if (OvocPublicIp!=string.Empty)
            {
                OvocConnectorHandler.Instance.Init();
            }
            else
            {
                log.Info("ServerLogicComp: Ovoc Public connector is not defined");
            }
            
           

        }

        /// <summary>
        /// Only the topology handler is disposed here.
        /// </summary>
        public void Stop()
        {
            TopologyHandler.Instance.Dispose();
            
        }

    }
}
