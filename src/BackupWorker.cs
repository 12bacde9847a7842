/*
 * Runs as a hosted background service that reads database and registration settings from files one
 * directory above the program folder, checks the license, and then starts a backup each day at a
 * time read from the database. StartAsync starts the startup sequence in servisRun on a separate,
 * unawaited task. ExecuteAsync waits five seconds, starts a named-pipe listener, and then loops:
 * it reads the backup time, sleeps until that minute, and calls ProcessZamanKontrolu. A pipe
 * message makes RestartSchedule cancel the current sleep so that the time is read again. Most
 * settings live in public static fields shared with other classes, and most startup failures are
 * logged and end the process with Environment.Exit(0).
 */
using System.Data;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text.RegularExpressions;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Path = System.IO.Path;
using Directory = System.IO.Directory;
using Timer = System.Timers.Timer;
using System.Timers;

namespace BackupService
{
    /// <summary>
    /// Keeps per-instance scheduling state (_isForceWait, the schedule cancellation source and its
    /// lock). Connection, license and backup values sit in public static fields that servisRun
    /// fills and that other classes read.
    /// </summary>
    public class BackupWorker : BackgroundService
    {
        #region Fields
        private readonly IConfiguration _configuration;
        private string _lastResetTime;
        private string _lastCheckHour;
        private int yedeklemeSaniyesi;
        /// <summary>
        /// Set when a backup starts in the matching minute, so that ProcessZamanKontrolu cannot
        /// start a second backup in the same minute.
        /// </summary>
        private bool _isForceWait;

        /// <summary>
        /// Prefix for the error codes written to the log and to the error reporter, for example the
        /// "001" and "002" suffixes in servisRun.
        /// </summary>
        private string FirmaSembol = "TALSAZO-";
        private ErrorReporter _errorReporter = new ErrorReporter();
        /// <summary>
        /// Replaced by RestartSchedule each time it is cancelled. ExecuteAsync links each wait to
        /// whichever instance is current at that moment.
        /// </summary>
        private CancellationTokenSource _scheduleCancellation = new CancellationTokenSource();
        /// <summary>
        /// Guards both the replacement of _scheduleCancellation on the pipe task and the read of it
        /// in the ExecuteAsync loop.
        /// </summary>
        private readonly object _scheduleLock = new object();
        /// <summary>
        /// Daily license re-check timer. servisRun creates it on the local-schedule path, or on the
        /// remote path only when the API confirmed the license.
        /// </summary>
        private static Timer ucretsizVersiyonManuelTimer;
        /// <summary>
        /// Set to the first character of the base directory, for example "D" for D:\App\, and used
        /// to build the backup folder path.
        /// </summary>
        public static string driveLetter = "";
        public static string dbDataSource = "";
        public static string dbUserId = "";
        public static string dbPassword = "";
        /// <summary>
        /// Holds a time-of-day text filled by generateBackupTime. It is read twice: TimeSpan.Parse
        /// uses it to compute the wait, and ProcessZamanKontrolu compares it as text with
        /// DateTime.Now.ToString("HH:mm").
        /// </summary>
        public static string backupTime = "";
        /// <summary>
        /// True when LoadCompanies returned a count above zero at startup. ProcessZamanKontrolu
        /// does nothing while it is false.
        /// </summary>
        public static bool hasCompanies = false;
        /// <summary>
        /// Replaced by the serial found in the registration file. It feeds backupSerialNumber and
        /// backupRemotePath.
        /// </summary>
        public static string activeSerial = "12345678";
        public static string spareText = "";
        /// <summary>
        /// Starts at 1. It becomes 50 on the remote-license path and 5 for the free version, and
        /// the free-version value is applied last.
        /// </summary>
        public static int maxBackupCount = 1;
        /// <summary>
        /// validFrom and validUntil form the window checked in step 4 of servisRun on the
        /// local-schedule path. The free version overwrites the window to run from now to seven
        /// days from now.
        /// </summary>
        public static DateTime validFrom;
        public static DateTime validUntil;
        public static bool hasBackupEntitlement = false;
        private DataTable backupFolderDataTable;
        public static bool allowMultipleInstances = false;
        public static string lastBackupSizeKB = "";
        public static string backupSerialNumber = "";
        public static string testFilePath = @"C:\Users\..\Desktop\FtpTestDosyasi.png";
        /// <summary>
        /// The three FTP values are replaced by the result of StringCipher.Encode once in
        /// servisRun, after the single-instance check. Code that reads them before that point sees
        /// the stored form.
        /// </summary>
        public static string ftpHost = "zggiy0fsnrrvu0fsn0wv";
        public static string ftpUser = "zggiyodmoB|ieg{2dqptptw2dqp2ut";
        public static string ftpPassword = "iq}rfy0\\jjymn/ksgvh<";
        public static string backupFolderName = "/Yedekler/";
        /// <summary>
        /// Built at the end of servisRun as backupFolderName + activeSerial + "/". For example,
        /// "/Yedekler/" with serial 12345678 gives "/Yedekler/12345678/".
        /// </summary>
        public static string backupRemotePath;
        /// <summary>
        /// backupPeriodStart and backupPeriodEnd are copied from BackupScheduler.GetFirstBackupDate
        /// and GetLastBackupDate during startup.
        /// </summary>
        public static DateTime backupPeriodStart;
        public static DateTime backupPeriodEnd;
        public static bool reserveFlag = false;
        public static Dictionary<string, string> companyCache = new Dictionary<string, string>();
        /// <summary>
        /// Set to true only when no companies were found at startup, just before the immediate
        /// backup run.
        /// </summary>
        public static bool backupLatestOnly = false;
        public static bool isFreeVersion = false;
        public static bool licenseVerified = false;
        /// <summary>
        /// Taken from the registration file. It is sent as the "customerGuid" field in the JSON
        /// body of the license request.
        /// </summary>
        public static string customerGuid = "";
        public static string registeredSerial = "";
        /// <summary>
        /// True when both Form.ini and Standart.ini exist next to the program folder.
        /// LicenseChecker.GetLicenseStatus is then used for the daily check instead of the remote
        /// API.
        /// </summary>
        public static bool usesLocalSchedule = false;
        /// <summary>
        /// Counts failed checks across timer ticks. Once the count reaches 5, the handler ends the
        /// process.
        /// </summary>
        public static int licenseFailureCount = 0;

