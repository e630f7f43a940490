/*
 * Runs the switch end to end against the shared StandIns environment. Prepare resets IIS and the
 * services, then creates fresh HSK and XSK databases with seed rows. It also builds an HSK install
 * folder with UPGRADE_DB scripts and POS client files, an XSK host folder with Version.ini and the
 * registry install values, and finally calls Program.Init. RunSwitch shows FrmInstall on the
 * shared UI thread and polls it with a timer. It closes each other form that appears and stops
 * once the finish button shows one of its two end texts. Each test then checks the databases,
 * metabase, services, registry and files, and calls Prepare again before each further RunSwitch.
 */
using EvmeTor.SwitchXSK;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using System;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace EVMETOR.SwitchXSK.Tests
{
    [Collection("StandIns")]
    public class SwitchTests
    {
        private readonly StandIns host;
        /// <summary>
        /// These four fields are set by Prepare and read by the test afterwards. Each Prepare call
        /// replaces them with new names.
        /// </summary>
        private string hsk;
        private string xsk;
        private string hskFolder;
        private string hostPath;

        public SwitchTests(StandIns host)
        {
            this.host = host;
        }

        /// <summary>An HSK and an XSK install as the switch finds them, loaded by the program's start.</summary>
        private void Prepare(string hskPassword = StandIns.SaPassword)
        {
            host.ResetHost();
            hsk = host.CreateDatabase("hsk");
            // The switch test expects these HSK values to survive unchanged, and expects exactly
            // one company row afterwards even though XSK has its own.
            host.Sql(hsk, @"INSERT INTO t_sys_system VALUES ('zb_setup_dbname', 'zb_setup_dbname', 'hsk_old', '');
                INSERT INTO t_sys_system VALUES ('zb_setup_dbpwd', 'zb_setup_dbpwd', 'pwd_old', '');
                INSERT INTO t_sys_system VALUES ('zb_setup_company', 'zb_setup_company', '汇食客商户', '');
                INSERT INTO t_sys_system VALUES ('zb_install_date', 'zb_install_date', '20230101', '')");
            xsk = host.CreateDatabase("xsk");
            // XSK-only data: the switch test expects xsk_orders to appear in HSK, sys_web_port to
            // change to 8088 and menu 10004 to get parent 3001.
            host.Sql(xsk, @"INSERT INTO t_sys_system VALUES ('zb_setup_company', 'zb_setup_company', '星食客商户', '');
                INSERT INTO cybr_sys_parameter VALUES ('sys_web_Version', '5.2.1', '');
                INSERT INTO cybr_sys_parameter VALUES ('sys_web_port', '80', '');
                INSERT INTO cybr_sys_operator VALUES ('op1');
                INSERT INTO cyhq_sys_Menu (Id, Name, ParentId, SystemType) VALUES (10004, '品牌', 100, 'ZB,');
                CREATE TABLE xsk_orders (order_no NVARCHAR(20));
                INSERT INTO xsk_orders VALUES ('A001');
                INSERT INTO xsk_orders VALUES ('A002')");

            hskFolder = Path.Combine(host.Root, hsk);
            string upgrade = Path.Combine(hskFolder, "UPGRADE_DB");
            Directory.CreateDirectory(Path.Combine(upgrade, "01", "sub"));
            Directory.CreateDirectory(Path.Combine(upgrade, "02"));
            // GO lines split batches, and the table made here receives the rows inserted by the
            // other scripts.
            File.WriteAllText(Path.Combine(upgrade, "001.sql"), "CREATE TABLE upgrade_log (step NVARCHAR(20))\r\nGO\r\nINSERT INTO upgrade_log VALUES ('root')\r\n");
            File.WriteAllText(Path.Combine(upgrade, "01", "a.sql"), "INSERT INTO upgrade_log VALUES ('01')");
            File.WriteAllText(Path.Combine(upgrade, "01", "sub", "a.sql"), "INSERT INTO upgrade_log VALUES ('01/sub')");
            // The switch test expects upgrade_log to read root, 01, 02, 01/sub, so files in
            // shallower folders run before files in deeper ones.
            File.WriteAllText(Path.Combine(upgrade, "02", "a.sql"), "INSERT INTO upgrade_log VALUES ('02')");
            // The switch test expects these client files to be copied under
            // Update/client/<version> and zipped in the XSK host folder.
            string client = Path.Combine(hskFolder, "Resource", "POSUpdate");
            Directory.CreateDirectory(Path.Combine(client, "lib"));
            File.WriteAllText(Path.Combine(client, "EVMETOR.Client.exe.config"), "<configuration />");
            File.WriteAllText(Path.Combine(client, "lib", "a.dll"), "a");

            hostPath = Path.Combine(host.Root, xsk + "host");
            Directory.CreateDirectory(Path.Combine(hostPath, "Data"));
            // Expected afterwards with WebPort set to 8088, ShopId kept and a ServiceVersion line
            // added.
            File.WriteAllText(Path.Combine(hostPath, "Data", "Version.ini"), "[para]\r\nWebPort=1\r\nShopId=7\r\n");

            // InstallLocation leads to the HSK folder built above, and ServicesID starts empty;
            // the switch test expects 8088 there later.
            Registry.SetValue(StandIns.UninstallKey, "InstallLocation", hskFolder);
            Registry.SetValue(StandIns.UninstallKey, "DisplayVersion", "2023112801");
            Registry.SetValue(StandIns.UninstallKey, "ServicesID", "");

            // Called last, once the databases, folders and registry values are in place.
            Program.Init(host.Settings(hsk, xsk, hostPath, hskPassword));
            // Removing the log means ReadLog assertions see only lines from this run.
            File.Delete(Path.Combine(SILogger.LogPath, "LogFile.txt"));
        }

        /// <summary>
        /// Shows FrmInstall, lets its worker run, closes its message boxes; returns the finish button
        /// (enabled only if it was not enabled before the progress reached 100).
        /// </summary>
        private (string Text, bool Enabled, int MessageBoxes) RunSwitch()
        {
            (string, bool, int) result = (null, false, 0);
            // Set on the UI thread and awaited on the test thread.
            ManualResetEventSlim done = new ManualResetEventSlim();
            // OnUi returns once the form is shown and the timer started; the switch itself keeps
            // running on the UI thread afterwards.
            host.OnUi(() =>
            {
                int boxes = 0;
                bool enabledEarly = false;
                FrmInstall form = new FrmInstall();
                Button finish = (Button)form.Controls.Find("btnFinish", true)[0];
                ProgressBar progress = (ProgressBar)form.Controls.Find("progressBar1", true)[0];
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (sender, e) =>
                {
                    // Any open form other than FrmInstall counts as a message box. It is closed in
                    // the same tick, and the end is only considered in a tick with no such form
                    // open.
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    if (box != null)
                    {
                        boxes++;
                        box.Close();
                    }
                    else if (finish.Text == "切换完成" || finish.Text == "切换出错")
                    {
                        timer.Dispose();
                        // For example, if a tick ever saw the button enabled at progress 40,
                        // enabledEarly stays true and Enabled is reported as false.
                        result = (finish.Text, finish.Enabled && !enabledEarly, boxes);
                        form.Close();
                        done.Set();
                    }
                    else
                    {
                        // Sampled only every 100 ms, so an early enable that ends between two
                        // ticks goes unseen.
                        enabledEarly |= finish.Enabled && progress.Value < 100;
                    }
                };
                form.Show();
                timer.Start();
            });
            // Fails the test if no end text appears within two minutes.
            Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "the switch did not end");
            return result;
        }

        [Fact]
        public void SwitchMovesXskOntoHsk()
        {
            Prepare();

            var finish = RunSwitch();

            // Expects the completion text, the finish button enabled only at the end, and exactly
            // one message box.
            Assert.Equal(("切换完成", true, 1), finish);
            Assert.Equal(new[] { "A001", "A002" }, host.Column(hsk, "SELECT order_no FROM xsk_orders ORDER BY order_no"));
            Assert.Equal("8088", host.Sql(hsk, "SELECT vch_value FROM cybr_sys_parameter WHERE vch_parameter = 'sys_web_port'"));
            Assert.Equal("8099", host.Sql(hsk, "SELECT vch_value FROM cybr_sys_parameter WHERE vch_parameter = 'sys_branchservice_port'"));
            // zb_xskqh_date must equal today's date as yyyyMMdd.
            Assert.Equal(new[] { "hsk_old", "pwd_old", "汇食客商户", "20230101", DateTime.Now.ToString("yyyyMMdd") },
                new[] { "zb_setup_dbname", "zb_setup_dbpwd", "zb_setup_company", "zb_install_date", "zb_xskqh_date" }
                    .Select(id => host.Sql(hsk, $"SELECT sys_var_value FROM t_sys_system WHERE sys_var_id = '{id}'")));
            Assert.Single(host.Column(hsk, "SELECT sys_var_value FROM t_sys_system WHERE sys_var_id = 'zb_setup_company'"));
            // The menu row seeded in XSK with parent 100 must end under parent 3001, and op1 must
            // hold permissions for menus 3001 to 3003.
            Assert.Equal(3001, host.Sql(hsk, "SELECT ParentId FROM cyhq_sys_Menu WHERE Id = 10004"));
            Assert.Equal(new[] { "3001", "3002", "3003" }, host.Column(hsk, "SELECT MenuId FROM cyhq_sys_Permission WHERE UserId = 'op1' AND Type = 'U' AND MenuId < 3004 ORDER BY MenuId"));
            Assert.Equal(new[] { "root", "01", "02", "01/sub" }, host.Column(hsk, "SELECT step FROM upgrade_log"));

            // The HSK site must take over XSK's former binding :8088: and be started.
            XElement site = host.MetaBase.Elements("IIsWebServer").Single(e => (string)e.Attribute("ServerComment") == "HSK");
            Assert.Equal(":8088:", (string)site.Attribute("ServerBindings"));
            Assert.Equal("2", (string)site.Attribute("ServerState"));
            Assert.Equal("8088", Registry.GetValue(StandIns.UninstallKey, "ServicesID", null));
            Assert.Equal("Running", host.ServiceStatus("XSKBranchService"));
            // The XSK branch service must keep running while the HSK one is stopped.
            Assert.Equal("Stopped", host.ServiceStatus("HSKBranchService"));

            string update = Path.Combine(hostPath, "Update");
            Assert.True(File.Exists(Path.Combine(update, "client", "23.11.28.01", "lib", "a.dll")));
            using (ZipFile zip = new ZipFile(Path.Combine(update, "client23.11.28.01.zip")))
            {
                // Zip entry names are relative to POSUpdate and use forward slashes.
                Assert.Equal(new[] { "EVMETOR.Client.exe.config", "lib/a.dll" }, zip.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n));
            }
            Assert.Equal(new[] { "[para]", "WebPort=8088", "ShopId=7", "ServiceVersion=23.11.28.01" }, File.ReadAllLines(Path.Combine(hostPath, "Data", "Version.ini")));
        }

        [Fact]
        public void WrongInputEndsInErrorWithXskRunning()
        {
            // A wrong HSK database password must end in the error text without any message box,
            // leaving the XSK site started.
            Prepare("wrong");

            Assert.Equal(("切换出错", true, 0), RunSwitch());
            Assert.Equal("2", (string)host.MetaBase.Elements("IIsWebServer").Single(e => (string)e.Attribute("ServerComment") == "XSK").Attribute("ServerState"));

            Prepare();
            // Removes site 2, which ResetHost created as HSK, so the switch cannot find its HSK
            // site.
            new DirectoryEntry("IIS://localhost/W3SVC/2").DeleteTree();

            Assert.Equal(("切换出错", true, 0), RunSwitch());
            Assert.Contains("未找到汇食客IIS站点:HSK", SILogger.ReadLog());
            Assert.Equal("2", (string)host.MetaBase.Elements("IIsWebServer").Single(e => (string)e.Attribute("ServerComment") == "XSK").Attribute("ServerState"));
            Assert.Equal("Running", host.ServiceStatus("XSKBranchService"));
        }

        [Fact]
        public void FailingUpgradeRollsBackAndEndsInError()
        {
            Prepare();
            // A script against a missing table makes the upgrade fail. The later query throws
            // because upgrade_log no longer exists, which shows that the earlier scripts, its
            // CREATE TABLE included, were rolled back.
            File.WriteAllText(Path.Combine(hskFolder, "UPGRADE_DB", "02", "b.sql"), "INSERT INTO no_such_table VALUES (1)");

            Assert.Equal(("切换出错", true, 1), RunSwitch());
            Assert.Throws<SqlException>(() => host.Sql(hsk, "SELECT step FROM upgrade_log"));

            Prepare();
            // With no UPGRADE_DB folder at all, the run must also end in error with one message
            // box.
            Directory.Delete(Path.Combine(hskFolder, "UPGRADE_DB"), true);

            Assert.Equal(("切换出错", true, 1), RunSwitch());
        }

        [Fact]
        public void FailedBackupFallsBackToCopyingFiles()
        {
            Prepare();
            string backup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backup");
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "a_update_develop.sql");
            if (Directory.Exists(backup))
            {
                Directory.Delete(backup, true);
            }
            // A plain file sits where the Backup folder would go, which must push the switch onto
            // its file-copy path, as the log assertion below checks.
            File.WriteAllText(backup, "a file where the backup folder should be");
            Directory.CreateDirectory(Path.GetDirectoryName(script));
            // Uses both GO and go separators. Both inserts are expected, so batches must split
            // regardless of case.
            File.WriteAllText(script, "CREATE TABLE develop_log (step INT)\r\nGO\r\nINSERT INTO develop_log VALUES (1)\r\ngo\r\nINSERT INTO develop_log VALUES (2)\r\n");
            try
            {
                var finish = RunSwitch();

                Assert.Equal(("切换完成", true, 1), finish);
            }
            finally
            {
                // Runs even if the assert fails, so later tests sharing this base directory do not
                // meet the file or the script.
                File.Delete(backup);
                File.Delete(script);
            }
            Assert.Contains("备份还原数据库出错,开始切换备用方案", SILogger.ReadLog());
            Assert.Equal(new[] { "A001", "A002" }, host.Column(hsk, "SELECT order_no FROM xsk_orders ORDER BY order_no"));
            Assert.Equal(new[] { "1", "2" }, host.Column(hsk, "SELECT step FROM develop_log"));
            // Unlike the main path, this path leaves no menu 3001 in HSK.
            Assert.Null(host.Sql(hsk, "SELECT Id FROM cyhq_sys_Menu WHERE Id = 3001"));
            // The XSK database still holds both of its orders.
            Assert.Equal(2, host.Sql(xsk, "SELECT COUNT(*) FROM xsk_orders"));
        }
    }
}
