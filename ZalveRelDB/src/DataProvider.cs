using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Data.Sqlite;
using ZalveRel.EO;
using ZalveRel.FUNC;

namespace ZalveRel.DB
{
    /// <summary>
    /// Subclasses set sConnectionStrings to a name in the config's connectionStrings. An unknown
    /// name throws NullReferenceException when connecting.
    /// </summary>
    public class MSSqlDataProvider
    {
        public Boolean bWriteLog { get; set; }
        public String sConnectionStrings { get; set; }

        /// <summary>
        /// When bWriteLog is set, each call is logged to SQLite in finally, so failures are logged
        /// too. bStatus then stays false and the exception still reaches the caller. Time counts
        /// from LogEO construction, so it includes opening the connection.
        /// </summary>
        private T Run<T>(SqlCommand cmd, Func<T> fRun)
        {
            LogEO objLog = new LogEO(cmd.CommandText, 0);
            objLog.sDatabase = sConnectionStrings;
            try
            {
                T tResult = fRun();
                objLog.bStatus = true;
                return tResult;
            }
            finally
            {
                if (bWriteLog)
                {
                    objLog.tTimeEnd = DateTime.Now;
                    objLog.dProcessTime = (objLog.tTimeEnd - objLog.tTimeBegin).TotalMilliseconds;
                    new Logs().WriteLog_To_DB(objLog, false);
                }
            }
        }

        private SqlConnection Connect(SqlCommand cmd)
        {
            cmd.Connection = new SqlConnection(ConfigurationManager.ConnectionStrings[sConnectionStrings].ConnectionString);
            cmd.Connection.Open();
            return cmd.Connection;
        }

        public DataTable GetDataTable(SqlCommand cmd)
        {
            // Throws if the command returns no result set.
            return GetDataSet(cmd).Tables[0];
        }

        public DataSet GetDataSet(SqlCommand cmd)
        {
            return Run(cmd, () =>
            {
                DataSet ds = new DataSet();
                using (Connect(cmd))
                    new SqlDataAdapter(cmd).Fill(ds);
                return ds;
            });
        }

        public SqlDataReader GetReadOnlyData(SqlCommand cmd)
        {
            // CloseConnection hands the connection to the reader, so the caller must dispose the
            // reader to close it. The logged time covers only opening it.
            return Run(cmd, () => { Connect(cmd); return cmd.ExecuteReader(CommandBehavior.CloseConnection); });
        }

        public Int32 ExecuteNonQuery_RetInt32(SqlCommand cmd)
        {
            // This parameter receives the procedure's RETURN value. A procedure that ends without
            // RETURN gives 0.
            SqlParameter pReturn = cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int));
            pReturn.Direction = ParameterDirection.ReturnValue;
            return Run(cmd, () =>
            {
                using (Connect(cmd))
                    cmd.ExecuteNonQuery();
                return Convert.ToInt32(pReturn.Value);
            });
        }

        public Boolean ExecuteNonQuery_RetBool(SqlCommand cmd, Boolean bReturnValue)
        {
            // With bReturnValue, success is a return value above 0. Without it, the row count must
            // be above 0. Under SET NOCOUNT ON, ExecuteNonQuery gives -1, so that path returns
            // false.
            if (bReturnValue)
                return ExecuteNonQuery_RetInt32(cmd) > 0;
            return Run(cmd, () => { using (Connect(cmd)) return cmd.ExecuteNonQuery() > 0; });
        }

        /// <summary>
        /// Any failure, including an unknown connection name, gives false.
        /// </summary>
        public Boolean CheckConnect()
        {
            try
            {
                using (Connect(new SqlCommand()))
                    return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Only the CommandText of the SqlCommand is used and its parameters are ignored. Each call
    /// opens its own connection, and errors give false or null instead of throwing.
    /// </summary>
    public class SQLiteDataProvider
    {
        public virtual Boolean bWriteLog { get; set; }
        public virtual String sConnectionStrings { get; set; }

        private SqliteCommand Command(SqlCommand cmd)
        {
            SqliteConnection conn = new SqliteConnection(ConfigurationManager.ConnectionStrings[sConnectionStrings].ConnectionString);
            conn.Open();
            return new SqliteCommand(cmd.CommandText, conn);
        }

        public Boolean ExecuteNonQuery(SqlCommand cmd)
        {
            try
            {
                using (SqliteCommand sqlite = Command(cmd))
                using (sqlite.Connection)
                    sqlite.ExecuteNonQuery();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public DataTable GetDataTable(SqlCommand cmd)
        {
            try
            {
                DataTable dt = new DataTable();
                using (SqliteCommand sqlite = Command(cmd))
                using (sqlite.Connection)
                using (SqliteDataReader dr = sqlite.ExecuteReader())
                {
                    // Results without columns, such as the INSERT ahead of the SELECT in
                    // Log_InsertItem, are skipped so Load reads the first result that has columns.
                    while (dr.FieldCount == 0 && dr.NextResult()) { }
                    dt.Load(dr);
                }
                return dt;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