        #endregion

        /// <summary>
        /// Timer handler that fires every 24 hours. With a remote-verified license it queries the
        /// API again: a failure with any other message switches to the free version, and the
        /// inactive-account message increments licenseFailureCount, exiting at 5. On the
        /// local-schedule path a status of "False" or "Error" increments the same counter. The
        /// handler blocks its timer thread on .Result until the response arrives.
        /// </summary>
        private static void ucretsizVersiyonManuelTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (licenseVerified)
            {
                ApiClient api = new ApiClient();
                string xxxurixxx = "Ccvmd\"\\6:vfK:{gG6jfKlvg\\OnfnqVg7WGgXi3S4WyXo9?";
                // The third argument is the key string after StringCipher.Encode. The JSON body is
                // built by plain concatenation, so customerGuid is inserted as-is.
                Task<string> responseQuery = api.SendGetRequestWithBodyAsync("http://api.erpvendor.example/customer/GetModulesAndUsers", "{\"customerGuid\":\"" + customerGuid + "\"}", StringCipher.Encode(xxxurixxx));
                Tuple<string, bool> queryData = ApiClient.ParseControlResponse(responseQuery.Result);
                // Three cases. Item2 false with any other message switches to the free version.
                // Item2 true is a success. The exact inactive-account message goes to the counter
                // below.
                if (!queryData.Item2 && queryData.Item1 != "#000 Aktif olmayan müşteri\u00A0hesabı!")
                {
                    isFreeVersion = true;
                }
                else
                {
                    if (queryData.Item1 == "#000 Aktif olmayan müşteri\u00A0hesabı!")
                    {
                        licenseFailureCount++;
                        Serilog.Log.Warning("Lisans bilgisi alınamadı. Uyarı! Counter: " + licenseFailureCount.ToString() + " " + DateTime.Now.ToString());
                        // For example, the fifth inactive-account reply counted by this handler
                        // logs two warnings and exits. Earlier replies only log the counter.
                        if (licenseFailureCount >= 5)
                        {
                            isFreeVersion = true;
                            Serilog.Log.Warning("Lisans bilgisi 5 defa üst üste alınamadı. Program ücretsiz versiyona geçiyor... " + DateTime.Now.ToString());
                            Serilog.Log.Warning("Yedex lisansınız sona ermiştir. Lütfen destek ekibi ile iletişime geçiniz.\n\nProgram sonlandırılıyor...");
                            Environment.Exit(0);
                        }
                    }
                    // Also set after an inactive-account reply below the threshold, so the next
                    // tick queries the API again.
                    licenseVerified = true;
                }
            }
            else if (usesLocalSchedule)
            {
                // GetLicenseStatus may be called twice per tick. Only the exact texts "False" and
                // "Error" count as failures; any other returned text passes.
                if (LicenseChecker.GetLicenseStatus() == "False" || LicenseChecker.GetLicenseStatus() == "Error")
                {
                    licenseFailureCount++;
                    Serilog.Log.Warning("Lisans bilgisi alınamadı. Uyarı! Counter: " + licenseFailureCount.ToString() + " " + DateTime.Now.ToString());
                    if (licenseFailureCount >= 5)
                    {
                        Serilog.Log.Warning("Lisans bilgisi 5 defa üst üste alınamadı... " + DateTime.Now.ToString());
                        Serilog.Log.Warning("Yedex lisansınız sona ermiştir.\n\nProgram sonlandırılıyor...");
                        Environment.Exit(0);
                    }
                }
            }
            Console.WriteLine($"İşlem çalıştı: {DateTime.Now}");
        }

        #region Constructor
        public BackupWorker(IConfiguration configuration)
        {
            _configuration = configuration;
        }
        #endregion
        #region BackgroundService Methods

