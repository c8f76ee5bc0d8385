/*
 * Seeds a function and three accounts through the DAOs, then runs the compiled example site under
 * mono with one quoted query per argument. Its printed lines are compared with the expected
 * account, permission and isTest output. It also counts iType 4 rows in the site's SQLite log
 * before and after the run. A second test checks that text encrypted with one client address as
 * key does not decrypt to the same text under another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Xunit;
using ZalveRel.DB;
using ZalveRel.EO;
using ZalveRel.FUNC;

public class PermissionTests
{
    /// <summary>
    /// Climbs four levels from the test output directory into the example site.
    /// </summary>
    private static readonly String sSite = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/../../../../ZalveRelDB/example/site/";

    private static Int64 LoggedExceptions()
    {
        // The directory must exist so that opening the connection can create the log file.
        Directory.CreateDirectory(sSite + "App_Data");
        using (SqliteConnection conn = new SqliteConnection("Data Source=" + sSite + "App_Data/log.sqlite"))
        {
            conn.Open();
            try { return (Int64)new SqliteCommand("SELECT COUNT(*) FROM tblLog WHERE iType = 4", conn).ExecuteScalar(); }
            catch (SqliteException) { return 0; } // no log yet
        }
    }

    [Fact]
    public void The_example_page_checks_permissions_by_the_secret_it_made()
    {
        StandIn.Start();
        new ShareDAO.FuncDAO(false).Insert_Update_Delete(new FuncEO { sName = "Kho", sPath = "/Kho", iAppID = 9, bStatus = true }, 1);
        Int32 iFunc = new ShareDAO.FuncDAO(false).SelectBy_iAppID_iParentID(9, 0).Single().PK_iFunctionID;
        Int32[] ids = new[] { "giang", "hoa", "tester" }.Select(s =>
        {
            // One account is given permission "0"; the other two get "5," followed by the new
            // function id.
            AccountEO account = new AccountEO { sUsername = s, sPassword = "pw", sPermission = s == "hoa" ? "0" : "5," + iFunc, iPermission = 1, tDateOfBirth = DateTime.Today };
            new ShareDAO.UserDAO(false).Insert_Update_Delete(account, 1);
            return account.PK_iAccountID;
        }).ToArray();
        Int64 iLogged = LoggedExceptions();

        String sFunc = "&perm=1&func=" + iFunc + "&url=";
        // Seven queries: the valid path, an absolute URL with the same path, the account with "0",
        // another path, a bad secret, an empty secret, and the third account.
        String[] queries = { "user=giang&pass=pw" + sFunc + "/Kho", "user=giang&pass=pw" + sFunc + "http://shop.vn/Kho", "user=hoa&pass=pw" + sFunc + "/Kho",
            "user=giang&pass=pw" + sFunc + "/Other", "secret=bad" + sFunc + "/Kho", "secret=" + sFunc + "/Kho", "user=tester&pass=pw" + sFunc + "/Kho" };
        Process p = Process.Start(new ProcessStartInfo("mono", sSite + "bin/Example.exe \"" + String.Join("\" \"", queries) + "\"") { RedirectStandardOutput = true, UseShellExecute = false });
        String[] lines = p.StandardOutput.ReadToEnd().Split('\n');

        String sGiang = "Account: " + ids[0] + " (giang)";
        // Each account query prints three lines. Each secret query prints a ticket line, then
        // permission and isTest lines. That leaves 18 lines after the skips.
        Assert.Equal(new[] { sGiang, "Permission: True", "isTest: ", sGiang, "Permission: True", "isTest: ", "Account: " + ids[1] + " (hoa)", "Permission: False", "isTest: ",
            sGiang, "Permission: False", "isTest: ", "Permission: False", "isTest: ", "Permission: False", "isTest: ", "Account: " + ids[2] + " (tester)", "Permission: True" },
            lines.Where((s, i) => i != 12 && i != 15 && i < 20)); // a bad secret's blank ticket, and the isTest token
        // Only the third account's isTest line carries a value after the label.
        Assert.True(lines[20].Length > "isTest: ".Length);
        Assert.Equal(iLogged + 2, LoggedExceptions());
    }

    [Fact]
    public void A_secret_is_bound_to_the_client_address()
    {
        // Decrypting under another address may throw or yield other text; either outcome passes.
        String sSecret = Security.Login.Encrypt("ticket", Security.Base64Encode("127.0.0.1")), sOther = null;
        Assert.Equal("ticket", Security.Login.Decrypt(sSecret, Security.Base64Encode("127.0.0.1")));
        try { sOther = Security.Login.Decrypt(sSecret, Security.Base64Encode("10.0.0.9")); }
        catch (CryptographicException) { }
        Assert.NotEqual("ticket", sOther);
    }
}
