using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: AssemblyTitle("SCADAOps")]
[assembly: AssemblyVersion("0.1.16.1")]

internal sealed class Manager : ServiceBase
{
    public sealed class Settings
    {
        public bool ServiceMode { get; set; }
        public bool Dedicated { get; set; }
        public int Port { get; set; }
        public int DatabasePort { get; set; }
    }

    private const string Service = "SCADAOps";
    private static readonly string App = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
    private static readonly string SiteDirectory = Path.Combine(App, "Site");
    private static readonly string State = Path.Combine(SiteDirectory, "state");
    private static readonly string Operator = Path.Combine(SiteDirectory, "operator");
    private static readonly string Config = Path.Combine(SiteDirectory, "settings.json");
    private static readonly string LogFile = Path.Combine(SiteDirectory, "setup.log");
    private static readonly string PgData = Path.Combine(SiteDirectory, "database");
    private static readonly string Password = Path.Combine(SiteDirectory, "database.password");
    private static readonly string Ready = Path.Combine(SiteDirectory, "ready");
    private static readonly string Halt = Path.Combine(SiteDirectory, "stop");
    private static readonly string Failed = Path.Combine(SiteDirectory, "failed");
    private static readonly string Lock = Path.Combine(SiteDirectory, "running.lock");
    private static readonly string Sc = Path.Combine(Environment.SystemDirectory, "sc.exe");
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    private static readonly object Logging = new object();
    private static readonly ManualResetEvent StopRequested = new ManualResetEvent(false);
    private static Thread worker;

    private static void Save(string path, string text) { File.WriteAllText(path, text, Utf8); }
    private static Settings Load() { return Json.Deserialize<Settings>(File.ReadAllText(Config, Utf8)); }
    private static string Pg(string name) { return Path.Combine(App, "pgsql", "bin", name + ".exe"); }

    private static string Quote(string value)
    {
        if (value.IndexOfAny(new char[] { '"', '\r', '\n', '\0' }) >= 0 || value.EndsWith("\\")) throw new ArgumentException("Invalid argument");
        return "\"" + value + "\"";
    }

    private static string Secret()
    {
        var bytes = new byte[32];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return BitConverter.ToString(bytes).Replace("-", "");
    }

