/*
 * Drives BackupWorker's ExecuteAsync loop through a small subclass. It watches the database and
 * the captured log lines until an expected state appears or a deadline passes. The named pipe
 * carries the line that makes the worker recompute its wait.
 */
using System.IO.Pipes;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace BackupService.Tests
{
    /// <summary>
    /// The service's wait loop, run as the host runs it, without the startup checks.
    /// </summary>
    [Collection("Environment")]
    public class ScheduleTests
    {
        private readonly TestEnvironment env;

        /// <summary>
        /// The subclass only exposes the protected ExecuteAsync and builds the worker with an empty
        /// configuration.
        /// </summary>
        private class Worker : BackupWorker
        {
            public Worker() : base(new ConfigurationBuilder().Build())
            {
            }

            public Task Run(CancellationToken token) => ExecuteAsync(token);
        }

        public ScheduleTests(TestEnvironment env)
        {
            this.env = env;
            env.Reset();
        }

        /// <summary>
        /// Polls the condition every 200 ms for up to the given seconds, calling whileWaiting
        /// between polls. It then cancels the worker and waits up to ten seconds for it, swallowing
        /// the task's AggregateException so that the final assertion decides. All logs serve as the
        /// failure message.
        /// </summary>
        private void RunWorkerUntil(Func<bool> condition, int seconds, Action whileWaiting = null)
        {
            using (CancellationTokenSource stop = new CancellationTokenSource())
            {
                Task run = new Worker().Run(stop.Token);
                DateTime deadline = DateTime.Now.AddSeconds(seconds);
                while (!condition() && DateTime.Now < deadline)
                {
                    whileWaiting?.Invoke();
                    Thread.Sleep(200);
                }
                stop.Cancel();
                try { run.Wait(10000); } catch (AggregateException) { }
                Assert.True(condition(), string.Join("\n", env.Logs));
            }
        }

        private int LogCount(string start) => env.Logs.Count(line => line.StartsWith(start));

        private static void SendScheduleReset()
        {
            // The pipe name must match the worker's listener. Connect waits at most five seconds.
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "ElmenexYedeklemeZamanlayiciKontrolcusu", PipeDirection.Out))
            {
                pipe.Connect(5000);
                StreamWriter writer = new StreamWriter(pipe);
                writer.WriteLine("SAATI_GUNCELLE");
                // Flushing before the pipe is disposed pushes the line out.
                writer.Flush();
            }
        }

        [Fact]
        public void BackupRunsInTheMinuteOfTheBackupTimeAndAgainAfterTheTimeChanges()
        {
            env.Sql("INSERT INTO FIRMA (Firma_ID, FIRMAUNVANI, ISFTPUPLOAD) VALUES (1, 'Birinci A.Ş.', 1)");
            // Seventy seconds ahead, cut to the minute, gives a wait of 60 to 70 seconds; for
            // example, at 10:15:50 the time is 10:17.
            env.Sql("INSERT INTO FTPUSER (BackupTime) VALUES (@T)", ("@T", DateTime.Now.AddSeconds(70).ToString("HH:mm")));
            // Set directly because this test starts the loop alone.
            BackupWorker.hasCompanies = true;
            bool changed = false;

            // After the first scheduled backup the desktop tool moves the time to the next minute.
            RunWorkerUntil(() => env.Count("ELMENEXYEDEKLEME WHERE FirmaID=1") == 2, 160, () =>
            {
                // Once the first record exists, a new time is inserted and the reset sent, only
                // once thanks to changed. Two waits of about a minute fit within 160 seconds.
                if (!changed && env.Count("ELMENEXYEDEKLEME WHERE FirmaID=1") == 1)
                {
                    env.Sql("INSERT INTO FTPUSER (BackupTime) VALUES (@T)", ("@T", DateTime.Now.AddSeconds(70).ToString("HH:mm")));
                    SendScheduleReset();
                    changed = true;
                }
            });
        }

        [Fact]
        public void ScheduleResetLineFromThePipeRecalculatesTheWait()
        {
            // Three hours ahead keeps any backup from running, so only the wait is recomputed.
            env.Sql("INSERT INTO FTPUSER (BackupTime) VALUES (@T)", ("@T", DateTime.Now.AddHours(3).ToString("HH:mm")));
            bool sent = false;

            RunWorkerUntil(() => LogCount("Bir sonraki yedekleme") == 2, 30, () =>
            {
                // The reset is sent only after the first next-backup line and the listener's start
                // line are logged, so the listener exists to receive it.
                if (!sent && LogCount("Bir sonraki yedekleme") == 1 && LogCount("Pipe dinleyicisi başlatıldı") == 1)
                {
                    SendScheduleReset();
                    sent = true;
                }
            });

            // The signal must be logged once; the second next-backup line comes from the
            // recomputed wait.
            Assert.Equal(1, LogCount("WinForms'tan saat güncelleme sinyali geldi"));
        }
    }
}
