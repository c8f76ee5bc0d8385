using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;
using ZalveRel.DB;
using ZalveRel.EO;
using ZalveRel.FUNC;

public class AccountFuncTests
{
    public AccountFuncTests()
    {
        StandIn.Start();
    }

    private static AccountEO NewAccount(String sUsername)
    {
        return new AccountEO { sUsername = sUsername, sPassword = "pw", sEmail = sUsername + "@mail.vn", sFullName = "Nguyen Van A", sAddress = "Ha Noi", sPhoneNumber = "0901", iPermission = 1, tDateOfBirth = new DateTime(1990, 5, 17) };
    }

    [Fact]
    public void Accounts_are_inserted_found_read_listed_updated_and_deleted()
    {
        ShareDAO.UserDAO dao = new ShareDAO.UserDAO();
        AccountEO account = NewAccount("an");
        Assert.True(dao.Insert_Update_Delete(account, (short)_Enum.ACTION_TYPE.INSERT));
        Int32 iID = account.PK_iAccountID;
        Assert.True(iID > 0);
        Assert.True(dao.CheckExists("an", 1));
        Assert.True(dao.CheckExists("an@mail.vn", 2));
        Assert.False(dao.CheckExists("an@mail.vn", 1));

        AccountEO read = dao.SelectItem(iID, null);
        Assert.Equal(new object[] { "an", "an@mail.vn", "Nguyen Van A", "0901", new DateTime(1990, 5, 17), true }, new object[] { read.sUsername, read.sEmail, read.sFullName, read.sPhoneNumber, read.tDateOfBirth, read.bState });
        Assert.Equal(iID, dao.SelectItem(0, "an").PK_iAccountID);
        Assert.Contains(dao.SelectBy_bState("1").Rows.Cast<DataRow>(), r => (Int32)r["PK_iAccountID"] == iID);

        account.sFullName = "Tran Thi B";
        Assert.True(dao.Insert_Update_Delete(account, (short)_Enum.ACTION_TYPE.UPDATE));
        Assert.Equal("Tran Thi B", dao.SelectItem(iID, null).sFullName);
        Assert.True(dao.Update_Permission(new AccountEO { PK_iAccountID = iID, sPermission = "1,2", iPermission = 2 }));
        Assert.Equal("1,2", dao.SelectItem(iID, null).sPermission);

        Assert.True(dao.Insert_Update_Delete(account, (short)_Enum.ACTION_TYPE.DELETE));
        Assert.Null(dao.SelectItem(iID, null));
    }

    [Fact]
    public void A_duplicate_username_or_an_unknown_account_fails()
    {
        ShareDAO.UserDAO dao = new ShareDAO.UserDAO();
        Assert.True(dao.Insert_Update_Delete(NewAccount("binh"), (short)_Enum.ACTION_TYPE.INSERT));
        Assert.Throws<SqlException>(() => dao.Insert_Update_Delete(NewAccount("binh"), (short)_Enum.ACTION_TYPE.INSERT));
        Assert.False(dao.Insert_Update_Delete(NewAccount("nobody"), (short)_Enum.ACTION_TYPE.UPDATE));
        Assert.False(dao.Update_Permission(new AccountEO { PK_iAccountID = 99999, sPermission = "1" }));
        Assert.Null(dao.SelectItem(99999, null));
    }

    [Fact]
    public void Login_returns_the_row_only_for_the_right_password()
    {
        ShareDAO.UserDAO dao = new ShareDAO.UserDAO();
        dao.Insert_Update_Delete(NewAccount("chi"), (short)_Enum.ACTION_TYPE.INSERT);
        DataTable dt = dao.Login(new AccountEO { sUsername = "chi", sPassword = "pw", iPermission = 1, bState = true }).Tables[0];
        Assert.Equal("chi", dt.Rows.Cast<DataRow>().Single()["sUsername"]);
        Assert.Empty(dao.Login(new AccountEO { sUsername = "chi", sPassword = "wrong", iPermission = 1, bState = true }).Tables[0].Rows);
    }

    [Fact]
    public void Functions_are_inserted_with_a_token_read_listed_updated_and_deleted()
    {
        ShareDAO.FuncDAO dao = new ShareDAO.FuncDAO();
        FuncEO menu = new FuncEO { sName = "Menu", sPath = "/Menu", iAppID = 7, iRole = 1, bStatus = true };
        Assert.True(dao.Insert_Update_Delete(menu, (short)_Enum.ACTION_TYPE.INSERT));
        Int32 iMenuID = dao.SelectList().Rows.Cast<DataRow>().Max(r => (Int32)r["PK_iFunctionID"]);
        FuncEO child = new FuncEO { sName = "Report", sPath = "/Report", iAppID = 7, iParentID = iMenuID, iRole = 1, bStatus = true };
        dao.Insert_Update_Delete(child, (short)_Enum.ACTION_TYPE.INSERT);

        FuncEO read = dao.SelectItem(iMenuID);
        Assert.Equal("/Menu", read.sPath);
        Assert.Equal(64, read.sToken.Length);
        Assert.Equal(new[] { "Menu" }, dao.SelectBy_iAppID_iParentID(7, 0).Select(f => f.sName));
        List<FuncEO> children = dao.SelectBy_iAppID_iParentID(7, iMenuID);
        Assert.Equal("Report", children.Single().sName);
        using (SqlDataReader dr = dao.SelectBy_iAppID_iParentID_EX(7, iMenuID))
        {
            Assert.True(dr.Read());
            Assert.Equal("Report", dr["sName"]);
            Assert.False(dr.Read());
        }

        child = children[0];
        child.sPath = "/Report2";
        Assert.True(dao.Insert_Update_Delete(child, (short)_Enum.ACTION_TYPE.UPDATE));
        Assert.Equal("/Report2", dao.SelectItem(child.PK_iFunctionID).sPath);
        Assert.NotEqual(read.sToken, dao.SelectItem(child.PK_iFunctionID).sToken);
        Assert.True(dao.Insert_Update_Delete(child, (short)_Enum.ACTION_TYPE.DELETE));
        Assert.Null(dao.SelectItem(child.PK_iFunctionID));
        Assert.False(dao.Insert_Update_Delete(child, (short)_Enum.ACTION_TYPE.UPDATE));
    }

    [Fact]
    public void A_DAO_with_bWriteLog_leaves_a_row_per_command()
    {
        ShareDAO.LogDAO log = new ShareDAO.LogDAO();
        Int32 iBefore = log.Log_SelectBy_TableName("tblLog")?.Rows.Count ?? 0;
        new ShareDAO.UserDAO(true).CheckExists("x", 1);
        new ShareDAO.UserDAO(false).CheckExists("x", 1);
        DataRow[] rows = log.Log_SelectBy_TableName("tblLog").Rows.Cast<DataRow>().ToArray();
        Assert.Equal(iBefore + 1, rows.Length);
        Assert.Equal(new object[] { "Account_CheckExists", "connMSSql_DF", 1L }, new[] { rows.Last()["sContent"], rows.Last()["sDatabase"], rows.Last()["bStatus"] });
    }
}
