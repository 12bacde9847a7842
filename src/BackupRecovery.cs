/*
 * Keeps the per-serial backup log in ELMENEXYEDEKLEMELOG. CreateBackupState inserts a row holding
 * a JSON payload. GetBackupLogsByCustomer reads back the newest rows with Bildirildi=0 and takes
 * filePath and fileSize out of that payload. UpdateInformServer sets Bildirildi=1 on one row by
 * its ID, and CheckPendingBackup counts the rows still at 0. Every query except the update is
 * scoped by BackupWorker.activeSerial, so the same serial must be active when a row is written and
 * when it is read back.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using Serilog;

namespace BackupService
{
    /// <summary>
    /// The backup log: each compressed backup is logged before its upload and marked reported once
    /// the upload is recorded, so an unreported log is an upload that did not finish.
    /// </summary>
    internal class BackupRecovery
    {
        static string EventID = "BRC-";

        /// <summary>
        /// Returns true once a row is inserted; any exception is logged under code 001 and gives
        /// false instead of propagating. The payload is stored untouched, but
        /// GetBackupLogsByCustomer later parses it as a JSON object, so a payload that is not one
        /// breaks that read at this row.
        /// </summary>
        public bool CreateBackupState(string payload, string companyID, string companyName)
        {
            try
            {
                using (SqlConnection conn = DatabaseConnector.GetVerimSQL())
                {
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "INSERT INTO ELMENEXYEDEKLEMELOG(MusteriNo, FirmaID, FirmaAdi, Icerik) VALUES(@MusteriNo, @FirmaID, @FirmaAdi, @Icerik)";
                    cmd.Parameters.AddWithValue("@MusteriNo", BackupWorker.activeSerial ?? "");
                    cmd.Parameters.AddWithValue("@FirmaID", companyID);
                    cmd.Parameters.AddWithValue("@FirmaAdi", companyName);
                    cmd.Parameters.AddWithValue("@Icerik", payload);
                    conn.Open();
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception er)
            {
                Log.Error(er, "Hata Kodu: " + EventID + "001 - Yedekleme kaydı oluşturulamadı. FirmaID: {companyID}, FirmaAdi: {companyName}, {Date}", companyID, companyName, DateTime.Now);
                return false;
            }
        }

        /// <summary>
        /// The newest count logs of the active serial not yet reported, newest first.
        /// </summary>
        public List<BackupLogRecord> GetBackupLogsByCustomer(int count)
        {
            List<BackupLogRecord> logs = new List<BackupLogRecord>();
            try
            {
                using (SqlConnection conn = DatabaseConnector.GetVerimSQL())
                {
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    // count goes to TOP (@Adet). A value of 0 returns no rows, and a negative
                    // value is rejected by SQL Server, which lands in the catch below and yields
                    // an empty list.
                    cmd.CommandText = "SELECT TOP (@Adet) YedeklemeLog_ID, FirmaID, FirmaAdi, Icerik FROM ELMENEXYEDEKLEMELOG WHERE MusteriNo=@MusteriNo AND Bildirildi=0 ORDER BY YedeklemeLog_ID DESC";
                    cmd.Parameters.AddWithValue("@Adet", count);
                    cmd.Parameters.AddWithValue("@MusteriNo", BackupWorker.activeSerial ?? "");
                    conn.Open();
                    SqlDataReader da = cmd.ExecuteReader();
                    while (da.Read())
                    {
                        // A row whose Icerik is not valid JSON throws here, and the outer catch
                        // then returns the logs gathered so far, so the older rows after it are
                        // not read. A payload without filePath or fileSize leaves that field null.
                        JObject payload = JObject.Parse(da["Icerik"].ToString());
                        BackupLogRecord log = new BackupLogRecord();
                        log.yedeklemeLog_ID = da["YedeklemeLog_ID"].ToString();
                        log.filePath = payload["filePath"]?.ToString();
                        log.fileSize = payload["fileSize"]?.ToString();
                        log.companyName = da["FirmaAdi"].ToString();
                        log.companyID = da["FirmaID"].ToString();
                        logs.Add(log);
                    }
                }
            }
            catch (Exception er)
            {
                // The error is logged and not rethrown, so to the caller a failure looks like
                // fewer pending logs or none.
                Log.Error(er, "Hata Kodu: " + EventID + "002 - Yedekleme kayıtları okunamadı. {Date}", DateTime.Now);
            }
            return logs;
        }

        /// <summary>
        /// Static, unlike the other members. Returns false both on error and when no row has that
        /// ID. Calling it again for an already reported row still matches the row and returns true.
        /// </summary>
        public static bool UpdateInformServer(string logId)
        {
            try
            {
                using (SqlConnection conn = DatabaseConnector.GetVerimSQL())
                {
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "UPDATE ELMENEXYEDEKLEMELOG SET Bildirildi=1 WHERE YedeklemeLog_ID=@YedeklemeLog_ID";
                    cmd.Parameters.AddWithValue("@YedeklemeLog_ID", logId);
                    conn.Open();
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            catch (Exception er)
            {
                Log.Error(er, "Hata Kodu: " + EventID + "003 - Yedekleme kaydı bildirildi olarak işaretlenemedi. YedeklemeLog_ID: {logId}, {Date}", logId, DateTime.Now);
                return false;
            }
        }

        /// <summary>
        /// True when the active serial has a log not yet reported. A database error propagates.
        /// </summary>
        public bool CheckPendingBackup()
        {
            using (SqlConnection conn = DatabaseConnector.GetVerimSQL())
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "SELECT COUNT(*) FROM ELMENEXYEDEKLEMELOG WHERE MusteriNo=@MusteriNo AND Bildirildi=0";
                cmd.Parameters.AddWithValue("@MusteriNo", BackupWorker.activeSerial ?? "");
                conn.Open();
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }
    }

    /// <summary>
    /// Path and size are both kept as strings, as found in the log's JSON payload, and each is null
    /// when its key is missing.
    /// </summary>
    public class BackupFileInfo
    {
        private string FilePath;
        private string FileSize;

        public string filePath
        {
            get { return FilePath; }
            set { FilePath = value; }
        }

        public string fileSize
        {
            get { return FileSize; }
            set { FileSize = value; }
        }
    }

    /// <summary>
    /// A backup log with the file path and size read back from its payload.
    /// </summary>
    public class BackupLogRecord : BackupFileInfo
    {
        private string YedeklemeLog_ID;
        /// <summary>
        /// Filled from the FirmaAdi and FirmaID columns of the log row, not from the payload.
        /// </summary>
        private string CompanyName;
        private string CompanyID;

        public string yedeklemeLog_ID
        {
            get { return YedeklemeLog_ID; }
            set { YedeklemeLog_ID = value; }
        }

        public string companyName
        {
            get { return CompanyName; }
            set { CompanyName = value; }
        }

        public string companyID
        {
            get { return CompanyID; }
            set { CompanyID = value; }
        }
    }
}
