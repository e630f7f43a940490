using EvmeTor.SwitchXSK;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace EVMETOR.SwitchXSK.Tests
{
    [Collection("StandIns")]
    public class IisTests
    {
        private const string MajorVersionKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\W3SVC\Parameters";
        private readonly StandIns host;

        public IisTests(StandIns host)
        {
            this.host = host;
            // xUnit makes a new instance for every test while StandIns is shared, so each test
            // starts from the sites XSK (1) and HSK (2) and IIS 7.
            host.ResetHost();
            SILogger.LogPath = host.Root;
        }

        private XElement Node(string tag, string attribute, string value)
        {
            return host.MetaBase.Descendants(tag).SingleOrDefault(e => (string)e.Attribute(attribute) == value);
        }

        [Fact]
        public void WebsiteIsCreatedListedFoundAndDeleted()
        {
            Assert.True(SIIisHelper.IsIISSetup);
            Assert.Equal(7, SIIisHelper.GetIISVersion());

            SIIisHelper.CreateNewIISWebServer("SK", "/srv/sk", 8095);

            // Ids 1 and 2 belong to XSK and HSK, so the new site gets "3".
            Assert.Equal("3", SIIisHelper.GetLocationIIsWebServers()["SK"]);
            Assert.Equal("/srv/sk", (string)Node("IIsWebServer", "ServerComment", "SK").Element("IIsWebVirtualDir").Attribute("Path"));
            // Port 8095 is already taken by SK, so the second create must throw and leave no site
            // named Other behind.
            Assert.Equal("已经存在端口号为8095的站点。", Assert.Throws<Exception>(() => SIIisHelper.CreateNewIISWebServer("Other", "/srv/other", 8095)).Message);
            Assert.Null(Node("IIsWebServer", "ServerComment", "Other"));
            Assert.True(SIIisHelper.IsWebsiteExist("SK", out int port));
            Assert.Equal(8095, port);
            Assert.StartsWith("successful:", SIIisHelper.DelWebSite("SK"));
            Assert.Null(Node("IIsWebServer", "ServerComment", "SK"));
            // Deleting SK must leave the other sites and the w3svc service as they were.
            Assert.NotNull(Node("IIsWebServer", "ServerComment", "XSK"));
            Assert.Equal("Running", host.ServiceStatus("w3svc"));
            Assert.False(SIIisHelper.IsWebsiteExist("SK"));
            Assert.Equal("error:该站点不存在.", SIIisHelper.DelWebSite("SK"));
            Assert.Equal("Running", host.ServiceStatus("w3svc"));

            DirectoryEntry xsk = new DirectoryEntry("IIS://localhost/W3SVC/1");
            xsk.Properties["ServerBindings"].Value = "127.0.0.1:8088:xsk.local";
            xsk.CommitChanges();
            Assert.True(SIIisHelper.IsWebsiteExist("XSK", out port));
            Assert.Equal(8088, port);
        }

        [Fact]
        public void VirtualDirectoryWithItsPoolOnIis7AndIis6()
        {
            string path = Path.Combine(host.Root, "api");
            SIIisHelper.CreateNewVirtualDir("XSK", "api", path, "v4.0", SIIisHelper.GetDefaultVirtualDirSetting(path, "api"));

            XElement vdir = Node("IIsWebVirtualDir", "Name", "api");
            Assert.Equal(path, (string)vdir.Attribute("Path"));
            Assert.Equal("api", (string)vdir.Attribute("AppPoolId"));
            Assert.Equal("v4.0", (string)Node("IIsApplicationPool", "Name", "api").Attribute("ManagedRuntimeVersion"));
            Assert.True(SIIisHelper.GetVirtualDir("XSK", "api"));
            // MajorVersion 6 makes GetVirtualDir take its IIS 6 path; HSK has no "api" directory,
            // so that lookup is false.
            Registry.SetValue(MajorVersionKey, "MajorVersion", 6);
            Assert.True(SIIisHelper.GetVirtualDir("XSK", "api"));
            Assert.False(SIIisHelper.GetVirtualDir("HSK", "api"));
            // Back to 7 before the delete, so it takes the IIS 7 path.
            Registry.SetValue(MajorVersionKey, "MajorVersion", 7);

            SIIisHelper.DeleteVirtualDir("XSK", "api");

            Assert.Null(Node("IIsWebVirtualDir", "Name", "api"));
            Assert.False(SIIisHelper.GetVirtualDir("XSK", "api"));

            // IIS 6 sets the new directory's ASP.NET version with aspnet_regiis; this one writes down its arguments.
            Registry.SetValue(MajorVersionKey, "MajorVersion", 6);
            // windir points into the temporary folder so the program finds the script below as
            // aspnet_regiis under Microsoft.NET/Framework/v2.0.50727.
            Environment.SetEnvironmentVariable("windir", Path.Combine(host.Root, "win"));
            string regiis = Path.Combine(host.Root, "win", "Microsoft.NET", "Framework", "v2.0.50727", "aspnet_regiis.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(regiis));
            // The script writes its arguments to "<path>.args"; without the execute bit from chmod
            // it cannot be started.
            File.WriteAllText(regiis, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
            Process.Start("chmod", "+x \"" + regiis + "\"").WaitForExit();
            SIIisHelper.CreateNewVirtualDir("HSK", "api", path, "v4.0", SIIisHelper.GetDefaultVirtualDirSetting(path, "api"));

            Assert.Equal("api", (string)Node("IIsWebServer", "ServerComment", "HSK").Descendants("IIsWebVirtualDir").Single(e => (string)e.Attribute("Name") == "api").Attribute("AppPoolId"));
            // W3SVC/2 is HSK's site id.
            Assert.Equal("-s W3SVC/2/Root/api", File.ReadAllText(regiis + ".args").Trim());
        }

        [Fact]
        public void AppPoolIsCreatedAssignedAndDeleted()
        {
            SIIisHelper.CreateAppPool("Pool");
            Assert.Equal("Integrated", (string)Node("IIsApplicationPool", "Name", "Pool").Attribute("ManagedPipelineMode"));

            SIIisHelper.AssignAppPool(new DirectoryEntry("IIS://localhost/W3SVC/2/Root"), "Pool");
            Assert.Equal("Pool", (string)Node("IIsWebServer", "ServerComment", "HSK").Element("IIsWebVirtualDir").Attribute("AppPoolId"));

            // The first call removes the pool, as the next line checks; the second finds no pool
            // named Pool.
            Assert.Equal("error:删除应用程序池成功", SIIisHelper.DelAppPool("Pool"));
            Assert.Null(Node("IIsApplicationPool", "Name", "Pool"));
            // Only the named pool goes; HSKPool stays.
            Assert.NotNull(Node("IIsApplicationPool", "Name", "HSKPool"));
            Assert.Equal("error:应用程序池未找到,删除失败.", SIIisHelper.DelAppPool("Pool"));
        }

        [Fact]
        public void AppPoolNameOfTheSiteRoot()
        {
            string error = "";

            Assert.Equal("HSKPool", FrmInstall.GetAppPoolName("hsk", "", "/srv/HSK", ref error));
            Assert.Equal("", FrmInstall.GetAppPoolName("hsk", "", "/srv/xsk", ref error));
        }

        [Fact]
        public void SitesAndServicesOnTheForm()
        {
            host.OnUi(() =>
            {
                // GetIISSite writes to the console; Console.Out is restored in finally so a
                // failing call does not leave later tests writing into this StringWriter.
                TextWriter console = Console.Out;
                StringWriter output = new StringWriter();
                SIIisHelper.CreateNewIISWebServer("Shop", "/srv/shop", 9100);
                // Forms are made only inside OnUi, on the one UI thread.
                using (FrmInstall form = new FrmInstall())
                {
                    Console.SetOut(output);
                    try
                    {
                        form.GetIISSite();
                    }
                    finally
                    {
                        Console.SetOut(console);
                    }
                    Assert.Contains("Name: 2" + Environment.NewLine + "Path: /srv/hsk/web" + Environment.NewLine + "ServerBindings: :8090:", output.ToString());
                    // Site 3 is Shop, created just above.
                    Assert.Contains("Name: 3" + Environment.NewLine + "Path: /srv/shop" + Environment.NewLine + "ServerBindings: :9100:", output.ToString());

                    // The service lookup ignores case: "xskbranchservice" finds XSKBranchService.
                    Assert.True(form.ServiceIsExisted("xskbranchservice"));
                    Assert.False(form.ServiceIsExisted("NoSuchService"));
                    form.StopService("XSKBranchService");
                    Assert.Equal("Stopped", host.ServiceStatus("XSKBranchService"));
                    form.StartService("XSKBranchService");
                    Assert.Equal("Running", host.ServiceStatus("XSKBranchService"));
                    // Starting a service that does not exist must not throw.
                    form.StartService("NoSuchService");
                }
            });
        }

        [Fact]
        public void IisIsStoppedAndStartedThroughNet()
        {
            // Stopping goes through the commands of stubs/windows, which StandIns puts first on
            // PATH.
            SIIisHelper.StopIIS();
            Assert.Equal("Stopped", host.ServiceStatus("w3svc"));

            SIIisHelper.StartIIS();
            Assert.Equal("Running", host.ServiceStatus("w3svc"));
        }
    }
}
