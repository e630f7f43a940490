using Microsoft.Win32;
using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace EVMETOR.SwitchXSK
{
    /// <summary>
    /// 汇食客安装信息
    /// </summary>
    public static class HSKInstallModel
    {
        private static IISSiteInfo iisSite;

        /// <summary>
        /// 数据库服务器
        /// </summary>
        public static string DBServer { get; private set; }
        /// <summary>
        /// 数据库名
        /// </summary>
        public static string DBName { get; private set; }
        /// <summary>
        /// 数据库用户
        /// </summary>
        public static string DBUser { get; private set; }
        /// <summary>
        /// 数据库密码
        /// </summary>
        public static string DBUsrPwd { get; private set; }
        /// <summary>
        /// 汇食客数据库连接串
        /// </summary>
        public static string ConnectionStrKey { get; private set; }
        /// <summary>
        /// 产品注册码(注册表 Uninstall 子键)
        /// </summary>
        public static string ProductGuid { get; private set; }
        /// <summary>
        /// 安装目录
        /// </summary>
        public static string Location { get; private set; }
        /// <summary>
        /// 安装版本
        /// </summary>
        public static string Version { get; private set; }
        /// <summary>
        /// IIS站点名称
        /// </summary>
        public static string SiteName { get; private set; }
        /// <summary>
        /// 门店服务名称
        /// </summary>
        public static string ServiceName { get; private set; }

        /// <summary>
        /// IIS站点,未找到时为null
        /// </summary>
        public static IISSiteInfo IISSite
        {
            get { return iisSite ?? (iisSite = IISSiteInfo.Find(SiteName)); }
        }

        /// <summary>
        /// 从配置和注册表加载安装信息
        /// </summary>
        /// <param name="settings">配置参数</param>
        public static void Load(NameValueCollection settings)
        {
            DBServer = settings["HSKDBServer"];
            DBName = settings["HSKDBName"];
            DBUser = settings["HSKDBUser"];
            DBUsrPwd = settings["HSKDBPwd"];
            ConnectionStrKey = new SqlConnectionStringBuilder { DataSource = DBServer, InitialCatalog = DBName, UserID = DBUser, Password = DBUsrPwd }.ConnectionString;
            ProductGuid = settings["HSKProductGuid"];
            SiteName = settings["HSKSiteName"];
            ServiceName = settings["HSKServiceName"];
            string regPath = $@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{ProductGuid}";
            Location = Convert.ToString(Registry.GetValue(regPath, "InstallLocation", ""));
            Version = Convert.ToString(Registry.GetValue(regPath, "DisplayVersion", ""));
            iisSite = null;
        }

        /// <summary>
        /// 停止汇食客门店服务
        /// </summary>
        public static void KillService()
        {
            KillService(ServiceName);
        }

        /// <summary>
        /// 停止服务并等待其停止,未安装的服务不处理
        /// </summary>
        /// <param name="serviceName">服务名称</param>
        internal static void KillService(string serviceName)
        {
            ServiceController svc = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
            if (svc == null || svc.Status == ServiceControllerStatus.Stopped)
            {
                return;
            }
            svc.Stop();
            for (int i = 0; i < 60; i++)
            {
                svc.Refresh();
                if (svc.Status == ServiceControllerStatus.Stopped)
                {
                    return;
                }
                Thread.Sleep(1000);
            }
            throw new Exception($"服务{serviceName}停止失败，处理超时！");
        }
    }
}
