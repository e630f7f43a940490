/*
 * Builds one shared environment for the switch tests and tears it down at the end. It creates a
 * GUID-named temp folder, sets WINDOWS_STANDIN to its windows subfolder, prepends the repository's
 * stubs/windows to PATH and starts SqlServerStandIn.dll through dotnet on a free loopback port.
 * ResetHost writes the IIS and service XML files and the registry values. A background STA thread
 * runs a message loop that all forms use. Tests then call Sql, Column and CreateDatabase for data,
 * Settings for the collection given to Program.Init and ResetHost between runs, while Dispose
 * stops the loop, clears connection pools, kills the server process and deletes the folder.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace EVMETOR.SwitchXSK.Tests
{
    /// <summary>
    /// Ties the name in [Collection("StandIns")] to a single StandIns instance. xUnit creates it
    /// once for every class in that collection and does not run those classes in parallel with each
    /// other, which the shared environment variables, registry values and database counter depend
    /// on.
    /// </summary>
    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }

    /// <summary>
    /// Starts the SQL Server stand-in on a free loopback port, points the Windows stand-in at a temporary
    /// folder and puts stubs/windows (its cmd.exe) on PATH.
    /// </summary>
    public class StandIns : IDisposable
    {
        /// <summary>
        /// Given to the server process at start and used by default in ConnectionString and
        /// Settings.
        /// </summary>
        public const string SaPassword = "Evmetor123";
        /// <summary>
        /// Settings passes the last segment of this key as HSKProductGuid, so the program and the
        /// tests address the same registry key.
        /// </summary>
        public const string UninstallKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{0F1E2D3C-TEST-4B5A-9687-A1B2C3D4E5F6}";
        /// <summary>
        /// Kept so Dispose can kill the process.
        /// </summary>
        private readonly Process sqlServer;
        /// <summary>
        /// Created on the UI thread, so Invoke on it runs code there.
        /// </summary>
        private Control ui;
        /// <summary>
        /// Shared by all prefixes and never reset, so each database name is new for the life of the
        /// fixture.
        /// </summary>
        private int databases;

        public StandIns()
        {
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the test output folder to the first ancestor that holds SwitchXSK.sln,
            // which is where the stubs folder is found.
            while (!File.Exists(Path.Combine(repo, "SwitchXSK.sln")))
            {
                // BaseDirectory ends with a separator. Without TrimEnd, GetDirectoryName of "a/b/"
                // would return "a/b" and the loop would not move up.
                repo = Path.GetDirectoryName(repo.TrimEnd(Path.DirectorySeparatorChar));
            }
            Root = Path.Combine(Path.GetTempPath(), "switchxsk-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "windows"));
            // Process-wide, so later child processes inherit it, and it gives the same path as
            // WindowsFolder.
            Environment.SetEnvironmentVariable("WINDOWS_STANDIN", Path.Combine(Root, "windows"));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs", "windows") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            // Binding port 0 lets the OS choose a free port. The listener is stopped again so the
            // server process can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Searches every build output folder under stubs/sqlserver/bin and takes the first
            // match. First throws if no build exists.
            string dll = Directory.GetFiles(Path.Combine(repo, "stubs", "sqlserver", "bin"), "SqlServerStandIn.dll", SearchOption.AllDirectories).First();
            // The arguments are the port, the password and a data folder under Root/sql.
            sqlServer = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port} {SaPassword} \"{Path.Combine(Root, "sql")}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Waits for the first line the server prints before any connection is attempted.
            sqlServer.StandardOutput.ReadLine();
            // host,port is SqlClient's way of giving a port in Data Source.
            Server = "127.0.0.1," + port;
            ResetHost();

            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                ui = new Control();
                // Reading Handle forces the native handle to exist now. Control.Invoke throws if
                // the handle has not been created.
                ui.Handle.ToString();
                ready.Set();
                Application.Run();
            });
            // A background thread does not keep the test process alive if Dispose is never
            // reached.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Blocks until ui is assigned, so OnUi never sees it unset.
            ready.WaitOne();
        }

        /// <summary>Runs on the one thread that all forms of the tests live on (Mono's WinForms wants one).</summary>
        public void OnUi(Action action)
        {
            // Blocks until the action has finished on the UI thread. An exception thrown by the
            // action comes back to the caller.
            ui.Invoke(action);
        }

        public string Root { get; }

        public string Server { get; }

        public string WindowsFolder => Path.Combine(Root, "windows");

        public string ConnectionString(string database, string password = SaPassword)
        {
            // With pooling off, each Sql or Column call opens its own physical connection and
            // closes it on dispose.
            return $"Data Source={Server};Initial Catalog={database};User ID=sa;Password={password};Pooling=false";
        }

        /// <summary>Runs a batch, returns the first cell.</summary>
        public object Sql(string database, string sql)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString(database)))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                // Gives null when the batch returns no rows and DBNull when the first cell is
                // NULL.
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>Runs a query, returns its first column.</summary>
        public List<string> Column(string database, string sql)
        {
            List<string> values = new List<string>();
            using (SqlConnection conn = new SqlConnection(ConnectionString(database)))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Convert.ToString turns numbers into text and DBNull into an empty
                        // string, which is why tests compare menu ids such as "3001" as strings.
                        values.Add(Convert.ToString(reader[0]));
                    }
                }
            }
            return values;
        }

        /// <summary>A new database with the switch's tables, under a name not used before.</summary>
        public string CreateDatabase(string prefix)
        {
            // The counter is shared across prefixes. For example, CreateDatabase("hsk") then
            // CreateDatabase("xsk") gives hsk1 and xsk2.
            string name = prefix + (++databases);
            Sql("master", $"CREATE DATABASE [{name}]");
            // Only empty tables are created; each test inserts its own rows.
            Sql(name, @"CREATE TABLE t_sys_system (sys_var_id NVARCHAR(50), sys_var_name NVARCHAR(50), sys_var_value NVARCHAR(200), sys_var_desc NVARCHAR(200));
                CREATE TABLE cybr_sys_parameter (vch_parameter NVARCHAR(50), vch_value NVARCHAR(200), vch_explain NVARCHAR(200));
                CREATE TABLE cyhq_sys_Menu (Id INT, Name NVARCHAR(50), Url NVARCHAR(200), ParentId INT, [Type] INT, [Order] INT, SystemType NVARCHAR(50), IconCls NVARCHAR(50));
                CREATE TABLE cyhq_sys_Permission (UserId NVARCHAR(50), MenuId INT, Type NVARCHAR(10));
                CREATE TABLE cybr_sys_operator (vch_operID NVARCHAR(50));
                CREATE TABLE fast_Entrance_setting (Id INT)");
            return name;
        }

        /// <summary>IIS with the sites XSK (port 8088) and HSK (port 8090), the services, IIS 7 in the registry.</summary>
        public void ResetHost()
        {
            // Rewrites the whole file on every call, so bindings or states changed by an earlier
            // run in the same fixture are undone.
            new XElement("IIsWebService", new XAttribute("Name", "W3SVC"), new XAttribute("EnableDefaultDoc", "True"),
                new XAttribute("DefaultDoc", "Default.aspx"), new XAttribute("MaxConnections", "4294967295"),
                new XAttribute("ConnectionTimeout", "120"), new XAttribute("MaxBandwidth", "4294967295"),
                new XElement("IIsApplicationPools", new XAttribute("Name", "AppPools"),
                    new XElement("IIsApplicationPool", new XAttribute("Name", "HSKPool"), new XAttribute("ManagedRuntimeVersion", "v4.0"))),
                Site("1", "XSK", ":8088:", "/srv/xsk/web", "XSKPool"),
                Site("2", "HSK", ":8090:", "/srv/hsk/web", "HSKPool"))
                .Save(Path.Combine(WindowsFolder, "MetaBase.xml"));
            // All three services start out as Running.
            new XElement("Services",
                new XElement("Service", new XAttribute("Name", "w3svc"), new XAttribute("Status", "Running")),
                new XElement("Service", new XAttribute("Name", "XSKBranchService"), new XAttribute("Status", "Running")),
                new XElement("Service", new XAttribute("Name", "HSKBranchService"), new XAttribute("Status", "Running")))
                .Save(Path.Combine(WindowsFolder, "Services.xml"));
            // Registry.SetValue creates missing keys, and an int value is stored as a DWORD.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\W3SVC\Parameters", "MajorVersion", 7);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\Oc Manager\Subcomponents", "iis_inetmgr", "1");
        }

        private static XElement Site(string id, string name, string bindings, string path, string pool)
        {
            // ServerState 2 is IIS's started state, and the tests check it to see whether a site
            // is running.
            return new XElement("IIsWebServer", new XAttribute("Name", id), new XAttribute("ServerComment", name),
                new XAttribute("ServerBindings", bindings), new XAttribute("ServerState", "2"),
                new XElement("IIsWebVirtualDir", new XAttribute("Name", "Root"), new XAttribute("Path", path), new XAttribute("AppPoolId", pool)));
        }

        /// <summary>
        /// Reloaded on every access, so it shows the file as the program last left it.
        /// </summary>
        public XElement MetaBase => XElement.Load(Path.Combine(WindowsFolder, "MetaBase.xml"));

        public string ServiceStatus(string name)
        {
            // Single throws if the service name is missing or appears twice.
            return XElement.Load(Path.Combine(WindowsFolder, "Services.xml")).Elements()
                .Single(e => (string)e.Attribute("Name") == name).Attribute("Status").Value;
        }

        public NameValueCollection Settings(string hskDatabase, string xskDatabase, string hostPath, string hskPassword = SaPassword)
        {
            // The hskPassword parameter lets a test hand the program a wrong HSK password.
            // XSKHostPort 8099 is the value the switch test later expects as
            // sys_branchservice_port.
            return new NameValueCollection
            {
                { "HSKProductGuid", UninstallKey.Substring(UninstallKey.LastIndexOf('\\') + 1) },
                { "HSKDBServer", Server },
                { "HSKDBName", hskDatabase },
                { "HSKDBUser", "sa" },
                { "HSKDBPwd", hskPassword },
                { "HSKSiteName", "HSK" },
                { "HSKServiceName", "HSKBranchService" },
                { "XSKConnectionString", ConnectionString(xskDatabase).Replace(";Pooling=false", "") },
                { "XSKSiteName", "XSK" },
                { "XSKHostPath", hostPath },
                { "XSKHostPort", "8099" },
                { "XSKBranchServiceName", "XSKBranchService" }
            };
        }

        public void Dispose()
        {
            // ExitThread ends the message loop of the thread it runs on, so it is invoked on the
            // UI thread.
            ui.Invoke(new Action(Application.ExitThread));
            // Closes pooled connections left open by the program's XSK connection string before
            // the server goes away.
            SqlConnection.ClearAllPools();
            sqlServer.Kill();
            // Deletes the whole temp folder, including the server's sql data folder and the
            // windows XML files.
            Directory.Delete(Root, true);
        }
    }
}
