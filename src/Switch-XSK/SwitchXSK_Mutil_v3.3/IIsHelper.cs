using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Management;
using Microsoft.Win32;
using System.Security.AccessControl;
using Microsoft.Web.Administration;
using PropertyCollection = System.Data.PropertyCollection;

namespace EvmeTor.SwitchXSK
{
    public class SIIisHelper
    {
        /// <summary>
        /// Static metabase handle for the W3SVC node, created once when the class is first used.
        /// The GetWebSiteInfo overloads and CreateNewIISWebServer share it, while the other methods
        /// open their own DirectoryEntry to the same or a child path.
        /// </summary>
        static DirectoryEntry iisDE = new DirectoryEntry("IIS://localhost/W3SVC");

        public static bool IsIISSetup
        {
            get
            {
                // Registry.GetValue returns the default "0" when the value is missing under an
                // existing key, and null only when the key itself is absent, so both cases end as
                // false.
                object iis = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\Oc Manager\Subcomponents", "iis_inetmgr", "0");
                if (iis == null) return false;
                // Only a value whose text is exactly "1" counts as installed; a DWORD 1
                // stringifies to "1" and yields true, any other value yields false.
                if (iis.ToString().Equals("1"))
                    return true;
                else
                    return false;
            }
        }

        public static int GetIISVersion()
        {
            // MajorVersion decides which API every version-branching method uses (7 and above
            // means ServerManager). If the key is absent reg is null and the next line throws; a
            // missing value makes the int unboxing throw.
            RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\W3SVC\Parameters");
            int majVersion = (int)reg.GetValue("MajorVersion");
            return majVersion;
        }

        /// <summary>
        /// Get IIs Web Server Hashtable
        /// </summary>
        public static Hashtable GetLocationIIsWebServers()
        {
            // Keys are site display names (ServerComment) and values are metabase site IDs as
            // strings; two sites with the same display name make Hashtable.Add throw
            // ArgumentException.
            Hashtable webServer = new Hashtable();
            GetWebSiteInfo(ref webServer);
            return webServer;
        }

        /// <summary>
        /// Create New IIS Virtual Web Site.
        /// </summary>
        public static void CreateNewIISWebServer(string webServerName, string path, int port)
        {
            // Returns one more than the highest existing site ID, or throws if a site already
            // binds exactly ":port:", so nothing is created when the port is taken.
            int ID = GetWebSiteInfo(port);
            SILogger.WriteLog("查找网站是否存在返回ID偷值" + ID.ToString());
            // ADSI "Create" builds an IIsWebServer child of W3SVC named by the numeric ID; it is
            // not written to the metabase until SetInfo below.
            using (DirectoryEntry newserver = (DirectoryEntry)iisDE.Invoke("Create", new object[] { "IIsWebServer", ID }))
            {
                SILogger.WriteLog("创建新实例成功：" + ID.ToString() );
                newserver.Invoke("Put", new object[] { "ServerComment", webServerName });
                newserver.Invoke("Put", new object[] { "KeyType", "IIsWebServer" });
                // Binding text is IP:port:host with IP and host left empty; port 8080 gives
                // ":8080:", the exact string GetWebSiteInfo(int) compares against when checking
                // for a taken port.
                newserver.Invoke("Put", new object[] { "ServerBindings", ":" + port.ToString() + ":" });
                newserver.Invoke("Put", new object[] { "ServerState", 2 });
                newserver.Invoke("Put", new object[] { "FrontPageWeb", 1 });
                newserver.Invoke("Put", new object[] { "DefaultDoc", "Default.aspx" });
                newserver.Invoke("Put", new object[] { "ServerAutoStart", 1 });
                newserver.Invoke("Put", new object[] { "ServerSize", 1 });
                // The server object must be persisted before its Root child can be added beneath
                // it.
                newserver.Invoke("SetInfo");

                // Root is the site's top virtual directory; it carries the physical path and the
                // application settings for the whole site.
                using (DirectoryEntry rootvDir = newserver.Children.Add("Root", "IISWebVirtualDir"))
                {
                    rootvDir.Properties["AppIsolated"][0] = 2;//application protected;
                    rootvDir.Properties["Path"][0] = path;
                    rootvDir.Properties["AccessFlags"][0] = 513;//enable script;
                    rootvDir.Properties["FrontPageWeb"][0] = 1;
                    rootvDir.Properties["AppFriendlyName"][0] = webServerName;
                    // AppCreate turns Root into an application; the same value 2 and flags 513 are
                    // also supplied by GetDefaultVirtualDirSetting for virtual directories.
                    rootvDir.Invoke("AppCreate", new object[] { true });
                    // Root is committed first, then the parent, so both the child's properties and
                    // the server node reach the metabase.
                    rootvDir.CommitChanges();
                }
                newserver.CommitChanges();
            }

        }

