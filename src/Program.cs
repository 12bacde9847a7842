using BackupService;
using Serilog;

// Every class logs through Serilog's static Log, so it is set before the host starts.
Log.Logger = new LoggerConfiguration()
    .WriteTo.Console()
    .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "logs", "yedekleme-.log"), rollingInterval: RollingInterval.Day)
    .CreateLogger();

IHost host = Host.CreateDefaultBuilder(args)
    .UseWindowsService()
    .ConfigureServices(services => services.AddHostedService<BackupWorker>())
    .Build();

host.Run();
