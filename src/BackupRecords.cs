/*
 * Keeps the ELMENEXYEDEKLEME table in step with uploaded backup files for one customer.
 * SaveBackupRecord either refreshes the timestamp of a matching active row or inserts a new one.
 * MarkManuallyDeleted and MarkAutoDeleted flag rows as removed, and CountCompanyBackups counts the
 * rows a company still has active. A row counts as active only while both ManuelSilindi and
 * OtomatikSilindi are 'false', so either Mark method drops a row from every later lookup and
 * count. Each method opens its own connection, catches every exception, logs it through Serilog
 * with a numbered code built from EventID, and reports failure as false or 0 instead of throwing.
 */
using Microsoft.Data.SqlClient;
using System;
using Serilog;

namespace BackupService
{
    internal class BackupRecords
    {
        /// <summary>
        /// Prefix for the error codes logged here; each method appends its own three-digit suffix,
        /// so the insert/update failure is logged as UDC- followed by 001.
        /// </summary>
        static string EventID = "UDC-";

        /// <summary>
        /// Upserts one backup row. A match needs customer, path, company ID and company name all
        /// equal and the row still active. A row flagged by either delete method is never matched,
        /// so the same path then gets a fresh row. Returns true only when the update or insert
        /// affected at least one row.
        /// </summary>
        public static bool SaveBackupRecord
            (string customerNo, string filePath, string fileSize, string companyID, string companyName)
        {
            using SqlConnection conn = DatabaseConnector.GetVerimSQL();
            using SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            SqlDataReader datas;

            try
            {
                cmd.Parameters.Clear();
                cmd.CommandText = "SELECT * FROM ELMENEXYEDEKLEME WHERE MusteriNo=@MusteriNo AND DosyaYolu=@DosyaYolu AND ManuelSilindi='false' AND OtomatikSilindi='false' AND FirmaID = @FirmaID AND FirmaAdi = @FirmaAdi";
                cmd.Parameters.AddWithValue("@MusteriNo", customerNo);
                cmd.Parameters.AddWithValue("@DosyaYolu", filePath);
                cmd.Parameters.AddWithValue("@FirmaID", companyID);
                cmd.Parameters.AddWithValue("@FirmaAdi", companyName);

                cmd.Connection.Open();
                datas = cmd.ExecuteReader();

                // Only whether a matching row exists is used; no column is read from it.
                if (datas.Read())
                {
                    // Closing the connection here also ends the open reader, which has to happen
                    // before the same command and connection can run the update.
                    cmd.Connection.Close();

                    DateTime time = DateTime.Now;

                    // Güncelle
                    cmd.Parameters.Clear();
                    // The update only moves SonDegisiklikTarihi to the current local time; the
                    // stored size stays as it was, and every active row matching the four values
                    // gets the same timestamp.
                    cmd.CommandText = "SET DATEFORMAT DMY UPDATE ELMENEXYEDEKLEME SET SonDegisiklikTarihi=@SonDegisiklikTarihi WHERE MusteriNo=@MusteriNo AND DosyaYolu=@DosyaYolu AND ManuelSilindi='false' AND OtomatikSilindi='false' AND FirmaID = @FirmaID AND FirmaAdi = @FirmaAdi";
                    cmd.Parameters.AddWithValue("@SonDegisiklikTarihi", time);
                    cmd.Parameters.AddWithValue("@MusteriNo", customerNo);
                    cmd.Parameters.AddWithValue("@DosyaYolu", filePath);
                    cmd.Parameters.AddWithValue("@FirmaID", companyID);
                    cmd.Parameters.AddWithValue("@FirmaAdi", companyName);

                    cmd.Connection.Open();
                    int result = cmd.ExecuteNonQuery();

                    // An update that affects no rows is reported as false rather than falling
                    // through to an insert.
                    if (result > 0)
                    {
                        cmd.Connection.Close();
                        Console.WriteLine("Başarılı");
                        // Update başarılı
                        return true;
                    }
                    else
                    {
                        cmd.Connection.Close();
                        Console.WriteLine("Başarısız");
                        // Update başarısız
                        return false;
                    }
                }
                else
                {
                    cmd.Connection.Close();

                    // Ekle
                    cmd.Parameters.Clear();
                    // SonDegisiklikTarihi and the two delete flags are not supplied, so they take
                    // whatever the table defines for them.
                    cmd.CommandText = "INSERT INTO ELMENEXYEDEKLEME(MusteriNo, DosyaYolu, DosyaBoyutuKB, FirmaID, FirmaAdi) VALUES(@MusteriNo, @DosyaYolu, @DosyaBoyutuKB, @FirmaID, @FirmaAdi)";
                    cmd.Parameters.AddWithValue("@MusteriNo", customerNo);
                    cmd.Parameters.AddWithValue("@DosyaYolu", filePath);
                    // The size is stored as the string it was given, and only this insert branch
                    // writes it.
                    cmd.Parameters.AddWithValue("@DosyaBoyutuKB", fileSize);
                    cmd.Parameters.AddWithValue("@FirmaID", companyID);
                    cmd.Parameters.AddWithValue("@FirmaAdi", companyName);

                    cmd.Connection.Open();
                    int result = cmd.ExecuteNonQuery();

                    if (result > 0)
                    {
                        cmd.Connection.Close();
                        Console.WriteLine("Başarılı");
                        // Insert başarılı
                        return true;
                    }

                    cmd.Connection.Close();
                    Console.WriteLine("Başarısız");
                    // Insert başarısız
                    return false;
                }
            }
            catch (Exception er)
            {
                // The Serilog placeholders are bound in order to the five arguments and the
                // current time, so the argument order must match the placeholder order.
                Log.Error(er, "Hata Kodu: " + EventID + "001 - Yedekleme bilgisi veritabanına eklenirken bir hata oluştu. MusteriNo: {customerNo}, DosyaYolu: {filePath}, DosyaBoyutuKB: {fileSize}, FirmaID: {companyID}, FirmaAdi: {companyName}, {Date}", customerNo, filePath, fileSize, companyID, companyName, DateTime.Now);
                return false;
            }
        }

