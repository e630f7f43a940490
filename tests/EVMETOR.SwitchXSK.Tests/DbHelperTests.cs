using EvmeTor.SwitchXSK;
using System.Collections.Generic;
using System.Data.SqlClient;
using Xunit;

namespace EVMETOR.SwitchXSK.Tests
{
    [Collection("StandIns")]
    public class DbHelperTests
    {
        private readonly StandIns host;

        public DbHelperTests(StandIns host)
        {
            this.host = host;
        }

        [Fact]
        public void FailingStatementRollsTheWholeListBack()
        {
            // A new database per run, so no rows from other tests can be in cybr_sys_operator.
            string db = host.CreateDatabase("tran");
            SIDBHelper.Server = host.Server;
            SIDBHelper.DataBaseName = db;
            SIDBHelper.UserName = "sa";
            SIDBHelper.Password = StandIns.SaPassword;

            // The second statement names a table that does not exist, so ExecuteSqlTran must throw
            // and also undo the first insert.
            Assert.Throws<SqlException>(() => SIDBHelper.ExecuteSqlTran(new List<string>
            {
                "INSERT INTO cybr_sys_operator VALUES ('op1')",
                "INSERT INTO no_such_table VALUES (1)"
            }));

            // Null here means the insert of 'op1' did not survive the failure.
            Assert.Null(SIDBHelper.GetSingle("SELECT vch_operID FROM cybr_sys_operator"));
        }
    }
}
