/*
 * Each test writes the settings files and runs the built BackupService executable. It collects the
 * executable's standard output and kills it if it runs longer than a minute. Dispose deletes all
 * four settings files so later tests see none.
 */
using System.Diagnostics;
using Xunit;

namespace BackupService.Tests
{
    /// <summary>
    /// Starts the service as its own executable, with its settings files in the parent folder of
    /// the program's folder, as the README's start does.
    /// </summary>
    [Collection("Environment")]
    public class StartTests : IDisposable
    {
        private readonly string parent = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));

        public void Dispose()
        {
            foreach (string name in new[] { "Elmenex.txt", "Verimreg.ini", "Form.ini", "Standart.ini" })
            {
                File.Delete(Path.Combine(parent, name));
            }
        }

        private string RunService(string connectionLine)
        {
            // The first file holds the connection line. The second holds the line from which the
            // serial 10203040 is read, as the first test's output shows.
            File.WriteAllText(Path.Combine(parent, "Elmenex.txt"), connectionLine + "\n");
            File.WriteAllText(Path.Combine(parent, "Verimreg.ini"), "Title.Caption 10203040 Visible\n");
            using (Process service = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "BackupService")) { RedirectStandardOutput = true }))
            {
                // Reading output asynchronously before waiting keeps a full stdout buffer from
                // stalling the process.
                Task<string> output = service.StandardOutput.ReadToEndAsync();
                if (!service.WaitForExit(60000))
                {
                    service.Kill();
                }
                // After exit or kill, Result holds everything the process wrote.
                return output.Result;
            }
        }

        [Fact]
        public void ExpiredLocalLicenceEndsTheStartAfterLogin()
        {
            // An empty Form.ini and an expired local licence that has the backup module let the
            // start reach login and then stop with the expiry line.
            File.WriteAllText(Path.Combine(parent, "Form.ini"), "");
            File.WriteAllText(Path.Combine(parent, "Standart.ini"), "Moduller=HizDBYedek\nBaslangic=01.01.2020\nBitis=31.12.2020\n");

            string output = RunService("Provider=SQLOLEDB.1;Data Source=127.0.0.1;User ID=sa;Password=x");

            Assert.Contains("Bulunan Seri No: 10203040", output);
            Assert.Contains("Servis Başlatılıyor...", output);
            Assert.Contains("-005 Yedekleme hizmeti süreniz dolmuştur", output);
        }

        [Fact]
        public void MalformedConnectionLineEndsTheStartWithALogLine()
        {
            // The only difference from the line above is the space after the first semicolon. That
            // alone makes the service reject the file before the start line.
            string output = RunService("Provider=SQLOLEDB.1; Data Source=127.0.0.1;User ID=sa;Password=x");

            Assert.Contains("elmenex.txt içeriği hatalı!", output);
            Assert.DoesNotContain("Servis Başlatılıyor...", output);
        }
    }
}
