using System.IO.Compression;
using Serilog;

namespace BackupService
{
    internal class FileCompressor
    {
        static string EventID = "FCC-";

        /// <summary>
        /// Compresses path + ".bak" into path + ".zip" holding that one file and returns the zip's
        /// full path; on failure it logs and returns "".
        /// </summary>
        public static string ZipBackup(string path, string customerNo, bool deleteSource)
        {
            try
            {
                string sourcePath = path + ".bak";
                string zipPath = path + ".zip";
                using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    archive.CreateEntryFromFile(sourcePath, System.IO.Path.GetFileName(sourcePath), CompressionLevel.Optimal);
                }
                if (deleteSource) System.IO.File.Delete(sourcePath);
                return System.IO.Path.GetFullPath(zipPath);
            }
            catch (Exception er)
            {
                Log.Error("Hata Kodu: " + EventID + "001 - Yedek dosyası sıkıştırılamadı. MusteriNo: " + customerNo + " Dosya: " + path + " Hata: " + er.Message + " " + DateTime.Now.ToString());
                return "";
            }
        }
    }
}
