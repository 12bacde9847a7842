using Serilog;

namespace BackupService
{
    internal static class ErrorLogger
    {
        static string EventID = "ERL-";

        /// <summary>
        /// Writes the message to the console, the service's visible status line.
        /// </summary>
        public static void VisibleError(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Appends a time-stamped line to the error file beside the program; a failure to write is
        /// logged, not thrown.
        /// </summary>
        public static void insertBackupErrorLog(string message)
        {
            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "HataKayitlari.txt"),
                    DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch (Exception er)
            {
                Log.Error(er, "Hata Kodu: " + EventID + "001 - Hata kaydı dosyaya yazılamadı. " + DateTime.Now.ToString());
            }
        }
    }

    /// <summary>
    /// Records customer, file and message through ErrorLogger; called inside catch blocks, so it
    /// never throws.
    /// </summary>
    internal class ErrorReporter
    {
        public void insertBackupLog(string customerNo, string filePath, string message)
        {
            ErrorLogger.insertBackupErrorLog("MusteriNo: " + customerNo + " DosyaYolu: " + filePath + " Mesaj: " + message);
        }
    }
}
