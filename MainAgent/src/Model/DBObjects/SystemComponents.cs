using RestModel.Model;

namespace MainAgent.Model.DBObjects
{
    /// <summary>
    /// A row of the SystemComponents table: a managed server with its agent, the SBC or the OVOC
    /// connector. The property names are the column names.
    /// </summary>
    public class SystemComponents
    {
        public int id { get; set; }
        public string fqdn { get; set; }
        public string ip_address { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public ESeverityType status { get; set; }
        public string comp_version { get; set; }
        public string serial_num { get; set; }
        /// <summary>
        /// The time the component started, as the component reports it.
        /// </summary>
        public string up_time { get; set; }
    }
}
