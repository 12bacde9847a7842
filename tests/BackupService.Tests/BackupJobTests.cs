/*
 * Exercises the whole backup run against the shared SQL Server and FTP fixture. The tests cover: a
 * fresh run zips, uploads and records the newest company; a saved pending state is resumed;
 * retention trims remote copies; a failing database stops the run; company loading follows the
 * upload flag; record reads release their connections; and the catch-up check follows the
 * version's day limit. The constructor resets tables, the FTP folder, logs and BackupWorker's
 * static settings before each test. Tests may therefore change those statics freely, and they run
 * one at a time because the assembly disables parallelization.
 */
using System.Net.NetworkInformation;
using Xunit;

namespace BackupService.Tests
{
    [Collection("Environment")]
    public class BackupJobTests
    {
        private readonly TestEnvironment env;
        private readonly string remoteFolder;

        public BackupJobTests(TestEnvironment env)
        {
            this.env = env;
            env.Reset();
            remoteFolder = Path.Combine(env.FtpFolder, "Yedekler", TestEnvironment.Serial);
        }

        private void AddCompanies(bool uploadFlag)
        {
            // Company 1 takes the given upload flag while company 3 is never flagged. Company 3
            // has the higher id, which these tests treat as the newest company.
            env.Sql("INSERT INTO FIRMA (Firma_ID, FIRMAUNVANI, ISFTPUPLOAD) VALUES (1, 'Birinci A.Ş.', @Flag), (3, 'Üçüncü Ltd.', 0)", ("@Flag", uploadFlag));
        }

        [Fact]
        public void FreshBackupOfNewestCompanyIsZippedUploadedAndRecorded()
        {
            // With the free version set, the run backs up company 3 even though only company 1 may
            // be flagged, as the zip-name assertion below requires.
            BackupWorker.isFreeVersion = true;
            AddCompanies(true);

            Assert.True(new BackupRunner(false).FtpYedeklemeYapilsinmiKontrol());

            string zip = DatabaseBackup.LastBackupPath;
            Assert.EndsWith(".zip", zip);
            Assert.True(File.Exists(zip));
            // The intermediate .bak beside the zip must be gone once zipping is done.
            Assert.False(File.Exists(Path.ChangeExtension(zip, ".bak")));
            Assert.Contains("Verim_3_", zip);
            // The record holds the remote path, and the FTP server holds the file under it.
            string remotePath = (string)env.Sql("SELECT DosyaYolu FROM ELMENEXYEDEKLEME WHERE FirmaID=3");
            Assert.Equal("/Yedekler/" + TestEnvironment.Serial + "/" + Path.GetFileName(zip), remotePath);
            Assert.True(RemoteTransfer.FileExists("127.0.0.1", remotePath, BackupWorker.ftpUser, BackupWorker.ftpPassword));
            // Exactly one matching zip anywhere below the remote folder shows the upload happened
            // once.
            Assert.Single(Directory.GetFiles(remoteFolder, "Verim_3_*.zip", SearchOption.AllDirectories));
            // One log row marked as reported means nothing is left for CheckPendingBackup to
            // resume.
            Assert.Equal(1, env.Count("ELMENEXYEDEKLEMELOG WHERE FirmaID=3 AND Bildirildi=1"));
            Assert.False(new BackupRecovery().CheckPendingBackup());
        }

        [Fact]
        public void PendingLogIsResumedAndReported()
        {
            string zip = Path.Combine(env.Folder, "Verim_1_yarim.zip");
            File.WriteAllText(zip, "yedek");
            // The state is built by hand as a JSON BackupFileInfo wrapped by PayloadTagger.AddTag
            // for company 1, so the next run finds a pending backup.
            BackupFileInfo info = new BackupFileInfo { filePath = zip, fileSize = "1" };
            Assert.True(new BackupRecovery().CreateBackupState(PayloadTagger.AddTag(Newtonsoft.Json.JsonConvert.SerializeObject(info), "Elmenex"), "1", "Birinci A.Ş."));
            Assert.True(new BackupRecovery().CheckPendingBackup());

            // Passing true makes the runner resume the pending state. The existing file must reach
            // the FTP server unchanged, with its text content intact.
            Assert.True(new BackupRunner(true).FtpYedeklemeYapilsinmiKontrol());

            Assert.Equal("yedek", File.ReadAllText(Path.Combine(remoteFolder, "Verim_1_yarim.zip")));
            // The new record takes the company name that was stored in the state.
            Assert.Equal(1, env.Count("ELMENEXYEDEKLEME WHERE FirmaID=1 AND FirmaAdi='Birinci A.Ş.'"));
            Assert.False(new BackupRecovery().CheckPendingBackup());
        }

