using Serilog;

namespace BackupService
{
    /// <summary>
    /// Runs one backup (or the resume of an unfinished upload) and then keeps no more than
    /// BackupWorker.maxBackupCount live backups.
    /// </summary>
    internal class BackupRunner
    {
        static string EventID = "BRN-";
        private readonly bool _pending;

        public BackupRunner(bool pending)
        {
            _pending = pending;
        }

        public bool FtpYedeklemeYapilsinmiKontrol()
        {
            DatabaseBackup databaseBackup = new DatabaseBackup();
            bool result;
            if (_pending)
            {
                databaseBackup.LoadBackupLogs(new BackupRecovery().GetBackupLogsByCustomer(int.MaxValue));
                result = databaseBackup.TransferBackups();
            }
            else
            {
                if (databaseBackup.LoadCompanies() <= 0)
                {
                    Log.Warning(EventID + "001 Yedeklenecek firma bulunamadı. " + DateTime.Now.ToString());
                    return false;
                }
                result = databaseBackup.RunBackup();
            }

            if (result)
            {
                // The records are read in the order they were written, so the surplus at the start
                // of the list is the oldest.
                BackupFileLoader.LoadBackupFiles();
                int surplus = BackupFileLoader.BackupFiles.Count - BackupWorker.maxBackupCount;
                if (surplus > 0)
                {
                    Log.Information(EventID + "002 Yedek sayısı sınırı aşıldı, en eski " + surplus.ToString() + " yedek sunucudan kaldırılıyor. " + DateTime.Now.ToString());
                    databaseBackup.DeleteOldBackups(BackupFileLoader.BackupFiles.Take(surplus).ToList());
                }
            }
            return result;
        }
    }
}
