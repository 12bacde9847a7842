using Microsoft.Data.SqlClient;

namespace BackupService
{
    /// <summary>
    /// Builds the connection strings for every SQL call. The constructor keeps its string for
    /// returnSQL; GetVerimSQL builds one on the settings read at start.
    /// </summary>
    internal class DatabaseConnector
    {
        /// <summary>
        /// Set when the connection line has no Password=; the strings then use Windows
        /// authentication instead of user and password.
        /// </summary>
        public static bool isAlternateSendersrvcer = false;
        private static string connectionString = "";

        public DatabaseConnector(string dataSource, string initialCatalog, string userId, string password)
        {
            connectionString = BuildConnectionString(dataSource, initialCatalog, userId, password);
        }

        public static SqlConnection returnSQL()
        {
            return new SqlConnection(connectionString);
        }

        public static SqlConnection GetVerimSQL()
        {
            return new SqlConnection(BuildConnectionString(BackupWorker.dbDataSource, "VerimSQL", BackupWorker.dbUserId, BackupWorker.dbPassword));
        }

        public static SqlConnection GetVerimSQLforV11()
        {
            return GetVerimSQL();
        }

        private static string BuildConnectionString(string dataSource, string initialCatalog, string userId, string password)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
            {
                DataSource = dataSource,
                InitialCatalog = initialCatalog,
                Encrypt = false
            };
            if (isAlternateSendersrvcer)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = userId;
                builder.Password = password;
            }
            return builder.ConnectionString;
        }
    }
}
