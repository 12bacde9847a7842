using FluentFTP;
using Serilog;

namespace BackupService
{
    /// <summary>
    /// Upload, existence check and removal of backup files on the FTP server. None of them throws:
    /// a failure is logged and gives false.
    /// </summary>
    internal class RemoteTransfer
    {
        static string EventID = "RTC-";

        /// <summary>
        /// The result of the most recent StoreFile call.
        /// </summary>
        public static bool IsStored = false;

        /// <summary>
        /// Uploads the file into remoteFolder under its own file name, creating missing folders.
        /// </summary>
        public static void StoreFile(string host, string remoteFolder, string localFile, string user, string password)
        {
            IsStored = false;
            try
            {
                using (FtpClient client = new FtpClient(host, user, password))
                {
                    client.Connect();
                    string remotePath = remoteFolder + "/" + System.IO.Path.GetFileName(localFile);
                    IsStored = client.UploadFile(localFile, remotePath, FtpRemoteExists.Overwrite, true) == FtpStatus.Success;
                }
            }
            catch (Exception er)
            {
                Log.Error("Hata Kodu: " + EventID + "001 - Dosya sunucuya aktarılamadı. Dosya: " + localFile + " Hata: " + er.Message + " " + DateTime.Now.ToString());
            }
        }

        public static bool FileExists(string host, string remotePath, string user, string password)
        {
            try
            {
                using (FtpClient client = new FtpClient(host, user, password))
                {
                    client.Connect();
                    return client.FileExists(remotePath);
                }
            }
            catch (Exception er)
            {
                Log.Error("Hata Kodu: " + EventID + "002 - Sunucudaki dosya kontrol edilemedi. Dosya: " + remotePath + " Hata: " + er.Message + " " + DateTime.Now.ToString());
                return false;
            }
        }

        public static bool DeleteFile(string host, string remotePath, string user, string password)
        {
            try
            {
                using (FtpClient client = new FtpClient(host, user, password))
                {
                    client.Connect();
                    client.DeleteFile(remotePath);
                    return true;
                }
            }
            catch (Exception er)
            {
                Log.Error("Hata Kodu: " + EventID + "003 - Sunucudaki dosya silinemedi. Dosya: " + remotePath + " Hata: " + er.Message + " " + DateTime.Now.ToString());
                return false;
            }
        }
    }
}
