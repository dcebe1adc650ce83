using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace MainAgent.SQLiteDBAccessLayer
{
    /// <summary>
    /// Registers the SQLite provider with Entity Framework; EF finds this class beside the
    /// context. The connection string "MainAgentDbContext" names the provider.
    /// </summary>
    public class MainAgentDbConfiguration : DbConfiguration
    {
        public MainAgentDbConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            DbProviderServices services = (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices));
            SetProviderServices("System.Data.SQLite", services);
            SetProviderServices("System.Data.SQLite.EF6", services);
        }
    }
}
