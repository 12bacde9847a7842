/*
 * Checks how the licence decides what the service may do: the local Standart.ini in the program
 * folder's parent, the login choice between local and remote mode, the daily recheck, parsing of
 * the licence server's control response, and a live request to a locally started server script.
 * The constructor and Dispose both delete the licence file. Dispose also clears the static mode
 * and licence flags and the failure counter, so each test starts with no local licence.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace BackupService.Tests
{
    [Collection("Environment")]
    public class LicenceTests : IDisposable
    {
        /// <summary>
        /// This is the same parent folder where StartTests writes its settings files.
        /// </summary>
        private readonly string licenceFile = Path.Combine(AppContext.BaseDirectory, "..", "Standart.ini");

        public LicenceTests(TestEnvironment env)
        {
            env.Reset();
            File.Delete(licenceFile);
        }

        public void Dispose()
        {
            File.Delete(licenceFile);
            BackupWorker.usesLocalSchedule = BackupWorker.licenseVerified = false;
            BackupWorker.licenseFailureCount = 0;
        }

        [Fact]
        public void LocalLicenceFileIsErrorWhenMissingAndFalseWhenExpiredOrWithoutModule()
        {
            // Without a file the status is the string Error, which is distinct from False.
            Assert.Equal("Error", LicenseChecker.GetLicenseStatus());

            // The licence expired yesterday but lists HizDBYedek. The status is False, yet the
            // entitlement and the YedekSayisi value of 9 are still taken from the file.
            File.WriteAllText(licenceFile, "Moduller=Stok,HizDBYedek\nBaslangic=01.01.2020\nBitis=" + DateTime.Today.AddDays(-1).ToString("dd.MM.yyyy") + "\nYedekSayisi=9\n");
            Assert.Equal("False", LicenseChecker.GetLicenseStatus());
            Assert.True(BackupWorker.hasBackupEntitlement);
            Assert.Equal(9, BackupWorker.maxBackupCount);

            // With a far end date but no HizDBYedek, the status is still False and there is no
            // entitlement.
            File.WriteAllText(licenceFile, "Moduller=Stok,Fatura\nBaslangic=01.01.2020\nBitis=31.12.2099\n");
            Assert.Equal("False", LicenseChecker.GetLicenseStatus());
            Assert.False(BackupWorker.hasBackupEntitlement);
        }

        [Fact]
        public void LoginFollowsTheLicenceMode()
        {
            BackupWorker.usesLocalSchedule = true;
            // In local mode, login fails while no licence file exists and succeeds once a file
            // with a module line is present.
            Assert.False(new LicenseChecker(false).ShowDialog());
            File.WriteAllText(licenceFile, "Moduller=Stok\n");
            Assert.True(new LicenseChecker(false).ShowDialog());

            BackupWorker.usesLocalSchedule = false;
            // In remote mode a paid setup fails here, while the free version passes and sets
            // IsLoginSuccessful.
            Assert.False(new LicenseChecker(false).ShowDialog());
            BackupWorker.isFreeVersion = true;
            Assert.True(new LicenseChecker(false).ShowDialog());
            Assert.True(LicenseChecker.IsLoginSuccessful);
        }

        [Fact]
        public void DailyRecheckCountsAMissingLocalLicenceAsAFailure()
        {
            BackupWorker.usesLocalSchedule = true;
            // The recheck handler is private and static, so it is reached through reflection and
            // invoked with null sender and event args.
            MethodInfo elapsed = typeof(BackupWorker).GetMethod("ucretsizVersiyonManuelTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Static);

            elapsed.Invoke(null, new object[] { null, null });

            // A missing local file in local mode counts as one failure.
            Assert.Equal(1, BackupWorker.licenseFailureCount);
        }

        /// <summary>
        /// Both a module list and a plain string value enable when the message is Tamam. Any other
        /// message, a missing value or non-JSON input disables, and the non-JSON case also gives a
        /// null message.
        /// </summary>
        [Theory]
        [InlineData("{\"message\":\"Tamam\",\"value\":\"[\\\"Stok\\\",\\\"HizDBYedek\\\"]\"}", "Tamam", true)]
        [InlineData("{\"message\":\"Tamam\",\"value\":\"RemoteServer01\"}", "Tamam", true)]
        [InlineData("{\"message\":\"Yok\",\"value\":\"Stok\"}", "Yok", false)]
        [InlineData("{\"message\":\"Yok\"}", "Yok", false)]
        [InlineData("<html>", null, false)]
        public void ControlResponseIsEnabledOnlyByAModuleMarker(string response, string message, bool enabled)
        {
            Assert.Equal(Tuple.Create(message, enabled), ApiClient.ParseControlResponse(response));
        }

        [Fact]
        public void LicenceServerStandInRefuses()
        {
            // Binding to port 0 lets the OS pick a free port. The listener is then stopped so the
            // script can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (Process server = Process.Start("python3", new[] { Path.Combine(TestEnvironment.Repository, "stubs", "licence_server.py"), port.ToString() }))
            {
                try
                {
                    // Blocks until the script accepts connections.
                    TestEnvironment.WaitForPort(port);
                    string answer = new ApiClient().SendGetRequestWithBodyAsync("http://127.0.0.1:" + port + "/customer/GetModulesAndUsers", "{\"customerGuid\":\"1\"}", "yetki").Result;

                    Tuple<string, bool> result = ApiClient.ParseControlResponse(answer);
                    Assert.False(result.Item2);
                    // The answer must disable, and with a message other than the one asserted
                    // against.
                    Assert.NotEqual("#000 Aktif olmayan müşteri\u00A0hesabı!", result.Item1);
                }
                finally
                {
                    // Killing in finally keeps a failed assertion from leaving the script running.
                    server.Kill();
                }
            }
        }
    }
}
