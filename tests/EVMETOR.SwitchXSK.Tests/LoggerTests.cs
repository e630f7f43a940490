/*
 * Checks that, after Program.Init, SILogger writes plain log lines to LogFile.txt and exception
 * text to ErrorFile.txt under the test's base directory, and that ReadLog returns text ending with
 * the message just written, placed after a colon.
 */
using EvmeTor.SwitchXSK;
using System;
using System.IO;
using Xunit;

namespace EVMETOR.SwitchXSK.Tests
{
    [Collection("StandIns")]
    public class LoggerTests
    {
        private readonly StandIns host;

        public LoggerTests(StandIns host)
        {
            this.host = host;
        }

        [Fact]
        public void LogIsWrittenWhereTheStartPointsIt()
        {
            Program.Init(host.Settings("hsk", "xsk", host.Root));
            // A fresh GUID marks this run's lines, so text left in the files by earlier runs
            // cannot satisfy the asserts.
            string mark = Guid.NewGuid().ToString();

            SILogger.WriteLog("日志" + mark);
            SILogger.WriteErrorFile(new InvalidOperationException(mark));

            Assert.Contains("日志" + mark, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogFile.txt")));
            Assert.EndsWith(":日志" + mark + Environment.NewLine, SILogger.ReadLog());
            Assert.Contains("System.InvalidOperationException: " + mark, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorFile.txt")));
        }
    }
}
