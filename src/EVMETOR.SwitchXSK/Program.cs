using EVMETOR.SwitchXSK;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Windows.Forms;

namespace EvmeTor.SwitchXSK
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Init(ConfigurationManager.AppSettings);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmInstall());
        }

        /// <summary>
        /// 设置日志路径,加载汇食客和星食客的安装信息
        /// </summary>
        /// <param name="settings">配置参数</param>
        internal static void Init(NameValueCollection settings)
        {
            SILogger.LogPath = AppDomain.CurrentDomain.BaseDirectory;
            HSKInstallModel.Load(settings);
            XSKInstallModel.Load(settings);
        }
    }
}