        public static string DelWebSite(string WebSiteName)
        {
            try
            {
                // The web service is stopped before any lookup and restarted in the finally block,
                // so it comes back up even when the site is missing or removal fails.
                SIIisHelper.StopIIS();
                // Results are returned as strings starting with "error:" or "successful:" instead
                // of being thrown; callers must inspect the prefix.
                if (!IsWebsiteExist(WebSiteName)) return "error:该站点不存在.";
                // GetWebSiteID matches the name ignoring case against bindings or display name and
                // returns -1 when nothing matches; Find with "-1" then throws and is reported by
                // the inner catch.
                int WebSiteID = GetWebSiteID("localhost", WebSiteName);
                DirectoryEntry DEntry = new DirectoryEntry("IIS://localhost/W3SVC");
                try
                {
                    // RefreshCache reloads the W3SVC node so Children reflects the metabase as it
                    // is now.
                    DEntry.RefreshCache();
                    DirectoryEntry Entry = DEntry.Children.Find(WebSiteID.ToString(), "IIsWebServer");
                    DEntry.Children.Remove(Entry);
                    DEntry.CommitChanges();
                    DEntry.Close();
                    return "successful:删除站点" + WebSiteName + "成功!";
                }
                catch (Exception e)
                {
                    return "error:删除站点失败." + e.Message;
                }

            }
            catch (Exception e)
            {
                return "error:删除站点失败." + e.Message;
            }
            finally
            {
                SIIisHelper.StartIIS();
            }
        }
        /// <summary>
        /// Create New IIS Virtual Directory.
        /// </summary>
        public static void CreateNewVirtualDir( string website,string virDirName, string pathToRoot, string poolFrameworkVer, PropertyCollection properties)
        {
            try
            {
                // IIS 7 and above: the application and its pool are written through ServerManager
                // in one CommitChanges; older IIS goes through the metabase.
                if (SIIisHelper.GetIISVersion() >= 7)
                {
                    ServerManager serverMgr = new ServerManager();
                    serverMgr.Sites[website].Applications.Add("/" + virDirName, pathToRoot);
                    var newApp = serverMgr.Sites[website].Applications["/" + virDirName];
                    // An existing pool with the directory's name is reused, otherwise one is
                    // created; either way its settings are overwritten below.
                    var pool = serverMgr.ApplicationPools[virDirName];
                    if (pool == null)
                    {
                        serverMgr.ApplicationPools.Add(virDirName);
                        pool = serverMgr.ApplicationPools[virDirName];
                    }
                    // The pool gets the caller's runtime version, integrated pipeline, LocalSystem
                    // identity and 32-bit mode, e.g. virDirName "shop" yields application "/shop"
                    // running in pool "shop".
                    pool.Name = virDirName;
                    pool.ManagedRuntimeVersion =poolFrameworkVer;
                    pool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
                    pool.ProcessModel.IdentityType = ProcessModelIdentityType.LocalSystem;
                    pool.Enable32BitAppOnWin64 = true;
                    newApp.ApplicationPoolName = virDirName;
                    serverMgr.CommitChanges();
                    // Recycling after the commit restarts the pool's worker processes so they pick
                    // up the new settings.
                    pool.Recycle();
                }
                else
                {
                    // On older IIS an existing directory aborts with an exception before anything
                    // is created.
                    if (SIIisHelper.GetVirtualDir(website, virDirName)) throw new Exception("虚拟目录已存在");
                    // rootDE is the site's Root virtual directory, or null when no site has that
                    // display name.
                    using (DirectoryEntry rootDE = SIIisHelper.GetWebSiteInfo(website))
                    {
                        // The pool is created (if absent) before the directory so AssignAppPool
                        // can bind to it by name.
                        SIIisHelper.CreateAppPool(virDirName);
                        using (DirectoryEntry newvdir = rootDE.Children.Add(virDirName, "IIsWebVirtualDir"))
                        {
                            // The new child is committed before its properties are copied;
                            // UpdateVDirInfo reads and casts every key, so properties must contain
                            // each key GetDefaultVirtualDirSetting supplies, with the same value
                            // types.
                            newvdir.CommitChanges();
                            rootDE.CommitChanges();
                            UpdateVDirInfo(newvdir, ref properties);
                            // AppCreate makes the directory an application; AssignAppPool then
                            // calls AppCreate3 on the same entry to bind the pool.
                            newvdir.Invoke("AppCreate", new object[] { true });
                            newvdir.CommitChanges();
                            rootDE.CommitChanges();
                            SIIisHelper.AssignAppPool(newvdir, virDirName);
                            // aspnet_regiis runs last, after all commits, because it targets the
                            // committed metabase path of the directory.
                            SIIisHelper.SetAspnetVersion(newvdir);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 创建新应用程序池
        /// </summary>
        /// <param name="AppPoolName">应用程序池名称</param>
        public static void CreateAppPool(string AppPoolName)
        {
            try
            {
                // Pools live as metabase children of W3SVC/AppPools and are matched by exact,
                // case-sensitive name; an existing pool is left unchanged.
                DirectoryEntry applicationPools = new DirectoryEntry("IIS://localhost/W3SVC/AppPools");
                bool AppPoolExists = false;
                // The scan does not stop at a match; it visits every pool.
                foreach (DirectoryEntry existingPool in applicationPools.Children)
                {
                    if (existingPool.Name==AppPoolName)
                    {
                        AppPoolExists=true;
                    }
                }
                if (!AppPoolExists)
                {
                    DirectoryEntry newPool = applicationPools.Children.Add(AppPoolName, "IIsApplicationPool");
                    newPool.Properties["AppPoolIdentityType"][0] = 0;
                    newPool.Properties["ManagedPipelineMode"][0] = ManagedPipelineMode.Integrated;
                    // New pools always get runtime "v4.0", independent of the poolFrameworkVer
                    // that the IIS 7 branch of CreateNewVirtualDir uses; 32-bit mode is set only
                    // on a 64-bit OS.
                    newPool.Properties["ManagedRuntimeVersion"][0] = "v4.0";
                    if (Environment.Is64BitOperatingSystem)
                    {
                        newPool.Properties["Enable32BitAppOnWin64"][0] = true;
                    }
                    newPool.CommitChanges();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 绑定虚拟目录到应用程序池
        /// </summary>
        /// <param name="newvdir">虚拟子目录</param>
        /// <param name="AppPoolName">应用程序池</param>
        public static void AssignAppPool(DirectoryEntry newvdir, string AppPoolName)
        {
            try
            {
                // The three values are passed positionally to the ADSI AppCreate3 method: an
                // integer flag, the pool name and a boolean.
                object[] objArray = new object[3];
                objArray[0] = 0;
                objArray[1] = AppPoolName;
                objArray[2] = true;
                newvdir.Invoke("Appcreate3", objArray);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
        /// <summary>
        /// AspNet Version
        /// </summary>
        public static void SetAspnetVersion(DirectoryEntry VDir)
        {
            try
            {
                //2.0.50727
                string windowsDriveStr = System.Environment.GetEnvironmentVariable("windir");
                // Always the .NET 2.0.50727 aspnet_regiis under %windir%\Microsoft.NET\Framework,
                // whatever runtime the pool uses.
                string aspnetExe = windowsDriveStr + @"\Microsoft.NET\Framework\v2.0.50727\aspnet_regiis.exe";
                ProcessStartInfo processInfo = new ProcessStartInfo(aspnetExe);
                string VDirStr = VDir.Path.Substring(VDir.Path.IndexOf("W3SVC", StringComparison.OrdinalIgnoreCase));
                processInfo.Arguments = " -s " + VDirStr;
                processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processInfo.UseShellExecute = false;
                processInfo.CreateNoWindow = true;
                processInfo.RedirectStandardOutput = true;
                processInfo.RedirectStandardError = true;
                Process configASPNET = new Process();
                configASPNET.StartInfo = processInfo;
                configASPNET.Start();
                // Blocks the caller until aspnet_regiis exits; its exit code and redirected output
                // are not examined.
                configASPNET.WaitForExit();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }



        /// <summary>
        /// Builds the property bag UpdateVDirInfo expects: each key it reads is present here with
        /// the type it casts to (bool, string or int). path becomes Path and vdir becomes
        /// AppFriendlyName.
        /// </summary>
        public static PropertyCollection GetDefaultVirtualDirSetting(string path, string vdir)
        {
            PropertyCollection properties = new PropertyCollection();
            properties.Add("AccessRead", true);
            properties.Add("AccessExecute", false);
            properties.Add("AuthBasic", true);
            properties.Add("AuthNTLM", true);
            properties.Add("ContentIndexed", true);
            properties.Add("EnableDefaultDoc", true);
            properties.Add("EnableDirBrowsing", false);
            properties.Add("AccessSSL", false);
            properties.Add("AccessScript", false);
            properties.Add("DefaultDoc", "Default.aspx");
            properties.Add("Path", path);
            properties.Add("AppIsolated", 2);
            properties.Add("AppFriendlyName", vdir);
            properties.Add("AccessFlags", 513);
            properties.Add("FrontPageWeb", 1);
            return properties;
        }

        /// <summary>
        /// Delete IIS Virtual Website Directory.
        /// </summary>
        public static void DeleteVirtualDir(string website, string virDirName)
        {
            try
            {
                if (SIIisHelper.GetIISVersion() >= 7)
                {
                    SILogger.WriteLog("--开始创建虚拟目录IIS7");
                    ServerManager serverMgr = new ServerManager();
                    // A missing application means there is nothing to remove and the method
                    // returns without error.
                    var newApp = serverMgr.Sites[website].Applications["/" + virDirName];
                    if (newApp != null)
                    {
                        serverMgr.Sites[website].Applications.Remove(newApp);
                        serverMgr.CommitChanges();
                    }
                }
                else
                {
                    SILogger.WriteLog("--开始创建虚拟目录其它");
                    // On older IIS a missing directory also returns silently, matching the IIS 7
                    // branch.
                    if (!SIIisHelper.GetVirtualDir(website, virDirName)) return;

                    using (DirectoryEntry rootDE = SIIisHelper.GetWebSiteInfo(website))
                    {
                        foreach (DirectoryEntry subDE in rootDE.Children)
                        {
                            if (subDE.Name == virDirName)
                            {
                                // The ADSI Delete call on the parent takes the child's schema
                                // class and name; each deletion is committed at once.
                                rootDE.Invoke("Delete", new String[] { subDE.SchemaClassName, virDirName });
                                rootDE.CommitChanges();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// update virtual directory settings
        /// </summary>
        /// <param name="newDE"></param>
        /// <param name="properties"></param>
        private static void UpdateVDirInfo(DirectoryEntry newDE, ref PropertyCollection properties)
        {
            // Each value is unboxed with an exact-type cast: an int stored where a bool is
            // expected throws InvalidCastException, and a missing key yields null, which also
            // throws.
            newDE.Properties["AccessRead"][0] = (bool)properties["AccessRead"];
            newDE.Properties["AccessExecute"][0] = (bool)properties["AccessExecute"];
            newDE.Properties["AuthBasic"][0] = (bool)properties["AuthBasic"];
            newDE.Properties["AuthNTLM"][0] = (bool)properties["AuthNTLM"];
            newDE.Properties["ContentIndexed"][0] = (bool)properties["ContentIndexed"];
            newDE.Properties["EnableDefaultDoc"][0] = (bool)properties["EnableDefaultDoc"];
            newDE.Properties["EnableDirBrowsing"][0] = (bool)properties["EnableDirBrowsing"];
            newDE.Properties["AccessSSL"][0] = (bool)properties["AccessSSL"];
            newDE.Properties["AccessScript"][0] = (bool)properties["AccessScript"];
            newDE.Properties["DefaultDoc"][0] = properties["DefaultDoc"].ToString();
            newDE.Properties["Path"][0] = properties["Path"].ToString();
            newDE.Properties["AppIsolated"][0] = (int)properties["AppIsolated"];
            newDE.Properties["AppFriendlyName"][0] = properties["AppFriendlyName"].ToString();
            newDE.Properties["AccessFlags"][0] = (int)properties["AccessFlags"];
            newDE.Properties["FrontPageWeb"][0] = (int)properties["FrontPageWeb"];
        }

        /// <summary>
        /// Get virtual web directory status.
        /// </summary>
        public static bool GetVirtualDir(string webSite, string virDirName)
        {
            bool exists = false;
            // On IIS 7 and above, the directory exists when the named site has an application at
            // "/" + virDirName.
            if (SIIisHelper.GetIISVersion() >= 7)
            {
               
                ServerManager serverMgr = new ServerManager();
                var newApp = serverMgr.Sites[webSite].Applications["/" + virDirName];
                if (newApp != null)
                { 
                    exists=true;
                }
            }
            else
            {
                // On older IIS rootDE is null when no site has that display name, and the result
                // stays false.
                using (DirectoryEntry rootDE = SIIisHelper.GetWebSiteInfo(webSite))
                {
                    if (rootDE != null)
                    {
                        rootDE.RefreshCache();
                        foreach (DirectoryEntry subDE in rootDE.Children)
                        {
                            // Only IIsWebVirtualDir children count; the name match is
                            // case-sensitive and the scan stops at the first hit.
                            if (subDE.SchemaClassName == "IIsWebVirtualDir" && subDE.Name == virDirName)
                            {
                                exists = true;
                                break;
                            }
                        }
                    }
                }
            }
            return exists;
        }

        /// <summary>
        /// Get IIS Web Servers.
        /// </summary>
        private static void GetWebSiteInfo(ref Hashtable webServer)
        {
            // Walks the shared iisDE handle; setting entries to null afterwards only drops the
            // local reference.
            DirectoryEntries entries = iisDE.Children;

            foreach (DirectoryEntry entry in entries)
            {
                if (entry.SchemaClassName == "IIsWebServer")
                {
                    // A site without a ServerComment makes Value.ToString() throw and ends the
                    // scan.
                    webServer.Add(entry.Properties["ServerComment"].Value.ToString(), entry.Name);
                }
            }
            entries = null;
        }

        /// <summary>
        /// Returns the Root virtual directory of the first site whose display name equals website
        /// exactly, or null; callers own the returned entry and dispose it.
        /// </summary>
        public static DirectoryEntry GetWebSiteInfo(string website)
        {
            DirectoryEntry webSite = null;
            DirectoryEntries entries = iisDE.Children;

            foreach (DirectoryEntry entry in entries)
            {
                if (entry.SchemaClassName == "IIsWebServer" && entry.Properties["ServerComment"].Value.ToString() == website)
                {
                    webSite = entry.Children.Find("Root", "IIsWebVirtualDir");
                    break;
                }
            }
            entries = null;

            return webSite;
        }

        /// <summary>
        /// One pass computes the next free site ID and rejects a port that is already bound.
        /// </summary>
        public static int GetWebSiteInfo(int port)
        {
            int ID = 1;
            int currSiteID = 1;
            DirectoryEntries entries = iisDE.Children;
            foreach (DirectoryEntry subDE in entries)
            {
                SILogger.WriteLog("subDE.SchemaClassName:" + subDE.SchemaClassName);
                if (subDE.SchemaClassName == "IIsWebServer")
                {
                    SILogger.WriteLog("查看网站信息IIsWebServer.Name:" + subDE.Name);
                    SILogger.WriteLog("查看网站信息ServerComment:" + subDE.Properties["ServerComment"].Value.ToString());
                    // ID becomes the highest numeric site name plus one, e.g. sites 1, 2 and 5
                    // give 6, and an empty W3SVC gives 1; a non-numeric site name makes
                    // Convert.ToInt32 throw.
                    if ((currSiteID = Convert.ToInt32(subDE.Name)) >= ID)
                    {
                        ID = currSiteID + 1;
                    }
                    bool portExists = false;
                    try
                    {
                        // Only the first binding is compared, as the exact string ":port:", so a
                        // binding with a host header such as ":80:shop" is not a conflict. A
                        // missing binding throws here and is logged, leaving portExists false.
                        portExists = subDE.Properties["ServerBindings"][0].ToString() == ":" + port.ToString() + ":";
                    }
                    catch (Exception ex)
                    {
                        SILogger.WriteLog("查看网站信息ServerComment:" + subDE.Properties["ServerComment"].Value.ToString() + ex.Message);
                    }
                    if (portExists)
                    {
                        // Throwing mid-scan stops CreateNewIISWebServer before it creates
                        // anything.
                        throw new Exception("已经存在端口号为"  + port.ToString() + "的站点。");
                    }
                }
            }
            entries = null;
            SILogger.WriteLog("查看网站信息返回值：" + ID.ToString());
            return ID;
        }
        /// <summary>
        /// Returns the numeric ID of the first site whose whole ServerBindings text or
        /// ServerComment equals siteName ignoring case, or -1 when none does.
        /// </summary>
        private static int GetWebSiteID(string serverName, string siteName)
        {
            int id = -1;
            // Escaping and anchoring make this an exact, case-insensitive match, e.g. "My.Site"
            // matches "my.site" but not "MyXSite".
            Regex regex = new Regex("^" + Regex.Escape(siteName) + "$", RegexOptions.IgnoreCase);
            // An empty server name falls back to localhost.
            if (serverName.Length < 1) serverName = "localhost";
            string ADsPath = string.Format("IIS://{0}/w3svc", serverName);
            DirectoryEntry entry = new DirectoryEntry(ADsPath);
            foreach (DirectoryEntry subEntry in entry.Children)
            {
                if (subEntry.SchemaClassName == "IIsWebServer")
                {
                    // For each site the binding text is tested first, then the display name; the
                    // first site matching either one ends the scan.
                    if (subEntry.Properties["ServerBindings"].Value != null)
                    {
                        string name = subEntry.Properties["ServerBindings"].Value.ToString();
                        if (regex.Match(name).Success)
                        {
                            id = int.Parse(subEntry.Name);
                            break;
                        }
                    }

                    if (subEntry.Properties["ServerComment"].Value != null)
                    {
                        string name = subEntry.Properties["ServerComment"].Value.ToString();
                        if (regex.Match(name).Success)
                        {
                            id = int.Parse(subEntry.Name);
                            break;
                        }
                    }
                }
            }
            return id;
        }
        /// <summary>
        /// is the website exist;
        /// </summary>
        public static bool IsWebsiteExist(string siteName)
        {
            try
            {
                // IIS 7 and above compares names ignoring case and trims only siteName; older IIS
                // needs an exact, case-sensitive ServerComment match.
                if (SIIisHelper.GetIISVersion() >= 7)
                {
                    ServerManager serverMgr = new ServerManager();
                    foreach (var site in serverMgr.Sites)
                    {
                        if (site.Name.ToLower().Equals(siteName.Trim().ToLower()))
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    DirectoryEntry root = new DirectoryEntry("IIS://localhost/W3SVC");
                    foreach (DirectoryEntry entry in root.Children)
                    {
                        if (entry.SchemaClassName == "IIsWebServer")
                        {
                            if (entry.Properties["ServerComment"][0].ToString() == siteName)
                            {

                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception that keeps only the message.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// is the website exist;
        /// </summary>
        public static bool IsWebsiteExist(string siteName, out int port)
        {
            try
            {
                // port is assigned first so it has a value on every return path of the try.
                port = 0;
                bool websiteExist = false;
                int isver = GetIISVersion();
                if (isver >= 7)
                {
                    ServerManager serverMgr = new ServerManager();
                    foreach (var site in serverMgr.Sites)
                    {
                        if (site.Name.ToLower().Equals(siteName.Trim().ToLower()))
                        {
                            websiteExist =true;
                        }
                    }
                }
                // On IIS 7 and above the metabase is scanned only after ServerManager found the
                // site; on older IIS the metabase scan is the only check.
                if (isver < 7 || websiteExist)
                {
                    DirectoryEntry root = new DirectoryEntry("IIS://localhost/W3SVC");
                    foreach (DirectoryEntry entry in root.Children)
                    {
                        if (entry.SchemaClassName == "IIsWebServer")
                        {
                            if (entry.Properties["ServerComment"][0].ToString() == siteName)
                            {
                                websiteExist = true;
                                // Port is the middle field of the first binding, e.g. ":8080:"
                                // splits into "", "8080", "" and gives 8080. If no metabase entry
                                // matches, port stays 0 while an IIS 7 result can still be true.
                                port = Convert.ToInt32(entry.Properties["ServerBindings"][0].ToString().Split(':')[1]);
                            }
                        }
                    }
                }
                return websiteExist;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

        }
        /// <summary>
        /// 停止IIS
        /// </summary>
        public static void StopIIS()
        {
            // Stops the web publishing service by its service name; DelWebSite pairs this with
            // StartIIS in a finally block.
            SIRunEXE.RunCmd("net stop w3svc");
        }
        /// <summary>
        /// 启动IIS
        /// </summary>
        public static void StartIIS()
        {
            SIRunEXE.RunCmd("net start w3svc");
        }
        /// <summary>
        /// 删除应用程序池
        /// </summary>
        /// <param name="AppPoolName"></param>
        public static string DelAppPool(string AppPoolName)
        {
            try
            {
                bool flag = false;
                DirectoryEntry DEntry = new DirectoryEntry("IIS://localhost/W3SVC/AppPools");
                foreach (DirectoryEntry Child in DEntry.Children)
                {
                    // The anchored, escaped pattern makes this an exact pool-name match that
                    // ignores case.
                    Regex regex = new Regex("^" + Regex.Escape(AppPoolName) + "$", RegexOptions.IgnoreCase);
                    if (regex.Match(Child.Name).Success)
                    {
                        flag = true;
                        // DeleteTree removes the pool together with any child entries, and the
                        // loop stops at the first match.
                        Child.DeleteTree();
                        break;
                    }
                }
                // A missing pool is reported through the returned string rather than thrown.
                if (!flag) return "error:应用程序池未找到,删除失败.";
                return "error:删除应用程序池成功";
            }
            catch (Exception e)
            {
                return "error:删除失败." + e.Message;
            }


        }
    }
}
