// Stand-in for Microsoft SQL Server: what only a server does (databases, files, backup/restore, KILL),
// used because SQL Server cannot run on this machine.
using System.IO.Compression;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    partial class Session
    {
        static bool InUse(Db d) => Server.Sessions.Any(s => s.Cur == d);

        static string OsError(Exception e) => e switch
        {
            DirectoryNotFoundException => "3(The system cannot find the path specified.)",
            FileNotFoundException => "2(The system cannot find the file specified.)",
            _ => "5(Access is denied.)",
        };

        void Create(CreateDatabaseStatement c)
        {
            var name = c.DatabaseName.Value;
            if (Server.Find(name) != null)
            {
                throw new SqlErr(1801, $"Database '{name}' already exists. Choose a different database name.");
            }
            var files = c.FileGroups.SelectMany(g => g.FileDeclarations).Concat(c.LogOn).SelectMany(f => f.Options)
                .OfType<FileNameFileDeclarationOption>().Select(o => o.OSFileName.Value).ToList();
            var mdf = files.FirstOrDefault(f => !f.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase)) ?? Path.Combine(Server.Folder, name + ".mdf");
            var ldf = files.FirstOrDefault(f => f.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase)) ?? Path.Combine(Server.Folder, name + "_log.ldf");
            if (c.AttachMode != AttachMode.Attach)
            {
                Server.InitFiles(mdf, ldf, name, name + "_log");
            }
            else if (!File.Exists(mdf))
            {
                throw new SqlErr(5120, $"Unable to open the physical file \"{mdf}\". Operating system error 2: \"2(The system cannot find the file specified.)\".");
            }
            else
            {
                Server.LogicalNames(mdf);
                if (!File.Exists(ldf))
                {
                    File.WriteAllText(ldf, Server.LogText);
                }
            }
            Server.Dbs.Add(new Db { Name = name, Id = Math.Max(4, Server.Dbs.Max(x => x.Id)) + 1, Mdf = mdf, Ldf = ldf });
            Server.Save();
        }

        void Drop(string name, bool ifExists)
        {
            var d = Server.Find(name);
            if (d == null)
            {
                if (ifExists)
                {
                    return;
                }
                throw new SqlErr(3701, $"Cannot drop the database '{name}', because it does not exist or you do not have permission.");
            }
            if (d.Id == 1)
            {
                throw new SqlErr(3708, $"Cannot drop the database '{d.Name}' because it is a system database.");
            }
            if (InUse(d))
            {
                throw new SqlErr(3702, $"Cannot drop database \"{d.Name}\" because it is currently in use.");
            }
            Server.Dbs.Remove(d);
            Server.Save();
            if (!d.Offline)
            {
                File.Delete(d.Mdf);
                File.Delete(d.Ldf);
            }
        }

        void Alter(AlterDatabaseSetStatement a)
        {
            var name = a.DatabaseName?.Value ?? Cur.Name;
            var d = Server.Find(name) ?? throw new SqlErr(5011, $"User does not have permission to alter database '{name}', the database does not exist, or the database is not in a state that allows access checks.");
            foreach (var o in a.Options)
            {
                if (o.OptionKind == DatabaseOptionKind.Offline)
                {
                    // Other sessions in the database are closed at once, unlike SQL Server, which
                    // without a ROLLBACK clause waits for them to leave.
                    Server.Sessions.Where(s => s.Cur == d && s != this).ToList().ForEach(s => s.Close());
                    if (Cur == d)
                    {
                        Use("master");
                    }
                    d.Offline = true;
                }
                else if (o.OptionKind == DatabaseOptionKind.Online)
                {
                    if (!File.Exists(d.Mdf))
                    {
                        throw new SqlErr(5120, $"Unable to open the physical file \"{d.Mdf}\". Operating system error 2: \"2(The system cannot find the file specified.)\".");
                    }
                    d.Offline = false;
                }
                else
                {
                    // Only OFFLINE and ONLINE are handled, and any other SET option fails here,
                    // while SQL Server carries out many more.
                    throw new SqlErr(5058, $"Option '{o.OptionKind}' cannot be set in database '{d.Name}' by this server.");
                }
            }
            Server.Save();
        }

        void Kill(KillStatement k)
        {
            int.TryParse((k.Parameter as Literal)?.Value, out var n);
            var s = Server.Sessions.FirstOrDefault(x => x.Spid == n);
            if (s == this)
            {
                throw new SqlErr(6104, "Cannot use KILL to kill your own process.");
            }
            (s ?? throw new SqlErr(6106, $"Process ID {n} is not an active process ID.")).Close();
        }

        static Db Online(string name, string end)
        {
            var d = Server.Find(name) ?? throw new SqlErr((911, $"Database '{name}' does not exist. Make sure that the name is entered correctly."), (3013, end));
            return !d.Offline ? d : throw new SqlErr((942, $"Database '{d.Name}' cannot be opened because it is offline."), (3013, end));
        }

        // A backup is a zip: "files" (database name, then logical name, physical name, D/L per line), "data" (the .mdf), "log" (the .ldf).
        void Backup(BackupDatabaseStatement b)
        {
            const string end = "BACKUP DATABASE is terminating abnormally.";
            var d = Online(b.DatabaseName.Value, end);
            // Only the first device is used, unlike SQL Server, which stripes a backup across all
            // the listed devices.
            var path = ((Literal)b.Devices[0].PhysicalDevice).Value;
            var tmp = Path.Combine(Server.Folder, Guid.NewGuid() + ".tmp");
            try
            {
                using (var c = Server.Open(d.Mdf))
                {
                    Server.Run(c, "VACUUM INTO @p0", tmp);
                }
                var names = Server.LogicalNames(tmp);
                // The file is always recreated, so backup sets never accumulate; SQL Server
                // appends by default and overwrites only WITH INIT.
                using var z = new ZipArchive(new FileStream(path, FileMode.Create), ZipArchiveMode.Create);
                using (var sw = new StreamWriter(z.CreateEntry("files").Open()))
                {
                    sw.Write($"{d.Name}\n{names[0]}\t{d.Mdf}\tD\n{names[1]}\t{d.Ldf}\tL\n");
                }
                z.CreateEntryFromFile(tmp, "data");
                using (var log = z.CreateEntry("log").Open())
                {
                    log.Write(File.Exists(d.Ldf) ? File.ReadAllBytes(d.Ldf) : new byte[0]);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new SqlErr((3201, $"Cannot open backup device '{path}'. Operating system error {OsError(e)}."), (3013, end));
            }
            finally
            {
                File.Delete(tmp);
            }
        }

        void Restore(RestoreStatement r)
        {
            var path = ((Literal)r.Devices[0].PhysicalDevice).Value;
            var list = r.Kind == RestoreStatementKind.FileListOnly;
            var end = list ? "RESTORE FILELIST is terminating abnormally." : "RESTORE DATABASE is terminating abnormally.";
            ZipArchive z;
            string[] lines;
            try
            {
                z = ZipFile.OpenRead(path);
                using var sr = new StreamReader(z.GetEntry("files").Open());
                lines = sr.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or NullReferenceException)
            {
                throw new SqlErr((3201, $"Cannot open backup device '{path}'. Operating system error {OsError(e)}."), (3013, end));
            }
            using (z)
            {
                var files = lines.Skip(1).Select(l => l.Split('\t')).ToList();
                if (list)
                {
                    // Only three text columns are returned, while SQL Server's RESTORE
                    // FILELISTONLY also returns file ids, sizes, file group names and more.
                    WriteRows(new[] { "LogicalName", "PhysicalName", "Type" }, new[] { 'S', 'S', 'S' }, files.Select(f => (object[])f).ToList());
                    return;
                }
                // RESTORE LOG, HEADERONLY, VERIFYONLY and the other kinds only fail here, while
                // SQL Server carries them out.
                if (r.Kind != RestoreStatementKind.Database)
                {
                    throw new SqlErr(3013, end);
                }
                var name = r.DatabaseName.Value;
                var d = Server.Find(name);
                if (d != null && InUse(d))
                {
                    throw new SqlErr((3101, "Exclusive access could not be obtained because the database is in use."), (3013, end));
                }
                if (d != null && !d.Name.Equals(lines[0], StringComparison.OrdinalIgnoreCase) && !r.Options.Any(o => o.OptionKind == RestoreOptionKind.Replace))
                {
                    throw new SqlErr((3154, $"The backup set holds a backup of a database other than the existing '{d.Name}' database."), (3013, end));
                }
                var moves = r.Options.OfType<MoveRestoreOption>().ToDictionary(m => ((Literal)m.LogicalFileName).Value, m => ((Literal)m.OSFileName).Value, StringComparer.OrdinalIgnoreCase);
                var mdf = Path.GetFullPath(moves.GetValueOrDefault(files[0][0]) ?? Path.Combine(Server.Folder, name + ".mdf"));
                var ldf = Path.GetFullPath(moves.GetValueOrDefault(files[1][0]) ?? Path.Combine(Server.Folder, name + "_log.ldf"));
                try
                {
                    z.GetEntry("data").ExtractToFile(mdf, true);
                    z.GetEntry("log").ExtractToFile(ldf, true);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    throw new SqlErr((5133, $"Directory lookup for the file \"{mdf}\" failed with the operating system error {OsError(e)}."), (3013, end));
                }
                if (d == null)
                {
                    Server.Dbs.Add(d = new Db { Name = name, Id = Math.Max(4, Server.Dbs.Max(x => x.Id)) + 1 });
                }
                else if (!d.Offline)
                {
                    new[] { d.Mdf, d.Ldf }.Where(f => Path.GetFullPath(f) != mdf && Path.GetFullPath(f) != ldf).ToList().ForEach(File.Delete);
                }
                (d.Mdf, d.Ldf, d.Offline) = (mdf, ldf, false);
                Server.Save();
            }
            Done(0);
        }
    }
}
