using EVMETOR.Core.Utils;
using System.Collections.Specialized;
using System.IO;

namespace EVMETOR.SwitchXSK
{
    /// <summary>
    /// 星食客安装信息
    /// </summary>
    public static class XSKInstallModel
    {
        private static IISSiteInfo iisSite;

        /// <summary>
        /// 星食客数据库连接串
        /// </summary>
        public static string ConnectionStrKey { get; private set; }
        /// <summary>
        /// IIS站点名称
        /// </summary>
        public static string SiteName { get; private set; }
        /// <summary>
        /// 门店服务主机目录
        /// </summary>
        public static string hostpath { get; private set; }
        /// <summary>
        /// 门店服务端口
        /// </summary>
        public static string HostPort { get; private set; }
        /// <summary>
        /// 门店服务名称
        /// </summary>
        public static string BranchServiceName { get; private set; }

        /// <summary>
        /// IIS站点,未找到时为null
        /// </summary>
        public static IISSiteInfo IISSite
        {
            get { return iisSite ?? (iisSite = IISSiteInfo.Find(SiteName)); }
        }

        /// <summary>
        /// 从配置加载安装信息
        /// </summary>
        /// <param name="settings">配置参数</param>
        public static void Load(NameValueCollection settings)
        {
            ConnectionStrKey = settings["XSKConnectionString"];
            SiteName = settings["XSKSiteName"];
            hostpath = settings["XSKHostPath"];
            HostPort = settings["XSKHostPort"];
            BranchServiceName = settings["XSKBranchServiceName"];
            iisSite = null;
        }

        /// <summary>
        /// 停止星食客门店服务
        /// </summary>
        public static void KillService()
        {
            HSKInstallModel.KillService(BranchServiceName);
        }

        /// <summary>
        /// 把星食客网站端口写入门店服务的 Data\Version.ini
        /// </summary>
        public static void SaveWebPortParamter()
        {
            string webPort = IISSite == null ? "8088" : IISSite.ServerPort;
            IniFileHelper.SetLocalSysParam("para", "WebPort", webPort, Path.Combine(hostpath, "Data", "Version.ini"));
        }
    }
}
