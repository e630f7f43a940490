/*
 * Runs a one-shot migration on a background worker. It replaces the database behind the site
 * described by HSKInstallModel with a copy of the database described by XSKInstallModel, moves
 * that site onto the other site's port, and upgrades the schema. Loading the form starts
 * bgwInstall, and bgwInstall_DoWork runs every step in a fixed order, reporting percentages that
 * bgwInstall_ProgressChanged maps onto the bar and the finish button, while ReportLogger writes
 * each step to the text box and the log. SIDBHelper's static connection settings are shared state:
 * DoWork points them at the HSK database first, and the two restore helpers switch DataBaseName to
 * Master and must set it back. The completion handler reads only _isFinished, which is set just
 * after the last step returns.
 */
using Microsoft.Win32;
using EVMETOR.Core;
using EVMETOR.Core.Utils;
using EVMETOR.SwitchXSK;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;

namespace EvmeTor.SwitchXSK
{
    public partial class FrmInstall : FrmBase
    {
                
        // 处理完成
        private bool _isFinished = false;

        /// <summary>
        /// Builds the designer controls, then sets the window title; no migration work starts here,
        /// because the run is launched from the Load handler.
        /// </summary>
        public FrmInstall()
        {
            // Turning the check off stops WinForms from throwing InvalidOperationException when a
            // control member is used from a thread other than the one that created it, which
            // matters because DoWork runs on a thread-pool thread; ReportLogger still marshals its
            // own writes through Invoke.
            CheckForIllegalCrossThreadCalls = false;
            InitializeComponent();
            this.Text = "星食客切换汇食客转换工具";
        }

        /// <summary>
        /// The migration starts as soon as the form loads, with no confirmation step; the finish
        /// button stays disabled until a progress report of 100 arrives or the worker completes.
        /// </summary>
        private void FrmInstall_Load(object sender, EventArgs e)
        {
            btnFinish.Text = "处理中...";
            btnFinish.Enabled = false;
            // RunWorkerAsync returns at once and runs bgwInstall_DoWork on a thread-pool thread;
            // calling it again while the worker is busy would throw InvalidOperationException.
            bgwInstall.RunWorkerAsync();
        }

        private void btnFinish_Click(object sender, EventArgs e)
        {           
            // Environment.Exit(0) ends the whole process with exit code 0 whether the run
            // succeeded or failed, since both branches of the completion handler enable this
            // button.
            Environment.Exit(0);
        }

