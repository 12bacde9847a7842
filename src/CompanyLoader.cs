/*
 * Fills BackupWorker.companyCache with the distinct company ID and name pairs recorded for the
 * active customer's backups. Query and connection errors are passed on to the caller, while a
 * failure to add one pair is ignored and the loop moves on.
 */
using Microsoft.Data.SqlClient;
using System;

namespace BackupService
{
    internal class CompanyLoader
    {
        public CompanyLoader() { }

        public void LoadCompanyList()
        {
            try
            {
                using (SqlConnection conne = DatabaseConnector.GetVerimSQL())
                {
                    conne.Open();
                    // COALESCE turns a missing ID into 0 and a missing name into a fixed
                    // placeholder text, which the filter below tests for.
                    SqlCommand cmde = new SqlCommand
                    {
                        Connection = conne,
                        CommandText = "SELECT DISTINCT COALESCE(FirmaID, 0) AS FirmaID, COALESCE(FirmaAdi, 'Firma Adı Bulunamadı') AS FirmaAdi FROM ELMENEXYEDEKLEME WHERE MusteriNo=@MusteriNo"
                    };
                    cmde.Parameters.AddWithValue("@MusteriNo", BackupWorker.activeSerial ?? "");

                    SqlDataReader da = cmde.ExecuteReader();
                    while (da.Read())
                    {
                        string companyName = da["FirmaAdi"].ToString();
                        string companyID = da["FirmaID"].ToString();

                        try
                        {
                            // A pair with a real ID but the placeholder name is skipped, while the
                            // ID 0 pair is kept even with the placeholder. For example, (5, NULL)
                            // is dropped, and (NULL, NULL) is added under ID 0.
                            if (companyID == "0" || companyName != "Firma Adı Bulunamadı")
                            {
                                BackupWorker.companyCache.Add(companyID, companyName);
                            }
                        }
                        catch (Exception) { }
                    }
                    da.Close();
                    conne.Close();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
