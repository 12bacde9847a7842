using Microsoft.Data.SqlClient;
using Xunit;

namespace BackupService.Tests
{
    [Collection("Environment")]
    public class SqlServerStandInTests
    {
        public SqlServerStandInTests(TestEnvironment env)
        {
            env.Reset();
        }

        [Fact]
        public void WrongPasswordFailsTheLogin()
        {
            new DatabaseConnector(BackupWorker.dbDataSource, "VerimSQL", BackupWorker.dbUserId, "yanlis");
            using (SqlConnection connection = DatabaseConnector.returnSQL())
            {
                SqlException error = Assert.Throws<SqlException>(() => connection.Open());
                Assert.Contains("Login failed", error.Message);
            }
        }
    }
}