        /// <summary>
        /// Steps run strictly in sequence and later ones read what earlier ones left behind: the
        /// restore needs both sites stopped, and the parameter rows are written into the freshly
        /// restored database. Any exception from any step lands in the single catch at the end,
        /// which leaves _isFinished false.
        /// </summary>
        private void bgwInstall_DoWork(object sender, DoWorkEventArgs e)            
        {
            try
            {
                // Points SIDBHelper's shared settings at the HSK database; every SIDBHelper call
                // below, including the four reads that follow, goes there except while
                // RestoreDataByBackup or RestoreDataByCopy have DataBaseName switched to Master.
                SIDBHelper.Server = HSKInstallModel.DBServer;
                SIDBHelper.DataBaseName = HSKInstallModel.DBName;
                SIDBHelper.UserName = HSKInstallModel.DBUser;
                SIDBHelper.Password = HSKInstallModel.DBUsrPwd;
                // These four t_sys_system values are read from the HSK database before it is
                // replaced, because after the restore the table holds the copied database's rows;
                // they are written back at the parameter step further down. A null result means
                // the row was missing, and its write-back is then skipped.
                object oldQH_DBName = SIDBHelper.GetSingle($"SELECT sys_var_value FROM t_sys_system WHERE sys_var_id = 'zb_setup_dbname'");
                object oldQH_DBPwd = SIDBHelper.GetSingle($"SELECT sys_var_value FROM t_sys_system WHERE sys_var_id = 'zb_setup_dbpwd'");
                object oldQH_Company = SIDBHelper.GetSingle($"SELECT sys_var_value FROM t_sys_system WHERE sys_var_id = 'zb_setup_company'");
                object oldzb_install_date= SIDBHelper.GetSingle($"SELECT sys_var_value FROM t_sys_system WHERE sys_var_id = 'zb_install_date'");
                // The cached values go to the log before anything is changed; the password value
                // is written as asterisks, and a missing value is logged as empty text.
                SILogger.WriteLog($"切换前缓存一下原汇食客安装参数:zb_setup_dbname:{(oldQH_DBName == null ? "" : oldQH_DBName.ToString())},zb_setup_dbpwd:{(oldQH_DBPwd == null ? "" : "******")},zb_setup_company:{(oldQH_Company == null ? "" : oldQH_Company.ToString())},zb_install_date:{(oldzb_install_date == null ? "" : oldzb_install_date.ToString())}");
                                        
                    ReportLogger("开始暂停星食客网站和门店服务...", true);
                    // ReportProgress works only because the designer sets WorkerReportsProgress to
                    // true; otherwise it throws InvalidOperationException. The percentages climb
                    // 1, 3, 4, 10 and onward to 100 and feed progressBar1 directly.
                    bgwInstall.ReportProgress(1, $"进度: 正在暂停星食客网站和门店服务...");
                    // Waits through up to ten one-second polls for XSKInstallModel.IISSite to
                    // become non-null; the loop only re-reads the property and does nothing to
                    // locate the site. If it is still null after about ten seconds the run goes on
                    // without it: the site stop below is skipped and the web port falls back to
                    // 8088.
                    if (XSKInstallModel.IISSite == null)
                    {
                        for (int i = 1; i <= 10; i++)
                        {
                            System.Threading.Thread.Sleep(1000);
                            if (XSKInstallModel.IISSite != null)
                            {
                                break;
                            }
                            ReportLogger("正在检索星食客IIS站点..." + i, true);
                        }
                    }
                    // Same ten-second poll for the HSK site, but here the site is required: if it
                    // is still null the run aborts before any service is stopped. Because of this
                    // check, later lines dereference HSKInstallModel.IISSite without testing it.
                    if (HSKInstallModel.IISSite == null)
                    {
                        for (int i = 1; i <= 10; i++)
                        {
                            System.Threading.Thread.Sleep(1000);
                            if (HSKInstallModel.IISSite != null)
                            {
                                break;
                            }
                            ReportLogger("正在检索汇食客IIS站点..." + i, true);
                        }
                        if (HSKInstallModel.IISSite == null)
                        {
                            throw new Exception($"未找到汇食客IIS站点:{HSKInstallModel.SiteName}");
                        }
                    }
                // The XSK services and site are stopped before the HSK ones, and both sites are
                // stopped before any database work, so the database replacement below runs while
                // neither site is serving requests.
                XSKInstallModel.KillService();

                    if (XSKInstallModel.IISSite != null)
                    {
                        // Invoke("Stop") calls the Stop method on the site's metabase
                        // DirectoryEntry; it is guarded because the XSK site may not have been
                        // found.
                        XSKInstallModel.IISSite.DirectoryEntry.Invoke("Stop");
                    }

                    ReportLogger("暂停星食客网站和门店服务完成...", true);
                    bgwInstall.ReportProgress(3, $"进度: 暂停星食客网站和门店服务完成...");

                    ReportLogger("开始暂停汇食客网站和门店服务...", true);
                    bgwInstall.ReportProgress(4, $"进度: 正在暂停汇食客网站和门店服务...");

                    HSKInstallModel.KillService();

                    // No null check is needed: reaching this line means the wait above found the
                    // HSK site.
                    HSKInstallModel.IISSite.DirectoryEntry.Invoke("Stop");

                    ReportLogger("开始备份星食客数据库...", true);
                    bgwInstall.ReportProgress(10, $"进度: 正在备份星食客数据库...");
                    // Tries backup and restore first. RestoreDataByBackup catches its own errors
                    // and returns false, so a failure there is not fatal by itself; only then is
                    // the file-copy route tried, and RestoreDataByCopy rethrows, so if both fail
                    // the run ends in the catch below. Progress jumps to 45 for the fallback and
                    // both routes meet at 65.
                    var result = RestoreDataByBackup();
                    if (!result)
                    {
                        ReportLogger($"备份还原数据库出错,开始切换备用方案...", true);
                        bgwInstall.ReportProgress(45, $"进度: 备份还原数据库出错,开始切换备用方案...");
                        RestoreDataByCopy();
                    }
                    ReportLogger("数据库处理完成...", true);
                    bgwInstall.ReportProgress(65, $"进度: 数据库处理完成...");
                                        
                    ReportLogger("开始进行相关服务切换...", true);
                    bgwInstall.ReportProgress(70, $"进度: 开始进行相关服务切换...");

                    // The HSK site takes over the XSK site's port, and 8088 is used when no XSK
                    // site was found; hostport is read here for the parameter rows written further
                    // down.
                    string webport = XSKInstallModel.IISSite == null ? "8088" : XSKInstallModel.IISSite.ServerPort;
                    string hostport = XSKInstallModel.HostPort;
                    // IIS bindings have the form IP:port:host header, so only the middle segment
                    // is replaced. For example, a binding of ':80:' splits into an empty IP, '80'
                    // and an empty host and is rewritten as ':8088:' when webport is 8088. The
                    // binding string needs at least three segments, or indexing [2] throws.
                    string[] serverBinding = HSKInstallModel.IISSite.ServerBindings.Split(':');
                    HSKInstallModel.IISSite.DirectoryEntry.Properties["ServerBindings"].Value = $"{serverBinding[0]}:{webport}:{serverBinding[2]}";
                    // CommitChanges writes the new binding to the metabase; until it runs, the
                    // Properties change lives only in the DirectoryEntry's local property cache.
                    HSKInstallModel.IISSite.DirectoryEntry.CommitChanges();

                    ReportLogger("开始进行注册表相关更新...", true);
                    bgwInstall.ReportProgress(75, $"进度: 开始进行注册表相关更新...");
                    

                    // Records the new web port as the ServicesID value under the Windows Uninstall
                    // key for the HSK product GUID, through SIRegHelper with a full
                    // HKEY_LOCAL_MACHINE path.
                    string regPath = $@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{HSKInstallModel.ProductGuid}";
                    SIRegHelper.SetRegistryKey(regPath, "ServicesID", webport);

                    ReportLogger("开始升级汇食客版本到最新...", true);
                    bgwInstall.ReportProgress(80, $"进度: 开始升级汇食客版本到最新...");
                    // Each parameter is replaced by a delete followed by an insert, so rerunning
                    // the switch never leaves two rows for one key. Values pass through QuoteSql,
                    // which doubles single quotes, so a value like ab'c is written as 'ab''c'
                    // instead of ending the literal early.
                    List<string> sqlLists = new List<string>();
                    string strSql = "";
                    // Both sys_web_port and sys_branchservice_port take the values read from the
                    // XSK side, so the restored database records the ports the XSK deployment
                    // used.
                    strSql = "  delete from cybr_sys_parameter WHERE vch_parameter = 'sys_web_port' ";
                    sqlLists.Add(strSql);
                    strSql = $"  INSERT INTO cybr_sys_parameter(vch_parameter, vch_value, vch_explain) VALUES('sys_web_port','{QuoteSql(webport)}', '总部网站端口号') ";
                    sqlLists.Add(strSql);
                    strSql = "  delete from cybr_sys_parameter WHERE vch_parameter = 'sys_branchservice_port' ";
                    sqlLists.Add(strSql);
                    strSql = $"  INSERT INTO cybr_sys_parameter(vch_parameter, vch_value, vch_explain) VALUES('sys_branchservice_port','{QuoteSql(hostport)}', '门店服务端口号') ";
                    sqlLists.Add(strSql);

                    // Adds a marker row holding the switch date as an eight-digit yyyyMMdd string
                    // taken from the local clock.
                    strSql = $" DELETE FROM t_sys_system WHERE sys_var_id = 'zb_xskqh_date' ";
                    sqlLists.Add(strSql);
                    strSql = $@"  INSERT INTO t_sys_system(sys_var_id, sys_var_name, sys_var_value, sys_var_desc) 
                                                                        VALUES('zb_xskqh_date', 'zb_install_date', '{DateTime.Now.ToString("yyyyMMdd")}', '星食客切换')";
                    sqlLists.Add(strSql);

                    // Puts back the HSK setup values cached before the restore; each one is
                    // written only when its earlier read returned a row, otherwise whatever the
                    // copied database holds for that key is left as it is.
                    if (oldQH_DBName != null)
                    {
                        strSql = $" DELETE FROM t_sys_system WHERE sys_var_id = 'zb_setup_dbname' ";
                        sqlLists.Add(strSql);

                        strSql = $@"  INSERT INTO t_sys_system(sys_var_id, sys_var_name, sys_var_value, sys_var_desc) 
                                                                        VALUES('zb_setup_dbname', 'zb_setup_dbname', '{QuoteSql(oldQH_DBName)}', '')";
                        sqlLists.Add(strSql);
                    }
                    if (oldQH_DBPwd != null)
                    {
                        strSql = $" DELETE FROM t_sys_system WHERE sys_var_id = 'zb_setup_dbpwd' ";
                        sqlLists.Add(strSql);

                        strSql = $@"  INSERT INTO t_sys_system(sys_var_id, sys_var_name, sys_var_value, sys_var_desc) 
                                                                        VALUES('zb_setup_dbpwd', 'zb_setup_dbpwd', '{QuoteSql(oldQH_DBPwd)}', '')";
                        sqlLists.Add(strSql);
                    }
                    if (oldQH_Company != null)
                    {
                        strSql = $" DELETE FROM t_sys_system WHERE sys_var_id = 'zb_setup_company' ";
                        sqlLists.Add(strSql);

                        strSql = $@"  INSERT INTO t_sys_system(sys_var_id, sys_var_name, sys_var_value, sys_var_desc) 
                                                                        VALUES('zb_setup_company', 'zb_setup_company', '{QuoteSql(oldQH_Company)}', '安装时新创建的商户名')";
                        sqlLists.Add(strSql);
                    }
                    if (oldzb_install_date != null)
                    {
                        strSql = $" DELETE FROM t_sys_system WHERE sys_var_id = 'zb_install_date' ";
                        sqlLists.Add(strSql);

                        strSql = $@"  INSERT INTO t_sys_system(sys_var_id, sys_var_name, sys_var_value, sys_var_desc) 
                                                                        VALUES('zb_install_date', 'zb_install_date', '{QuoteSql(oldzb_install_date)}', '总部安装包安装时间')";
                        sqlLists.Add(strSql);
                    }
                    // All the collected delete and insert statements go to one ExecuteSqlTran
                    // call, after every list entry has been built; the script file or menu script
                    // below runs separately.
                    SIDBHelper.ExecuteSqlTran(sqlLists);
                    ReportLogger("开始执行升级脚本...", true);
                    bgwInstall.ReportProgress(85, $"进度: 开始执行升级脚本...");
                    // An upgrade script shipped in a Resources folder beside the executable takes
                    // priority; when it exists it runs through DbHelper against HSKInstallModel's
                    // connection string, and the embedded menu script with its permission grants
                    // is skipped.
                    string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "a_update_develop.sql");
                    if (File.Exists(filePath))
                    {
                        var connectionString = HSKInstallModel.ConnectionStrKey;
                        DbHelper.ExecuteSqlFile(connectionString, filePath);
                    }
                    else
                    {
                        // Fallback menu script, run as one batch. It creates grouping menus 3001
                        // to 3047 only when each Id is missing, then moves existing menus under
                        // them, renames them, sets icons and order values, clears
                        // fast_Entrance_setting, removes menu 990105 and sets sys_login_background
                        // to 0. Statements run top to bottom, so a later update to the same row
                        // wins: menus 502, 503 and 504 are first moved under 3020 and end up under
                        // 3021. The SystemType tags ZB, GYL, HY and MDHT decide which permission
                        // insert below picks up each new group.
                        strSql = @"IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3001)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3001, '品牌设置', '', 100, 0, 1, 'ZB,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3001
                    WHERE Id IN ( 10004 );
                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3002)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3002, '机构设置', '', 100, 0, 2, 'ZB,');
                    END;
                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3002
                    WHERE Id IN ( 10000, 10001, 10002, 10003, 10008 );
                    UPDATE cyhq_sys_Menu
                    SET Name = '配送机构'
                    WHERE Id = 10003;
                    UPDATE cyhq_sys_Menu
                    SET Name = '会员机构'
                    WHERE Id = 10008;
                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3003)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3003, '其他资料', '', 1, 0, 3, 'ZB,');
                    END;
                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3003
                    WHERE Id IN ( 105, 106, 107, 108, 111 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3004)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3004, '数据检验', '', 1, 0, 4, 'ZB,');
                    END;
                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3004
                    WHERE Id IN ( 109 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3005)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3005, '门店数据', '', 2, 0, 4, 'ZB,');
                    END;
                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3005
                    WHERE Id IN ( 200, 212, 210, 220 );

                    UPDATE cyhq_sys_Menu
                    SET Name = '品项范围'
                    WHERE Id = 200;
                    UPDATE cyhq_sys_Menu
                    SET Name = '物料范围'
                    WHERE Id = 212;
                    UPDATE cyhq_sys_Menu
                    SET Name = '收银范围'
                    WHERE Id = 210;
                    UPDATE cyhq_sys_Menu
                    SET Name = '品项历史价格'
                    WHERE Id = 20102;
                    UPDATE cyhq_sys_Menu
                    SET Name = '品项价格'
                    WHERE Id = 201;


                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3006)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3006, '外卖设置', '', 2, 0, 6, 'ZB,');
                    END;
                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3006
                    WHERE Id IN ( 203, 223 );

                    UPDATE cyhq_sys_Menu
                    SET Name = '外卖品项设置'
                    WHERE Id = 203;
                    UPDATE cyhq_sys_Menu
                    SET Name = '外卖配送费'
                    WHERE Id = 223;

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3007)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3007, '促销设置', '', 2, 0, 7, 'ZB,');
                    END;
                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3007
                    WHERE Id IN ( 202, 20301, 204, 205, 206, 207, 208, 211, 213 );
                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3008)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3008, '其他数据', '', 2, 0, 8, 'ZB,');
                    END;
                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3008
                    WHERE Id IN ( 221, 224 );

                    UPDATE cyhq_sys_Menu
                    SET Name = '熟客资料'
                    WHERE Id = 221;

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3009)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3009, '美广设置', '', 18, 0, 9, 'ZB,');
                    END;
                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3009
                    WHERE Id IN ( 1801 );
                    UPDATE cyhq_sys_Menu
                    SET Name = '美广管理'
                    WHERE Id = 1802;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 89201
                    WHERE Id IN ( 8920425, 8920639 );

                    UPDATE cyhq_sys_Menu
                    SET Name = '品项做法查询'
                    WHERE Id = 8920210;
                    UPDATE cyhq_sys_Menu
                    SET Name = '品项加料查询'
                    WHERE Id = 8920211;

                    UPDATE cyhq_sys_Menu
                    SET Name = '门店移动支付开通统计'
                    WHERE Id = 8920610;
                    UPDATE cyhq_sys_Menu
                    SET Name = '门店升级监控'
                    WHERE Id = 8920640;

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3010)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3010, '营业额分析', '', 9, 0, 10, 'ZB,');
                    END;
                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3010
                    WHERE Id IN ( 900, 901, 908, 909 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3011)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3011, '消费额分析', '', 9, 0, 11, 'ZB,');
                    END;
                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3011
                    WHERE Id IN ( 904, 905, 911 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3012)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3012, '数量分析', '', 9, 0, 12, 'ZB,');
                    END;
                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3012
                    WHERE Id IN ( 902, 903, 906, 907, 910 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3013)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3013, '人员管理', '', 99, 0, 13, 'ZB,');
                    END;
                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3013
                    WHERE Id IN ( 9900, 990100, 990101, 990202 );

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3013333
                    WHERE Id IN ( 9902, 9901 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3014)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3014, '权限管理', '', 99, 0, 14, 'ZB,');
                    END;
                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3014
                    WHERE Id IN ( 990104, 990102, 990103 );


                    UPDATE cyhq_sys_Menu
                    SET Name = '权限角色设置'
                    WHERE Id = 990104;

                    UPDATE cyhq_sys_Menu
                    SET Name = '操作员及权限设置'
                    WHERE Id = 990102;


                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3015)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3015, '系统管理', '', 99, 0, 15, 'ZB,');
                    END;
                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3015
                    WHERE Id IN ( 9907, 9905, 9906, 9908, 9910, 9909, 990106, 990107 );


                    UPDATE cyhq_sys_Menu
                    SET Name = '操作员在线列表'
                    WHERE Id = 9910;

                    UPDATE cyhq_sys_Menu
                    SET Name = '软件下载管理'
                    WHERE Id = 9909;
                    UPDATE cyhq_sys_Menu
                    SET Name = '移动POS3直连总部服务'
                    WHERE Id = 990106;

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3016)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3016, '其它管理', '', 99, 0, 16, 'ZB,');
                    END;
                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3016
                    WHERE Id IN ( 9914, 9915 );

                    UPDATE cyhq_sys_Menu
                    SET IconCls = 'icon-report2'
                    WHERE Id = 10;

                    UPDATE cyhq_sys_Menu
                    SET IconCls = 'icon-cog2'
                    WHERE Id = 99;

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3017)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3017, '仓库基础数据', '', 1, 0, 17, 'GYL,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3017
                    WHERE Id IN ( 10204, 60000 );

                    UPDATE cyhq_sys_Menu
                    SET Name = '账务报表'
                    WHERE Id = 40003;
                    UPDATE cyhq_sys_Menu
                    SET Name = '预付款管理'
                    WHERE Id = 40004;
                    UPDATE cyhq_sys_Menu
                    SET Name = '历史价查询'
                    WHERE Id = 40101;

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3018)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3018, '采购单据', '', 4, 0, 18, 'GYL,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3018
                    WHERE Id IN ( 40201, 40202, 403, 404, 405 );

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3013333
                    WHERE Id IN ( 402 );

                    UPDATE cyhq_sys_Menu
                    SET Name = '申购单处理'
                    WHERE Id = 40201;
                    UPDATE cyhq_sys_Menu
                    SET Name = '退货申请单处理'
                    WHERE Id = 40202;
                    UPDATE cyhq_sys_Menu
                    SET Name = '采购订单'
                    WHERE Id = 403;
                    UPDATE cyhq_sys_Menu
                    SET Name = '采购入库单'
                    WHERE Id = 404;
                    UPDATE cyhq_sys_Menu
                    SET Name = '采购退货单'
                    WHERE Id = 405;

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3019)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3019, '采购报表', '', 4, 0, 19, 'GYL,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3019
                    WHERE Id IN ( 100100, 100101, 100102, 100103 );

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3013333
                    WHERE Id IN ( 402 );

                    UPDATE cyhq_sys_Menu
                    SET Name = '批次库存查询'
                    WHERE Id = 100102;

                    UPDATE cyhq_sys_Menu
                    SET Name = '订单状态报表'
                    WHERE Id = 100103;

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3020)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3020, '加工品管理', '', 5, 0, 20, 'GYL,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3020
                    WHERE Id IN ( 500, 501 );



                    UPDATE cyhq_sys_Menu
                    SET Name = '配方管理'
                    WHERE Id = 500;
                    UPDATE cyhq_sys_Menu
                    SET Name = '入库价管理'
                    WHERE Id = 501;

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3021)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3021, '加工单据', '', 5, 0, 21, 'GYL,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3020
                    WHERE Id IN ( 502, 503, 504 );



                    UPDATE cyhq_sys_Menu
                    SET Name = '加工领料单'
                    WHERE Id = 502;
                    UPDATE cyhq_sys_Menu
                    SET Name = '加工退料单'
                    WHERE Id = 503;
                    UPDATE cyhq_sys_Menu
                    SET Name = '加工入库单'
                    WHERE Id = 504;

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3022)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3022, '加工报表', '', 5, 0, 22, 'GYL,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3022
                    WHERE Id IN ( 100300, 100301 );



                    UPDATE cyhq_sys_Menu
                    SET Name = '单据查询'
                    WHERE Id = 100300;

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3023)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3023, '库存初始化管理', '', 6, 0, 23, 'GYL,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3023
                    WHERE Id IN ( 60001 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3024)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3024, '仓库申请', '', 6, 0, 24, 'GYL,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3024
                    WHERE Id IN ( 601 );

                    UPDATE cyhq_sys_Menu
                    SET Name = '库存单据'
                    WHERE Id = 602;

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3025)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3025, '库存报表', '', 6, 0, 25, 'GYL,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3025
                    WHERE Id IN ( 608, 100200, 100201, 100202 );

                    UPDATE cyhq_sys_Menu
                    SET Name = '物料库存告警分析'
                    WHERE Id = 608;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 708
                    WHERE Id IN ( 70801, 70802, 709, 70105, 707 );


                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3013333
                    WHERE Id IN ( 7010000 );

                    UPDATE cyhq_sys_Menu
                    SET Name = '配送池'
                    WHERE Id = 708;
                    UPDATE cyhq_sys_Menu
                    SET Name = '要货按单处理'
                    WHERE Id = 70801;
                    UPDATE cyhq_sys_Menu
                    SET Name = '要货批量处理'
                    WHERE Id = 70802;
                    UPDATE cyhq_sys_Menu
                    SET Name = '要货单追踪查询'
                    WHERE Id = 707;

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3026)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3026, '配送单据', '', 7, 0, 26, 'GYL,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3026
                    WHERE Id IN ( 70102, 70103, 70104, 70202 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3027)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3027, '配送报表', '', 7, 0, 27, 'GYL,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3027
                    WHERE Id IN ( 100400, 100401, 100402 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3028)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3028, '调拨报表', '', 11, 0, 28, 'GYL,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3028
                    WHERE Id IN ( 111060, 111070 );


                    UPDATE cyhq_sys_Menu
                    SET Name = '调入管理'
                    WHERE Id = 1109;
                    UPDATE cyhq_sys_Menu
                    SET Name = '调出管理'
                    WHERE Id = 1110;
                    UPDATE cyhq_sys_Menu
                    SET Name = '调拨结算'
                    WHERE Id = 111040;
                    UPDATE cyhq_sys_Menu
                    SET Name = '调拨结算报表'
                    WHERE Id = 111050;
                    UPDATE cyhq_sys_Menu
                    SET Name = '调拨报表'
                    WHERE Id = 111060;
                    UPDATE cyhq_sys_Menu
                    SET Name = '调拨差异分析'
                    WHERE Id = 111070;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 111071
                    WHERE Id IN ( 111030 );

                    UPDATE cyhq_sys_Menu
                    SET Name = '调拨差异处理'
                    WHERE Id = 111030;

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3029)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3029, '参数设置', '', 3, 0, 29, 'HY,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3029
                    WHERE Id IN ( 300 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3030)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3030, '资料管理', '', 3, 0, 30, 'HY,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3030
                    WHERE Id IN ( 30100, 30101, 30102, 306 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3031)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3031, '营销数据', '', 12, 0, 31, 'HY,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3031
                    WHERE Id IN ( 1202, 1210 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3032)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3032, '营销业务', '', 12, 0, 32, 'HY,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3032
                    WHERE Id IN ( 1217, 1218, 1219, 1222, 1223, 1220 );

                    UPDATE cyhq_sys_Menu
                    SET Name = '会员拉新营销'
                    WHERE Id = 1219;
                    UPDATE cyhq_sys_Menu
                    SET Name = '会员分销'
                    WHERE Id = 1222;

                    UPDATE cyhq_sys_Menu
                    SET Name = '老带新提现报表'
                    WHERE Id = 121409;

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3033)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3033, 'Plus设置', '', 17, 0, 33, 'HY,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3033
                    WHERE Id IN ( 1701, 1703 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3034)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3034, 'Plus营销', '', 17, 0, 34, 'HY,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3034
                    WHERE Id IN ( 1704, 1705 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3035)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3035, '规则设置', '', 304, 0, 35, 'HY,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3035
                    WHERE Id IN ( 30411, 304123 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3036)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3036, '积分管理', '', 304, 0, 36, 'HY,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3036
                    WHERE Id IN ( 30400, 30412 );

                    UPDATE cyhq_sys_Menu
                    SET Name = '积分报表'
                    WHERE Id = 30412;

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3037)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3037, '商城业务', '', 314, 0, 37, 'HY,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3037
                    WHERE Id IN ( 31403, 31404 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3038)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3038, '充值额度', '', 303, 0, 38, 'HY,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3038
                    WHERE Id IN ( 30302 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3039)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3039, '充值业务', '', 303, 0, 39, 'HY,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3039
                    WHERE Id IN ( 30300, 30303, 30315, 30316, 30317 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3040)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3040, '计量（计次）管理', '', 0, 0, 40, 'HY,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3040
                    WHERE Id IN ( 311, 305 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3041)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3041, '挂账管理设置', '', 302, 0, 41, 'HY,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3041
                    WHERE Id IN ( 30200, 30201, 30202, 30203 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3042)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3042, '会员业务报表', '', 313, 0, 42, 'HY,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3042
                    WHERE Id IN ( 309, 310, 31311, 31312, 31313, 31314 );

                    UPDATE cyhq_sys_Menu
                    SET Name = '计量/次管理'
                    WHERE Id = 3040;

                    UPDATE cyhq_sys_Menu
                    SET IconCls = 'ic_hyplus'
                    WHERE Id = 17;

                    UPDATE cyhq_sys_Menu
                    SET IconCls = 'ic_jfsc'
                    WHERE Id = 314;

                    UPDATE cyhq_sys_Menu
                    SET IconCls = 'ic_jlgl'
                    WHERE Id = 3040;
                    UPDATE cyhq_sys_Menu
                    SET IconCls = 'icon-report2'
                    WHERE Id = 1000;

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3043)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3043, '基础资料', '', 2, 0, 43, 'MDHT,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3043
                    WHERE Id IN ( 214, 215, 216 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3044)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3044, '价格设置', '', 2, 0, 44, 'MDHT,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3044
                    WHERE Id IN ( 217, 222 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3045)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3045, '微餐厅设置', '', 2, 0, 45, 'MDHT,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3045
                    WHERE Id IN ( 218, 219, 225 );

                    UPDATE cyhq_sys_Menu
                    SET SystemType = 'ZB,MDHT,'
                    WHERE Id IN ( 3010, 3011, 3012 );

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3046)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3046, '门店物料报表', '', 1000, 0, 46, 'MDHT,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3046
                    WHERE Id IN ( 100000, 100001, 100002, 100003, 100004, 100005, 100006, 100007 );

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3003
                    WHERE Id IN ( 10009 );

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 101
                    WHERE Id IN ( 104 );

                    UPDATE cyhq_sys_Menu
                    SET Name = '门店供应商'
                    WHERE Id = 10203;

                    UPDATE cyhq_sys_Menu
                    SET Name = '反结账记录查询'
                    WHERE Id = 8920639;
                    UPDATE cyhq_sys_Menu
                    SET Name = '宴席数据查询'
                    WHERE Id = 8920121;

                    UPDATE cyhq_sys_Menu
                    SET Name = '门店移动支付开通记录'
                    WHERE Id = 8920610;

                    UPDATE cyhq_sys_Menu
                    SET Name = '数据分析'
                    WHERE Id = 9;

                    UPDATE cyhq_sys_Menu
                    SET Name = '单均/人均消费趋势图'
                    WHERE Id = 904;

                    UPDATE cyhq_sys_Menu
                    SET Name = '市别单均消费趋势图'
                    WHERE Id = 911;

                    UPDATE cyhq_sys_Menu
                    SET Name = '交易/来客数量趋势图'
                    WHERE Id = 902;

                    UPDATE cyhq_sys_Menu
                    SET Name = '系统管理'
                    WHERE Id = 99;

                    UPDATE cyhq_sys_Menu
                    SET Name = '系统设置'
                    WHERE Id = 3015;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 99,
                        Name = '供应商平台管理',
                        [Order] = 17
                    WHERE Id IN ( 14 );

                    UPDATE cyhq_sys_Menu
                    SET [Order] = 10003
                    WHERE Id = 10003;
                    UPDATE cyhq_sys_Menu
                    SET [Order] = 103.3
                    WHERE Id = 3003;

                    UPDATE cyhq_sys_Menu
                    SET [Order] = 103.4
                    WHERE Id = 3004;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 101,
                        Name = '品项配方'
                    WHERE Id IN ( 104 );

                    UPDATE cyhq_sys_Menu
                    SET [Order] = 10104.00
                    WHERE Id = 104;
                    UPDATE cyhq_sys_Menu
                    SET [Order] = 10101.1
                    WHERE Id = 10100;

                    UPDATE cyhq_sys_Menu
                    SET [Order] = 10201.1
                    WHERE Id = 10200;

                    UPDATE cyhq_sys_Menu
                    SET [Order] = 106.1
                    WHERE Id = 105;

                    UPDATE cyhq_sys_Menu
                    SET [Order] = 5
                    WHERE Id = 201;

                    UPDATE cyhq_sys_Menu
                    SET [Order] = 3
                    WHERE Id = 18;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3017,
                        Name = '物料默认仓库'
                    WHERE Id = 10204;

                    UPDATE cyhq_sys_Menu
                    SET Name = '供应商预付款'
                    WHERE Id = 40004;

                    UPDATE cyhq_sys_Menu
                    SET [Order] = 402
                    WHERE Id = 3018;
                    UPDATE cyhq_sys_Menu
                    SET [Order] = 403
                    WHERE Id = 3019;

                    UPDATE cyhq_sys_Menu
                    SET Name = '基础数据'
                    WHERE Id = 3020;
                    UPDATE cyhq_sys_Menu
                    SET Name = '加工品配方'
                    WHERE Id = 500;
                    UPDATE cyhq_sys_Menu
                    SET Name = '加工品价格设置'
                    WHERE Id = 501;

                    UPDATE cyhq_sys_Menu
                    SET ParentId = 3021
                    WHERE Id IN ( 502, 503, 504 );

                    UPDATE cyhq_sys_Menu
                    SET Name = '采购/退货申请'
                    WHERE Id = 601;

                    UPDATE cyhq_sys_Menu
                    SET [Order] = 605
                    WHERE Id = 3025;

                    UPDATE cyhq_sys_Menu
                    SET Name = '价格管理'
                    WHERE Id = 700;

                    UPDATE cyhq_sys_Menu
                    SET [Order] = 700.02
                    WHERE Id = 3026;
                    UPDATE cyhq_sys_Menu
                    SET [Order] = 700.03
                    WHERE Id = 3027;



                    UPDATE cyhq_sys_Menu
                    SET Name = '老带新返佣统计'
                    WHERE Id = 121405;

                    UPDATE cyhq_sys_Menu
                    SET Name = 'Plus基础设置'
                    WHERE Id = 1701;
                    UPDATE cyhq_sys_Menu
                    SET Name = 'Plus会员资料'
                    WHERE Id = 1703;

                    UPDATE cyhq_sys_Menu
                    SET Name = '积分规则'
                    WHERE Id = 30411;
                    UPDATE cyhq_sys_Menu
                    SET Name = '累计积分升级设置',
                        ParentId = 3035
                    WHERE Id = 304124;

                    UPDATE cyhq_sys_Menu
                    SET Name = '门店充值额度'
                    WHERE Id = 30302;

                    UPDATE cyhq_sys_Menu
                    SET Name = '会员充值对账表'
                    WHERE Id = 30317;

                    UPDATE cyhq_sys_Menu
                    SET Name = '计量规则'
                    WHERE Id = 30511;

                    UPDATE cyhq_sys_Menu
                    SET Name = '挂账类型'
                    WHERE Id = 30200;
                    UPDATE cyhq_sys_Menu
                    SET Name = '挂账资料'
                    WHERE Id = 30201;
                    UPDATE cyhq_sys_Menu
                    SET Name = '挂账结算单'
                    WHERE Id = 30202;
                    UPDATE cyhq_sys_Menu
                    SET Name = '挂账账务'
                    WHERE Id = 30203;

                    UPDATE cyhq_sys_Menu
                    SET Name = '分析报表'
                    WHERE Id = 309;
                    UPDATE cyhq_sys_Menu
                    SET Name = '门店账务报表'
                    WHERE Id = 310;
                    UPDATE cyhq_sys_Menu
                    SET Name = '消费交易报表'
                    WHERE Id = 31311;
                    UPDATE cyhq_sys_Menu
                    SET Name = '当前余额积分查询'
                    WHERE Id = 31312;
                    UPDATE cyhq_sys_Menu
                    SET Name = '卡库存统计'
                    WHERE Id = 31313;
                    UPDATE cyhq_sys_Menu
                    SET Name = '购券使用报表'
                    WHERE Id = 31314;

                    UPDATE cyhq_sys_Menu
                    SET [Order] = 36
                    WHERE Id = 31402;

                    UPDATE cyhq_sys_Menu
                    SET [Order] = 3.31
                    WHERE Id = 3040;

                    DELETE FROM fast_Entrance_setting;

                    DELETE FROM cyhq_sys_Menu
                    WHERE Id = '990105';

                    UPDATE cybr_sys_parameter
                    SET vch_value = 0
                    WHERE vch_parameter = 'sys_login_background';

                    UPDATE cyhq_sys_Menu
                    SET Name = '消费交易报表'
                    WHERE Id = 31311;

                    UPDATE cyhq_sys_Menu
                    SET Name = '物料报表'
                    WHERE Id = 1000;

                    UPDATE cyhq_sys_Menu
                    SET Name = '会员报表',
                        ParentId = 3047
                    WHERE Id = 89208;

                    IF NOT EXISTS (SELECT 1 FROM cyhq_sys_Menu WHERE Id = 3047)
                    BEGIN
                        INSERT INTO cyhq_sys_Menu
                        (
                            Id,
                            Name,
                            Url,
                            ParentId,
                            [Type],
                            [Order],
                            SystemType
                        )
                        VALUES
                        (3047, '会员报表', '', 0, 0, 47, 'MDHT,');
                    END;

                    UPDATE cyhq_sys_Menu
                    SET [Order] = 10
                    WHERE Id = 1000;

                    UPDATE cyhq_sys_Menu
                    SET IconCls = 'icon-m-report',
                        [Order] = 11
                    WHERE Id = 3047;
                    UPDATE cyhq_sys_Menu
                    SET [Order] = 12
                    WHERE Id = 99;



                    UPDATE cyhq_sys_Menu
                    SET Name = '门店品项新增'
                    WHERE Id = 220;

                    UPDATE cyhq_sys_Menu
                    SET SystemType = 'ZB,MDHT,'
                    WHERE Id = 3005;

                    UPDATE cyhq_sys_Menu
                    SET SystemType = 'ZB,MDHT,'
                    WHERE Id = 3007;";
                        // The whole menu script runs in one ExecuteSql call, before the permission
                        // inserts that read the menus it created.
                        SIDBHelper.ExecuteSql(strSql);

                        // Gives every operator in cybr_sys_operator a 'U' permission row for each
                        // ZB grouping menu. The constant MenuId 1 on both sides turns the join
                        // into a cross product, and Id LIKE '30%' with LEN(Id) = 4 keeps Ids 3000
                        // to 3099, so 3001 qualifies while 300 and 30100 do not. The left join to
                        // cyhq_sys_Permission with d.UserId IS NULL drops pairs that already
                        // exist, so running it again adds nothing twice.
                        strSql = $@"
                    INSERT INTO cyhq_sys_Permission (UserId,MenuId,Type)
                    SELECT c.Userid,c.id,c.Type
                    FROM
                    (
                        SELECT a.Userid,
                               b.Id,
                               a.Type
                        FROM
                        (
                            SELECT vch_operID AS Userid,
                                   'U' AS Type,
                                   1 AS MenuId
                            FROM dbo.cybr_sys_operator
                        ) AS a
                            LEFT JOIN
                            (
                                SELECT 1 AS MenuId,
                                       Id
                                FROM cyhq_sys_Menu
                                WHERE Id LIKE '30%'
                                      AND LEN(Id) = 4
                                      AND SystemType LIKE '%ZB%'
                            ) AS b
                                ON a.MenuId = b.MenuId
                    ) c
                        LEFT JOIN cyhq_sys_Permission d
                            ON c.Userid = d.UserId
                               AND c.Id = d.MenuId
                               AND c.Type = d.Type
                    WHERE d.UserId IS NULL";
                        SIDBHelper.ExecuteSql(strSql);


                        // Same grant for grouping menus tagged GYL, stored with Type 'UG'.
                        strSql = $@"
                    INSERT INTO cyhq_sys_Permission (UserId,MenuId,Type)
                    SELECT c.Userid,c.id,c.Type
                    FROM
                    (
                        SELECT a.Userid,
                               b.Id,
                               a.Type
                        FROM
                        (
                            SELECT vch_operID AS Userid,
                                   'UG' AS Type,
                                   1 AS MenuId
                            FROM dbo.cybr_sys_operator
                        ) AS a
                            LEFT JOIN
                            (
                                SELECT 1 AS MenuId,
                                       Id
                                FROM cyhq_sys_Menu
                                WHERE Id LIKE '30%'
                                      AND LEN(Id) = 4
                                      AND SystemType LIKE '%GYL%'
                            ) AS b
                                ON a.MenuId = b.MenuId
                    ) c
                        LEFT JOIN cyhq_sys_Permission d
                            ON c.Userid = d.UserId
                               AND c.Id = d.MenuId
                               AND c.Type = d.Type
                    WHERE d.UserId IS NULL";
                        SIDBHelper.ExecuteSql(strSql);

                        // Same grant for grouping menus tagged HY, stored with Type 'UH'.
                        strSql = $@"
                    INSERT INTO cyhq_sys_Permission (UserId,MenuId,Type)
                    SELECT c.Userid,c.id,c.Type
                    FROM
                    (
                        SELECT a.Userid,
                               b.Id,
                               a.Type
                        FROM
                        (
                            SELECT vch_operID AS Userid,
                                   'UH' AS Type,
                                   1 AS MenuId
                            FROM dbo.cybr_sys_operator
                        ) AS a
                            LEFT JOIN
                            (
                                SELECT 1 AS MenuId,
                                       Id
                                FROM cyhq_sys_Menu
                                WHERE Id LIKE '30%'
                                      AND LEN(Id) = 4
                                      AND SystemType LIKE '%HY%'
                            ) AS b
                                ON a.MenuId = b.MenuId
                    ) c
                        LEFT JOIN cyhq_sys_Permission d
                            ON c.Userid = d.UserId
                               AND c.Id = d.MenuId
                               AND c.Type = d.Type
                    WHERE d.UserId IS NULL";
                        SIDBHelper.ExecuteSql(strSql);


                        // Same grant for grouping menus tagged MDHT, stored with Type 'UM'. Menus
                        // tagged 'ZB,MDHT,', such as 3005, 3007 and 3010 to 3012, match both this
                        // query and the ZB one, so each operator gets both a 'U' and a 'UM' row
                        // for them.
                        strSql = $@"
                    INSERT INTO cyhq_sys_Permission (UserId,MenuId,Type)
                    SELECT c.Userid,c.id,c.Type
                    FROM
                    (
                        SELECT a.Userid,
                               b.Id,
                               a.Type
                        FROM
                        (
                            SELECT vch_operID AS Userid,
                                   'UM' AS Type,
                                   1 AS MenuId
                            FROM dbo.cybr_sys_operator
                        ) AS a
                            LEFT JOIN
                            (
                                SELECT 1 AS MenuId,
                                       Id
                                FROM cyhq_sys_Menu
                                WHERE Id LIKE '30%'
                                      AND LEN(Id) = 4
                                      AND SystemType LIKE '%MDHT%'
                            ) AS b
                                ON a.MenuId = b.MenuId
                    ) c
                        LEFT JOIN cyhq_sys_Permission d
                            ON c.Userid = d.UserId
                               AND c.Id = d.MenuId
                               AND c.Type = d.Type
                    WHERE d.UserId IS NULL";
                        SIDBHelper.ExecuteSql(strSql);

                    }

                    // The folder-based upgrade scripts run in both branches, after the script file
                    // or the menu script; a missing UPGRADE_DB folder or a failing script throws
                    // and ends the run here.
                    UpgradeDB();

                    ReportLogger("处理原星食客门店升级...", true);
                    bgwInstall.ReportProgress(90, $"进度: 开始处理原星食客门店升级...");
                    // Rebuilds the client update package in the XSK host folder before any service
                    // is started again.
                    UpdateBranchUpdate();

                    
                    ReportLogger("重新启动汇食客网站和服务...", true);
                    bgwInstall.ReportProgress(90, $"进度: 重新启动汇食客网站和服务...");
                    // Starts the XSK branch service again, which the completion dialog tells the
                    // user is kept running; StartService does nothing when the service is missing
                    // or already running, and throws if it is not Running after about 60 seconds.
                    StartService(XSKInstallModel.BranchServiceName);
                    // A fixed three-second pause separates the service start from starting the HSK
                    // site.
                    System.Threading.Thread.Sleep(3000);
                    HSKInstallModel.IISSite.DirectoryEntry.Invoke("Start");
                    // Reads sys_web_Version from the upgraded database to report which version the
                    // scripts left; a null result shows as empty text in the log line.
                    var newHSKVersion = SIDBHelper.GetSingle($"SELECT vch_value FROM cybr_sys_parameter WHERE vch_parameter='sys_web_Version'");
                    ReportLogger($"切换完成,当前汇食客商户版本为:{newHSKVersion}...", true);
                    bgwInstall.ReportProgress(95, $"进度:升级完成,当前汇食客商户版本为:{newHSKVersion}...");                    
                    // The final 100 report enables the finish button through ProgressChanged, and
                    // _isFinished is set only after every step above has returned without
                    // throwing.
                    bgwInstall.ReportProgress(100, $"进度: 切换完成！");
                    _isFinished = true;
            }
            catch (Exception ex)
            {
                // Every failure ends here. Only the message goes to SILogger, the full exception
                // is passed as progress state, and progress 100 still enables the finish button.
                // Because the exception is caught, RunWorkerCompleted sees no Error and decides by
                // _isFinished alone.
                SILogger.WriteLog("切换出错：" + ex.Message);
                bgwInstall.ReportProgress(100, $"切换出错：" + ex.ToString());
            }
        }

        /// <summary>
        /// Runs on the UI thread for each ReportProgress call and reads only ProgressPercentage;
        /// the text the user sees comes from ReportLogger. A negative value only relabels the
        /// button and never reaches the progress bar, whose Value setter throws for values below
        /// Minimum.
        /// </summary>
        private void bgwInstall_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage < 0)
            {
                btnFinish.Text = "正在回滚";
                return;
            }

            // Setting Maximum to 100 on every report keeps any percentage from 0 to 100 valid for
            // Value. The button becomes enabled only at 100, which DoWork reports both on success
            // and on failure.
            this.progressBar1.Maximum = 100;
            this.progressBar1.Value = e.ProgressPercentage;
            this.btnFinish.Enabled = e.ProgressPercentage >= 100;
        }

        /// <summary>
        /// Runs on the UI thread after DoWork returns. Both branches enable the button so the form
        /// can always be closed through it; only the label and the warning dialog differ.
        /// </summary>
        private void bgwInstall_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (_isFinished)
            {
                btnFinish.Text = "切换完成";
                btnFinish.Enabled = true;
                // The dialog warns that the XSK branch service is still running so branches can
                // upgrade, and asks for it to be stopped once they have.
                MessageBox.Show("注意:当前切换完成,保留了原星食客的门店服务,供原星食客门店能够正常升级到汇食客,待升级完成后,请停止门店服务,防止出现数据异常!");
            }
            else
            {
                btnFinish.Text = "切换出错";
                btnFinish.Enabled = true;
            }
        }

        
        /// <summary>
        /// Writes a line to txtContent, lblStatus and SILogger. When called from the worker thread
        /// it re-invokes itself on the UI thread through txtContent.Invoke and returns at once, so
        /// the marshalled call does both the control update and the log write; without that return
        /// each line would be logged twice.
        /// </summary>
        public void ReportLogger(string text, bool isAppend = true)
        {
            if (this.txtContent.InvokeRequired)
            {
                // SetLoggerValueCallback must take the same string and bool parameters as this
                // method for Invoke to pass text and isAppend through.
                SetLoggerValueCallback logger = new SetLoggerValueCallback(ReportLogger);
                this.txtContent.Invoke(logger, new object[] { text, isAppend });
                return;
            }
            else
            {
                // With isAppend true, which every call in this file passes, the new line is put at
                // the top of the box so the newest step stays visible; false appends it at the end
                // instead. The box text keeps growing for the whole run because lines are never
                // removed.
                if (isAppend)
                    this.txtContent.Text = text + "\r\n" + this.txtContent.Text;
                else
                    this.txtContent.Text = txtContent.Text + text + "\r\n";
                this.lblStatus.Text = text;
            }
            SILogger.WriteLog(text);
        }

        /// <summary>
        /// Starts a Windows service by name and waits for it. A missing service is skipped
        /// silently, and one already Running or StartPending is left alone without waiting.
        /// Otherwise it polls up to 60 times, one second apart, and throws on the 60th check if the
        /// status is still not Running.
        /// </summary>
        public  void StartService(string serviceName)
        {
            if (ServiceIsExisted(serviceName))
            {
                ServiceController svc = new ServiceController(serviceName);
                if (!svc.Status.Equals(ServiceControllerStatus.Running) && !svc.Status.Equals(ServiceControllerStatus.StartPending))
                {
                    svc.Start();
                    // Refresh runs before the one-second sleep, so each check looks at the status
                    // read at the start of that second; the timeout therefore comes after roughly
                    // 60 seconds.
                    for (int i = 0; i < 60; i++)
                    {
                        svc.Refresh();
                        System.Threading.Thread.Sleep(1000);
                        if (svc.Status.Equals(ServiceControllerStatus.Running))
                        {
                            break;
                        }
                        else if (i == 60 - 1)
                        {
                            throw new Exception("服务启动失败，处理超时！");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of StartService: it acts only on a service that exists and is Running, then waits
        /// up to about 60 one-second polls for Stopped and throws if that never arrives. A service
        /// in StopPending or any other state returns at once.
        /// </summary>
        public void StopService(string serviceName)
        {
            if (ServiceIsExisted(serviceName))
            {
                ServiceController svc = new ServiceController(serviceName);
                if (svc.Status.Equals(ServiceControllerStatus.Running))
                {
                    svc.Stop();
                    for (int i = 0; i < 60; i++)
                    {
                        svc.Refresh();
                        System.Threading.Thread.Sleep(1000);
                        if (svc.Status.Equals(ServiceControllerStatus.Stopped))
                        {
                            break;
                        }
                        else if (i == 60 - 1)
                        {
                            throw new Exception("服务停止失败，处理超时！");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Linear scan over every installed service on each call, comparing names
        /// case-insensitively through ToUpper, so 'W3SVC' and 'w3svc' match; returns false when
        /// nothing matches.
        /// </summary>
        public bool ServiceIsExisted(string serviceName)
        {
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController sc in services)
            {
                if (sc.ServiceName.ToUpper().Equals(serviceName.ToUpper()))  //存在
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stops the IIS web service, w3svc, through StopService. Errors, including the 60-second
        /// timeout, are written to the log box and not rethrown, so a caller carries on after a
        /// failed stop.
        /// </summary>
        private void StopIIS()
        {
            ReportLogger($"停止IIS服务...", true);
            try
            {
                StopService("w3svc");
                ReportLogger($"停止IIS服务已成功...", true);
            }
            catch(Exception ex)
            {
                ReportLogger($"停止IIS服务失败...", true);
                ReportLogger(ex.Message, true);
                ReportLogger($"已中止升级...", true);
            }            

        }

        /// <summary>
        /// Starts the IIS web service through StartService; like StopIIS it logs any failure
        /// instead of rethrowing it.
        /// </summary>
        private void RestartIIS() {

            ReportLogger($"启动IIS服务...", true);
            try
            {
                StartService("w3svc");
                ReportLogger($"启动IIS服务已成功...", true);
            }catch(Exception ex)
            {
                ReportLogger($"启动IIS服务失败...", true);
                ReportLogger(ex.Message, true);
            }
        }

        /// <summary>
        /// Reads the IIS major version from the W3SVC Parameters registry key. OpenSubKey returns
        /// null when the key is absent and the cast needs a DWORD value, so a machine without that
        /// key makes this throw; GetAppPoolName's catch turns that into an error string.
        /// </summary>
        private static int GetIISVersion() {

            RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\W3SVC\Parameters");
            int iMajorVersion = (int)regKey.GetValue("MajorVersion");
            return iMajorVersion;
        }

        /// <summary>
        /// Finds a site's application pool. On IIS 7 or later it matches the site name
        /// case-insensitively after trimming, takes the root application, and returns its pool only
        /// when the first virtual directory's physical path contains installPath, ignoring case. On
        /// older IIS it walks the metabase and reads AppPoolId from the entry named appName under
        /// each site's ROOT, so a later site's match replaces an earlier one. Returns empty when
        /// nothing matches; error is set only when a matched site has no root application or
        /// something throws.
        /// </summary>
        public static string GetAppPoolName(string webSiteName, string appName, string installPath, ref string error)
        {
            string appPoolId = string.Empty;

            try
            {
                SILogger.WriteLog($"开始检查:{webSiteName}");
                // IIS 7 and later are read through Microsoft.Web.Administration's ServerManager;
                // earlier versions fall back to the ADSI metabase path.
                if (GetIISVersion() >= 7)
                {
                    Microsoft.Web.Administration.ServerManager serverManager = new Microsoft.Web.Administration.ServerManager();
                    foreach (Microsoft.Web.Administration.Site site in serverManager.Sites)
                    {
                        SILogger.WriteLog($"开始检查:{site.Name}");
                        if (site.Name.ToLower().Equals(webSiteName.Trim().ToLower()))
                        {
                            SILogger.WriteLog($"开始找到站点:{webSiteName}");
                            // The root application has path "/"; when it is missing the error text
                            // is set but the loop keeps scanning the remaining sites.
                            Microsoft.Web.Administration.Application application = site.Applications["/"];
                            if (application == null)
                            {
                                error = string.Format("无法找到站点{0}", appName);
                            }
                            else
                            {
                                SILogger.WriteLog($"找到应用程序池:{application.ApplicationPoolName}");
                                Microsoft.Web.Administration.VirtualDirectoryCollection files = application.VirtualDirectories;
                                // For example, a physical path of D:\Web\Shop\ matches an
                                // installPath of d:\web because both sides are lowercased before
                                // IndexOf; a site with no virtual directories never matches.
                                if (files.Count > 0 && files[0].PhysicalPath.ToLower().IndexOf(installPath.ToLower()) != -1)
                                {
                                    appPoolId = application.ApplicationPoolName;
                                    return appPoolId;
                                }
                            }
                        }
                    }
                }
                else
                {
                    DirectoryEntry rootEntry = new DirectoryEntry("IIS://localhost/W3SVC");
                    foreach (DirectoryEntry siteEntry in rootEntry.Children)
                    {
                        if (siteEntry.SchemaClassName == "IIsWebServer")
                        {
                            DirectoryEntries entries = siteEntry.Children;
                            // A site with no children ends the whole search at once, returning
                            // whatever pool was found up to that point.
                            if (entries == null) return appPoolId;
                            DirectoryEntry root = entries.Find("ROOT");
                            if (root != null)
                            {
                                DirectoryEntries itemEntries = root.Children;
                                var itemEntry = itemEntries.Find(appName);
                                if (itemEntry != null)
                                {
                                    // Properties["AppPoolId"].Value is null when the entry has no
                                    // pool set, and ToString on it then throws into the catch
                                    // below.
                                    appPoolId = itemEntry.Properties["AppPoolId"].Value.ToString();                                    
                                }
                            }
                        }
                    }
                }
                return appPoolId;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// Walks every IIsWebServer entry in the metabase, reads its binding, default-document,
        /// connection, bandwidth and state properties into an HTML-style summary, writes its name,
        /// physical path, bindings and each virtual directory to the console, and tracks one past
        /// the highest numeric site ID.
        /// </summary>
        public void  GetIISSite() {
            
            DirectoryEntry rootEntry = new DirectoryEntry("IIS://localhost/w3svc");
            // newSiteID ends as one more than the largest site ID seen, starting from 1: sites 1
            // and 3 give 4, and no sites leave it at 1.
            int newSiteID = 1;
            foreach (DirectoryEntry sitEntry in rootEntry.Children)
            {
                System.DirectoryServices.PropertyCollection pc = sitEntry.Properties;// Identify the website.
                String siteInfo = "";
                if (sitEntry.SchemaClassName.Equals("IIsWebServer",
                    StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first ServerBindings value is split, into IP, port and host header;
                    // reading [0] of each property collection throws when the site has no value
                    // for that property.
                    string[] serverBindInfos = pc["ServerBindings"][0].ToString().Split(':');

                    string defaultDoc = pc["EnableDefaultDoc"][0].ToString();      //启用默认文档
                    string docs = pc["DefaultDoc"][0].ToString();                  //默认文档
                    string maxConn = pc["MaxConnections"][0].ToString();           //最大连接数
                    string connTimeOut = pc["ConnectionTimeout"][0].ToString();   //连接超时
                    string maxBand = pc["MaxBandwidth"][0].ToString();            //最大绑定数
                    string status = pc["ServerState"][0].ToString();             //运行状态

                    siteInfo += "站点描述：" + pc["ServerComment"][0].ToString() + "<br>" + "IP地址：" + serverBindInfos[0] + "<br>" +
                        "TCP端口：" + serverBindInfos[1] + "<br>" + "主机头：" + serverBindInfos[2] + "<br>";
                    siteInfo += "启用默认文档：" + defaultDoc + "<br>";
                    siteInfo += "默认文档：" + docs + "<br>";
                    siteInfo += "最大连接：" + maxConn + "<br>";
                    siteInfo += "连接超时：" + connTimeOut + "<br>";
                    siteInfo += "最大绑定数：" + maxBand + "<br>";
                    siteInfo += "运行状态：" + status + "<br><br>";

                    Console.WriteLine("Name: {0}", sitEntry.Name);
                    Console.WriteLine("Path: {0}", this.GetWebsitePhysicalPath(sitEntry));
                    Console.WriteLine("ServerBindings: {0}", sitEntry.Properties["ServerBindings"].Value);
                    Console.WriteLine();

                    // Children are read from the site's ROOT path, and only IIsWebVirtualDir
                    // entries are printed.
                    DirectoryEntry appEntry = new DirectoryEntry(sitEntry.Path + "/ROOT" );
                    // Iterate the application.
                    foreach (DirectoryEntry app in appEntry.Children)
                    {
                        if (app.SchemaClassName.Equals("IIsWebVirtualDir",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine("SchemaClassName: {0}", app.SchemaClassName);
                            Console.WriteLine("Name: {0}", app.Name);
                            Console.WriteLine("Path: {0}",
                                app.Properties["Path"].Value);
                            Console.WriteLine();
                        }
                    }
                    // Convert.ToInt32 throws when a site entry's name is not numeric.
                    int siteID = Convert.ToInt32(sitEntry.Name);
                    if (siteID >= newSiteID) {
                        newSiteID = siteID + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the Path of the child virtual directory named root, compared case-insensitively,
        /// or an empty string when there is none or its Path is null; if several match, the last
        /// one read wins.
        /// </summary>
        public string GetWebsitePhysicalPath(System.DirectoryServices.DirectoryEntry rootEntry)
        {
            string path = "";
            foreach (System.DirectoryServices.DirectoryEntry childEntry in rootEntry.Children)
            {
                if (childEntry.SchemaClassName == "IIsWebVirtualDir" && childEntry.Name.ToLower() == "root")
                {
                    if (childEntry.Properties["Path"].Value != null)
                    {
                        path = childEntry.Properties["Path"].Value.ToString();
                    }
                    else
                    {
                        path = "";
                    }
                }
            }
            return path;
        }
                
        /// <summary>
        /// Moves the XSK database into the HSK database's place by backup and restore. It backs up
        /// through XSK's connection string, reads the HSK database's own file paths and the
        /// backup's logical names, drops the HSK database, and restores the backup under the HSK
        /// name with each file moved onto the old HSK paths. Any exception is logged and turned
        /// into false so DoWork can try RestoreDataByCopy; the only other false is a missing backup
        /// file.
        /// </summary>
        public bool RestoreDataByBackup()
        {
            try
            {
                // BackupDatabase's return value is used as the backup file's path; the existence
                // check below decides whether the backup is usable.
                var oldFilePath = DbHelper.BackupDatabase(XSKInstallModel.ConnectionStrKey);                
                ReportLogger("备份星食客数据库完成...", true);
                bgwInstall.ReportProgress(13, $"进度: 备份星食客数据库完成...");
                if (!System.IO.File.Exists(oldFilePath))
                {
                    ReportLogger("未检测到备份文件...", true);
                    bgwInstall.ReportProgress(22, $"进度: 未检测到备份文件...");
                    return false;
                }
                ReportLogger("备份完成...", true);
                bgwInstall.ReportProgress(15, $"进度: 备份完成...");

                //获取新数据库物理文件地址
                string sql = "select name,physical_name from sys.database_files ";
                string newDB = "";
                string newDBLog = "";

                // SIDBHelper still points at the HSK database here, so sys.database_files lists
                // that database's own files; at least two rows are required, the data file and the
                // log.
                DataTable table = SIDBHelper.GetData(sql);
                if (table == null || table.Rows.Count < 2)
                {
                    throw new Exception("未查询到数据库物理文件地址");
                }

                ReportLogger("开始恢复数据库前准备...", true);
                bgwInstall.ReportProgress(20, $"进度: 开始恢复数据库前准备...");
                // The row whose path contains .mdf is taken as the data file and the other as the
                // log. For example, first-row D:\Data\H_log.ldf and second-row D:\Data\H.mdf give
                // newDB = D:\Data\H.mdf and newDBLog = D:\Data\H_log.ldf through the else branch.
                // Only the first two rows are looked at.
                string dbPath = table.Rows[0][1].ToString();
                string logPath = table.Rows[1][1].ToString();
                if (dbPath.Contains(".mdf"))
                {
                    newDB = dbPath;
                    newDBLog = logPath;
                }
                else
                {
                    newDB = logPath;
                    newDBLog = dbPath;
                }

                ReportLogger("获取数据库逻辑名...", true);
                bgwInstall.ReportProgress(22, $"进度: 获取数据库逻辑名...");
                string[] logicalNames = GetLogicalName(oldFilePath);
                // GetLogicalName always returns two entries, left null when the backup lists no
                // files; the null checks turn that into an exception, which the catch converts to
                // false.
                if (logicalNames.Length == 0 || string.IsNullOrEmpty(logicalNames[0]) || string.IsNullOrEmpty(logicalNames[1]))
                {
                    throw new Exception("数据库逻辑名不存在");
                }
                bgwInstall.ReportProgress(24, $"进度: 逻辑名1" + logicalNames[0] + "...");
                bgwInstall.ReportProgress(26, $"进度: 逻辑名2" + logicalNames[1] + "...");
                ReportLogger($"逻辑名1" + logicalNames[0] + "...", true);
                ReportLogger($"逻辑名2" + logicalNames[1] + "...", true);
                // WITH REPLACE lets the restore overwrite an existing database and files of that
                // name, and each MOVE places a logical file onto the HSK path found above, so the
                // restored copy takes over the HSK file locations instead of the paths recorded in
                // the backup. The name goes through QuoteName and every literal through QuoteSql.
                string restoreSql = "RESTORE DATABASE " + QuoteName(HSKInstallModel.DBName) + " FROM DISK = '" + QuoteSql(oldFilePath) + "'  WITH replace, "
                + "MOVE '" + QuoteSql(logicalNames[0]) + "' TO '" + QuoteSql(newDB) + "', MOVE '" + QuoteSql(logicalNames[1]) + "' TO '" + QuoteSql(newDBLog) + "' ";
                SILogger.WriteLog(restoreSql);
                bgwInstall.ReportProgress(28, $"进度: 正在装入数据库...");
                ReportLogger("正在装入数据库", true);

                // The HSK database is dropped only after every input for the restore has been
                // read, because its file list comes from that database.
                DropHSKDatabase();

                // The HSK database no longer exists after the drop and a restore needs exclusive
                // use of its target, so SIDBHelper is pointed at master; both the success path and
                // the catch set it back to the HSK name, which every later SIDBHelper call relies
                // on.
                SIDBHelper.DataBaseName = "Master";
                SIDBHelper.ExecuteSql(restoreSql);
                bgwInstall.ReportProgress(35, $"进度: 数据库装入成功...");
                ReportLogger("数据库装入成功", true);

                SIDBHelper.DataBaseName = HSKInstallModel.DBName;
                return true;
            }
            catch (Exception ex)
            {
                // Resetting DataBaseName here keeps RestoreDataByCopy and the rest of DoWork
                // pointed at the HSK database name whichever step failed.
                SIDBHelper.DataBaseName = HSKInstallModel.DBName;
                ReportLogger($"数据库转换出错:{ex.Message}...", true);
                bgwInstall.ReportProgress(30, $"数据库转换出错:" + ex.Message);
                SILogger.WriteLog("数据库转换出错2:" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// 关闭汇食客数据库的连接进程并删除汇食客数据库
        /// </summary>
        private void DropHSKDatabase()
        {
            string sql;
            DataTable table;
            //关闭进程
            sql = $"select spid  from master.sys.sysprocesses where dbid = db_id('{QuoteSql(HSKInstallModel.DBName)}')";
            // Lists every session whose current database is the HSK database through
            // master.sys.sysprocesses; each is killed in turn so the drop below is not blocked by
            // open connections. A kill that fails, such as for a session that already ended or for
            // the current session itself, is ignored.
            table = SIDBHelper.GetData(sql);
            if (table != null && table.Rows.Count > 0)
            {
                foreach (DataRow dr in table.Rows)
                {
                    try
                    {
                        // The spid comes straight from the query result and is placed into the
                        // KILL statement as text.
                        sql = $"USE MASTER kill {dr[0].ToString()} ";
                        SIDBHelper.ExecuteSql(sql);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // USE MASTER at the start of the batch moves the session off the HSK database before
            // DROP DATABASE, which matters because both callers still have SIDBHelper pointed at
            // it. The IF EXISTS check turns the drop into a no-op when the database is already
            // gone, so a second call in the same run does not fail.
            SIDBHelper.ExecuteSql("USE MASTER IF EXISTS (SELECT NAME FROM SYSDATABASES WHERE NAME='" + QuoteSql(HSKInstallModel.DBName) + "') DROP DATABASE " + QuoteName(HSKInstallModel.DBName));
        }

        /// <summary>
        ///  //得到数据库文件的逻辑名
        /// </summary>
        /// <returns></returns>
        private string[] GetLogicalName(string file)
        {
            SILogger.WriteLog("--开始得到数据库逻辑名");
            // restore filelistonly is wrapped in EXECUTE, so the path sits inside a literal within
            // a literal and each single quote is written four times. For example, C:\a'b.bak
            // becomes C:\a''''b.bak, the outer parse turns that into C:\a''b.bak inside the inner
            // statement, and the inner parse yields C:\a'b.bak. A null file becomes an empty path.
            string sql1 = string.Format("EXECUTE('restore filelistonly from disk=''{0}''')", (file ?? "").Replace("'", "''''"));
            SILogger.WriteLog(sql1);
            DataTable filedt = SIDBHelper.GetData(sql1);

            // Sorting on the type column puts data files, type D, ahead of the log file, type L,
            // so name[0] holds the data file's logical name and name[1] the log's, the order the
            // MOVE clauses in RestoreDataByBackup expect.
            DataRow[] drlist = filedt.Select("1=1", "type asc");

            string[] name = new string[2];
            // Column 0 of the file list is the logical name; with no rows both entries stay null,
            // which the caller rejects.
            if (drlist.Length > 0)
            {
                name[0] = drlist[0][0].ToString();
                name[1] = drlist[1][0].ToString();

            }

            SILogger.WriteLog("--完成得到数据库逻辑名");
            return name;
        }

        /// <summary>
        /// Turns any value into text for a single-quoted SQL literal by doubling each single quote,
        /// with null becoming an empty string: O'Neil becomes O''Neil. The caller still supplies
        /// the surrounding quotes.
        /// </summary>
        private static string QuoteSql(object value)
        {
            return value == null ? "" : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Wraps a name in square brackets for use as an identifier, doubling any closing bracket:
        /// a]b becomes [a]]b], and null becomes [].
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Runs the folder-based upgrade scripts against the HSK database. It collects UPGRADE_DB
        /// under HSKInstallModel.Location with its subfolders, orders them shallowest first, raises
        /// the compatibility level if it is old, then runs every .sql file inside one transaction
        /// that commits only when all succeed. Any script failure rolls everything back, shows the
        /// message and rethrows into DoWork's catch.
        /// </summary>
        private void UpgradeDB()
        {
            string connectionString = HSKInstallModel.ConnectionStrKey;
            SortedDictionary<string, DirectoryInfo> sqlFolders = new SortedDictionary<string, DirectoryInfo>();
            string location = HSKInstallModel.Location;
            string upgradeFolderName = "UPGRADE_DB";
            DirectoryInfo upgradeDir = new DirectoryInfo(Path.Combine(location, upgradeFolderName));
            // A missing upgrade folder is fatal: the dialog blocks the worker thread until
            // dismissed, and the exception then ends the run.
            if (!upgradeDir.Exists)
            {
                ReportLogger($"目录不存在：{upgradeDir.FullName}", true);
                MessageBox.Show($"目录不存在：{upgradeDir.FullName}", "提示", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                throw new Exception($"目录不存在：{upgradeDir.FullName}");
            }

            // GetAllUpgradeSQL fills the SortedDictionary, keyed by full path, with UPGRADE_DB
            // itself and every subfolder down to ten levels below it.
            var allFolders = GetAllUpgradeSQL(sqlFolders, upgradeDir, 0);
            if (allFolders == null) return;
            if (allFolders.Count > 0)
            {
                // totalFiles counts every file in every collected folder, .sql or not, because
                // count below also advances for every file; the two must count the same things for
                // the final-batch logging to line up.
                int totalFiles = 0;
                foreach (DirectoryInfo dir in allFolders.Values)
                {
                    FileInfo[] files = dir.GetFiles();
                    totalFiles += files.Count();
                }
                // BFSSort re-lists the folders level by level from UPGRADE_DB down, each level in
                // key order, so a parent folder's scripts are run before those of its subfolders.
                var sortedFolders = BFSSort(new Dictionary<string, DirectoryInfo>(), upgradeDir.FullName, allFolders, 0);
                ReportLogger("执行升级脚本...", true);
                ReportLogger("处理状态: 处理数据库兼容级别...", true);
                try
                {
                    // Raises the compatibility level only when it is below 90: to 100 when the
                    // server's ProductVersion starts with 10 or more, otherwise to 90; a version
                    // string beginning '11.' reads as 11 and gives 100. It runs on its own
                    // connection outside the script transaction, and any error is ignored so the
                    // run still goes on to the scripts.
                    string compatSql = @"DECLARE @DB_NAME VARCHAR(30),@SQL VARCHAR(200)
                            SELECT @DB_NAME = db_name()
                            IF (SELECT CONVERT(INT,compatibility_level) FROM sys.databases WHERE name = @DB_NAME) < 90
                            BEGIN
                              IF (SELECT CONVERT(NUMERIC(8,4),LEFT(CONVERT(VARCHAR(20),SERVERPROPERTY('ProductVersion')),2))) >= 10
                              BEGIN
                                SELECT @SQL = 'ALTER DATABASE [' + @DB_NAME + '] SET COMPATIBILITY_LEVEL = 100'
                              END
                              ELSE
                              BEGIN
                                SELECT @SQL = 'ALTER DATABASE [' + @DB_NAME + '] SET COMPATIBILITY_LEVEL = 90'
                              END
                              EXEC(@SQL)
                            END";
                    using (SqlConnection conn = new SqlConnection(connectionString))
                    {
                        using (SqlCommand cmd = conn.CreateCommand())
                        {
                            if (conn.State != ConnectionState.Open)
                            {
                                conn.Open();
                            }
                            cmd.CommandText = compatSql;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception)
                {
                }
                ReportLogger("处理状态: 处理数据库兼容级别...完成", true);

                // All scripts share this one transaction and its connection; the connection is
                // held separately so the finally block can dispose it after the transaction.
                SqlTransaction tran = DbHelper.BeginTransaction(connectionString);
                SqlConnection tranConn = tran.Connection;
                try
                {
                    int count = 0;
                    StringBuilder sb = new StringBuilder();
                    foreach (DirectoryInfo dir in sortedFolders.Values)
                    {
                        // Within a folder, files run in file-name order; only .sql files are
                        // executed, but every file advances count.
                        var files = dir.GetFiles().OrderBy(f => f.Name);
                        foreach (FileInfo file in files)
                        {
                            try
                            {
                                if (file.Extension.ToLower().Equals(".sql"))
                                {
                                    // Scripts in a folder named DataTransferSql, matched
                                    // case-insensitively, get 300 as the timeout argument instead
                                    // of 180.
                                    if (dir.Name.Equals("DataTransferSql", StringComparison.OrdinalIgnoreCase))
                                    {
                                        DbHelper.ExecuteSqlFile(tran, file.FullName, 300);
                                    }
                                    else
                                    {
                                        DbHelper.ExecuteSqlFile(tran, file.FullName, 180);
                                    }
                                }
                                count++;
                                sb.AppendLine(file.FullName);
                                // File names are logged in groups of ten. Each group is reversed
                                // before ReportLogger prepends it, so the newest file ends up at
                                // the top of the text box.
                                if (count % 10 == 0)
                                {
                                    string[] lines = sb.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                                    string text = string.Join("\r\n", lines.Reverse().ToArray());
                                    ReportLogger(text, true);
                                    sb.Clear();
                                }
                                // Files after the last full group of ten are logged one at a time.
                                // With totalFiles 23 the bounds are 20 and 30, so files 21, 22 and
                                // 23 are each logged as they finish and the buffer is cleared each
                                // time; when totalFiles is a multiple of ten no count falls in the
                                // range and the groups cover everything.
                                if (count > totalFiles / 10 * 10 && count < (1 + totalFiles / 10) * 10)
                                {
                                    ReportLogger(sb.ToString(), true);
                                    sb.Clear();
                                }
                            }
                            catch (Exception)
                            {
                                throw;
                            }
                        }
                    }
                    // Commit runs only after every folder's scripts have run, so a failure in any
                    // file undoes the scripts from all folders.
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    // The rollback covers every script already run in this transaction; the
                    // message box blocks the worker until dismissed, and the rethrow ends the run
                    // in DoWork's catch.
                    tran.Rollback();
                    MessageBox.Show(ex.Message);
                    throw;
                }
                finally
                {
                    // The transaction and its connection are disposed on success and failure
                    // alike.
                    tran.Dispose();
                    tranConn.Dispose();
                }
            }
            SILogger.WriteLog($"数据库[{HSKInstallModel.DBName}]升级完成");
        }

        /// <summary>
        /// Produces the folders in breadth-first order. Each call adds the folders exactly level
        /// path segments below sqlParentFolderName, sorted by key, then recurses with a higher
        /// level; folders already added are skipped, so each appears once. For example, UPGRADE_DB
        /// is added at level 0, UPGRADE_DB\A and UPGRADE_DB\B at level 1, and UPGRADE_DB\A\X at
        /// level 2. Levels above 10 stop the recursion.
        /// </summary>
        private Dictionary<string, DirectoryInfo> BFSSort(Dictionary<string, DirectoryInfo> dic, string sqlParentFolderName, SortedDictionary<string, DirectoryInfo> sqls, int level = 0)
        {
            if (level > 10)
            {
                return dic;
            }

            // Depth is measured by counting non-empty path segments split on the directory
            // separator and subtracting the root's count, so C:\x\UPGRADE_DB\A has depth 4 - 3 = 1
            // below C:\x\UPGRADE_DB.
            var levelFolders = sqls.Where(t => t.Value.FullName.Length >= sqlParentFolderName.Length
                    && t.Value.FullName.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).Length
                       - sqlParentFolderName.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).Length == level)
                .OrderBy(t => t.Key);
            if (levelFolders.Any())
            {
                foreach (var item in levelFolders)
                {
                    if (!dic.ContainsKey(item.Key))
                    {
                        dic.Add(item.Key, item.Value);
                    }
                }
                foreach (var item in levelFolders)
                {
                    BFSSort(dic, sqlParentFolderName, sqls, ++level);
                }
            }
            return dic;
        }

        /// <summary>
        /// Depth-first walk that adds a folder before its subfolders, keyed by full path so the
        /// SortedDictionary keeps them in key order. The level limit keeps folders up to ten levels
        /// below the starting folder and leaves deeper ones out; the same dictionary is filled and
        /// returned.
        /// </summary>
        private SortedDictionary<string, DirectoryInfo> GetAllUpgradeSQL(SortedDictionary<string, DirectoryInfo> sortedDictionary, DirectoryInfo directoryInfo, int level = 0)
        {
            if (level > 10)
            {
                return sortedDictionary;
            }

            DirectoryInfo[] subDirs = directoryInfo.GetDirectories();
            sortedDictionary.Add(directoryInfo.FullName, directoryInfo);
            if (subDirs.Count() > 0)
            {
                for (int i = 0; i < subDirs.Length; i++)
                {
                    GetAllUpgradeSQL(sortedDictionary, subDirs[i], level + 1);
                }
            }
            return sortedDictionary;
        }

        /// <summary>
        /// Fallback after a failed backup and restore: copies the XSK database's files over the HSK
        /// database's file paths and attaches them under the HSK name. Rows are read ordered by
        /// type, so row 0 is the data file and row 1 the log on both sides, and each is copied onto
        /// its counterpart. The XSK database is taken offline for the copy and brought back online
        /// in a finally block, and errors are logged and rethrown.
        /// </summary>
        public void RestoreDataByCopy()
        {
            try
            {
                //获取新旧数据库物理文件地址
                string sql = "select type,physical_name from sys.database_files order by type";
                // The XSK database name comes from the Initial Catalog of its connection string
                // and is needed to take that database offline and back online.
                string xskDBName = new SqlConnectionStringBuilder(XSKInstallModel.ConnectionStrKey).InitialCatalog;
                DataTable oldTable = new DataTable();
                // The XSK file list is read through its own connection string, while the HSK list
                // on the next line goes through SIDBHelper, which RestoreDataByBackup left pointed
                // at the HSK database name.
                using (SqlDataAdapter adapter = new SqlDataAdapter(sql, XSKInstallModel.ConnectionStrKey))
                {
                    adapter.Fill(oldTable);
                }
                DataTable newTable = SIDBHelper.GetData(sql);
                // Both sides need at least the data and log rows before anything is dropped.
                if (oldTable.Rows.Count < 2 || newTable == null || newTable.Rows.Count < 2)
                {
                    throw new Exception("未查询到数据库物理文件地址");
                }

                ReportLogger("开始删除原汇食客数据库...", true);
                bgwInstall.ReportProgress(48, $"进度: 正在删除原汇食客数据库...");
                DropHSKDatabase();

                ReportLogger("开始脱机星食客数据库...", true);
                bgwInstall.ReportProgress(50, $"进度: 正在脱机星食客数据库...");
                SIDBHelper.DataBaseName = "Master";
                // SET OFFLINE WITH ROLLBACK IMMEDIATE rolls back open transactions and disconnects
                // other users so SQL Server releases the XSK files for copying; it runs against
                // master, selected on the line above.
                SIDBHelper.ExecuteSql($"ALTER DATABASE {QuoteName(xskDBName)} SET OFFLINE WITH ROLLBACK IMMEDIATE");
                try
                {
                    ReportLogger("开始复制星食客数据库文件...", true);
                    bgwInstall.ReportProgress(55, $"进度: 正在复制星食客数据库文件...");
                    // Copies exactly the first two files, data then log, overwriting any file
                    // still present at the HSK paths.
                    for (int i = 0; i < 2; i++)
                    {
                        File.Copy(oldTable.Rows[i][1].ToString(), newTable.Rows[i][1].ToString(), true);
                    }

                    ReportLogger("开始附加数据库...", true);
                    bgwInstall.ReportProgress(60, $"进度: 正在附加数据库...");
                    // FOR ATTACH creates the HSK-named database directly from the copied files,
                    // without a restore.
                    SIDBHelper.ExecuteSql($"CREATE DATABASE {QuoteName(HSKInstallModel.DBName)} ON (FILENAME = '{QuoteSql(newTable.Rows[0][1])}'), (FILENAME = '{QuoteSql(newTable.Rows[1][1])}') FOR ATTACH");
                    ReportLogger("数据库附加成功", true);
                }
                finally
                {
                    // Runs even when the copy or attach fails, so the XSK database is put back
                    // online in that case too, and DataBaseName returns to the HSK name for the
                    // rest of DoWork.
                    SIDBHelper.ExecuteSql($"ALTER DATABASE {QuoteName(xskDBName)} SET ONLINE");
                    SIDBHelper.DataBaseName = HSKInstallModel.DBName;
                }
            }
            catch (Exception ex)
            {
                ReportLogger($"复制数据库文件出错:{ex.Message}...", true);
                SILogger.WriteLog("复制数据库文件出错:" + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Prepares an update package in the XSK host folder. It empties the host's Update folder,
        /// copies the HSK POSUpdate folder into Update\client\&lt;version&gt;, zips that folder to
        /// Update\client&lt;version&gt;.zip, records the version in the host's Data\Version.ini,
        /// and finally calls XSKInstallModel.SaveWebPortParamter.
        /// </summary>
        public  void UpdateBranchUpdate()
        {
            var updatePath = Path.Combine(XSKInstallModel.hostpath, "Update");
            var hskClientLcn = Path.Combine(HSKInstallModel.Location, "Resource", "POSUpdate");
            if (Directory.Exists(updatePath))
            {
                // Deleting and recreating Update means every run starts from an empty folder, so
                // no files from an earlier package remain.
                Directory.Delete(updatePath, true);
            }
            Directory.CreateDirectory(updatePath);
            // POSUpdate is created when missing so the copy below always has a source folder, even
            // an empty one.
            if (!Directory.Exists(hskClientLcn))
            {
                Directory.CreateDirectory(hskClientLcn);
            }

            var newClient = Path.Combine(updatePath, "client");
            if (Directory.Exists(newClient))
            {
                Directory.Delete(newClient, true);
            }
            Directory.CreateDirectory(newClient);

            var ver = HSKInstallModel.Version;
            var svcExe = Path.Combine(hskClientLcn, "EVMETOR.Client.exe");
            // The version comes from the file version of EVMETOR.Client.exe in POSUpdate when that
            // file exists.
            if (File.Exists(svcExe))
            {
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(svcExe);
                ver = versionInfo.FileVersion;
            }
            else
            {
                // Otherwise it is built from HSKInstallModel.Version as four two-character pieces
                // starting at index 2: a Version of 0012345678 gives 12.34.56.78. Substring throws
                // when Version has fewer than ten characters.
                ver = HSKInstallModel.Version.Substring(2, 2) + "." + HSKInstallModel.Version.Substring(4, 2) + "." + HSKInstallModel.Version.Substring(6, 2) + "." + HSKInstallModel.Version.Substring(8, 2);
            }

            newClient = Path.Combine(updatePath, "client", ver);
            if (Directory.Exists(newClient))
            {
                Directory.Delete(newClient, true);
            }
            // The version folder is recreated empty and then filled from POSUpdate by
            // FileHelper.CopyDireToDire.
            Directory.CreateDirectory(newClient);

            //复制工作文件到发布的目录
            FileHelper.CopyDireToDire(hskClientLcn, newClient);

            // The zip name joins client and the version with no separator, for example
            // client12.34.56.78.zip, and sits beside the client folder. Every file under the
            // version folder is listed by FileHelper.GetFileList and passed to ZipHelper, and a
            // false result aborts with an exception.
            var zipFilePath = Path.Combine(updatePath, "client" +ver + ".zip");
            if (!File.Exists(zipFilePath))
            {
                List<FileInfo> uppFileInfos = new List<FileInfo>();
                DirectoryInfo uppDir = new DirectoryInfo(newClient);
                FileHelper.GetFileList(uppDir, uppFileInfos);
                if (!ZipHelper.ZipFiles(uppFileInfos.Select(x => x.FullName).ToList(), zipFilePath, ""))
                    throw new Exception("创建压缩文件失败!");
            }

            //写入version.ini
            var hostVerPath = Path.Combine(XSKInstallModel.hostpath, "Data", "Version.ini");
            // Writes ServiceVersion in the para section of the host's Version.ini, using the same
            // version string as the folder and zip names.
            IniFileHelper.SetLocalSysParam("para", "ServiceVersion", ver, hostVerPath);
            XSKInstallModel.SaveWebPortParamter();
        }
    }
}
