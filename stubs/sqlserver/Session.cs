// Stand-in for Microsoft SQL Server: T-SQL statements of a session, data statements run on SQLite,
// used because SQL Server cannot run on this machine.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    partial class Session
    {
        void RunBatch(string text)
        {
            var script = new TSql160Parser(false).Parse(new StringReader(text), out var errors);
            if (errors.Count > 0)
            {
                // Every parse error is reported as number 102 with the parser's message, while SQL
                // Server uses its own wording and several numbers.
                throw new SqlErr(102, errors[0].Message);
            }
            foreach (var s in ((TSqlScript)script).Batches.SelectMany(b => b.Statements))
            {
                Exec(s);
            }
        }

        void Exec(TSqlStatement s)
        {
            switch (s)
            {
                case UseStatement u:
                    Use(u.DatabaseName.Value);
                    break;
                case CreateDatabaseStatement c:
                    Create(c);
                    break;
                case DropDatabaseStatement d:
                    d.Databases.ToList().ForEach(x => Drop(x.Value, d.IsIfExists));
                    break;
                case AlterDatabaseSetStatement a:
                    Alter(a);
                    break;
                case BackupDatabaseStatement b:
                    Backup(b);
                    break;
                case RestoreStatement r:
                    Restore(r);
                    return;
                case KillStatement k:
                    Kill(k);
                    break;
                case ExecuteStatement { ExecuteSpecification.ExecutableEntity: ExecutableStringList l }:
                    RunBatch(string.Concat(l.Strings.Select(x => (x as StringLiteral)?.Value ?? throw new SqlErr(137, $"Must declare the scalar variable \"{Text(x)}\"."))));
                    return;
                case ExecuteStatement e:
                    // Any procedure call fails with 2812, so the system procedures SQL Server
                    // provides, such as sp_who, are missing.
                    throw new SqlErr(2812, $"Could not find stored procedure '{(e.ExecuteSpecification.ExecutableEntity as ExecutableProcedureReference)?.ProcedureReference?.ProcedureReference?.Name?.BaseIdentifier?.Value}'.");
                case IfStatement i:
                    var branch = Eval(i) ? i.ThenStatement : i.ElseStatement;
                    if (branch != null)
                    {
                        Exec(branch);
                    }
                    return;
                case BeginEndBlockStatement b:
                    b.StatementList.Statements.ToList().ForEach(Exec);
                    return;
                // SET options such as NOCOUNT are accepted and have no effect.
                case PredicateSetStatement:
                    break;
                default:
                    Data(s);
                    return;
            }
            Done(0);
        }

        static string Text(TSqlFragment f) =>
            string.Concat(Enumerable.Range(f.FirstTokenIndex, f.LastTokenIndex - f.FirstTokenIndex + 1).Select(i => f.ScriptTokenStream[i].Text));

        void Open(Db d)
        {
            Conn?.Dispose();
            inTx = false;
            Cur = d;
            Conn = Server.Open(d.Mdf);
            Conn.CreateFunction("len", (object v) => v is null or DBNull ? null : (int?)Convert.ToString(v, CultureInfo.InvariantCulture).TrimEnd(' ').Length, true);
            // getdate returns text, not a datetime value as in SQL Server.
            Conn.CreateFunction("getdate", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            Conn.CreateFunction("db_name", () => Cur.Name);
            Conn.CreateFunction("db_id", () => Cur.Id);
            Conn.CreateFunction("db_id", (string n) => Server.Find(n)?.Id);
        }

        void Use(string name)
        {
            var d = Server.Find(name) ?? throw new SqlErr(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            if (d.Offline)
            {
                throw new SqlErr(942, $"Database '{d.Name}' cannot be opened because it is offline.");
            }
            if (d != Cur)
            {
                var old = Cur.Name;
                Open(d);
                Env(1, d.Name, old);
            }
        }

        // The predicate's own token range leaves out a leading EXISTS, so take the tokens after IF.
        bool Eval(IfStatement i) =>
            Convert.ToInt64(Server.Run(Conn, $"SELECT CASE WHEN {Rewrite(i.ScriptTokenStream, i.FirstTokenIndex + 1, i.Predicate.LastTokenIndex)} THEN 1 ELSE 0 END")) == 1;

        void Data(TSqlStatement s)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = Rewrite(s.ScriptTokenStream, s.FirstTokenIndex, s.LastTokenIndex);
            using var r = cmd.ExecuteReader();
            if (r.FieldCount > 0)
            {
                Result(r);
                return;
            }
            int code = s switch { InsertStatement => 0xC3, UpdateStatement => 0xC5, DeleteStatement => 0xC4, _ => 0 };
            Done(code == 0 ? 0 : 0x10, code, code == 0 ? 0 : r.RecordsAffected);
        }

        void Result(SqliteDataReader r)
        {
            int n = r.FieldCount;
            var decl = new string[n];
            for (int i = 0; i < n; i++)
            {
                try
                {
                    decl[i] = r.GetDataTypeName(i).ToUpperInvariant();
                }
                catch (Exception)
                {
                    decl[i] = "";
                }
            }
            var rows = new List<object[]>();
            while (r.Read())
            {
                var v = new object[n];
                r.GetValues(v);
                rows.Add(v);
            }
            var kinds = new char[n];
            for (int i = 0; i < n; i++)
            {
                var vals = rows.Select(x => x[i]).Where(x => x is not DBNull).ToList();
                var t = decl[i];
                if (t == "" || t == "BLOB")
                {
                    t = vals.FirstOrDefault() switch { long => "INTEGER", double => "REAL", _ => "TEXT" };
                }
                // Columns reach the client only as int, bigint, bit, float or string, so decimal
                // values arrive as float and dates as text, unlike SQL Server's declared types.
                kinds[i] = t.Contains("BIGINT") ? 'L'
                    : t.Contains("INT") ? (vals.All(x => x is not long l || l == (int)l) ? 'I' : 'L')
                    : t.StartsWith("BIT") ? 'B'
                    : Regex.IsMatch(t, "FLOA|REAL|DOUB|DEC|NUMERIC|MONEY") ? 'F' : 'S';
            }
            WriteRows(Enumerable.Range(0, n).Select(r.GetName).ToArray(), kinds, rows);
        }

        // Token-level rewrite of T-SQL into SQLite; catalog views become TEMP tables filled right now.
        string Rewrite(IList<TSqlParserToken> t, int first, int last)
        {
            var o = new List<string>();
            var need = new HashSet<string>();
            string limit = null;
            bool IsId(int i) => i <= last && t[i].TokenType is TSqlTokenType.Identifier or TSqlTokenType.QuotedIdentifier;
            bool Is(int i, TSqlTokenType type) => i <= last && t[i].TokenType == type;
            int Next(int i)
            {
                do
                {
                    i++;
                }
                while (Is(i, TSqlTokenType.WhiteSpace));
                return i;
            }
            for (int i = first; i <= last; i++)
            {
                var k = t[i];
                if (k.TokenType == TSqlTokenType.UnicodeStringLiteral)
                {
                    o.Add(k.Text.Substring(1));
                    continue;
                }
                if (k.TokenType == TSqlTokenType.Top && limit == null)
                {
                    int j = Next(i);
                    bool paren = Is(j, TSqlTokenType.LeftParenthesis);
                    j = paren ? Next(j) : j;
                    limit = t[j].Text;
                    i = paren ? Next(j) : j;
                    continue;
                }
                if (!IsId(i))
                {
                    o.Add(k.Text);
                    continue;
                }
                var parts = new List<string> { Unquote(k.Text) };
                int e = i;
                while (Is(e + 1, TSqlTokenType.Dot))
                {
                    e++;
                    parts.Add(IsId(e + 1) ? Unquote(t[++e].Text) : "");
                }
                var name = parts[^1].ToLowerInvariant();
                var prev = parts.Count > 1 ? parts[^2].ToLowerInvariant() : "";
                var cat = name == "sysdatabases" || name == "databases" && prev == "sys" ? "__dbs"
                    : name == "database_files" && prev == "sys" ? "__files"
                    : name == "sysprocesses" ? "__procs" : null;
                if (cat != null)
                {
                    need.Add(cat);
                    o.Add("temp." + cat);
                }
                else if (prev == "dbo")
                {
                    o.Add(t[e].Text);
                }
                else if (parts.Count == 1 && name == "isnull" && Is(Next(i), TSqlTokenType.LeftParenthesis))
                {
                    o.Add("ifnull");
                }
                else if (parts.Count == 1 && name == "max" && o.Count > 0 && o[^1] == "(" && Is(Next(i), TSqlTokenType.RightParenthesis))
                {
                    o.RemoveAt(o.Count - 1);
                    e = Next(i);
                }
                else
                {
                    o.AddRange(Enumerable.Range(i, e - i + 1).Select(x => t[x].Text));
                }
                i = e;
            }
            foreach (var c in need)
            {
                Materialise(c);
            }
            var sql = string.Concat(o).TrimEnd();
            return limit == null ? sql : sql.TrimEnd(';') + " LIMIT " + limit;
        }

        static string Unquote(string s) => s.StartsWith('[') ? s[1..^1].Replace("]]", "]") : s.Trim('"');

        void Materialise(string name)
        {
            // The catalog views shrink to a few columns; sysprocesses has only three, and every
            // login is sa.
            var (cols, rows) = name switch
            {
                "__dbs" => ("name NVARCHAR COLLATE NOCASE, dbid INT, database_id INT, state_desc NVARCHAR, filename NVARCHAR",
                    Server.Dbs.Select(d => new object[] { d.Name, d.Id, d.Id, d.Offline ? "OFFLINE" : "ONLINE", d.Mdf })),
                "__files" => ("file_id INT, type INT, type_desc NVARCHAR, name NVARCHAR COLLATE NOCASE, physical_name NVARCHAR",
                    Server.LogicalNames(Conn).Select((l, i) => new object[] { i + 1, i, i == 0 ? "ROWS" : "LOG", l, i == 0 ? Cur.Mdf : Cur.Ldf })),
                _ => ("spid INT, dbid INT, loginame NVARCHAR COLLATE NOCASE",
                    Server.Sessions.Select(s => new object[] { s.Spid, s.Cur?.Id, "sa" })),
            };
            Server.Run(Conn, $"DROP TABLE IF EXISTS temp.{name}");
            Server.Run(Conn, $"CREATE TEMP TABLE {name} ({cols})");
            foreach (var r in rows)
            {
                Server.Run(Conn, $"INSERT INTO temp.{name} VALUES ({string.Join(",", r.Select((_, i) => "@p" + i))})", r);
            }
        }
    }
}
