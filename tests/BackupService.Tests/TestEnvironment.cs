/*
 * Builds the one fixture shared by every class in the Environment collection. It routes Serilog
 * into an in-memory queue, starts the SQL server with three company databases and the schema
 * database, points BackupWorker's static connection, drive and FTP settings at them, and launches
 * the FTP server. Reset restores a known state before each test, Sql and Count query the schema
 * database, and Dispose stops both servers and deletes the temporary folder.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using Microsoft.Data.SqlClient;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackupService.Tests
{
    /// <summary>
    /// One SQL Server stand-in (in-process, free port, temporary data folder) and one FTP server
    /// (Debian's pyftpdlib on 127.0.0.1:21) for all tests; BackupWorker's settings point at them.
    /// </summary>
    public class TestEnvironment : IDisposable, ILogEventSink
    {
        /// <summary>
        /// Reset writes this serial into both of BackupWorker's serial fields, and remote paths and
        /// records are built from it.
        /// </summary>
        public const string Serial = "55500011";
        /// <summary>
        /// Found by walking up from the test binaries until src/Schema.sql appears.
        /// </summary>
        public static readonly string Repository = FindRepository();
        public readonly string Folder = Directory.CreateTempSubdirectory("yedek-test").FullName;
        public readonly string FtpFolder;
        /// <summary>
        /// A concurrent queue, because the worker logs from its own tasks while tests read the
        /// lines.
        /// </summary>
        public readonly ConcurrentQueue<string> Logs = new ConcurrentQueue<string>();
        private readonly TdsServer sqlServer;
        private readonly Process ftpServer;

        public TestEnvironment()
        {
            // Installing this sink first means log lines from setup onward all reach Logs.
            Log.Logger = new LoggerConfiguration().WriteTo.Sink(this).CreateLogger();
            sqlServer = new TdsServer(Folder, "sa", "Test.Pw1");
            // Three databases suffixed 1 to 3, each with a STOK table holding one row. Company ids
            // above 3 have no database.
            string companies = string.Concat(Enumerable.Range(1, 3).Select(i =>
                $"CREATE DATABASE Verim_{i}\nGO\nUSE Verim_{i}\nGO\nCREATE TABLE STOK (StokAdi NVARCHAR(50));\nINSERT INTO STOK VALUES ('Ürün {i}')\nGO\n"));
            // The script creates the companies, then the schema database, then runs the
            // repository's schema, with GO separating batches.
            sqlServer.RunScript(companies + "CREATE DATABASE VerimSQL\nGO\n" + File.ReadAllText(Path.Combine(Repository, "src", "Schema.sql")));
            BackupWorker.dbDataSource = "127.0.0.1," + sqlServer.Start(0);
            BackupWorker.dbUserId = "sa";
            BackupWorker.dbPassword = "Test.Pw1";
            // Local backups go under a D subfolder of the temporary folder.
            BackupWorker.driveLetter = Path.Combine(Folder, "D");
            BackupWorker.ftpHost = "127.0.0.1";

            FtpFolder = Directory.CreateDirectory(Path.Combine(Folder, "ftp")).FullName;
            // -w grants write access, and the login is BackupWorker's own FTP user and password so
            // its uploads authenticate.
            ftpServer = Process.Start(new ProcessStartInfo("/usr/bin/python3", new[] { "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", "21", "-w",
                "-d", FtpFolder, "-u", BackupWorker.ftpUser, "-P", BackupWorker.ftpPassword }) { RedirectStandardError = true });
            // Standard error is read and discarded so the server never blocks on a full pipe.
            ftpServer.ErrorDataReceived += (s, e) => { };
            ftpServer.BeginErrorReadLine();
            WaitForPort(21);
        }

        public static void WaitForPort(int port)
        {
            // Up to 100 tries 100 ms apart, about ten seconds, before a TimeoutException.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("Port " + port + " did not open.");
        }

        private static string FindRepository()
        {
            string folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "src", "Schema.sql")))
            {
                // TrimEnd drops a trailing slash so GetDirectoryName climbs one level instead of
                // only removing the slash.
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return folder;
        }

        public void Emit(LogEvent logEvent)
        {
            // RenderMessage fills in property values, so log checks match the text as it would
            // appear.
            Logs.Enqueue(logEvent.RenderMessage());
        }

        /// <summary>Empties the tables, the FTP folder and the logs and sets a paid licence.</summary>
        public void Reset()
        {
            Sql("DELETE FROM FIRMA; DELETE FROM FTPUSER; DELETE FROM ELMENEXYEDEKLEME; DELETE FROM ELMENEXYEDEKLEMELOG");
            // Deleting and recreating empties the FTP root, including any Yedekler tree.
            Directory.Delete(FtpFolder, true);
            Directory.CreateDirectory(FtpFolder);
            Logs.Clear();
            BackupWorker.activeSerial = BackupWorker.registeredSerial = Serial;
            // Also clears the free and latest-only flags and restores the limit of 50, so changes
            // made by one test don't carry over.
            BackupWorker.isFreeVersion = BackupWorker.backupLatestOnly = false;
            BackupWorker.maxBackupCount = 50;
        }

        public object Sql(string sql, params (string Name, object Value)[] parameters)
        {
            using (SqlConnection connection = DatabaseConnector.GetVerimSQL())
            {
                connection.Open();
                SqlCommand command = new SqlCommand(sql, connection);
                foreach ((string name, object value) in parameters)
                {
                    command.Parameters.AddWithValue(name, value);
                }
                // ExecuteScalar gives the first column of the first row, or null when there is
                // none; callers that insert or delete ignore it.
                return command.ExecuteScalar();
            }
        }

        public int Count(string where)
        {
            // The argument is spliced after FROM, so it carries a table name plus an optional
            // WHERE clause, for example "FIRMA WHERE Firma_ID=1".
            return Convert.ToInt32(Sql("SELECT COUNT(*) FROM " + where));
        }

        public void Dispose()
        {
            // Both servers stop before the folder holding their data is deleted.
            ftpServer.Kill();
            sqlServer.Stop();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Ties TestEnvironment to the Environment collection so one instance is shared by every class
    /// marked with it.
    /// </summary>
    [CollectionDefinition("Environment")]
    public class EnvironmentCollection : ICollectionFixture<TestEnvironment>
    {
    }
}
