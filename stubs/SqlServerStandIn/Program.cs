// Stand-in for Microsoft SQL Server: starts the TDS listener on the loopback address and port from appsettings.json
// (Listen, Port, Database = SQLite file, InitScript = T-SQL run once when the file is new); "--Key value" arguments override them.
using System.Net;
using System.Text;
using System.Text.Json;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var cfg = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var file = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (File.Exists(file))
                foreach (var p in JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateObject()) cfg[p.Name] = p.Value.ToString();
            for (int i = 0; i + 1 < args.Length; i += 2) cfg[args[i].TrimStart('-', '/')] = args[i + 1];

            string db = cfg.GetValueOrDefault("Database", "TService.db"), init = cfg.GetValueOrDefault("InitScript");
            if (!string.IsNullOrEmpty(init) && SqlEngine.EnsureDatabase(db, init)) Console.WriteLine($"created {db} from {init}");
            var server = new TdsServer(IPAddress.Parse(cfg.GetValueOrDefault("Listen", "127.0.0.1")), int.Parse(cfg.GetValueOrDefault("Port", "14330")), db);
            server.Start();
            Console.WriteLine($"SQL Server stand-in listening on {cfg.GetValueOrDefault("Listen", "127.0.0.1")}:{server.Port}, database {Path.GetFullPath(db)}");
            server.Run();
        }
    }
}
