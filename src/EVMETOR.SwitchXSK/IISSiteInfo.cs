using System;
using System.DirectoryServices;

namespace EVMETOR.SwitchXSK
{
    /// <summary>
    /// IIS站点信息
    /// </summary>
    public class IISSiteInfo
    {
        /// <summary>
        /// 站点的 IIsWebServer 节点
        /// </summary>
        public DirectoryEntry DirectoryEntry { get; private set; }

        /// <summary>
        /// 站点的(第一个)绑定 "IP:端口:主机头"
        /// </summary>
        public string ServerBindings
        {
            get { return Convert.ToString(DirectoryEntry.Properties["ServerBindings"][0]); }
        }

        /// <summary>
        /// 站点端口
        /// </summary>
        public string ServerPort
        {
            get { return ServerBindings.Split(':')[1]; }
        }

        /// <summary>
        /// 按站点名称(ServerComment)查找IIS站点,未找到返回null
        /// </summary>
        /// <param name="siteName">站点名称</param>
        public static IISSiteInfo Find(string siteName)
        {
            using (DirectoryEntry root = new DirectoryEntry("IIS://localhost/W3SVC"))
            {
                foreach (DirectoryEntry entry in root.Children)
                {
                    if (entry.SchemaClassName == "IIsWebServer" && Convert.ToString(entry.Properties["ServerComment"].Value) == siteName)
                    {
                        return new IISSiteInfo { DirectoryEntry = entry };
                    }
                    entry.Dispose();
                }
            }
            return null;
        }
    }
}
