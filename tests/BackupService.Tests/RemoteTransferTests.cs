/*
 * Calls the FTP helpers directly against the fixture's FTP server: storing a file into a remote
 * folder, checking for it and deleting it, and the static IsStored flag that StoreFile sets. The
 * constructor resets the environment and writes a small local file to upload.
 */
using Xunit;

namespace BackupService.Tests
{
    [Collection("Environment")]
    public class RemoteTransferTests
    {
        private readonly TestEnvironment env;
        private readonly string localFile;

        public RemoteTransferTests(TestEnvironment env)
        {
            this.env = env;
            env.Reset();
            localFile = Path.Combine(env.Folder, "aktarim.zip");
            File.WriteAllText(localFile, "içerik");
        }

        [Fact]
        public void StoreExistsAndDelete()
        {
            string user = BackupWorker.ftpUser, password = BackupWorker.ftpPassword;

            // /Yedekler/1 does not exist after Reset, so storing must create it. The file keeps
            // its local name.
            RemoteTransfer.StoreFile("127.0.0.1", "/Yedekler/1", localFile, user, password);

            Assert.True(RemoteTransfer.IsStored);
            Assert.Equal("içerik", File.ReadAllText(Path.Combine(env.FtpFolder, "Yedekler", "1", "aktarim.zip")));
            Assert.True(RemoteTransfer.FileExists("127.0.0.1", "/Yedekler/1/aktarim.zip", user, password));
            Assert.True(RemoteTransfer.DeleteFile("127.0.0.1", "/Yedekler/1/aktarim.zip", user, password));
            Assert.False(RemoteTransfer.FileExists("127.0.0.1", "/Yedekler/1/aktarim.zip", user, password));
            // Deleting a file that is already gone returns false rather than throwing.
            Assert.False(RemoteTransfer.DeleteFile("127.0.0.1", "/Yedekler/1/aktarim.zip", user, password));
        }

        [Fact]
        public void WrongPasswordLeavesIsStoredFalse()
        {
            // IsStored is static and keeps its value between calls, so setting it true first shows
            // that the failed store clears it.
            RemoteTransfer.IsStored = true;

            RemoteTransfer.StoreFile("127.0.0.1", "/Yedekler/1", localFile, BackupWorker.ftpUser, "yanlis");

            Assert.False(RemoteTransfer.IsStored);
            // A rejected login creates nothing on the server.
            Assert.False(Directory.Exists(Path.Combine(env.FtpFolder, "Yedekler")));
        }
    }
}
