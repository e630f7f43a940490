/*
 * Runs a command line through cmd.exe with no window, blocks until it ends, and logs the command
 * with its exit code.
 */
using System.Diagnostics;

namespace EvmeTor.SwitchXSK
{
    public class SIRunEXE
    {
        /// <summary>
        /// 通过 cmd.exe /c 执行命令行并等待结束
        /// </summary>
        /// <param name="cmd">命令行</param>
        public static void RunCmd(string cmd)
        {
            // /c makes cmd exit when the command finishes, so the logged code is the command's
            // own.
            ProcessStartInfo info = new ProcessStartInfo("cmd.exe", "/c " + cmd);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                SILogger.WriteLog($"执行命令:{cmd},返回:{process.ExitCode}");
            }
        }
    }
}