    private static void Log(string message)
    {
        lock (Logging)
        {
            try { File.AppendAllText(LogFile, DateTime.UtcNow.ToString("O") + " " + message + Environment.NewLine, Utf8); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static ProcessStartInfo Command(string file, string arguments)
    {
        ProcessStartInfo command = new ProcessStartInfo(file, arguments)
        {
            WorkingDirectory = App,
            CreateNoWindow = true,
            UseShellExecute = false
        };
        foreach (string name in command.EnvironmentVariables.Keys.Cast<string>().ToArray())
        {
            if (name.StartsWith("PG", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("SCADAOPS_", StringComparison.OrdinalIgnoreCase) ||
                new[] { "JAVA_TOOL_OPTIONS", "_JAVA_OPTIONS", "JDK_JAVA_OPTIONS" }.Contains(name.ToUpperInvariant()))
            {
                command.EnvironmentVariables.Remove(name);
            }
        }
        return command;
    }

    private static void Run(ProcessStartInfo command, int seconds, string input = null, bool captureOutput = true)
    {
        string name = Path.GetFileName(command.FileName);
        command.RedirectStandardInput = true;
        command.RedirectStandardOutput = command.RedirectStandardError = captureOutput;
        using (Process process = new Process { StartInfo = command })
        {
            DataReceivedEventHandler output = (sender, e) => { if (e.Data != null && name != "psql.exe") Log(e.Data); };
            process.OutputDataReceived += output;
            process.ErrorDataReceived += output;
            process.Start();
            if (captureOutput) { process.BeginOutputReadLine(); process.BeginErrorReadLine(); }
            if (input != null) process.StandardInput.WriteLine(input);
            process.StandardInput.Close();
            if (!process.WaitForExit(seconds * 1000))
            {
                process.Kill();
                process.WaitForExit();
                throw new System.TimeoutException(name + " did not finish");
            }
            process.WaitForExit();
            if (process.ExitCode != 0) throw new IOException(name + " exited with code " + process.ExitCode);
        }
    }

    private static int Port(string text)
    {
        int value = int.Parse(
            text,
            NumberStyles.None,
            CultureInfo.InvariantCulture);
        if (value < 1024 || value > 65535) throw new ArgumentOutOfRangeException("port");
        return value;
    }
    private static void RequireFree(int port)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.ExclusiveAddressUse = true;
        try { listener.Start(); } finally { listener.Stop(); }
    }

    private static void PrivateSite(bool service)
    {
        if (Directory.Exists(SiteDirectory) || File.Exists(SiteDirectory)) throw new IOException("SiteDirectory already exists");
        DirectorySecurity security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        SecurityIdentifier[] principals =
        {
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            service ? new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null)
                    : WindowsIdentity.GetCurrent().User
        };
        foreach (SecurityIdentifier principal in principals)
            security.AddAccessRule(new FileSystemAccessRule(principal, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        Directory.CreateDirectory(SiteDirectory, security);
    }

    private static void Register()
    {
        string binary = "\\\"" + Application.ExecutablePath + "\\\" service";
        Run(Command(Sc, "create SCADAOps binPath= \"" + binary + "\" start= demand obj= \"NT AUTHORITY\\LocalService\" DisplayName= \"SCADAOps Gateway\""), 20);
    }

    private static void ValidateDatabase(Settings options, string host, string database, string role, string password)
    {
        ProcessStartInfo probe = Command(Pg("psql"),
            "-X -q -w -v ON_ERROR_STOP=1 -h " + Quote(host) + " -p " + options.DatabasePort +
            " -U " + Quote(role) + " -d " + Quote(database));
        probe.EnvironmentVariables["PGPASSWORD"] = password;
        probe.EnvironmentVariables["PGCONNECT_TIMEOUT"] = "10";
        probe.EnvironmentVariables["PGSSLMODE"] = TlsRequired(host) ? "verify-full" : "disable";
        Log("Checking PostgreSQL 18, database ownership, role privileges and empty schema.");
        Run(probe, 30,
            "BEGIN READ ONLY;\n" +
            "SELECT 1 / (CASE WHEN current_setting('server_version_num')::int BETWEEN 180000 AND 189999\n" +
            " AND EXISTS (SELECT 1 FROM pg_database d JOIN pg_roles r ON r.oid = d.datdba\n" +
            "             WHERE d.datname = current_database() AND r.rolname = current_user\n" +
            "             AND NOT (r.rolsuper OR r.rolcreatedb OR r.rolcreaterole OR r.rolreplication OR r.rolbypassrls))\n" +
            " AND NOT EXISTS (SELECT 1 FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace\n" +
            "                 WHERE n.nspname NOT IN ('pg_catalog','information_schema')\n" +
            "                 AND n.nspname !~ '^pg_(toast|temp)' AND c.relkind IN ('r','p','v','m','f','S'))\n" +
            " THEN 1 ELSE 0 END);\n" +
            "ROLLBACK;");
    }

    private static bool TlsRequired(string host)
    {
        return host != "127.0.0.1" && host != "localhost";
    }

    private static void Configure(string[] args)
    {
        Settings options = new Settings
        {
            ServiceMode = args[1] == "service",
            Port = Port(args[2]),
            DatabasePort = Port(args[3]),
            Dedicated = args.Length == 4
        };
        if (options.ServiceMode && !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("Administrator rights required for the service.");
        RequireFree(options.Port);
        if (options.Dedicated) RequireFree(options.DatabasePort);
        if (options.Dedicated && options.Port == options.DatabasePort) throw new ArgumentException("The ports must differ.");

        string host = "127.0.0.1", database = "scadaops", role = "scadaops", password;
        if (options.Dedicated)
        {
            password = Secret();
        }
        else
        {
            host = args[4]; database = args[5]; role = args[6];
            if (!Regex.IsMatch(host, "^[a-zA-Z0-9.-]+$") || !Regex.IsMatch(database, "^[a-zA-Z0-9_-]+$") ||
                !Regex.IsMatch(role, "^[a-zA-Z0-9_-]+$")) throw new ArgumentException("Invalid database host, name or role.");
            password = File.ReadAllText(args[7], Utf8).TrimEnd('\r', '\n');
            if (password.Length == 0 || password.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) throw new ArgumentException("Expected one line in the database password file.");
        }
        if (new DriveInfo(Path.GetPathRoot(App)).DriveFormat != "NTFS") throw new IOException("Install on local NTFS.");
        if (!options.Dedicated) ValidateDatabase(options, host, database, role, password);
        PrivateSite(options.ServiceMode);
        string jdbc = "jdbc:postgresql://" + host + ":" + options.DatabasePort + "/" + database;
        if (TlsRequired(host)) jdbc += "?sslmode=verify-full";
        Save(Config, Json.Serialize(options));
        Save(Password, password);
        Save(Path.Combine(SiteDirectory, "setup.json"), Json.Serialize(new
        {
            jdbcUrl = jdbc,
            databaseUser = role,
            databasePasswordFile = Password,
            http = new { host = "127.0.0.1", port = options.Port, tls = new { selfSigned = true, hostnames = new[] { "localhost" } } }
        }));
        bool registered = false;
        try
        {
            if (options.ServiceMode) { Register(); registered = true; }
            StartHost(options);
            if (registered) Run(Command(Sc, "config SCADAOps start= auto"), 20);
        }
        catch
        {
            if (!options.ServiceMode || registered) StopHost(options, registered);
            throw;
        }
        finally { File.Delete(Password); }
    }

    private static void Database(Settings options, bool fresh)
    {
        string passwordFile = Path.Combine(SiteDirectory, "postgres.password");
        if (fresh)
        {
            Save(passwordFile, Secret());
            Run(Command(Pg("initdb"), "-D " + Quote(PgData) + " -U postgres --pwfile=" + Quote(passwordFile) + " -A scram-sha-256 --encoding=UTF8 --locale=C"), 90);
        }
        if (!File.Exists(Path.Combine(PgData, "PG_VERSION"))) throw new IOException("Missing dedicated PostgreSQL cluster.");
        Run(Command(Pg("pg_ctl"), "-D " + Quote(PgData) + " -l " + Quote(Path.Combine(SiteDirectory, "postgres.log")) + " -o \"-p " + options.DatabasePort + " -h 127.0.0.1\" -w start"), 90, null, false);
        if (fresh)
        {
            ProcessStartInfo psql = Command(Pg("psql"), "-X -q -w -h 127.0.0.1 -p " + options.DatabasePort + " -U postgres -d postgres -v ON_ERROR_STOP=1");
            psql.EnvironmentVariables["PGPASSWORD"] = File.ReadAllText(passwordFile);
            string databasePassword = File.ReadAllText(Password);
            if (!Regex.IsMatch(databasePassword, "^[0-9A-F]{64}$")) throw new InvalidDataException();
            Run(psql, 30, "CREATE ROLE scadaops LOGIN PASSWORD '" + databasePassword + "';\nCREATE DATABASE scadaops OWNER scadaops;");
        }
    }

    private static ProcessStartInfo Java(string operation)
    {
        string gateway = Path.Combine(App, "gateway");
        ProcessStartInfo command = Command(Path.Combine(App, "runtime", "bin", "java.exe"),
            "-cp " + Quote(Path.Combine(gateway, "lib", "*")) + " com.bratarel.scadaops.kernel.GatewayMain " + operation + " " + Quote(State));
        command.WorkingDirectory = gateway;
        command.EnvironmentVariables["JAVA_HOME"] = Path.Combine(App, "runtime");
        return command;
    }

    private static bool Busy()
    {
        try
        {
            using (File.Open(Lock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                return false;
        }
        catch (IOException) { return true; }
    }

    private static void Serve()
    {
        using (File.Open(Lock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            Settings options = Load();
            try
            {
                File.Delete(Ready); File.Delete(Failed);
                bool fresh = File.Exists(Path.Combine(SiteDirectory, "setup.json"));
                if (options.Dedicated) Database(options, fresh);
                if (fresh)
                {
                    ProcessStartInfo setup = Java("setup");
                    setup.Arguments += " " + Quote(Path.Combine(SiteDirectory, "setup.json")) + " " + Quote(Operator);
                    Run(setup, 180);
                    if (!File.Exists(Path.Combine(Operator, "web-admin.password"))) throw new IOException("Setup did not issue an administrator password");
                    File.Delete(Path.Combine(SiteDirectory, "setup.json"));
                    File.Delete(Password);
                }
                if (StopRequested.WaitOne(0) || File.Exists(Halt)) return;
                ProcessStartInfo server = Java("run-service");
                server.RedirectStandardInput = server.RedirectStandardError = server.RedirectStandardOutput = true;
                using (Process process = new Process { StartInfo = server })
                {
                    process.OutputDataReceived += (sender, e) => { if (e.Data != null) { Log(e.Data); if (e.Data.Contains("\"state\":\"ADMIN_READY\"")) Save(Ready, "ready"); } };
                    process.ErrorDataReceived += (sender, e) => { if (e.Data != null) Log(e.Data); };
                    process.Start(); process.BeginErrorReadLine(); process.BeginOutputReadLine();
                    while (!process.WaitForExit(500))
                        if (StopRequested.WaitOne(0) || File.Exists(Halt))
                        {
                            process.StandardInput.WriteLine("stop"); process.StandardInput.Close();
                            if (!process.WaitForExit(45000))
                            {
                                Log("Gateway exceeded the 45 second shutdown deadline.");
                                process.Kill();
                            }
                            break;
                        }
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new IOException("Gateway exit " + process.ExitCode);
                }
            }
            catch (Exception exception) { Log(exception.ToString()); Save(Failed, "failed"); throw; }
            finally
            {
                File.Delete(Ready);
                if (options.Dedicated && File.Exists(Path.Combine(PgData, "postmaster.pid")))
                    Run(Command(Pg("pg_ctl"), "-D " + Quote(PgData) + " -m fast -w stop"), 90);
            }
        }
    }

    private static void CheckServiceOwner()
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\SCADAOps"))
        {
            if (key == null || !string.Equals(key.GetValue("ImagePath") as string, Quote(Application.ExecutablePath) + " service", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Refusing to manage another installation's service.");
        }
    }

    private static void StartHost(Settings options)
    {
        if (!Busy())
        {
            File.Delete(Ready); File.Delete(Halt); File.Delete(Failed);
            if (options.ServiceMode) { CheckServiceOwner(); using (ServiceController service = new ServiceController(Service)) service.Start(); }
            else Process.Start(Command(Application.ExecutablePath, "host")).Dispose();
        }
        for (int i = 0; i < 840; i++)
        {
            if (File.Exists(Failed)) throw new IOException("Startup failed. See Site\\setup.log.");
            if (File.Exists(Ready) && Busy()) return;
            Thread.Sleep(500);
        }
        throw new System.TimeoutException("Gateway startup timed out.");
    }

    private static void StopHost(Settings options, bool unregister)
    {
        if (options.ServiceMode)
        {
            CheckServiceOwner();
            using (ServiceController service = new ServiceController(Service))
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    if (service.Status != ServiceControllerStatus.StopPending) service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(165));
                }
            }
        }
        else if (Busy()) Save(Halt, "stop");
        for (int i = 0; i < 330 && Busy(); i++) Thread.Sleep(500);
        if (Busy()) throw new IOException("Gateway still shutting down.");
        if (options.Dedicated && File.Exists(Path.Combine(PgData, "postmaster.pid"))) throw new IOException("Database still running. Check Site\\postgres.log.");
        if (unregister && options.ServiceMode) Run(Command(Sc, "delete SCADAOps"), 20);
    }

    private Manager()
    {
        ServiceName = Service;
        CanStop = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
        worker = new Thread(delegate()
        {
            try { Serve(); } catch (Exception exception) { Log(exception.ToString()); Environment.Exit(1); }
        });
        worker.Start();
    }

    protected override void OnStop()
    {
        StopRequested.Set();
        RequestAdditionalTime(150000);
        if (!worker.Join(145000))
            throw new System.TimeoutException();
    }

    protected override void OnShutdown()
    {
        StopRequested.Set();
        worker.Join(45000);
    }

    [STAThread]
    private static int Main(string[] args)
    {
        string operation = args.Length == 0 ? "open" : args[0];
        try
        {
            switch (operation)
            {
                case "service": ServiceBase.Run(new Manager()); break;
                case "host": Serve(); break;
                case "install": Configure(args); break;
                case "start": StartHost(Load()); break;
                case "remove": StopHost(Load(), true); break;
                case "stop": StopHost(Load(), false); break;
                case "open":
                    Settings settings = Load();
                    if (!settings.ServiceMode) StartHost(settings);
                    Process.Start(new ProcessStartInfo("https://localhost:" + settings.Port + "/") { UseShellExecute = true });
                    break;
                default: return 2;
            }
            return 0;
        }
        catch (Exception exception)
        {
            Log(exception.ToString());
            if (operation == "open") MessageBox.Show("Could not open SCADAOps. Check " + LogFile, Service, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
