/*
 * Backs up each selected company database to a local file, compresses it and records it in a
 * backup log. It then uploads the logged files by FTP, records each upload in the remote table,
 * and later removes old uploads. The five ArrayLists are parallel, so the same index in each
 * describes one company or one logged file. The expected order is LoadCompanies, then RunBackup,
 * which itself calls LoadBackupLogs and TransferBackups; DeleteOldBackups works on its own from a
 * list it is given. Failures are shown through ErrorLogger, written to Serilog and returned as
 * false or 0.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Serilog;

namespace BackupService
{
    internal class DatabaseBackup
    {
        ErrorReporter errMan = new ErrorReporter();
        static string EventID = "BDC-";

        /// <summary>
        /// CompanyIds and CompanyNames hold the companies from LoadCompanies until RunBackup
        /// replaces them with the companies of the loaded backup logs.
        /// </summary>
        public ArrayList CompanyIds = new ArrayList();
        public ArrayList CompanyNames = new ArrayList();
        /// <summary>
        /// LogIds, FilePaths and FileSizes are filled only by LoadBackupLogs, and their count
        /// drives the loop in TransferBackups.
        /// </summary>
        public ArrayList LogIds = new ArrayList();
        public ArrayList FilePaths = new ArrayList();
        public ArrayList FileSizes = new ArrayList();

        #region Backup Companies
        /// <summary>
        /// Refills only CompanyIds and CompanyNames and returns how many companies were read, or 0
        /// on any error, so 0 alone does not tell an empty result from a failure.
        /// </summary>
        public int LoadCompanies()
        {
            CompanyIds.Clear();
            CompanyNames.Clear();

            int returnValue = 0;
            SqlConnection conn = DatabaseConnector.GetVerimSQL();
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = conn;

            // In free or latest-only mode only the company with the highest Firma_ID is taken,
            // with no ISFTPUPLOAD filter; otherwise every company flagged for upload is taken.
            if (BackupWorker.isFreeVersion || BackupWorker.backupLatestOnly)
            {
                // Only the last company will be backup
                cmd.CommandText = "SELECT TOP 1 Firma_ID, FIRMAUNVANI FROM FIRMA ORDER BY Firma_ID DESC";
            }
            else
            {
                // All Companies
                cmd.CommandText = "SELECT Firma_ID, FIRMAUNVANI FROM FIRMA WHERE ISFTPUPLOAD=1";
            }

            try
            {
                cmd.Connection.Open();
                using SqlDataReader da = cmd.ExecuteReader();

                while (da.Read())
                {
                    CompanyIds.Add(da["Firma_ID"].ToString());
                    CompanyNames.Add(da["FIRMAUNVANI"].ToString());
                    returnValue++;
                }
                cmd.Connection.Close();
                return returnValue;
            }
            catch (Exception er)
            {
                cmd.Connection.Close();
                string temp = "HATA! --> " + er.Message + " --> " + EventID + "001";
                ErrorLogger.VisibleError(temp);
                Log.Error(temp + " " + DateTime.Now.ToString());
                return 0;
            }
        }
        /// <summary>
        /// Holds the path being worked on: first the base path without extension, then the zip path
        /// once compression succeeds. It is static, so every instance shares it.
        /// </summary>
        public static string LastBackupPath = "";

        /// <summary>
        /// Returns true only when every company was backed up, compressed and logged and
        /// TransferBackups then reported success. The first failing company ends the run with false
        /// and leaves the later companies untouched.
        /// </summary>
        public bool RunBackup()
        {
            using SqlCommand cmd = new SqlCommand();
            using SqlConnection conn = DatabaseConnector.GetVerimSQL();

            cmd.Connection = conn;

            BackupRecovery backupRecovery;

            string tmp;
            string zipFilePath;

            int i;

            try
            {
                backupRecovery = new BackupRecovery();

                for (i = 0; i < this.CompanyIds.Count; i++)
                {
                    // Backup elmenex database
                    LastBackupPath = BackupWorker.driveLetter + ":\\ElmenexERPYedek\\Verim_" + CompanyIds[i]?.ToString() + "_" + DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss");
                    // BACKUP DATABASE accepts both the database name and the disk path as
                    // variables, so both can be passed as parameters.
                    cmd.CommandText = "BACKUP DATABASE @DatabaseName TO DISK = @DiskPath";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@DatabaseName", "Verim_" + CompanyIds[i]?.ToString());
                    cmd.Parameters.AddWithValue("@DiskPath", LastBackupPath + ".bak");
                    // A timeout of 0 removes the time limit, so a backup longer than the default
                    // 30 seconds is not cut off.
                    cmd.CommandTimeout = 0;
                    cmd.Connection.Open();
                    cmd.ExecuteNonQuery();
                    cmd.Connection.Close();

                    string msg = "Verim_" + CompanyIds[i]?.ToString() + " yedeği alındı.";
                    ErrorLogger.VisibleError(msg);
                    Log.Information(msg + " " + DateTime.Now.ToString());


                    string bkUpPath = LastBackupPath + ".bak";

                    // The zip is built from the extensionless base path. The .bak is deleted only
                    // after a zip path comes back, so a failed compression leaves the .bak on
                    // disk.
                    zipFilePath =
                        FileCompressor.ZipBackup(LastBackupPath, BackupWorker.activeSerial, false);

                    if (string.IsNullOrEmpty(zipFilePath))
                    {
                        Log.Error("Sıkıştırma işleminde hata oluştu. Dosya aktarımı iptal edildi! " + DateTime.Now.ToString());
                        return false;
                    }

                    System.IO.File.Delete(bkUpPath);

                    msg = "Verim_" + CompanyIds[i]?.ToString() + " artıkları temizlendi.";
                    ErrorLogger.VisibleError(msg);
                    Log.Information(msg + " " + DateTime.Now.ToString());

                    LastBackupPath = zipFilePath;

                    System.IO.FileInfo fi = new System.IO.FileInfo(LastBackupPath);
                    // Integer division rounds down to whole kilobytes, so 1,536,500 bytes gives
                    // 1500.
                    BackupWorker.lastBackupSizeKB = (fi.Length / 1024).ToString();

                    BackupFileInfo logMember = new BackupFileInfo();

                    logMember.filePath = LastBackupPath;
                    logMember.fileSize = BackupWorker.lastBackupSizeKB;

                    tmp = JsonConvert.SerializeObject(logMember);
                    tmp = PayloadTagger.AddTag(tmp, "Elmenex");

                    // Log the backup operation.
                    bool logResult = backupRecovery.CreateBackupState(tmp, CompanyIds[i].ToString(), CompanyNames[i].ToString());

                    if (!logResult)
                    {
                        return false;
                    }
                }

                // CompanyIds.Count is read before LoadBackupLogs clears the lists, so the number
                // of companies just backed up is what gets passed.
                LoadBackupLogs(backupRecovery.GetBackupLogsByCustomer(CompanyIds.Count));

                if (!TransferBackups())
                {
                    return false;
                }

                return true;
            }
            catch (System.Exception exc)
            {
                string exErrorMessage = "HATA! --> " + exc.Message + " --> " + EventID + "002";
                ErrorLogger.VisibleError(exErrorMessage);
                string msg = exErrorMessage + " " + DateTime.Now.ToString();

                Log.Error(msg);

                errMan.insertBackupLog(BackupWorker.registeredSerial, "-", "BackupDatabase.DatabaseBackupStart - :" + exc.Message + " #" + EventID + "002");

                return false;
            }
        }

        /// <summary>
        /// Fills the five parallel lists from the backup logs, replacing what they held.
        /// </summary>
        public void LoadBackupLogs(List<BackupLogRecord> backupLogList)
        {
            // Clearing all five lists first keeps them the same length, since each log record then
            // adds one entry to every list.
            CompanyIds.Clear();
            CompanyNames.Clear();
            LogIds.Clear();

            FilePaths.Clear();
            FileSizes.Clear();

            foreach (BackupLogRecord backupLog in backupLogList)
            {
                LogIds.Add(backupLog.yedeklemeLog_ID);

                FilePaths.Add(backupLog.filePath);

                FileSizes.Add(backupLog.fileSize);

                CompanyNames.Add(backupLog.companyName);

                CompanyIds.Add(backupLog.companyID);
            }
        }

        /// <summary>
        /// Uploads each logged file to the remote folder named by backupFolderName plus
        /// registeredSerial, records it in the remote table, then marks its log entry as sent.
        /// retValue is overwritten for every file, so the result reflects only the last file
        /// handled. An exception stops the loop and returns the value held so far, and no logs at
        /// all gives false.
        /// </summary>
        public bool TransferBackups()
        {
            bool retValue = false;
            BackupWorker.backupSerialNumber = BackupWorker.backupFolderName + BackupWorker.registeredSerial;

            try
            {
                for (int i = 0; i < this.LogIds.Count; i++)
                {
                    string msg = "Verim_" + CompanyIds[i]?.ToString() + " sunucuya aktarımı başladı.";
                    ErrorLogger.VisibleError(msg);
                    Log.Information(msg + " " + DateTime.Now.ToString());

                    RemoteTransfer.StoreFile(BackupWorker.ftpHost, BackupWorker.backupSerialNumber, FilePaths[i].ToString(),
                        BackupWorker.ftpUser, BackupWorker.ftpPassword);

                    // The upload's outcome is read from RemoteTransfer.IsStored rather than from a
                    // return value of StoreFile.
                    if (RemoteTransfer.IsStored)
                    {
                        string msg2 = "Verim_" + CompanyIds[i]?.ToString() + " sunucuya aktarımı tamamlandı.";
                        ErrorLogger.VisibleError(msg2);
                        Log.Information(msg2 + " " + DateTime.Now.ToString());

                        string fileName = System.IO.Path.GetFileName(FilePaths[i].ToString());

                        // Hostname = path/filename
                        string hostFileName = BackupWorker.backupSerialNumber + "/" + fileName;

                        if (BackupRecords.SaveBackupRecord(BackupWorker.activeSerial, hostFileName,
                            FileSizes[i].ToString(), CompanyIds[i].ToString(), CompanyNames[i].ToString()))
                        {
                            string msg3 = "Verim_" + CompanyIds[i]?.ToString() + " için sunucu veritabanı düzenlendi.";
                            ErrorLogger.VisibleError(msg3);
                            Log.Information(msg3 + " " + DateTime.Now.ToString());

                            // Başarı bildirimi
                            Console.WriteLine("Dosya Aktarımı Başarılı Oldu.");
                            retValue = true;

                            // We inform the server that the upload process is successful
                            if (BackupRecovery.UpdateInformServer(LogIds[i].ToString()))
                                Console.WriteLine("Dosya Aktarımını Locale Bildirme Başarılı!");
                            else
                                Console.WriteLine("Dosya Aktarımını Locale Bildirme Başarısız!");
                        }
                        else
                        {
                            string msg3 = "Verim_" + CompanyIds[i]?.ToString() + " için sunucu veritabanı düzenlenemedi!";
                            ErrorLogger.VisibleError(msg3);
                            Log.Error(msg3 + " " + DateTime.Now.ToString());

                            // Başarısız bildirimi
                            Console.WriteLine("Dosya Aktarımı Başarısız Oldu.");
                            retValue = false;
                        }
                    }
                    else
                    {
                        string msg2 = "Verim_" + CompanyIds[i]?.ToString() + " sunucuya aktarımı başarısız oldu!";
                        ErrorLogger.VisibleError(msg2);
                        Log.Error(msg2 + " " + DateTime.Now.ToString());
                        Console.WriteLine("Sunucu problemi. Tekrar deneyin.");
                        retValue = false;
                    }
                }
            }
            catch (Exception Exc)
            {
                string exErrorMessage = "HATA! --> " + Exc.Message + " --> " + EventID + "003";

                Log.Error(exErrorMessage + " " + DateTime.Now.ToString());
                ErrorLogger.VisibleError(exErrorMessage);

                errMan.insertBackupLog(BackupWorker.registeredSerial, "-", "BackupDatabase.DatabaseBackupStart - :" + Exc.Message + " #" + EventID + "003");
            }
            return retValue;
        }

        /// <summary>
        /// Returns the result of the last entry handled, and an empty list returns false. A file
        /// still on the server is deleted there and locally only when its company has more than one
        /// active backup, and then its row is flagged as automatically deleted. A file already
        /// missing from the server only has its row flagged. Any failed delete or flag stops the
        /// loop.
        /// </summary>
        public bool DeleteOldBackups(List<BackupFileEntry> backupFiles)
        {
            int counter = 1;
            bool retValue = false;

            foreach (BackupFileEntry backupFile in backupFiles)
            {
                Log.Information("İşlem Durumu:" + (counter++).ToString() + "/" + backupFiles.Count.ToString() + " " + DateTime.Now.ToString());

                if (RemoteTransfer.FileExists(BackupWorker.ftpHost, backupFile.filePath,
                    BackupWorker.ftpUser, BackupWorker.ftpPassword))
                {
                    if (BackupRecords.CountCompanyBackups(BackupWorker.activeSerial, backupFile.companyID) > 1)
                    {
                        if (RemoteTransfer.DeleteFile(BackupWorker.ftpHost, backupFile.filePath,
                            BackupWorker.ftpUser, BackupWorker.ftpPassword))
                        {
                            // The local name is the part after the last '/', so
                            // serial/Verim_12_x.zip gives Verim_12_x.zip, looked up in the same
                            // ElmenexERPYedek folder RunBackup writes to.
                            string[] pathParts = backupFile.filePath.Split('/');
                            string fileName = pathParts[pathParts.Length - 1];

                            // Remove the local copy as well
                            try
                            {
                                if (System.IO.File.Exists(BackupWorker.driveLetter + ":\\ElmenexERPYedek\\" + fileName))
                                {
                                    System.IO.File.Delete(BackupWorker.driveLetter + ":\\ElmenexERPYedek\\" + fileName);
                                }
                            }
                            catch (Exception er)
                            {
                                // A failed local delete is only logged and does not stop the row
                                // from being flagged.
                                Log.Error("HATA! --> " + er.Message + " --> " + EventID + "004 " + DateTime.Now.ToString());
                            }

                            retValue = BackupRecords.MarkAutoDeleted(BackupWorker.activeSerial, backupFile.filePath);
                        }
                        else
                        {
                            retValue = false;
                        }

                        if (!retValue)
                        {
                            break;
                        }
                    }
                    else
                    {
                        // Keeping a company's only backup counts as success for this entry.
                        retValue = true;
                    }
                }
                else
                {
                    retValue = BackupRecords.MarkAutoDeleted(BackupWorker.activeSerial, backupFile.filePath);

                    if (!retValue)
                    {
                        break;
                    }
                }
            }

            return retValue;
        }
        #endregion
    }
}
