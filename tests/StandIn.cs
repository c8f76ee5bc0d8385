using System;
using System.IO;
using System.Linq;

// Starts the SQL Server stand-in once, on the port that connMSSql_DF names in App.config.
public static class StandIn
{
    private static readonly Lazy<Boolean> started = new Lazy<Boolean>(() =>
    {
        File.Delete("stand.sqlite");
        MSSqlServer.Server.Start(14330, "stand.sqlite", Directory.GetFiles("sql", "*.sql").OrderBy(f => f));
        return true;
    });

    public static void Start()
    {
        Boolean b = started.Value;
    }
}
