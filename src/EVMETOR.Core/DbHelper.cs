/*
 * Runs SQL Server scripts and backups for callers that hold either a connection string or an open
 * transaction. Both ExecuteSqlFile overloads get their batches from ReadBatches, which splits the
 * script on lines holding only GO, and send each batch as its own command. BeginTransaction hands
 * an open transaction to the caller, who must finish it. BackupDatabase names the backup after the
 * catalog and the local time and lets the server write it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace EVMETOR.Core
{
    public static class DbHelper
    {
        /// <summary>
        /// 执行脚本文件,按只有 GO 的行分批执行
        /// </summary>
        /// <param name="connectionString">连接串</param>
        /// <param name="file">脚本文件</param>
        public static void ExecuteSqlFile(string connectionString, string file)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                // Each batch runs as a separate command on the one connection, with no
                // transaction, so if a later batch throws, the batches before it stay applied.
                foreach (string batch in ReadBatches(file))
                {
                    using (SqlCommand cmd = new SqlCommand(batch, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// 在事务中执行脚本文件,按只有 GO 的行分批执行
        /// </summary>
        /// <param name="tran">事务</param>
        /// <param name="file">脚本文件</param>
        /// <param name="timeoutSeconds">每批的超时秒数</param>
        public static void ExecuteSqlFile(SqlTransaction tran, string file, int timeoutSeconds)
        {
            foreach (string batch in ReadBatches(file))
            {
                using (SqlCommand cmd = new SqlCommand(batch, tran.Connection, tran))
                {
                    // The timeout counts for each batch separately, not for the whole file; 0 lets
                    // a batch run with no limit.
                    cmd.CommandTimeout = timeoutSeconds;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 打开连接并开始事务,由调用方提交或回滚
        /// </summary>
        /// <param name="connectionString">连接串</param>
        public static SqlTransaction BeginTransaction(string connectionString)
        {
            SqlConnection conn = new SqlConnection(connectionString);
            conn.Open();
            // The connection is not disposed here: it stays open behind the returned transaction,
            // so the caller owns both.
            return conn.BeginTransaction();
        }

        /// <summary>
        /// 备份连接串所指的数据库到本机程序目录下的 Backup 文件夹
        /// </summary>
        /// <param name="connectionString">连接串</param>
        /// <returns>备份文件路径</returns>
        public static string BackupDatabase(string connectionString)
        {
            string dbName = new SqlConnectionStringBuilder(connectionString).InitialCatalog;
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backup");
            Directory.CreateDirectory(folder);
            // The time is kept to the second, e.g. Sales_yyyyMMddHHmmss.bak for catalog Sales; two
            // backups in the same second get the same name, and WITH INIT makes the second one
            // overwrite the first.
            string file = Path.Combine(folder, $"{dbName}_{DateTime.Now:yyyyMMddHHmmss}.bak");
            // The catalog goes into a bracketed identifier with ] doubled, and the path into a
            // string literal with ' doubled. The path is built on this machine, but BACKUP writes
            // it on the server.
            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand cmd = new SqlCommand($"BACKUP DATABASE [{dbName.Replace("]", "]]")}] TO DISK = '{file.Replace("'", "''")}' WITH INIT", conn))
            {
                conn.Open();
                // 0 removes the command timeout, since a backup can take longer than the default
                // 30 seconds.
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
            }
            return file;
        }

        private static IEnumerable<string> ReadBatches(string file)
        {
            // Multiline makes ^ and $ match at each line, so a line splits the script only if it
            // holds GO alone, in any case, with whitespace around it (including a trailing \r). A
            // line such as GO 5 does not split. Batches that are empty or only whitespace are
            // dropped.
            return Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
                .Where(batch => batch.Trim().Length > 0);
        }
    }
}
