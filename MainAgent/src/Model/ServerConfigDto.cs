/*
 * Holds server settings as plain settable properties: the listening URL and three other URLs, an
 * admin email, a group name, an install path and two token lifetimes.
 */
namespace MainAgent.Model
{
    public class ServerConfigDto
    {
        #region Public Properties
        public string listeningUrl { get; set; }

        public string admin_email { get; set; }

        public string install_path { get; set; }

        public string sba_admin_group { get; set; }

        public string toolsUrl { get; set; }

        public string installfilesUrl { get; set; }

        public string notificationUrl { get; set; }

        /// <summary>
        /// Both lifetimes are whole minutes.
        /// </summary>
        public int accessTokenExpiryMinutes { get; set; }

        public int refreshTokenExpiryMinutes { get; set; }
        #endregion
    }
}
