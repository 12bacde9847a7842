using System.Globalization;
using Serilog;

namespace BackupService
{
    /// <summary>
    /// The login step of the service and the local licence file (Standart.ini in the program's
    /// parent folder).
    /// </summary>
    internal class LicenseChecker
    {
        static string EventID = "LSC-";

        public static bool IsLoginSuccessful = false;

        /// <summary>
        /// The service passes false: no window is shown.
        /// </summary>
        public LicenseChecker(bool showForm)
        {
        }

        /// <summary>
        /// Reads the Moduller, Baslangic, Bitis and YedekSayisi lines into BackupWorker. Returns
        /// "True" when the modules hold a backup marker and today lies between the dates (the last
        /// day counts), "False" when not, "Error" when the file is missing or unreadable.
        /// </summary>
        public static string GetLicenseStatus()
        {
            string path = System.IO.Path.Combine(AppContext.BaseDirectory, "..", "Standart.ini");
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    Log.Error("Hata Kodu: " + EventID + "001 - Lisans dosyası bulunamadı. (Eksik Dosya: Standart.ini) " + DateTime.Now.ToString());
                    return "Error";
                }

                string modules = "";
                DateTime validFrom = DateTime.MaxValue;
                DateTime validUntil = DateTime.MinValue;
                foreach (string line in System.IO.File.ReadAllLines(path))
                {
                    int index = line.IndexOf('=');
                    if (index < 0)
                    {
                        continue;
                    }
                    string key = line.Substring(0, index).Trim();
                    string value = line.Substring(index + 1).Trim();
                    switch (key)
                    {
                        case "Moduller":
                            modules = value;
                            break;
                        case "Baslangic":
                            validFrom = DateTime.ParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture);
                            break;
                        case "Bitis":
                            validUntil = DateTime.ParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture).AddDays(1).AddTicks(-1);
                            break;
                        case "YedekSayisi":
                            BackupWorker.maxBackupCount = int.Parse(value);
                            break;
                    }
                }

                BackupWorker.hasBackupEntitlement = modules.Contains("HizDBYedek") || modules.Contains("RemoteServer01");
                BackupWorker.validFrom = validFrom;
                BackupWorker.validUntil = validUntil;
                if (BackupWorker.hasBackupEntitlement && validFrom <= DateTime.Now && validUntil >= DateTime.Now)
                {
                    return "True";
                }
                return "False";
            }
            catch (Exception er)
            {
                Log.Error(er, "Hata Kodu: " + EventID + "002 - Lisans dosyası okunamadı. " + DateTime.Now.ToString());
                return "Error";
            }
        }

        /// <summary>
        /// In local mode the login succeeds when the licence file can be read; otherwise when the
        /// licence service has answered.
        /// </summary>
        public bool ShowDialog()
        {
            if (BackupWorker.usesLocalSchedule)
            {
                IsLoginSuccessful = GetLicenseStatus() != "Error";
            }
            else
            {
                IsLoginSuccessful = BackupWorker.licenseVerified || BackupWorker.isFreeVersion;
            }
            return IsLoginSuccessful;
        }
    }
}