        [Fact]
        public void RetentionRemovesOldestRemoteCopiesButKeepsEachCompanysLast()
        {
            AddCompanies(true);
            Directory.CreateDirectory(remoteFolder);
            // Insertion order sets record age: eski1 is oldest, then eski3, then eski2, all under
            // the same serial.
            foreach ((string name, int company) in new[] { ("eski1.zip", 1), ("eski3.zip", 3), ("eski2.zip", 1) })
            {
                File.WriteAllText(Path.Combine(remoteFolder, name), "x");
                env.Sql("INSERT INTO ELMENEXYEDEKLEME (MusteriNo, DosyaYolu, DosyaBoyutuKB, FirmaID, FirmaAdi) VALUES (@M, @D, 1, @F, 'Firma')",
                    ("@M", TestEnvironment.Serial), ("@D", "/Yedekler/" + TestEnvironment.Serial + "/" + name), ("@F", company));
            }
            // A limit of one forces retention to act on every run from here on.
            BackupWorker.maxBackupCount = 1;

            Assert.True(new BackupRunner(false).FtpYedeklemeYapilsinmiKontrol());

            // Four live records over a limit of one: the three oldest are handed on, company 3's
            // only backup stays.
            Assert.False(File.Exists(Path.Combine(remoteFolder, "eski1.zip")));
            Assert.False(File.Exists(Path.Combine(remoteFolder, "eski2.zip")));
            Assert.True(File.Exists(Path.Combine(remoteFolder, "eski3.zip")));
            // Two removals for company 1, plus two live records (eski3 and the one the run itself
            // added), account for all four records.
            Assert.Equal(2, env.Count("ELMENEXYEDEKLEME WHERE OtomatikSilindi=1 AND FirmaID=1"));
            Assert.Equal(2, env.Count("ELMENEXYEDEKLEME WHERE OtomatikSilindi=0"));
        }

        [Fact]
        public void FailedDatabaseBackupStopsTheRunWithoutLogOrRecord()
        {
            // Company 7 is flagged, but the fixture only creates company databases 1 to 3, so its
            // backup cannot succeed.
            env.Sql("INSERT INTO FIRMA (Firma_ID, FIRMAUNVANI, ISFTPUPLOAD) VALUES (7, 'Veritabanı Yok', 1)");

            Assert.False(new BackupRunner(false).FtpYedeklemeYapilsinmiKontrol());

            Assert.Equal(0, env.Count("ELMENEXYEDEKLEMELOG"));
            Assert.Equal(0, env.Count("ELMENEXYEDEKLEME"));
        }

        [Fact]
        public void WithoutFlaggedCompaniesOnlyTheNewestIsLoaded()
        {
            AddCompanies(false);
            DatabaseBackup backup = new DatabaseBackup();
            // With no flagged company and latest-only off, nothing is loaded.
            Assert.Equal(0, backup.LoadCompanies());

            BackupWorker.backupLatestOnly = true;
            // Latest-only picks the single highest id, 3, which is kept as a string.
            Assert.Equal(1, backup.LoadCompanies());
            Assert.Equal("3", backup.CompanyIds[0]);
        }

        [Fact]
        public void RecordReadsGiveTheirConnectionsBack()
        {
            int port = int.Parse(BackupWorker.dbDataSource.Split(',')[1]);
            int OpenConnections() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Count(connection => connection.RemoteEndPoint.Port == port && connection.State == TcpState.Established);
            // One load before the baseline means any connection it opens and keeps is already
            // counted.
            BackupFileLoader.LoadBackupFiles();
            int before = OpenConnections();

            for (int i = 0; i < 10; i++)
            {
                BackupScheduler.GetFirstBackupDate();
                BackupFileLoader.LoadBackupFiles();
            }

            // Ten rounds of both reads must not raise the number of established connections above
            // the baseline.
            Assert.InRange(OpenConnections(), 0, before);
        }

        /// <summary>
        /// Rows give version, days since the last record change and whether the last backup still
        /// counts as recent. Free: 30 days is stale and 5 is recent. Paid: 2 days is stale and same
        /// day is recent.
        /// </summary>
        [Theory]
        [InlineData(true, 30, false)]
        [InlineData(true, 5, true)]
        [InlineData(false, 2, false)]
        [InlineData(false, 0, true)]
        public void CatchUpBackupIsDueAfterTheVersionsLimit(bool freeVersion, int daysAgo, bool expected)
        {
            BackupWorker.isFreeVersion = freeVersion;
            env.Sql("INSERT INTO ELMENEXYEDEKLEME (MusteriNo, DosyaYolu, FirmaID, SonDegisiklikTarihi) VALUES (@M, 'x', 1, @T)",
                ("@M", TestEnvironment.Serial), ("@T", DateTime.Now.AddDays(-daysAgo).AddMinutes(-5)));

            Assert.Equal(expected, BackupScheduler.IsLastBackupRecent());
        }
    }
}
