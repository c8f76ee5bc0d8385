using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;
using ZalveRel.DB;
using ZalveRel.EO;
using ZalveRel.FUNC;

public class AccountFuncTests
{
    private readonly ShareDAO.UserDAO users = new ShareDAO.UserDAO();
    private const short INSERT = (short)_Enum.ACTION_TYPE.INSERT, UPDATE = (short)_Enum.ACTION_TYPE.UPDATE, DELETE = (short)_Enum.ACTION_TYPE.DELETE;

    public AccountFuncTests()
    {
        StandIn.Start();
    }

    private static AccountEO NewAccount(String sUsername)
    {
        return new AccountEO { sUsername = sUsername, sPassword = "pw", sEmail = sUsername + "@mail.vn", sFullName = "Nguyen Van A", iPermission = 1, tDateOfBirth = new DateTime(1990, 5, 17) };
    }

    [Fact]
    public void Accounts_are_inserted_found_read_listed_updated_and_deleted()
    {
        AccountEO account = NewAccount("an");
        Assert.True(users.Insert_Update_Delete(account, INSERT));
        Int32 iID = account.PK_iAccountID;
        Assert.True(users.CheckExists("an", 1) && users.CheckExists("an@mail.vn", 2));
        Assert.False(users.CheckExists("an@mail.vn", 1));
        AccountEO read = users.SelectItem(iID, null);
        Assert.Equal(new object[] { "an", "an@mail.vn", "Nguyen Van A", new DateTime(1990, 5, 17), true }, new object[] { read.sUsername, read.sEmail, read.sFullName, read.tDateOfBirth, read.bState });
        Assert.Equal(iID, users.SelectItem(0, "an").PK_iAccountID);
        Assert.Contains(users.SelectBy_bState("1").Rows.Cast<DataRow>(), r => (Int32)r["PK_iAccountID"] == iID);

        account.sFullName = "Tran Thi B";
        Assert.True(users.Insert_Update_Delete(account, UPDATE));
        Assert.True(users.Update_Permission(new AccountEO { PK_iAccountID = iID, sPermission = "1,2", iPermission = 2 }));
        read = users.SelectItem(iID, null);
        Assert.Equal(new object[] { "Tran Thi B", "1,2" }, new object[] { read.sFullName, read.sPermission });
        Assert.True(users.Insert_Update_Delete(account, DELETE));
        Assert.Null(users.SelectItem(iID, null));
    }

    [Fact]
    public void A_duplicate_username_an_unknown_account_and_a_wrong_password_fail()
    {
        Assert.True(users.Insert_Update_Delete(NewAccount("binh"), INSERT));
        Assert.Throws<SqlException>(() => users.Insert_Update_Delete(NewAccount("binh"), INSERT));
        Assert.False(users.Insert_Update_Delete(NewAccount("nobody"), UPDATE));
        Assert.False(users.Update_Permission(new AccountEO { PK_iAccountID = 99999, sPermission = "1" }));
        Assert.Empty(users.Login(new AccountEO { sUsername = "binh", sPassword = "wrong", iPermission = 1, bState = true }).Tables[0].Rows);
    }

    [Fact]
    public void Login_returns_the_account_row()
    {
        users.Insert_Update_Delete(NewAccount("chi"), INSERT);
        Assert.Equal("chi", users.Login(new AccountEO { sUsername = "chi", sPassword = "pw", iPermission = 1, bState = true }).Tables[0].Rows.Cast<DataRow>().Single()["sUsername"]);
    }

    [Fact]
    public void Functions_are_inserted_with_a_token_read_listed_updated_and_deleted()
    {
        ShareDAO.FuncDAO funcs = new ShareDAO.FuncDAO();
        Assert.True(funcs.Insert_Update_Delete(new FuncEO { sName = "Menu", sPath = "/Menu", iAppID = 7, bStatus = true }, INSERT));
        FuncEO menu = funcs.SelectBy_iAppID_iParentID(7, 0).Single();
        Assert.Equal(64, funcs.SelectItem(menu.PK_iFunctionID).sToken.Length);
        funcs.Insert_Update_Delete(new FuncEO { sName = "Report", sPath = "/Report", iAppID = 7, iParentID = menu.PK_iFunctionID, bStatus = true }, INSERT);
        Assert.Equal(2, funcs.SelectList().Rows.Cast<DataRow>().Count(r => (Int32)r["iAppID"] == 7));
        FuncEO child = funcs.SelectBy_iAppID_iParentID(7, menu.PK_iFunctionID).Single();
        using (SqlDataReader dr = funcs.SelectBy_iAppID_iParentID_EX(7, menu.PK_iFunctionID))
            Assert.True(dr.Read() && (String)dr["sName"] == "Report" && !dr.Read());

        child.sPath = "/Report2";
        Assert.True(funcs.Insert_Update_Delete(child, UPDATE));
        Assert.Equal("/Report2", funcs.SelectItem(child.PK_iFunctionID).sPath);
        Assert.True(funcs.Insert_Update_Delete(child, DELETE));
        Assert.Null(funcs.SelectItem(child.PK_iFunctionID));
        Assert.False(funcs.Insert_Update_Delete(child, UPDATE));
    }

    [Fact]
    public void A_DAO_with_bWriteLog_leaves_a_row_per_command()
    {
        ShareDAO.LogDAO log = new ShareDAO.LogDAO();
        Int32 iBefore = log.Log_SelectBy_TableName("tblLog")?.Rows.Count ?? 0;
        new ShareDAO.UserDAO(true).CheckExists("x", 1);
        new ShareDAO.UserDAO(false).CheckExists("x", 1);
        DataTable dt = log.Log_SelectBy_TableName("tblLog");
        DataRow last = dt.Rows[dt.Rows.Count - 1];
        Assert.Equal(iBefore + 1, dt.Rows.Count);
        Assert.Equal(new object[] { "Account_CheckExists", "connMSSql_DF", 1L }, new[] { last["sContent"], last["sDatabase"], last["bStatus"] });
    }
}
