/*
 * Runs the log data-access object against the database. One test drops both log tables, writes a
 * row to each, and checks listing, reading, emptying and dropping. The other checks that failures
 * come back as false. Parallel runs are disabled because the tests share database files and
 * process settings.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;
using ZalveRel.DB;
using ZalveRel.EO;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LogTests
{
    [Fact]
    public void The_log_stores_lists_reads_empties_and_drops_tables()
    {
        ShareDAO.LogDAO dao = new ShareDAO.LogDAO();
        // Dropping first lets the inserts below rebuild empty tables, so Single finds one row;
        // dropping a missing table only returns false, as the second test shows.
        dao.Log_DropTable("tblLog");
        dao.Log_DropTable("tblLogOther");
        dao.Log_InsertItem(new LogEO("it's down", 4) { sUrl = "/a", sUrlRef = "", bStatus = true });
        Assert.True(dao.LogOther_InsertItem(new LogEO("other", 5)));

        Assert.Subset(new[] { "tblLog", "tblLogOther" }.ToHashSet(), dao.Database_SelectAllTableName().Rows.Cast<DataRow>().Select(r => (String)r["Value"]).ToHashSet());
        DataRow row = dao.Log_SelectBy_TableName("tblLog").Rows.Cast<DataRow>().Single();
        // The apostrophe is expected to be stripped on insert.
        Assert.Equal("its down", row["sContent"]);
        Assert.Equal(DBNull.Value, row["sUrlRef"]);
        Assert.Equal("/a", row["sUrl"]);
        // The type comes back as a 64-bit integer, so 4L is compared rather than 4.
        Assert.Equal(4L, row["iType"]);

        Assert.True(dao.Log_DeleteDataTable("tblLogOther"));
        Assert.Empty(dao.Log_SelectBy_TableName("tblLogOther").Rows);
        Assert.True(dao.Log_DropTable("tblLogOther"));
        Assert.DoesNotContain(dao.Database_SelectAllTableName().Rows.Cast<DataRow>(), r => (String)r["Value"] == "tblLogOther");
    }

    [Fact]
    public void A_failing_command_gives_false_and_no_server_gives_no_connection()
    {
        Assert.False(new ShareDAO.LogDAO().Log_DropTable("tblNone"));
        Assert.False(new ShareDAO.UserDAO(false, "connMSSql_Down").CheckConnect());
    }
}
