/*
 * Reads and writes application function records through SQL Server stored procedures. Lookups by
 * ID, full listing and lookups by application and parent are offered. Results come back in three
 * shapes: a single FuncEO, a list of FuncEO or a raw reader over the same procedure. Writes use
 * one procedure for insert, update and delete, and every mode except delete first recomputes the
 * record's security token from the record itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using ZalveRel.FUNC;
using ZalveRel.EO;
using System.Data.SqlClient;

namespace ZalveRel.DB
{
    public partial class ShareDAO
    {
        /// <summary>
        /// Function data access on the connMSSql_DF connection by default, built on the inherited
        /// MSSqlDataProvider helpers.
        /// </summary>
        public class FuncDAO : MSSqlDataProvider
        {
            public FuncDAO(Boolean _bWriteLog = true, String _sConnectionStrings = "connMSSql_DF")
            {
                this.bWriteLog = _bWriteLog;
                this.sConnectionStrings = _sConnectionStrings;
            }

            /// <summary>
            /// Returns the mapped function for the ID, or null when no row maps, via FuncDO.
            /// </summary>
            public FuncEO SelectItem(Int32 _PK_iFunctionID)
            {
                string sql = "Func_SelectItem";
                SqlCommand cmd = new SqlCommand(sql);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@PK_iFunctionID", _PK_iFunctionID));
                return FuncDO(GetDataTable(cmd));
            }

            public DataTable SelectList()
            {
                string sql = "Func_SelectList";
                SqlCommand cmd = new SqlCommand(sql);
                cmd.CommandType = CommandType.StoredProcedure;
                return GetDataTable(cmd);
            }

            /// <summary>
            /// Returns every matching child function as a list, which is empty rather than null
            /// when nothing matches, as far as the converter allows.
            /// </summary>
            public List<FuncEO> SelectBy_iAppID_iParentID(Int32 _iAppID, Int32 _iParentID)
            {
                string sql = "Func_SelectBy_iAppID_iParentID";
                SqlCommand cmd = new SqlCommand(sql);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@iAppID", _iAppID));
                cmd.Parameters.Add(new SqlParameter("@iParentID", _iParentID));
                return FuncDO_EX(GetDataTable(cmd));
            }

            /// <summary>
            /// Runs the same procedure but returns a live reader, which the caller must read and
            /// dispose of.
            /// </summary>
            public SqlDataReader SelectBy_iAppID_iParentID_EX(Int32 _iAppID, Int32 _iParentID)
            {
                string sql = "Func_SelectBy_iAppID_iParentID";
                SqlCommand cmd = new SqlCommand(sql);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@iAppID", _iAppID));
                cmd.Parameters.Add(new SqlParameter("@iParentID", _iParentID));
                return GetReadOnlyData(cmd);   
            }

            /// <summary>
            /// Maps the table and returns only its first FuncEO, or null when ListObject_OK rejects
            /// the list.
            /// </summary>
            public FuncEO FuncDO(DataTable input)
            {
                List<FuncEO> lstFunc = new List<FuncEO>();
                lstFunc = (List<FuncEO>)ConvertEx.ConvertDataTableToListObject<FuncEO>(input, lstFunc.GetType());
                if (CommonsCheck.ListObject_OK(lstFunc))
                    return lstFunc[0];
                else
                    return null;
            }

            /// <summary>
            /// Returns the converter's list as it is, without checking for an empty result.
            /// </summary>
            public List<FuncEO> FuncDO_EX(DataTable input)
            {
                List<FuncEO> lstFunc = new List<FuncEO>();
                lstFunc = (List<FuncEO>)ConvertEx.ConvertDataTableToListObject<FuncEO>(input, lstFunc.GetType());
                return lstFunc;
            }

            public Boolean Insert_Update_Delete(FuncEO _FuncEO, short Insert_Update_Delete)
            {
                // The token is recomputed from the record before every insert or update, so the
                // stored sToken follows the current field values; a delete sends whatever token
                // the object already holds.
                if (Insert_Update_Delete != (short)_Enum.ACTION_TYPE.DELETE)
                    _FuncEO.sToken = Security.getTokenFunc(_FuncEO, false, "");

                string sql = "Func_Insert_Update_Delete";
                SqlCommand cmd = new SqlCommand(sql);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@PK_iFunctionID", _FuncEO.PK_iFunctionID));
                // Each field goes through NullEx.getNullValue, while the key and the mode are
                // passed unchanged.
                cmd.Parameters.Add(new SqlParameter("@sName", NullEx.getNullValue(_FuncEO.sName)));
                cmd.Parameters.Add(new SqlParameter("@sPath", NullEx.getNullValue(_FuncEO.sPath)));
                cmd.Parameters.Add(new SqlParameter("@sToken", NullEx.getNullValue(_FuncEO.sToken)));
                cmd.Parameters.Add(new SqlParameter("@iAppID", NullEx.getNullValue(_FuncEO.iAppID)));
                cmd.Parameters.Add(new SqlParameter("@iParentID", NullEx.getNullValue(_FuncEO.iParentID)));
                cmd.Parameters.Add(new SqlParameter("@iRole", NullEx.getNullValue(_FuncEO.iRole)));
                cmd.Parameters.Add(new SqlParameter("@bStatus", NullEx.getNullValue(_FuncEO.bStatus)));

                cmd.Parameters.Add(new SqlParameter("@Insert_Update_Delete", Insert_Update_Delete));
                return ExecuteNonQuery_RetBool(cmd, true);
            }
        }
    }
}
