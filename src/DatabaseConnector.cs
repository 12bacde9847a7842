using Microsoft.Data.SqlClient;

namespace BackupService
{
    /// <summary>
    /// Builds the connection for every SQL call on the settings read at start.
    /// </summary>
    internal class DatabaseConnector
    {
        /// <summary>
        /// Set when the connection line has no Password=; the strings then use Windows
        /// authentication instead of user and password.
        /// </summary>
        public static bool useWindowsAuthentication = false;

        public static SqlConnection GetVerimSQL()
        {
            return new SqlConnection(BuildConnectionString(BackupWorker.dbDataSource, "VerimSQL", BackupWorker.dbUserId, BackupWorker.dbPassword));
        }

        private static string BuildConnectionString(string dataSource, string initialCatalog, string userId, string password)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
            {
                DataSource = dataSource,
                InitialCatalog = initialCatalog,
                Encrypt = false
            };
            if (useWindowsAuthentication)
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
