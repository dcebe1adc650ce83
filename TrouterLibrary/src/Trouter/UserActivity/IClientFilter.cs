/*
 * Contract for deciding whether a client is allowed, based on its product context, service
 * version, platform and app name.
 */
namespace TrouterLibrary.Trouter.UserActivity
{
    public interface IClientFilter
    {
        bool IsAllowed(ClientInfo clientInfo);

        public class ClientInfo
        {
            public string ProductContext;
            public string ServiceVersion;
            public string PlatformId;
            public string AppName;

            public override string ToString()
            {
                // Joins the four fields with | in declaration order; a null field becomes empty
                // text.
                return $"{ProductContext}|{ServiceVersion}|{PlatformId}|{AppName}";
            }
        }
    }
}
