// Stand-in for Microsoft SQL Server (TDS 7.4 over TCP, data kept in SQLite files),
// used because SQL Server cannot run on this machine.
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    class Db
    {
        public string Name, Mdf, Ldf;
        public int Id;
        public bool Offline;
    }

    class SqlErr : Exception
    {
        public (int Number, string Text)[] Errors;

        public SqlErr(params (int, string)[] errors) : base(errors[0].Item2)
        {
            Errors = errors;
        }

        public SqlErr(int number, string text) : this((number, text))
        {
        }
    }

    static class Server
    {
        public static string Folder, Password;
        public static readonly object Lock = new object();
        public static readonly List<Db> Dbs = new List<Db>();
        public static readonly List<Session> Sessions = new List<Session>();
        public const string LogText = "SqlServerStandIn transaction log\n";

        static string CatalogPath => Path.Combine(Folder, "catalog.txt");

        static void Main(string[] args)
        {
            var port = int.Parse(args[0]);
            Password = args[1];
            Folder = Path.GetFullPath(args[2]);
            Directory.CreateDirectory(Folder);
            if (File.Exists(CatalogPath))
            {
                foreach (var f in File.ReadAllLines(CatalogPath).Where(l => l != "").Select(l => l.Split('\t')))
                {
                    Dbs.Add(new Db { Name = f[0], Id = int.Parse(f[1]), Mdf = f[2], Ldf = f[3], Offline = f[4] == "OFFLINE" });
                }
            }
            // Only master is created; SQL Server also has tempdb, model and msdb, which do not
            // exist here.
            if (Find("master") == null)
            {
                var d = new Db { Name = "master", Id = 1, Mdf = Path.Combine(Folder, "master.mdf"), Ldf = Path.Combine(Folder, "mastlog.ldf") };
                InitFiles(d.Mdf, d.Ldf, "master", "mastlog");
                Dbs.Insert(0, d);
                Save();
            }
            // Only loopback connections are accepted, while SQL Server can listen on every
            // interface.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"listening on 127.0.0.1:{port}");
            while (true)
            {
                var s = listener.AcceptSocket();
                s.NoDelay = true;
                new Thread(new Session(s).Run) { IsBackground = true }.Start();
            }
        }

        public static Db Find(string name) => Dbs.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        public static void Save() => File.WriteAllLines(CatalogPath, Dbs.Select(d => $"{d.Name}\t{d.Id}\t{d.Mdf}\t{d.Ldf}\t{(d.Offline ? "OFFLINE" : "ONLINE")}"));

        public static SqliteConnection Open(string file)
        {
            var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false, DefaultTimeout = 1 }.ToString());
            c.Open();
            return c;
        }

        public static object Run(SqliteConnection c, string sql, params object[] args)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            }
            return cmd.ExecuteScalar();
        }

        // The logical file names live inside the .mdf, so backups and attached copies carry them.
        public static void InitFiles(string mdf, string ldf, string data, string log)
        {
            File.Delete(mdf);
            using (var c = Open(mdf))
            {
                Run(c, "CREATE TABLE __dbfiles (name TEXT, type INT)");
                Run(c, "INSERT INTO __dbfiles VALUES (@p0, 0), (@p1, 1)", data, log);
            }
            File.WriteAllText(ldf, LogText);
        }

        public static string[] LogicalNames(SqliteConnection c) =>
            ((string)Run(c, "SELECT group_concat(name, char(9)) FROM (SELECT name FROM main.__dbfiles ORDER BY type)")).Split('\t');

        public static string[] LogicalNames(string mdf)
        {
            using var c = Open(mdf);
            return LogicalNames(c);
        }
    }
}