        /// <summary>
        /// Flags every row for this customer and path as manually deleted, whatever its company or
        /// current flags. A null argument becomes an empty string, which then matches only rows
        /// holding an empty value. Returns true when at least one row changed.
        /// </summary>
        public static bool MarkManuallyDeleted(string customerNo, string filePath)
        {
            try
            {
                using SqlConnection conn = DatabaseConnector.GetVerimSQL();
                using SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "UPDATE ELMENEXYEDEKLEME SET ManuelSilindi='true' WHERE MusteriNo=@MusteriNo AND DosyaYolu=@DosyaYolu";
                cmd.Parameters.AddWithValue("@MusteriNo", customerNo ?? "");
                cmd.Parameters.AddWithValue("@DosyaYolu", filePath ?? "");
                cmd.Connection.Open();
                int result = cmd.ExecuteNonQuery();

                if (result > 0)
                {
                    cmd.Connection.Close();
                    Console.WriteLine("Başarılı");
                    // Update başarılı
                    return true;
                }
                else
                {
                    cmd.Connection.Close();
                    Console.WriteLine("Başarısız");
                    // Update başarısız
                    return false;
                }
            }
            catch (Exception er)
            {
                Log.Error(er, "Hata Kodu: " + EventID + "002 - Manuel silme işlemi sırasında bir hata oluştu. MusteriNo: {customerNo}, DosyaYolu: {filePath}, {Date}", customerNo, filePath, DateTime.Now);
                return false;
            }
        }

        /// <summary>
        /// Same update as MarkManuallyDeleted, but it sets OtomatikSilindi.
        /// </summary>
        public static bool MarkAutoDeleted(string customerNo, string filePath)
        {
            // In the free version nothing is written and success is reported, so DeleteOldBackups
            // keeps going after deleting a file without flagging its row.
            if (BackupWorker.isFreeVersion)
            {
                return true;
            }

            try
            {
                using SqlConnection conn = DatabaseConnector.GetVerimSQL();
                using SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "UPDATE ELMENEXYEDEKLEME SET OtomatikSilindi='true' WHERE MusteriNo=@MusteriNo AND DosyaYolu=@DosyaYolu";
                cmd.Parameters.AddWithValue("@MusteriNo", customerNo ?? "");
                cmd.Parameters.AddWithValue("@DosyaYolu", filePath ?? "");
                cmd.Connection.Open();
                int result = cmd.ExecuteNonQuery();

                if (result > 0)
                {
                    cmd.Connection.Close();
                    Console.WriteLine("Başarılı");
                    // Update başarılı
                    return true;
                }
                else
                {
                    cmd.Connection.Close();
                    Console.WriteLine("Başarısız");
                    // Update başarısız
                    return false;
                }
            }
            catch (Exception er)
            {
                Log.Error(er, "Hata Kodu: " + EventID + "003 - Otomatik silme işlemi sırasında bir hata oluştu. MusteriNo: {customerNo}, DosyaYolu: {filePath}, {Date}", customerNo, filePath, DateTime.Now);
                return false;
            }
        }

        /// <summary>
        /// Returns 0 on error as well as on no rows, which DeleteOldBackups reads as "not more
        /// than one" and keeps the file.
        /// </summary>
        public static int CountCompanyBackups(string customerNo, string companyID)
        {
            try
            {
                bool ignoreRecords = false;

                // The value -1 widens the count to rows with no FirmaID too. For example, with two
                // active rows of FirmaID -1 and one with NULL, the first query returns 3, where
                // the plain query would return 2.
                if (companyID == "-1") { ignoreRecords = true; }

                using SqlConnection conn = DatabaseConnector.GetVerimSQL();
                using SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;

                if (ignoreRecords)
                {
                    cmd.CommandText = "SELECT COUNT(*) AS BackupCount FROM ELMENEXYEDEKLEME WHERE MusteriNo=@MusteriNo AND (FirmaID=@FirmaID OR FirmaID IS NULL) AND ManuelSilindi='false' AND OtomatikSilindi='false'";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@MusteriNo", customerNo);
                    cmd.Parameters.AddWithValue("@FirmaID", companyID);
                }
                else
                {
                    cmd.CommandText = "SELECT COUNT(*) AS BackupCount FROM ELMENEXYEDEKLEME WHERE MusteriNo=@MusteriNo AND FirmaID=@FirmaID AND ManuelSilindi='false' AND OtomatikSilindi='false'";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@MusteriNo", customerNo);
                    cmd.Parameters.AddWithValue("@FirmaID", companyID);
                }

                cmd.Connection.Open();
                using SqlDataReader da = cmd.ExecuteReader();

                if (da.HasRows)
                {
                    da.Read();

                    // The single aggregate row carries the count under the alias BackupCount.
                    int count = Convert.ToInt32(da["BackupCount"]);

                    cmd.Connection.Close();
                    Console.WriteLine("Başarılı");

                    return count;
                }
                else
                {
                    cmd.Connection.Close();
                    Console.WriteLine("Başarısız");
                    return 0;
                }
            }
            catch (Exception er)
            {
                Log.Error(er, "Hata Kodu: " + EventID + "004 - Müşterinin firma bazlı yedek sayısı alınırken bir hata oluştu. MusteriNo: {customerNo}, FirmaID: {companyID}, {Date}", customerNo, companyID, DateTime.Now);
                return 0;
            }
        }
    }
}
