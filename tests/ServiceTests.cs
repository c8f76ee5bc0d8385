/*
 * Tests the export service in-process by calling its non-public OnStart and OnStop through
 * reflection. Mono's event log is sent to a local directory so its messages can be read back from
 * files. One test seeds report rows, polls the SQLite file until the service marks the new row,
 * then checks the PDF. Another starts the service in a second AppDomain whose config names a port
 * with no server. A third runs the installer with and without its parameters.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Data.Sqlite;
using RenmeTix;
using RenmeTix.Properties;
using Xunit;

public class ServiceTests
{
    private static readonly String sBase = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";

    static ServiceTests()
    {
        // Set in the static constructor so it is in place before any event log write; EventLog
        // below reads the same directory.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + sBase + "eventlog");
    }

    // As mono-service does: OnStart and OnStop through reflection.
    private static Auto_Export_File Call(Auto_Export_File service, String sMethod)
    {
        typeof(Auto_Export_File).GetMethod(sMethod, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, sMethod == "OnStart" ? new object[] { new String[0] } : null);
        return service;
    }

    private static String EventLog()
    {
        // All log files are joined, so checks also see messages from earlier starts in this
        // process.
        return String.Concat(Directory.GetFiles(sBase + "eventlog", "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
    }

    private static Int64 Sql(String sSql)
    {
        using (SqliteConnection conn = new SqliteConnection("Data Source=stand.sqlite"))
        {
            conn.Open();
            // The statement must end in an integer result, such as last_insert_rowid or iSync, or
            // the cast fails.
            return (Int64)new SqliteCommand(sSql, conn).ExecuteScalar();
        }
    }

    [Fact]
    public void The_service_starts_exports_each_unsynced_row_once_and_stops()
    {
        StandIn.Start();
        Int64 iNew = Sql("INSERT INTO tblBaoCao (sCustomer, dAmount) VALUES ('Khanh', 300000); SELECT last_insert_rowid()");
        Int64 iSynced = Sql("INSERT INTO tblBaoCao (sCustomer, iSync) VALUES ('Old', 1); SELECT last_insert_rowid()");
        Directory.CreateDirectory(sBase + "PDF");
        Settings.Default.IntervalAutoReport = 1;
        Auto_Export_File service = Call(new Auto_Export_File(), "OnStart");
        // Polls up to 100 times, 100 ms apart, until the new row's iSync is no longer 0.
        for (Int32 i = 0; i < 100 && Sql("SELECT iSync FROM tblBaoCao WHERE PK_iRID = " + iNew) == 0; i++)
            Thread.Sleep(100);
        Call(service, "OnStop"); // a scan still running restarts the timer in its finally block
        Thread.Sleep(1500);
        // The second stop catches a timer restarted by that scan.
        Call(service, "OnStop");

        Assert.Contains("Connected", EventLog());
        Assert.Contains("(Khanh) '", File.ReadAllText(sBase + "PDF/" + iNew + ".pdf"));
        // A row already marked as synced must produce no file.
        Assert.False(File.Exists(sBase + "PDF/" + iSynced + ".pdf"));
        Assert.Equal(1, Sql("SELECT iSync FROM tblBaoCao WHERE PK_iRID = " + iNew));
    }

    private static void StartWithNoServer()
    {
        Auto_Export_File service = Call(new Auto_Export_File(), "OnStart");
        // This runs in the other domain, so whether timerAutoReport was set is handed back through
        // AppDomain data.
        AppDomain.CurrentDomain.SetData("bTimer", typeof(Auto_Export_File).GetField("timerAutoReport", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service) != null);
        Call(service, "OnStop");
    }

    [Fact]
    public void With_no_server_the_start_logs_Connect_Fail_and_still_starts_the_timer()
    {
        // The copied config swaps port 14330 for 14339 and adds a two-second timeout.
        File.WriteAllText(sBase + "down.config", File.ReadAllText(sBase + "Tests.dll.config").Replace("14330;", "14339;Connect Timeout=2;"));
        AppDomain domain = AppDomain.CreateDomain("down", null, new AppDomainSetup { ApplicationBase = sBase, ConfigurationFile = sBase + "down.config" });
        domain.DoCallBack(StartWithNoServer);
        Assert.True((Boolean)domain.GetData("bTimer"));
        Assert.Contains("Connect Fail", EventLog());
    }

    [Fact]
    public void The_installer_takes_its_three_parameters_and_refuses_a_missing_one()
    {
        ProjectInstaller installer = new ProjectInstaller { Context = new InstallContext(null, new[] { "serviceName=RenmeTix", "displayName=RenmeTix", "description=PDF" }) };
        installer.Install(new Hashtable());
        installer.Uninstall(null);
        installer.Context = new InstallContext(null, new[] { "displayName=RenmeTix", "description=PDF" });
        // Install with all three parameters must pass; leaving out serviceName must throw with
        // this exact message.
        Assert.Equal("Missing parameter 'serviceName'", Assert.Throws<InstallException>(() => installer.Install(new Hashtable())).Message);
    }
}
