/*
 * Gives the switcher static SQL Server access through four static settings, which callers set
 * before the first query. Every call builds the connection string fresh from these settings and
 * uses its own connection, closing it before it returns, so a change to the settings applies from
 * the next call on. ExecuteSqlTran is the one member that groups several statements; on failure it
 * rolls back, logs through SILogger and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace EvmeTor.SwitchXSK
{
    public class SIDBHelper
    {
        /// <summary>
        /// 数据库服务器
        /// </summary>
        public static string Server { get; set; }
        /// <summary>
        /// 数据库名
        /// </summary>
        public static string DataBaseName { get; set; }
        /// <summary>
        /// 数据库用户
        /// </summary>
        public static string UserName { get; set; }
        /// <summary>
        /// 数据库密码
        /// </summary>
        public static string Password { get; set; }

        /// <summary>
        /// 以当前的服务器、数据库、用户和密码组成的连接串
        /// </summary>
        private static string ConnectionString
        {
            // Only SQL Server authentication is built: the user and password go into the string,
            // and integrated security stays off.
            get { return new SqlConnectionStringBuilder { DataSource = Server, InitialCatalog = DataBaseName, UserID = UserName, Password = Password }.ConnectionString; }
        }

        /// <summary>
        /// 执行查询,返回第一行第一列,无结果返回null
        /// </summary>
        /// <param name="sql">查询语句</param>
        public static object GetSingle(string sql)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                object value = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row comes back and DBNull when the first cell
                // is NULL; both are returned as null.
                return value == null || value is DBNull ? null : value;
            }
        }

        /// <summary>
        /// 执行查询,返回结果表
        /// </summary>
        /// <param name="sql">查询语句</param>
        public static DataTable GetData(string sql)
        {
            // The adapter opens and closes its own connection from the string, so no explicit Open
            // is needed.
            using (SqlDataAdapter adapter = new SqlDataAdapter(sql, ConnectionString))
            {
                DataTable table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        /// <summary>
        /// 执行SQL语句,返回影响的行数
        /// </summary>
        /// <param name="sql">SQL语句</param>
        public static int ExecuteSql(string sql)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                // The count is -1 for statements that touch no rows, or when NOCOUNT is on.
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 在一个事务中执行多条SQL语句,出错时回滚
        /// </summary>
        /// <param name="sqlList">SQL语句</param>
        public static void ExecuteSqlTran(List<string> sqlList)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                // Every command below must carry this transaction, since SqlClient rejects a
                // command that lacks it on a connection with a pending transaction.
                SqlTransaction tran = conn.BeginTransaction();
                try
                {
                    foreach (string sql in sqlList)
                    {
                        using (SqlCommand cmd = new SqlCommand(sql, conn, tran))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // Commit is reached only after every statement has succeeded, in list order;
                    // an empty list commits an empty transaction.
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    SILogger.WriteLog("执行事务出错,已回滚:" + ex.Message);
                    // throw; rethrows the original exception with its stack, so callers still see
                    // the failure after the rollback and the log entry.
                    throw;
                }
            }
        }
    }
}
