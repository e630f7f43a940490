/*
 * Appends timestamped lines to LogFile.txt or ErrorFile.txt in the directory held in the static
 * LogPath, and reads the whole log back as one string. Each call opens the file, writes or reads
 * it with the system default encoding, and closes it, so no handle stays open between calls.
 * WriteLog discards every failure, while WriteErrorFile and ReadLog let exceptions reach the
 * caller.
 */
using System;
using System.Text;
using System.IO;

namespace EvmeTor.SwitchXSK
{
    public class SILogger
    {
        /// <summary>
        /// log文件路径
        /// </summary>
        public static string LogPath
        {
            get;
            set;
        }
        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="ex">异常信息</param>
        public static void WriteErrorFile(Exception ex)
        {

            string strErrInfoFile = Path.Combine(LogPath, "ErrorFile.txt");
            StreamWriter sw = null;

            try
            {
                // Opens in append mode with the default system encoding; ReadLog reads with the
                // same encoding so the text round-trips.
                sw = new StreamWriter(strErrInfoFile, true, Encoding.Default);
                sw.WriteLine("error:" + DateTime.Now.ToString() + ":" + ex.ToString());
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                    sw = null;
                }
            }
        }
        /// <summary>
        /// 记录软件运行日志
        /// </summary>
        /// <param name="strinput">日志信息</param>
        public static void WriteLog(string strinput)
        {
            // The outer catch discards every exception, including an unset LogPath, so logging
            // never interrupts the IIS operations that call it.
            try
            {
                string strLogInfoFile = Path.Combine(LogPath, "LogFile.txt");
                StreamWriter sw = null;

                try
                {
                    sw = new StreamWriter(strLogInfoFile, true, Encoding.Default);
                    sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ":" + strinput);
                }
                finally
                {
                    if (sw != null)
                    {
                        sw.Close();
                        sw = null;
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// 读取最后的日志信息
        /// </summary>
        /// <returns></returns>
        public static string ReadLog()
        {
            string strLogInfoFile = Path.Combine(LogPath, "LogFile.txt");
            string strinput = "";

            StreamReader sr = null;

            try
            {
                // A missing log file yields an empty string instead of an exception.
                if (File.Exists(strLogInfoFile))
                {
                    sr = new StreamReader(strLogInfoFile, Encoding.Default);
                    strinput = sr.ReadToEnd();
                }
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                    sr = null;
                }
            }

            return strinput;
        }
    }
}
