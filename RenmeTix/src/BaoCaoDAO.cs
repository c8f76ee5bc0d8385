using System;
using System.Data;
using System.Data.SqlClient;
using ZalveRel.DB;

namespace DataAccessObject
{
    /// <summary>
    /// Report-row procedures on the MSSQL connection named by sConnectionStrings.
    /// </summary>
    public class BaoCaoDAO : MSSqlDataProvider
    {
        public BaoCaoDAO(Boolean _bWriteLog = true, String _sConnectionStrings = "connMSSql_DF")
        {
            this.bWriteLog = _bWriteLog;
            this.sConnectionStrings = _sConnectionStrings;
        }

        /// <summary>
        /// _iSync goes to the procedure as a string. The export service passes "0".
        /// </summary>
        public DataTable SelectList(Boolean _bStatus, String _iSync)
        {
            string sql = "BaoCao_SelectList";
            SqlCommand cmd = new SqlCommand(sql);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@bStatus", _bStatus));
            cmd.Parameters.Add(new SqlParameter("@iSync", _iSync));
            return GetDataTable(cmd);
        }

        /// <summary>
        /// Returns true only when the procedure's return value is above 0, not when rows change.
        /// </summary>
        public bool UpdateSync(Int32 _PK_iRID, Int32 _iSync)
        {
            string sql = "BaoCao_UpdateSync";
            SqlCommand cmd = new SqlCommand(sql);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add(new SqlParameter("@PK_iRID", _PK_iRID));
            cmd.Parameters.Add(new SqlParameter("@iSync", _iSync));
            return ExecuteNonQuery_RetBool(cmd, true);
        }
    }
}
