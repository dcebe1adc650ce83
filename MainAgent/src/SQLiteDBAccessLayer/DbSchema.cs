using NLog;
using System.Configuration;
using System.Data.SQLite;
using System.IO;

namespace MainAgent.SQLiteDBAccessLayer
{
    /// <summary>
    /// The database file is made from the schema script that ships with the program when it
    /// doesn't exist yet; EF itself creates no tables (the context's initializer is null).
    /// </summary>
    public static class DbSchema
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public const string SchemaFileName = "MainAgentDb.sql";

        public static void CreateIfNew(string schemaFolder)
        {
            string connectionString = ConfigurationManager.ConnectionStrings[nameof(MainAgentDbContext)].ConnectionString;
            bool isNew = !File.Exists(ExpandDataDirectory(new SQLiteConnectionStringBuilder(connectionString).DataSource));
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                if (!isNew)
                {
                    return;
                }

                log.Info("DbSchema: creating the database '{0}'", connection.FileName);
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = File.ReadAllText(Path.Combine(schemaFolder, SchemaFileName));
                    command.ExecuteNonQuery();
                }
            }
        }

        private static string ExpandDataDirectory(string dataSource)
        {
            string dataDirectory = System.AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? System.AppDomain.CurrentDomain.BaseDirectory;
            return dataSource.Replace("|DataDirectory|", dataDirectory.TrimEnd('/', '\\') + Path.DirectorySeparatorChar);
        }
    }
}
