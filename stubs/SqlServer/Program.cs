// SQL Server stand-in (see TdsServer.cs): replaces SQL Server for this project's statements only.
// Usage: SqlServerStandIn --data DIR [--port 1433] [--user sa] [--password PASS] [script.sql ...]
// The scripts run at start, in order, before the port is opened.
using SqlServerStandIn;

int port = 1433;
string data = "data", user = "sa", password = "";
List<string> scripts = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--data": data = args[++i]; break;
        case "--user": user = args[++i]; break;
        case "--password": password = args[++i]; break;
        default: scripts.Add(args[i]); break;
    }
}

Directory.CreateDirectory(data);
TdsServer server = new TdsServer(data, user, password);
foreach (string script in scripts)
{
    server.RunScript(File.ReadAllText(script));
    Console.WriteLine("Script run: " + script);
}
port = server.Start(port);
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", databases in " + Path.GetFullPath(data));
Thread.Sleep(Timeout.Infinite);
