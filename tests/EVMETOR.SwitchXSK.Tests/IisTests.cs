using EvmeTor.SwitchXSK;
using Microsoft.Win32;
using System;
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

            SIIisHelper.CreateNewIISWebServer("Demo", "/srv/demo", 8095);

            Assert.Equal("3", SIIisHelper.GetLocationIIsWebServers()["Demo"]);
            Assert.Equal("/srv/demo", (string)Node("IIsWebServer", "ServerComment", "Demo").Element("IIsWebVirtualDir").Attribute("Path"));
            Assert.True(SIIisHelper.IsWebsiteExist("Demo", out int port));
            Assert.Equal(8095, port);
            Assert.StartsWith("successful:", SIIisHelper.DelWebSite("Demo"));
            Assert.Null(Node("IIsWebServer", "ServerComment", "Demo"));
            Assert.Equal("Running", host.ServiceStatus("w3svc"));
            Assert.False(SIIisHelper.IsWebsiteExist("Demo"));
            Assert.Equal("error:该站点不存在.", SIIisHelper.DelWebSite("Demo"));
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
            Registry.SetValue(MajorVersionKey, "MajorVersion", 6);
            Assert.True(SIIisHelper.GetVirtualDir("XSK", "api"));
            Assert.False(SIIisHelper.GetVirtualDir("HSK", "api"));
            Registry.SetValue(MajorVersionKey, "MajorVersion", 7);

            SIIisHelper.DeleteVirtualDir("XSK", "api");

            Assert.Null(Node("IIsWebVirtualDir", "Name", "api"));
            Assert.False(SIIisHelper.GetVirtualDir("XSK", "api"));
        }

        [Fact]
        public void AppPoolIsCreatedAssignedAndDeleted()
        {
            SIIisHelper.CreateAppPool("PoolA");
            Assert.Equal("Integrated", (string)Node("IIsApplicationPool", "Name", "PoolA").Attribute("ManagedPipelineMode"));

            SIIisHelper.AssignAppPool(new DirectoryEntry("IIS://localhost/W3SVC/2/Root"), "PoolA");
            Assert.Equal("PoolA", (string)Node("IIsWebServer", "ServerComment", "HSK").Element("IIsWebVirtualDir").Attribute("AppPoolId"));

            Assert.Equal("error:删除应用程序池成功", SIIisHelper.DelAppPool("PoolA"));
            Assert.Null(Node("IIsApplicationPool", "Name", "PoolA"));
            Assert.Equal("error:应用程序池未找到,删除失败.", SIIisHelper.DelAppPool("PoolA"));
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
                TextWriter console = Console.Out;
                StringWriter output = new StringWriter();
                SIIisHelper.CreateNewIISWebServer("Shop", "/srv/shop", 9100);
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
                    Assert.Contains("Name: 3" + Environment.NewLine + "Path: /srv/shop" + Environment.NewLine + "ServerBindings: :9100:", output.ToString());

                    Assert.True(form.ServiceIsExisted("xskbranchservice"));
                    Assert.False(form.ServiceIsExisted("NoSuchService"));
                    form.StopService("XSKBranchService");
                    Assert.Equal("Stopped", host.ServiceStatus("XSKBranchService"));
                    form.StartService("XSKBranchService");
                    Assert.Equal("Running", host.ServiceStatus("XSKBranchService"));
                    form.StartService("NoSuchService");
                }
            });
        }

        [Fact]
        public void IisIsStoppedAndStartedThroughNet()
        {
            SIIisHelper.StopIIS();
            Assert.Equal("Stopped", host.ServiceStatus("w3svc"));

            SIIisHelper.StartIIS();
            Assert.Equal("Running", host.ServiceStatus("w3svc"));
        }
    }
}