        /// <summary>
        /// Reads the interval setting with a default of 30 and registers process-wide exception
        /// logging. It then starts servisBaslat on the thread pool without awaiting it, so the host
        /// does not wait for the startup checks or the login dialog. base.StartAsync then starts
        /// ExecuteAsync.
        /// </summary>
        public override Task StartAsync(CancellationToken cancellationToken)
        {
            yedeklemeSaniyesi = _configuration.GetValue<int>("YedeklemeAyarlari:SaniyeAraligi", 30);
            // Logs only. The handler cannot stop the process from terminating after an unhandled
            // exception.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                Exception ex = (Exception)e.ExceptionObject;
                Serilog.Log.Fatal(ex, "Uygulamada YAKALANAMAYAN KRİTİK HATA oluştu!");
            };
            TaskScheduler.UnobservedTaskException += (sender, e) =>
            {
                Serilog.Log.Error(e.Exception, "Arka planda çalışan bir Task içinde hata meydana geldi!");
                // Marks the exception as observed after logging it, so the runtime does not raise
                // it again.
                e.SetObserved();
            };
            // Not awaited. The startup sequence and ExecuteAsync run at the same time, and
            // ExecuteAsync only has its five-second initial delay ahead of the loop.
            _ = Task.Run(() => servisBaslat());
            return base.StartAsync(cancellationToken);
        }
        #endregion
        #region Protected Methods
        /// <summary>
        /// Main scheduling loop. Each pass reads the backup time from the database, waits until one
        /// second into that minute, and then runs ProcessZamanKontrolu synchronously. The next wait
        /// is therefore computed only after a backup returns. A cancelled wait, either from
        /// RestartSchedule or from a service stop, restarts the pass; any other error pauses the
        /// loop for 30 seconds.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // If the service stops during this delay, the cancellation ends ExecuteAsync before
            // the pipe listener starts.
            await Task.Delay(5000, stoppingToken);
            // The pipe listener runs on its own task with the same stopping token. It is the only
            // caller of RestartSchedule in this class.
            _ = Task.Run(() => IstekDinlemeSureci(stoppingToken));

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // The time is read from the database on every pass, so a changed value takes
                    // effect once RestartSchedule cancels the current wait.
                    generateBackupTime();
                    // "17:00" parses to 17 hours. Text that TimeSpan.Parse rejects throws, which
                    // lands in the general catch and causes a 30-second retry.
                    TimeSpan backupTimeSpan = TimeSpan.Parse(backupTime);
                    DateTime suAn = DateTime.Now;
                    DateTime sonrakiYedekleme = suAn.Date.Add(backupTimeSpan);
                    // Example: at 18:30 with a backup time of 17:00, today's 17:00 has passed, so
                    // the target becomes tomorrow's 17:00 and the wait is 22h30m. If the current
                    // time equals the target exactly, the target stays today and the wait is zero.
                    if (suAn > sonrakiYedekleme)
                    {
                        sonrakiYedekleme = sonrakiYedekleme.AddDays(1);
                    }
                    TimeSpan dinamikBekleme = sonrakiYedekleme - suAn;
                    // Every wait ends in a later minute than the last backup, and ProcessZamanKontrolu
                    // is only called inside the backup minute, so its once-per-minute flag is
                    // cleared here; otherwise it would stay set after the first scheduled backup.
                    _isForceWait = false;

                    // The delay ends when the service stops or when RestartSchedule cancels
                    // _scheduleCancellation. A fresh linked source is built on every pass, because
                    // RestartSchedule replaces the source it links to. RestartSchedule runs on the
                    // pipe task, so the source is read under the same lock it is replaced under.
                    CancellationTokenSource linkedSource;
                    lock (_scheduleLock)
                    {
                        linkedSource = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, _scheduleCancellation.Token);
                    }
                    using (linkedSource)
                    {
                        Serilog.Log.Information($"Bir sonraki yedekleme {sonrakiYedekleme} tarihinde gerçekleşecek. Şu anki saat: {suAn}. Bekleme süresi: {dinamikBekleme}.");
                        // Task.Delay may end a few milliseconds early, which would compare the
                        // minute before backupTime and then move the target to tomorrow. Ending one
                        // second into the minute of backupTime keeps the "HH:mm" comparison inside
                        // matching.
                        await Task.Delay(dinamikBekleme + TimeSpan.FromSeconds(1), linkedSource.Token);
                        // Runs on this loop's task, so a long backup delays the next time
                        // calculation until it returns.
                        ProcessZamanKontrolu();
                    }
                }
                catch (TaskCanceledException)
                {
                    // Both a schedule restart and a service stop land here. On a stop, the while
                    // condition ends the loop.
                    Serilog.Log.Information("Zamanlama ayarı değişti, süre yeniden hesaplanıyor...");
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Döngü sırasında hata oluştu. : " + ex.Message);
                    // A stop request during this pause throws from inside the catch block, which
                    // ends ExecuteAsync.
                    await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
                }
            }
        }
        #endregion
        #region Initialize
        /// <summary>
        /// Startup sequence in a fixed order: interactive-run check, backup folder, connection
        /// file, registration file, license, network, login dialog, entitlement, single-instance
        /// check, FTP values, interrupted backup, company count, catch-up backup and folder table.
        /// Later steps rely on the static fields filled by earlier ones. Most failures log and end
        /// the process.
        /// </summary>
        private void servisRun()
        {
            // Servis doğrudan açılamaz
            if (Environment.UserInteractive && OperatingSystem.IsWindows())
            {
                // Reached when the program is started interactively on Windows rather than as a
                // service. It logs, waits three seconds so the message can be seen, and exits.
                Serilog.Log.Warning("Bu uygulama doğrudan çalıştırılamaz. Lütfen servis olarak kurun.");
                Thread.Sleep(3000);
                Environment.Exit(0);
                return;
            }

            string baseDir = System.AppDomain.CurrentDomain.BaseDirectory;
            DatabaseBackup databaseBackup;
            int firmaSayisi;

            try
            {
                // A base directory starting with a backslash is a UNC path, for example
                // \\host\share\app\, and the program exits.
                if (baseDir.StartsWith(@"\"))
                {
                    Serilog.Log.Error("Program sadece ana makine üzerinde çalıştırılabilir. Program ana makine dışında çalıştırdı.. " + DateTime.Now.ToString());
                    Environment.Exit(0);
                }
                else
                {
                    // The backup folder is created on the same drive as the program. For example,
                    // a base directory of D:\App\ gives D:\ElmenexERPYedek.
                    driveLetter = baseDir[0].ToString();
                }
                // Creates the backup folder on the program's drive if it is missing.
                if (!Directory.Exists(driveLetter + @":\ElmenexERPYedek"))
                {
                    Directory.CreateDirectory(driveLetter + @":\ElmenexERPYedek");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Program çalıştırılırken bir hata oluştu. " + DateTime.Now.ToString());
                // Reports the failure together with the serial, which is still empty at this
                // point, and the code suffix "001".
                _errorReporter.insertBackupLog(registeredSerial, "-", "Program çalıştırılırken bir hata oluştu. Hata mesajı: " + ex.Message + " #" + FirmaSembol + "001");
                Environment.Exit(0);
            }

            try
            {
                bool server_okundu_mu = false;
                bool kullanici_okundu_mu = false;
                bool sifre_okundu_mu = false;

                string baseDirForOpen = AppDomain.CurrentDomain.BaseDirectory;
                // The connection file sits one directory above the program folder. Only its first
                // line is used.
                baseDirForOpen = Path.Combine(baseDirForOpen, "..", "Elmenex.txt");
                if (File.Exists(baseDirForOpen))
                {
                    string[] lines = File.ReadAllLines(baseDirForOpen);
                    string connectionString = "";
                    // A first line containing "Provider" is used as the connection string as it
                    // is. Otherwise the line is passed through StringCipher.Encode first. The
                    // result is split on ';' into key=value segments.
                    if (lines[0].Contains("Provider"))
                    {
                        connectionString = lines[0];
                    }
                    else
                    {
                        connectionString = StringCipher.Encode(lines[0]);
                    }
                    string[] connectionStringList = connectionString.Split(';');

                    // With no Password= segment, only the Data Source is required, and
                    // DatabaseConnector is switched to Windows authentication.
                    bool hasPassword = connectionStringList.Any(x => x.StartsWith("Password=", StringComparison.OrdinalIgnoreCase));
                    if (!hasPassword)
                    {
                        DatabaseConnector.useWindowsAuthentication = true;
                        for (int i = 0; i < connectionStringList.Length; i++)
                        {
                            // A segment that contains "Data Source=" but does not start with it,
                            // for example " Data Source=SRV" with a leading space, ends the
                            // program. "Data Source=SRV\SQL" gives dbDataSource "SRV\SQL".
                            if (connectionStringList[i].IndexOf("Data Source=") != -1)
                            {
                                if (connectionStringList[i].Substring(0, 12) == "Data Source=")
                                {
                                    dbDataSource = connectionStringList[i].Substring(12, connectionStringList[i].Length - 12);
                                    server_okundu_mu = true;
                                }
                                else
                                {
                                    Serilog.Log.Logger.Error("connectionString içeriği hatalı! Kontrol edip tekrar deneyin! " + DateTime.Now.ToString());
                                    Environment.Exit(0);
                                    return;
                                }
                            }
                        }
                    }
                    else
                    {
                        // With a password present, all three keys must be found. Matching is
                        // case-sensitive and requires the key at the start of the segment. The
                        // continue statements stop one segment from being checked against the
                        // later keys. For example, "User ID=sa" gives dbUserId "sa".
                        for (int i = 0; i < connectionStringList.Length; i++)
                        {
                            if (connectionStringList[i].IndexOf("User ID=") != -1)
                            {
                                if (connectionStringList[i].Substring(0, 8) == "User ID=")
                                {
                                    dbUserId = connectionStringList[i].Substring(8, connectionStringList[i].Length - 8);
                                    kullanici_okundu_mu = true;
                                    continue;
                                }
                                else
                                {
                                    Serilog.Log.Logger.Error("elmenex.txt içeriği hatalı! Kontrol edip tekrar deneyin! " + DateTime.Now.ToString());
                                    Environment.Exit(0);
                                    return;
                                }
                            }
                            if (connectionStringList[i].IndexOf("Password=") != -1)
                            {
                                if (connectionStringList[i].Substring(0, 9) == "Password=")
                                {
                                    dbPassword = connectionStringList[i].Substring(9, connectionStringList[i].Length - 9);
                                    sifre_okundu_mu = true;
                                    continue;
                                }
                                else
                                {
                                    Serilog.Log.Logger.Error("elmenex.txt içeriği hatalı! Kontrol edip tekrar deneyin!! " + DateTime.Now.ToString());
                                    Environment.Exit(0);
                                    return;
                                }
                            }
                            if (connectionStringList[i].IndexOf("Data Source=") != -1)
                            {
                                if (connectionStringList[i].Substring(0, 12) == "Data Source=")
                                {
                                    dbDataSource = connectionStringList[i].Substring(12, connectionStringList[i].Length - 12);
                                    server_okundu_mu = true;
                                }
                                else
                                {
                                    Serilog.Log.Logger.Error("elmenex.txt içeriği hatalı! Kontrol edip tekrar deneyin!!! " + DateTime.Now.ToString());
                                    Environment.Exit(0);
                                    return;
                                }
                            }
                        }
                        // Exits if any of Data Source, User ID or Password was not found among the
                        // segments.
                        if (!server_okundu_mu || !kullanici_okundu_mu || !sifre_okundu_mu)
                        {
                            Serilog.Log.Logger.Error("elmenex.txt içeriği hatalı! Kontrol edip tekrar deneyin!. " + DateTime.Now.ToString());
                            Environment.Exit(0);
                            return;
                        }
                    }
                }
                else
                {
                    Serilog.Log.Logger.Error("Veritabanı bilgilerinin olduğu dosya bulunamadı. Program kapatılıyor. (Eksik Dosya: elmenex.txt) " + DateTime.Now.ToString());
                    Environment.Exit(0);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Writes the message with code "PRC-001" through ErrorLogger before logging and
                // exiting.
                ErrorLogger.insertBackupErrorLog(ex.Message + " --> PRC-001");
                Serilog.Log.Logger.Error(ex, "Veritabanı bilgilerinin olduğu dosya okunurken bir hata oluştu. " + DateTime.Now.ToString());
                Environment.Exit(0);
                return;
            }

            try
            {
                string baseDirForOpen = AppContext.BaseDirectory;
                // Both values are cleared before parsing, so a failed parse leaves them empty and
                // the serial check below catches it.
                registeredSerial = "";
                customerGuid = "";
                baseDirForOpen = Path.Combine(baseDirForOpen, "..", "Verimreg.ini");
                if (File.Exists(baseDirForOpen))
                {
                    string dosyaIcerik = File.ReadAllText(baseDirForOpen);
                    string temizIcerik = Regex.Replace(dosyaIcerik, @"[\x00-\x1F]", string.Empty);

                    // Title.Caption'dan sonraki değeri bul (baştaki fazlalık karakterler dahil)
                    string pattern = @"Title\.Caption\$(?<value>[^\s]+)Visible";
                    // The control characters are removed first, so text split by binary bytes
                    // joins up. For example, "Title.Caption$ab12Visible" gives "ab12". Because the
                    // capture is greedy, it extends to the last "Visible" inside the same run of
                    // non-space characters.
                    Match match = Regex.Match(temizIcerik, pattern);

                    if (match.Success)
                    {
                        string value = match.Groups["value"].Value;
                        Console.WriteLine("Bulunan değer: " + value);
                        customerGuid = value;
                    }
                    else
                    {
                        Console.WriteLine("Değer bulunamadı.");
                        Console.WriteLine("Temizlenmiş içerik: " + temizIcerik);
                    }

                    // Tüm kontrol karakterlerini boşluk ile değiştir (parse kolaylığı için)
                    string debugIcerik = Regex.Replace(dosyaIcerik, @"[\x00-\x1F]+", " ");

                    // Title.Caption'dan sonraki ilk sayıyı yakala
                    string pattern2 = @"Title\.Caption\s+(?<serial>\d+)\s+Visible";
                    // Each run of control bytes becomes one space. For example, "Title.Caption"
                    // followed by two control bytes, then "12345", then one control byte, then
                    // "Visible" becomes "Title.Caption 12345 Visible", and the serial is "12345".
                    Match match2 = Regex.Match(debugIcerik, pattern2);

                    if (match2.Success)
                    {
                        string serialNumber = match2.Groups["serial"].Value;
                        Console.WriteLine("Bulunan Seri No: " + serialNumber);
                        // If the first pattern found nothing, the serial is used as both
                        // customerGuid and registeredSerial. activeSerial always follows the
                        // serial found here.
                        if (string.IsNullOrEmpty(customerGuid))
                        {
                            customerGuid = serialNumber;
                            registeredSerial = serialNumber;
                        }
                        else
                        {
                            registeredSerial = serialNumber;
                        }
                        activeSerial = registeredSerial;
                    }
                    else
                    {
                        Console.WriteLine("Seri No bulunamadı!");
                        Console.WriteLine("Temizlenmiş içerik (debug): " + debugIcerik);
                    }

                    // The program exits when no serial was found, even if customerGuid was found
                    // by the first pattern.
                    if (string.IsNullOrEmpty(registeredSerial))
                    {
                        Serilog.Log.Error("Müşteri numarası bulunamadı! Verimreg.ini dosyasını kontrol edin! " + DateTime.Now.ToString());
                        Environment.Exit(0);
                    }
                }
                else
                {
                    Serilog.Log.Error("Verimreg.ini dosyası bulunamadı. Program kapatılıyor. (Eksik Dosya: Verimreg.ini) " + DateTime.Now.ToString());
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Verimreg.ini dosyası okunurken bir hata oluştu. " + DateTime.Now.ToString());
                Environment.Exit(0);
            }

            try
            {
                string stdFile = Path.Combine(AppContext.BaseDirectory, "..", "Form.ini");
                string yeniLisansPath = Path.Combine(AppContext.BaseDirectory, "..", "Standart.ini");
                // With both files present, no remote call is made at startup. The daily timer
                // checks LicenseChecker.GetLicenseStatus instead.
                if (File.Exists(stdFile) && File.Exists(yeniLisansPath))
                {
                    usesLocalSchedule = true;
                    // 24 * 60 * 60 * 1000 = 86,400,000 ms, which fits in an int before conversion
                    // to double.
                    double interval = 24 * 60 * 60 * 1000; // 24 hours in milliseconds
                    ucretsizVersiyonManuelTimer = new Timer(interval);
                    ucretsizVersiyonManuelTimer.Elapsed += ucretsizVersiyonManuelTimer_Elapsed;
                    ucretsizVersiyonManuelTimer.AutoReset = true;
                    ucretsizVersiyonManuelTimer.Enabled = true;
                }
                else
                {
                    // Remote check at startup, blocking on .Result. Unlike the timer handler, the
                    // inactive-account message exits immediately here. Any other failure switches
                    // to the free version and creates no timer.
                    ApiClient api = new ApiClient();
                    string url = "http://api.erpvendor.example/customer/GetModulesAndUsers";
                    string data = "{\"customerGuid\":\"" + customerGuid + "\"}";
                    string xxxurixxx = "Ccvmd\"\\6:vfK:{gG6jfKlvg\\OnfnqVg7WGgXi3S4WyXo9?";
                    Task<string> responseQuery = api.SendGetRequestWithBodyAsync(url, data, StringCipher.Encode(xxxurixxx));
                    Tuple<string, bool> queryData = ApiClient.ParseControlResponse(responseQuery.Result);
                    if (!queryData.Item2 && queryData.Item1 != "#000 Aktif olmayan müşteri\u00A0hesabı!")
                    {
                        isFreeVersion = true;
                    }
                    else
                    {
                        if (queryData.Item1 == "#000 Aktif olmayan müşteri\u00A0hesabı!")
                        {
                            Serilog.Log.Warning("Yedex lisansınız sona ermiştir. Lütfen destek ekibi ile iletişime geçiniz.\n\nProgram sonlandırılıyor...");
                            Environment.Exit(0);
                        }
                        licenseVerified = true;
                    }
                    // Only a confirmed license gets the daily re-check. The free version is never
                    // checked again by the timer.
                    if (licenseVerified)
                    {
                        double interval = 24 * 60 * 60 * 1000; // 24 hours in milliseconds
                        ucretsizVersiyonManuelTimer = new Timer(interval);
                        ucretsizVersiyonManuelTimer.Elapsed += ucretsizVersiyonManuelTimer_Elapsed;
                        ucretsizVersiyonManuelTimer.AutoReset = true;
                        ucretsizVersiyonManuelTimer.Enabled = true;
                    }
                }

            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Lisans kontrolü sırasında bir hata oluştu. " + DateTime.Now.ToString());
                // Reported with code suffix "002" together with the serial read from the
                // registration file.
                _errorReporter.insertBackupLog(registeredSerial, "-", "Lisans kontrolü sırasında hata oluştu. Hata mesajı: " + ex.Message + " #" + FirmaSembol + "002");
                Environment.Exit(0);
            }


            Serilog.Log.Information("Servis Başlatılıyor...");
            //--------------------------------------------------------
            // 1. ADIM: INTERNET BAĞLANTISI KONTROL
            //--------------------------------------------------------
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Serilog.Log.Warning(FirmaSembol + "-001 İnternet bağlantısı mevcut değil programa giriş yapılamıyor. " + DateTime.Now.ToString());
                Environment.Exit(0);
            }
            //--------------------------------------------------------
            // 2. ADIM: GİRİŞ İŞLEMİ
            //--------------------------------------------------------
            // Kullanıcı giriş yapmadan ana program çalışmamalı
            try
            {
                // ShowDialog returns a bool. False ends the program here, and the static
                // IsLoginSuccessful is checked separately in step 3.
                LicenseChecker girisForm = new LicenseChecker(false);
                if (!girisForm.ShowDialog())
                {
                    Serilog.Log.Warning(FirmaSembol + "-002 Giriş işlemi yapılamadı. Program kapatılıyor! " + DateTime.Now.ToString());
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(FirmaSembol + "-002 Giriş formu açılırken hata oluştu. " + DateTime.Now.ToString() + " Hata: " + ex.Message);
                Environment.Exit(0);
            }

            //--------------------------------------------------------
            // 3. ADIM: GİRİŞ KONTROLÜ
            //--------------------------------------------------------
            if (!LicenseChecker.IsLoginSuccessful)
            {
                Serilog.Log.Warning(FirmaSembol + "-003 Giriş işlemi yapılamadı. Program kapatılıyor! " + DateTime.Now.ToString());
                Environment.Exit(0);
            }

            //--------------------------------------------------------
            // 4. ADIM: GİRİŞ BAŞARILI - YEDEKLEME HİZMETİNE SAHİP Mİ?
            //--------------------------------------------------------
            if (usesLocalSchedule)
            {
                if (!hasBackupEntitlement && !isFreeVersion)
                {
                    Serilog.Log.Warning(FirmaSembol + "-004 Yedekleme hizmetine sahip değilsiniz. Lütfen satış temsilcisi ile iletişime geçiniz. " + DateTime.Now.ToString());
                    Environment.Exit(0);
                }

                // Both ends of the window are inclusive. A time before validFrom or after
                // validUntil ends the program.
                if (!(validFrom <= DateTime.Now && validUntil >= DateTime.Now))
                {
                    Serilog.Log.Warning(FirmaSembol + "-005 Yedekleme hizmeti süreniz dolmuştur. Lütfen satış temsilcisi ile iletişime geçiniz. " + DateTime.Now.ToString());
                    Environment.Exit(0);
                }
            }
            else
            {
                maxBackupCount = 50;
            }
            // Applied after the branches above, so the free version always ends with 5 backups and
            // a window from now to now plus 7 days. For example, a start at 10:00 gives an end at
            // 10:00 seven days later.
            if (isFreeVersion)
            {
                maxBackupCount = 5;
                validFrom = DateTime.Now;
                validUntil = DateTime.Now.AddDays(7);
            }

            try
            {
                // The count includes this process, so any second process with the same name gives
                // a length above 1. The program exits in both branches; allowMultipleInstances
                // only decides whether a warning is logged.
                string currentProcessName = Process.GetCurrentProcess().ProcessName;
                Process[] processes = Process.GetProcessesByName(currentProcessName);

                if (processes.Length > 1)
                {
                    if (!allowMultipleInstances)
                    {
                        Serilog.Log.Warning(FirmaSembol + "-006 Program zaten çalışıyor. Lütfen simgelerinizi kontrol ediniz. " + DateTime.Now.ToString());
                        Environment.Exit(0);
                    }
                    else
                    {
                        Environment.Exit(0);
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(FirmaSembol + "-007 Program başlatılamıyor. Hata: " + ex.Message + " " + DateTime.Now.ToString());
                Environment.Exit(0);
            }
            // The FTP values are replaced here, after all the exit checks above, and before
            // anything below that may use them.
            ftpHost = StringCipher.Encode(ftpHost);
            ftpUser = StringCipher.Encode(ftpUser);
            ftpPassword = StringCipher.Encode(ftpPassword);

            try
            {
                BackupRecovery checker = new BackupRecovery();
                // An interrupted backup is resumed with BackupRunner(true) unless this is the free
                // version, which only logs a message.
                if (checker.CheckPendingBackup())
                {
                    if (isFreeVersion)
                    {
                        Serilog.Log.Information("Yarım kalan yedekleme işlemi tespit edildi! Yedex Ücretsiz versiyonda bu işleme devam edilememektedir. Versiyon yükseltme işlemi için satış temsilcisi ile iletişime geçebilirsiniz. " + DateTime.Now.ToString());
                    }
                    else
                    {
                        Serilog.Log.Information("Yarım kalan yedekleme işlemi tespit edildi! İşlem 3 saniye sonra otomatik olarak devam ettirilecek. " + DateTime.Now.ToString());
                        BackupRunner backupRunner = new BackupRunner(true);
                        if (backupRunner.FtpYedeklemeYapilsinmiKontrol())
                        {
                            Serilog.Log.Information("Yarım kalan yedekleme işlemi başarıyla tamamlandı! Otomatik yedekleme işlemi 5 saniye sonra başlayacaktır. " + DateTime.Now.ToString());
                        }
                        else
                        {
                            Serilog.Log.Warning("Yarım kalan yedekleme işlemi tamamlanamadı! " + DateTime.Now.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(FirmaSembol + "-008 Yarım kalan yedekleme işlemi kontrolü sırasında hata oluştu. Hata: " + ex.Message + " " + DateTime.Now.ToString());
                Environment.Exit(0);
            }

            databaseBackup = new DatabaseBackup();
            // The returned count decides hasCompanies. Zero or a negative value means false.
            firmaSayisi = databaseBackup.LoadCompanies();
            if (firmaSayisi <= 0)
            {
                hasCompanies = false;
            }
            else
            {
                hasCompanies = true;
            }

            try
            {
                // When IsLastBackupRecent returns false and there are companies, a catch-up backup
                // runs immediately, before the daily schedule takes over.
                bool sonYedekGuncel = BackupScheduler.IsLastBackupRecent();
                if (!sonYedekGuncel && firmaSayisi > 0)
                {
                    // The free version gets a longer message about the 21-day interval. The log
                    // entry includes whichever message applies.
                    string message = isFreeVersion ? "Son yedekleme işlemi 21 günden uzun süre önce yapılmış. Ücretsiz Versiyon yedek alma işlemi 5 saniye sonra otomatik olarak başlatılacak!\n\nVerileriniz için daha güncel yedek tutmak ve Versiyon yükseltme işlemi yapmak için satış temsilcisi ile iletişime geçebilirsiniz.." : "Son yedekleme işlemi 1 günden uzun süre önce yapılmış. Otomatik yedekleme işlemi 5 saniye sonra başlatılacak!";
                    Serilog.Log.Information("Son yedekleme işlemi uzun süre önce yapılmış. " + DateTime.Now.ToString() + " " + message);
                    BackupRunner backupRunner = new BackupRunner(false);
                    backupRunner.FtpYedeklemeYapilsinmiKontrol();
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(FirmaSembol + "-009 Yedekleme zamanı kontrolü sırasında hata oluştu. Hata: " + ex.Message + " " + DateTime.Now.ToString());
                Environment.Exit(0);
            }
            try
            {
                // With no companies, backupLatestOnly is set and a backup runs immediately.
                // Scheduled runs in ProcessZamanKontrolu depend on hasCompanies as set at startup.
                if (!hasCompanies)
                {
                    Serilog.Log.Information("Yedek alınacak firma bulunmamaktadır. Şu an otomatik olarak sadece en son açılan firmanın yedeği alınacaktır! " + DateTime.Now.ToString());
                    backupLatestOnly = true;
                    BackupRunner backupRunner = new BackupRunner(false);
                    backupRunner.FtpYedeklemeYapilsinmiKontrol();
                }

                int yedekDosyaSayisi = BackupFileLoader.LoadBackupFiles();
                DateTime hareketliBasTarih = BackupScheduler.GetFirstBackupDate();
                DateTime hareketliBitTarih = BackupScheduler.GetLastBackupDate();
                backupPeriodStart = hareketliBasTarih;
                backupPeriodEnd = hareketliBitTarih;
                // Six read-only columns describing backup entries. The table is kept in a private
                // field.
                backupFolderDataTable = new DataTable();
                backupFolderDataTable.Columns.Add("companyName", typeof(string)).ReadOnly = true;
                backupFolderDataTable.Columns.Add("size", typeof(string)).ReadOnly = true;
                backupFolderDataTable.Columns.Add("createdDate", typeof(DateTime)).ReadOnly = true;
                backupFolderDataTable.Columns.Add("name", typeof(string)).ReadOnly = true;
                backupFolderDataTable.Columns.Add("filePath", typeof(string)).ReadOnly = true;
                backupFolderDataTable.Columns.Add("isFolder", typeof(bool)).ReadOnly = true;
                // Example: "/Yedekler/" + "12345678" + "/" gives "/Yedekler/12345678/".
                backupRemotePath = backupFolderName + activeSerial + "/";
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(FirmaSembol + "-010 Yedeklenecek firma kontrolü sırasında hata oluştu. Hata: " + ex.Message + " " + DateTime.Now.ToString());
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Wraps servisRun so that an exception it does not catch itself is logged and ends the
        /// process, instead of being lost on the unawaited Task.Run.
        /// </summary>
        private void servisBaslat()
        {
            try
            {
                servisRun();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Servis başlatılırken hata oluştu.");
                Environment.Exit(0);
            }
        }
        #endregion

        /// <summary>
        /// Runs a backup only when companies exist and the current "HH:mm" equals backupTime.
        /// Example: with backupTime "17:00", a call at 17:00:01 matches and runs once, and a second
        /// call in that minute finds the flag set. The backup and the company reload both run
        /// synchronously on the caller's task.
        /// </summary>
        private void ProcessZamanKontrolu()
        {
            if (!hasCompanies)
            {
                return;
            }
            string time = DateTime.Now.ToString("HH:mm");
            if (backupTime == time)
            {
                // _isForceWait allows only one backup per matching minute. It is cleared on a call
                // outside that minute and before each wait in ExecuteAsync.
                if (!_isForceWait)
                {
                    // Offline: returns without setting _isForceWait. The loop then computes its
                    // next wait, which falls on the next day's time.
                    if (!NetworkInterface.GetIsNetworkAvailable())
                    {
                        Serilog.Log.Warning(FirmaSembol + "-008 İnternet bağlantısı mevcut değil işlem başlatılamıyor. " + DateTime.Now.ToString());
                        return;
                    }
                    _isForceWait = true;
                    // The serial for this run is copied before the backup starts.
                    backupSerialNumber = activeSerial;
                    BackupRunner backupRunner = new BackupRunner(false);
                    backupRunner.FtpYedeklemeYapilsinmiKontrol();
                    DatabaseBackup databaseBackup = new DatabaseBackup();
                    // The company list is reloaded after the backup, but the return value is not
                    // stored.
                    databaseBackup.LoadCompanies();
                    return;
                }
            }
            else
            {
                _isForceWait = false;
            }
        }

        /// <summary>
        /// Reads the backup time from the FTPUSER row with the highest Ftpuser_id. The free version
        /// always uses "17:00", and so do an empty or NULL BackupTime column and a missing row. A
        /// stored time must use two-digit hours and minutes, for example "09:00", because
        /// ProcessZamanKontrolu compares it as text with DateTime.Now.ToString("HH:mm").
        /// </summary>
        private void generateBackupTime()
        {
            // The connection always targets the VerimSQL database on the server read from
            // Elmenex.txt.
            using (SqlConnection sqlConnection = DatabaseConnector.GetVerimSQL())
            {
                sqlConnection.Open();
                string sqlQuery = @"SELECT TOP 1 * FROM FTPUSER ORDER BY Ftpuser_id DESC";
                using (SqlCommand command = new SqlCommand(sqlQuery, sqlConnection))
                {
                    SqlDataReader reader = command.ExecuteReader();
                    if (reader.Read())
                    {
                        if (isFreeVersion)
                        {
                            backupTime = "17:00";
                        }
                        else
                        {
                            // DBNull.ToString() returns an empty string, so a NULL column also
                            // falls back to "17:00".
                            if (!string.IsNullOrEmpty(reader["BackupTime"].ToString()))
                            {
                                backupTime = reader["BackupTime"].ToString();
                            }
                            else
                            {
                                backupTime = "17:00";
                            }
                        }

                    }
                    else
                    {
                        backupTime = "17:00";
                    }
                }

                sqlConnection.Close();
            }
        }
        /// <summary>
        /// Serves one pipe connection at a time until cancelled. Each pass creates a pipe, waits
        /// for a client, reads one line and disposes the pipe. Only the exact line "SAATI_GUNCELLE"
        /// restarts the schedule; any other text is ignored. Errors other than cancellation are
        /// logged and followed by a two-second pause.
        /// </summary>
        private async Task IstekDinlemeSureci(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Stays null off Windows, where the byte-mode constructor below is used
                    // instead.
                    PipeSecurity pipeSecurity = null;
                    if (OperatingSystem.IsWindows())
                    {
                        pipeSecurity = new PipeSecurity();
                        SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                        pipeSecurity.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
                    }
                    // Only one instance is allowed, in the In direction and in message mode, and
                    // it is readable and writable by everyone (WorldSid). A new pipe is created
                    // for each connection, because the using block disposes it after a single
                    // message. Pipe ACLs and message mode exist only on Windows; elsewhere a plain
                    // byte-mode pipe of the same name is opened.
                    using (NamedPipeServerStream pipeServer = OperatingSystem.IsWindows() ? NamedPipeServerStreamAcl.Create(
                        "ElmenexYedeklemeZamanlayiciKontrolcusu",
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Message,
                        PipeOptions.Asynchronous,
                        0,
                        0,
                        pipeSecurity)
                        : new NamedPipeServerStream("ElmenexYedeklemeZamanlayiciKontrolcusu", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        Serilog.Log.Information("Pipe dinleyicisi başlatıldı, WinForms'tan gelecek saat güncelleme bekleniyor...");
                        await pipeServer.WaitForConnectionAsync(cancellationToken);
                        using (StreamReader reader = new StreamReader(pipeServer))
                        {
                            // Only the first line is read. A client that closes without writing
                            // gives null, which does not match.
                            string message = await reader.ReadLineAsync();
                            if (message == "SAATI_GUNCELLE")
                            {
                                Serilog.Log.Information("WinForms'tan saat güncelleme sinyali geldi! Uyku iptal ediliyor...");
                                this.RestartSchedule();
                            }
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Pipe dinlenirken hata oluştu. : " + ex.Message);
                    await Task.Delay(2000, cancellationToken);
                }
            }
        }
        /// <summary>
        /// Cancels the current source, which fires the linked token that ExecuteAsync's delay is
        /// waiting on. It then disposes the source and stores a fresh one under the lock, so the
        /// next pass links to an uncancelled source. The method is public, so callers outside the
        /// pipe listener can also force the time to be read again.
        /// </summary>
        public void RestartSchedule()
        {
            lock (_scheduleLock)
            {
                _scheduleCancellation.Cancel();
                _scheduleCancellation.Dispose();
                _scheduleCancellation = new CancellationTokenSource();
            }
        }
    }
}
