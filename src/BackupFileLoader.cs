/*
 * Loads the rows of ELMENEXYEDEKLEME for BackupWorker.activeSerial whose ManuelSilindi and
 * OtomatikSilindi are both 'false'. It keeps one BackupFileEntry per row, holding the file path
 * and the company ID, in the static BackupFiles list. LoadBackupFiles empties and refills that
 * shared list on every call. Any reader of BackupFiles therefore sees the latest load, which is
 * empty or partial when that load failed.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using Serilog;

namespace BackupService
{
    internal class BackupFileLoader
    {
        /// <summary>
        /// Prefix of this class's error codes in the log; the catch below appends 001.
        /// </summary>
        private static string EventID = "CBC-";

        /// <summary>
        /// Static and shared: each LoadBackupFiles call replaces the contents of this list rather
        /// than returning a new one.
        /// </summary>
        public static List<BackupFileEntry> BackupFiles = new List<BackupFileEntry>();

        /// <summary>
        /// Returns the number of rows read; on error it returns the count reached so far, and
        /// BackupFiles holds those same rows.
        /// </summary>
        public static int LoadBackupFiles()
        {
            int returnValue = 0;
            using SqlConnection conn = DatabaseConnector.GetVerimSQL();
            using SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;

            cmd.CommandText = "SELECT * FROM ELMENEXYEDEKLEME WHERE MusteriNo=@MusteriNo AND ManuelSilindi='false' AND OtomatikSilindi='false'";
            // A null activeSerial is sent as an empty string, not as DBNull.
            cmd.Parameters.AddWithValue("@MusteriNo", BackupWorker.activeSerial ?? "");

            try
            {
                // The list is cleared inside the try, so if opening the connection fails the list
                // is left empty and 0 is returned.
                BackupFiles.Clear();
                cmd.Connection.Open();
                using SqlDataReader da = cmd.ExecuteReader();

                while (da.Read())
                {
                    // A missing, unreadable or empty FirmaID becomes "-1", which
                    // CountCompanyBackups treats as matching rows with a null FirmaID too.
                    string tmpVal = "-1";

                    try
                    {
                        tmpVal = da["FirmaID"].ToString();
                        if (tmpVal == "")
                        {
                            tmpVal = "-1";
                        }
                    }
                    catch (Exception) { tmpVal = "-1"; }

                    // Dosyaların listesi
                    BackupFileEntry newBackupItem = new BackupFileEntry();
                    // A DBNull DosyaYolu becomes an empty path rather than null, and no check is
                    // made here.
                    newBackupItem.filePath = da["DosyaYolu"].ToString();
                    newBackupItem.companyID = tmpVal;
                    BackupFiles.Add(newBackupItem);

                    returnValue++;
                }
                return returnValue;
            }
            catch (Exception er)
            {
                Log.Error(EventID + "001: " + er.Message + " " + DateTime.Now.ToString());
                return returnValue;
            }
        }
    }

    public class BackupFileEntry
    {
        private string CompanyID;
        private string FilePath;

        public string companyID
        {
            get { return CompanyID; }
            set { CompanyID = value; }
        }

        public string filePath
        {
            get { return FilePath; }
            set { FilePath = value; }
        }
    }
}
