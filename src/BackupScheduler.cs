/*
 * Reads backup timestamps for the active customer and decides whether a new backup is due.
 * GetLastBackupDate and GetFirstBackupDate take SonDegisiklikTarihi from the newest or oldest
 * active row by Yedekleme_ID. Both fall back to one hour ahead of now when there is no row or the
 * query fails. IsLastBackupRecent compares the newest date with the current time, so that fallback
 * gives a negative span and counts as recent.
 */
using Microsoft.Data.SqlClient;
using System;

namespace BackupService
{
    internal class BackupScheduler
    {
        /// <summary>
        /// Newest means highest Yedekleme_ID, not latest date, so a row whose timestamp was
        /// refreshed by an update does not move ahead of rows inserted after it.
        /// </summary>
        public static DateTime GetLastBackupDate()
        {
            using (SqlConnection conn = DatabaseConnector.GetVerimSQL())
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandText = "SELECT TOP 1 SonDegisiklikTarihi FROM ELMENEXYEDEKLEME WHERE ManuelSilindi='false' AND OtomatikSilindi='false' AND MusteriNo=@MusteriNo ORDER BY Yedekleme_ID DESC";
                    cmd.Parameters.AddWithValue("@MusteriNo", BackupWorker.activeSerial);

                    try
                    {
                        conn.Open();
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                return Convert.ToDateTime(dr[0]);
                            }
                            else
                            {
                                return DateTime.Now.AddHours(1);
                            }
                        }
                    }
                    catch (Exception er)
                    {
                        Serilog.Log.Error(er, EventID + "001 - Veritabanı sorgu hatası.");
                        return DateTime.Now.AddHours(1);
                    }
                }
            }
        }
        public static DateTime GetFirstBackupDate()
        {
            using SqlConnection conn = DatabaseConnector.GetVerimSQL();
            using SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandText = "SELECT TOP 1 SonDegisiklikTarihi FROM ELMENEXYEDEKLEME WHERE ManuelSilindi='false' AND OtomatikSilindi='false' AND MusteriNo=@MusteriNo ORDER BY Yedekleme_ID ASC";
            cmd.Parameters.AddWithValue("@MusteriNo", BackupWorker.activeSerial ?? "");
            try
            {
                cmd.Connection.Open();
                using SqlDataReader dr = cmd.ExecuteReader();

                if (dr.Read())
                {
                    return Convert.ToDateTime(dr[0]);
                }
                else
                {
                    return DateTime.Now.AddHours(1);
                }
            }
            catch (Exception er)
            {
                Serilog.Log.Error(er, EventID + "002 - " + er.Message + " " + DateTime.Now.ToString());
                return DateTime.Now.AddHours(1);
            }

        }

        /// <summary>
        /// Returns false when a backup is due. Whole days are taken by truncating toward zero. A
        /// gap of 0.9 days gives 0 and counts as recent in every version. A gap of 1.5 days gives
        /// 1, which is due for the paid version but still recent for the free one. The free version
        /// is due only from 21 whole days, so 20.9 days still counts as recent.
        /// </summary>
        public static bool IsLastBackupRecent()
        {
            bool result;
            DateTime backupDate = BackupScheduler.GetLastBackupDate();
            TimeSpan timeSpan = DateTime.Now - backupDate;
            Serilog.Log.Information($"Son yedekleme zamanı: {backupDate}, Şu anki zaman: {DateTime.Now}, Geçen süre: {timeSpan.TotalDays} gün");

            if ((int)timeSpan.TotalDays > 0)
            {
                if (BackupWorker.isFreeVersion)
                {
                    if ((int)timeSpan.TotalDays > 20)
                    {
                        result = false;
                    }
                    else
                    {
                        result = true;
                    }
                }
                else
                {
                    result = false;
                }
            }
            else
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Prefix for the codes logged by the two date queries.
        /// </summary>
        private static string EventID = "BTC-";
    }
}
