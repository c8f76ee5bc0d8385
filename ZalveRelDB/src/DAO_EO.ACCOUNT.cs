/*
 * Provides two data-access classes nested in ShareDAO. UserDAO sends account operations to SQL
 * Server stored procedures and maps their result tables to AccountEO. Its permission check turns
 * an encrypted client secret into a forms-authentication ticket, and the ticket's Version supplies
 * the account ID. LogDAO writes and manages log tables in a SQLite store; each insert first issues
 * CREATE TABLE IF NOT EXISTS, so callers need no setup step. The rest of LogDAO lists, reads,
 * empties or drops tables by name, and both classes hand their commands to inherited provider
 * methods that run them and shape the results.
 */
using System;
using System.Collections.Generic;
using ZalveRel.FUNC;
using System.Data.SqlClient;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using ZalveRel.EO;

namespace ZalveRel.DB
{
    public partial class ShareDAO
    {
        /// <summary>
        /// Account data access over SQL Server; each method builds a stored-procedure command and
        /// hands it to an inherited MSSqlDataProvider helper.
        /// </summary>
        public class UserDAO : MSSqlDataProvider
        {
            /// <summary>
            /// Stores the logging flag and the connection-string name on the base provider before
            /// any command runs; by default it uses the connection named connMSSql_DF.
            /// </summary>
            public UserDAO(Boolean _bWriteLog = true, String _sConnectionStrings = "connMSSql_DF")
            {
                this.bWriteLog = _bWriteLog;
                this.sConnectionStrings = _sConnectionStrings;
            }

            /// <summary>
            /// Passes the input together with iType, which tells the procedure which account field
            /// sInput is compared against, and returns the helper's boolean answer.
            /// </summary>
            public bool CheckExists(string sInput, short iType)
            {
                string sql = "Account_CheckExists";
                SqlCommand cmd = new SqlCommand(sql);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@sInput", sInput));
                cmd.Parameters.Add(new SqlParameter("@iType", iType));
                return ExecuteNonQuery_RetBool(cmd, true);
            }

            /// <summary>
            /// One procedure serves insert, update and delete, and the short mode argument is
            /// passed through unchanged to select the operation.
            /// </summary>
            public bool Insert_Update_Delete(AccountEO _AccountEO, short Insert_Update_Delete)
            {               
                string sql = "Account_Insert_Update_Delete";
                SqlCommand cmd = new SqlCommand(sql);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@sUsername", _AccountEO.sUsername));
                cmd.Parameters.Add(new SqlParameter("@sPassword", _AccountEO.sPassword));
                cmd.Parameters.Add(new SqlParameter("@sEmail", _AccountEO.sEmail));
                cmd.Parameters.Add(new SqlParameter("@sFullName", _AccountEO.sFullName));
                cmd.Parameters.Add(new SqlParameter("@sAddress", _AccountEO.sAddress));
                cmd.Parameters.Add(new SqlParameter("@sPhoneNumber", _AccountEO.sPhoneNumber));
                
                // Only sPermission goes through NullEx.getNullValue; the other account fields are
                // passed exactly as the object holds them.
                cmd.Parameters.Add(new SqlParameter("@sPermission", NullEx.getNullValue(_AccountEO.sPermission)));
                cmd.Parameters.Add(new SqlParameter("@iPermission", _AccountEO.iPermission));
               
                cmd.Parameters.Add(new SqlParameter("@tDateOfBirth", _AccountEO.tDateOfBirth));
                cmd.Parameters.Add(new SqlParameter("@Insert_Update_Delete", Insert_Update_Delete));

                // The procedure's integer result is written back into the caller's object, so
                // after an insert it holds the new key; the method returns true only when that
                // value is above zero.
                _AccountEO.PK_iAccountID = ExecuteNonQuery_RetInt32(cmd);
                if(_AccountEO.PK_iAccountID > 0)
                    return true;

                return false;
            }

            /// <summary>
            /// Changes only the permission string and permission level of the account identified by
            /// PK_iAccountID.
            /// </summary>
            public bool Update_Permission(AccountEO _AccountEO)
            {               
                string sql = "Account_Update_Permission";
                SqlCommand cmd = new SqlCommand(sql);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@PK_iAccountID", _AccountEO.PK_iAccountID));
                cmd.Parameters.Add(new SqlParameter("@sPermission", _AccountEO.sPermission));
                cmd.Parameters.Add(new SqlParameter("@iPermission", _AccountEO.iPermission));
               
                // As in Insert_Update_Delete, the result replaces PK_iAccountID on the passed
                // object, so a zero or negative result leaves that value in the object instead of
                // the original ID.
                _AccountEO.PK_iAccountID = ExecuteNonQuery_RetInt32(cmd);
                if (_AccountEO.PK_iAccountID > 0)
                    return true;

                return false;
            }          

            /// <summary>
            /// Looks an account up by ID or by username and returns the first mapped row, or null
            /// when nothing matches.
            /// </summary>
            public AccountEO SelectItem(Int32 _PK_iAccountID, String _sUsername)
            {
                string sql = "Account_SelectItem";
                SqlCommand cmd = new SqlCommand(sql);
                cmd.CommandType = CommandType.StoredProcedure;
                // Both keys pass through NullEx.getNullValue, so a caller can supply one of them
                // and leave the other at its empty value.
                cmd.Parameters.Add(new SqlParameter("@PK_iAccountID", NullEx.getNullValue(_PK_iAccountID)));
                cmd.Parameters.Add(new SqlParameter("@sUsername", NullEx.getNullValue(_sUsername)));
                return AccountDO(GetDataTable(cmd));
            }

            /// <summary>
            /// Answers whether the account encoded in sSecret may reach sUrl for function iFuncID;
            /// every failure path returns false instead of throwing.
            /// </summary>
            public bool SelectBy_sPermission(object sSecret, String sUrl, Int32 iFuncID)
            {
                try
                {
                    // Returns false early when there is no secret or the URL is blank after
                    // trimming, so no decryption is attempted.
                    if (sSecret == null || String.IsNullOrEmpty(StringEx.Trim(sUrl)))
                        return false;

                    // The secret is decrypted with a key built from the Base64 of the request's
                    // remote address, and the resulting string is then decrypted as a
                    // forms-authentication ticket.
                    String sAccount = Security.Login.Decrypt(Convert.ToString(sSecret), Security.Base64Encode(HttpContext.Current.Request.ServerVariables["remote_addr"]));
                    FormsAuthenticationTicket auth = FormsAuthentication.Decrypt(sAccount);

                    #region [ Cookie Test ]
                    // Issues a one-day isTest cookie only when the request has none and the ticket
                    // name equals the UserTest app setting, so a repeated request does not reset
                    // it.
                    if (HttpContext.Current.Request.Cookies["isTest"] == null && StringEx.Equals(auth.Name, StringEx.Trim(ConfigurationManager.AppSettings["UserTest"])))
                    {                        
                        HttpCookie myCookie = new HttpCookie("isTest");                        
                        // The cookie value is a token of type TOKEN_TEST for the ticket's user,
                        // with a one-day expiry matching the cookie's.
                        myCookie.Value = Security.Token.getToken(new TokenEO((short)_Enum.ACTION_TYPE.TOKEN_TEST, DateTime.Now.AddDays(1), auth.Name, "", true));
                        myCookie.Expires = DateTime.Now.AddDays(1d);
                        HttpContext.Current.Response.Cookies.Add(myCookie);                        
                    }
                    #endregion
                    
                    // The domain is stripped from the URL before it is matched against stored
                    // permissions.
                    sUrl = OtherEx.RemoveDomainInUrl(sUrl);

                    string sql = "Account_SelectBy_sPermission";
                    SqlCommand cmd = new SqlCommand(sql);
                    cmd.CommandType = CommandType.StoredProcedure;

                    // The ticket's Version field carries the account ID here, as it does for
                    // getPK_iAccountID callers.
                    cmd.Parameters.Add(new SqlParameter("@PK_iAccountID", auth.Version));
                    cmd.Parameters.Add(new SqlParameter("@sUrl", sUrl));
                    cmd.Parameters.Add(new SqlParameter("@iFuncID", iFuncID));

                    return ExecuteNonQuery_RetBool(cmd, true);

                }
                catch (Exception ex)
                {
                    // Any exception along the way is logged to the database as an EXCEPTION entry,
                    // and access is denied.
                    new Logs().WriteLog_To_DB(new LogEO(ex.ToString(), (short)FUNC._Enum.ACTION_TYPE.EXCEPTION), false);
                    return false;
                }                
            }

            /// <summary>
            /// Returns the raw table of accounts for the given state, which is passed through
            /// NullEx.getNullValue first.
            /// </summary>
            public DataTable SelectBy_bState(string _bState)
            {
                string sql = "Account_SelectBy_bState";
                SqlCommand cmd = new SqlCommand(sql);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@bState", NullEx.getNullValue(_bState)));
                return GetDataTable(cmd);
            }

            /// <summary>
            /// Returns the procedure's full DataSet, so a caller can read any number of result
            /// tables it produces.
            /// </summary>
            public DataSet Login(AccountEO _AccountEO)
            {
                string sql = "Account_Login";
                SqlCommand cmd = new SqlCommand(sql);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@sUsername", _AccountEO.sUsername));
                cmd.Parameters.Add(new SqlParameter("@sPassword", _AccountEO.sPassword));
                cmd.Parameters.Add(new SqlParameter("@iPermission", _AccountEO.iPermission));
                cmd.Parameters.Add(new SqlParameter("@bState", _AccountEO.bState));
                return GetDataSet(cmd);
            }

            /// <summary>
            /// Decodes the secret the same way SelectBy_sPermission does; it returns null for a
            /// null secret and, when decryption throws, a ticket with an empty name and zero
            /// timeout instead of propagating the error.
            /// </summary>
            public static FormsAuthenticationTicket getPK_iAccountID(object sSecret)
            {
                FormsAuthenticationTicket auth = null;

                if (sSecret != null)
                {
                    try
                    {                        
                        string _deSecret = Security.Login.Decrypt(Convert.ToString(sSecret), Security.Base64Encode(HttpContext.Current.Request.ServerVariables["remote_addr"]));
                        auth = FormsAuthentication.Decrypt(_deSecret);
                    }
                    catch
                    {
                        auth = new FormsAuthenticationTicket("", false, 0);
                    }
                }

                return auth;
            }

            /// <summary>
            /// Maps the table to a list of AccountEO and returns the first item; it returns null
            /// when ListObject_OK rejects the list, for example when no row was mapped.
            /// </summary>
            public AccountEO AccountDO(DataTable input)
            {
                List<AccountEO> lstAccount = new List<AccountEO>();
                lstAccount = (List<AccountEO>)ConvertEx.ConvertDataTableToListObject<AccountEO>(input, lstAccount.GetType());
                if (CommonsCheck.ListObject_OK(lstAccount))
                    return lstAccount[0];
                else
                    return null;
            }
        }        

        /// <summary>
        /// SQLite log storage whose table names are passed by callers, except for the two fixed
        /// tables the insert methods create.
        /// </summary>
        public class LogDAO : SQLiteDataProvider
        {
            /// <summary>
            /// The getter always returns false and the setter discards its value, so the
            /// constructor's logging flag has no effect on this class.
            /// </summary>
            public override Boolean bWriteLog
            {
                get
                {
                    return false;
                }
                set
                {

                }
            }

            /// <summary>
            /// The connection name is fixed to connSqLite_LOG in the same way, and assignments are
            /// ignored.
            /// </summary>
            public override String sConnectionStrings
            {
                get
                {
                    return "connSqLite_LOG";
                }
                set
                {

                }
            }

            /// <summary>
            /// Both assignments go to the overridden properties above, so whatever arguments are
            /// passed, the fixed values remain.
            /// </summary>
            public LogDAO(Boolean _bWriteLog = true, String _sConnectionStrings = "connSqLite_LOG")
            {
                this.bWriteLog = _bWriteLog;
                this.sConnectionStrings = _sConnectionStrings;
            }

            /// <summary>
            /// Wraps the name in double quotes and doubles any quote inside it; a null name becomes
            /// "". For example, my"log becomes "my""log".
            /// </summary>
            private static string QuoteTableName(string sTableName)
            {
                return "\"" + (sTableName ?? "").Replace("\"", "\"\"") + "\"";
            }

            /// <summary>
            /// Creates the table under the quoted name only if it does not exist yet, with the
            /// column layout that both insert methods write.
            /// </summary>
            public Boolean Log_CreateTable(string TableName)
            {
               string Sql = String.Format(@"CREATE TABLE IF NOT EXISTS {0} (
                                                iLogID       INTEGER  PRIMARY KEY AUTOINCREMENT,
                                                sContent     TEXT,
                                                sUrl         TEXT,
                                                sUrlRef      TEXT,
                                                sIP          TEXT,
                                                sDatabase    TEXT,
                                                iType        INTEGER,
                                                dProcessTime NUMERIC,
                                                tTimeBegin   DATETIME,
                                                tTimeEnd     DATETIME,
                                                bStatus      BOOLEAN
                                            );", QuoteTableName(TableName));
                SqlCommand cmd = new SqlCommand(Sql);
                cmd.CommandType = CommandType.Text;                
                return ExecuteNonQuery(cmd);
            }

            public void Log_InsertItem(LogEO objLog)
            {
                // Ensures tblLog exists before the insert, which makes the first log write work on
                // an empty database.
                Log_CreateTable("tblLog");
                // Text fields are passed through Remove_Special_Character_SQLite and placed inside
                // quotes, bStatus becomes 1 or 0, and times are written with milliseconds, e.g.
                // 2020-01-02 03:04:05.006.
                string sql = string.Format(@"INSERT INTO tblLog (
                            sContent,
                            sUrl,
                            sUrlRef,
                            sIP,
                            sDatabase,
                            iType,
                            dProcessTime,
                            bStatus,
                            tTimeBegin,
                            tTimeEnd
                        )
                        VALUES (
                            '{0}',
                            '{1}',
                            '{2}',
                            '{3}',
                            '{4}',
                            {5},
                            {6},
                            {7},
                            '{8}',
                            '{9}'
                        );
                        SELECT COUNT(iLogID) FROM tblLog;",
                    StringEx.Remove_Special_Character_SQLite(objLog.sContent),
                    StringEx.Remove_Special_Character_SQLite(objLog.sUrl),
                    StringEx.Remove_Special_Character_SQLite(objLog.sUrlRef),
                    StringEx.Remove_Special_Character_SQLite(objLog.sIP),
                    StringEx.Remove_Special_Character_SQLite(objLog.sDatabase),
                    objLog.iType,
                    objLog.dProcessTime,
                    objLog.bStatus ? "1" : "0",
                    objLog.tTimeBegin.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    objLog.tTimeEnd.ToString("yyyy-MM-dd HH:mm:ss.fff")
                );
                // NullEx.getNullValueSQLite is applied to the whole statement text after
                // formatting.
                sql = NullEx.getNullValueSQLite(sql);  
                using (SqlCommand cmd = new SqlCommand(sql))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    // GetDataTable runs the statement because it ends with a SELECT COUNT query;
                    // the count it returns is discarded.
                    this.GetDataTable(cmd);
                }
            }

            /// <summary>
            /// Same field mapping as Log_InsertItem but into tblLogOther, without the trailing
            /// count query, and it returns the ExecuteNonQuery result.
            /// </summary>
            public Boolean LogOther_InsertItem(LogEO objLog)
            {
                // Ensures tblLogOther exists first, so the insert never targets a missing table.
                Log_CreateTable("tblLogOther");
                string Sql = string.Format(@"INSERT INTO tblLogOther (
                            sContent,
                            sUrl,
                            sUrlRef,
                            sIP,
                            sDatabase,
                            iType,
                            dProcessTime,
                            bStatus,
                            tTimeBegin,
                            tTimeEnd
                        )
                        VALUES (
                            '{0}',
                            '{1}',
                            '{2}',
                            '{3}',
                            '{4}',
                            {5},
                            {6},
                            {7},
                            '{8}',
                            '{9}'
                        );",
                    StringEx.Remove_Special_Character_SQLite(objLog.sContent),
                    StringEx.Remove_Special_Character_SQLite(objLog.sUrl),
                    StringEx.Remove_Special_Character_SQLite(objLog.sUrlRef),
                    StringEx.Remove_Special_Character_SQLite(objLog.sIP),
                    StringEx.Remove_Special_Character_SQLite(objLog.sDatabase),
                    objLog.iType,
                    objLog.dProcessTime,
                    objLog.bStatus ? "1" : "0",
                    objLog.tTimeBegin.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    objLog.tTimeEnd.ToString("yyyy-MM-dd HH:mm:ss.fff")
                );
                Sql = NullEx.getNullValueSQLite(Sql);
                SqlCommand cmd = new SqlCommand(Sql);
            
                cmd.CommandType = System.Data.CommandType.Text;
                return this.ExecuteNonQuery(cmd);
            }

            /// <summary>
            /// Returns every row and column of the named table.
            /// </summary>
            public DataTable Log_SelectBy_TableName(string sTableName)
            {
                string Sql = String.Format(@"SELECT * FROM {0};", QuoteTableName(sTableName));

                SqlCommand cmd = new SqlCommand(Sql);
                cmd.CommandType = CommandType.Text;

                return GetDataTable(cmd);
            }

            public DataTable Database_SelectAllTableName()
            {
                // Lists user tables under a column named Value and excludes SQLite's internal
                // sqlite_sequence table that AUTOINCREMENT creates.
                string Sql = @"SELECT name AS 'Value' FROM sqlite_master WHERE (type='table' AND name NOT LIKE 'sqlite_sequence');";

                SqlCommand cmd = new SqlCommand(Sql);
                cmd.CommandType = CommandType.Text;

                return GetDataTable(cmd);
            }

            /// <summary>
            /// Drops the named table, then runs VACUUM so the file releases the freed space.
            /// </summary>
            public Boolean Log_DropTable(string sTableName)
            {
                string Sql = String.Format(@"DROP TABLE {0}; VACUUM;", QuoteTableName(sTableName));
                SqlCommand cmd = new SqlCommand(Sql);
                    cmd.CommandType = CommandType.Text;
                    return ExecuteNonQuery(cmd);
            }

            /// <summary>
            /// Removes all rows but keeps the table, then runs VACUUM; the AUTOINCREMENT counter
            /// kept in sqlite_sequence is not reset by this.
            /// </summary>
            public Boolean Log_DeleteDataTable(string sTableName)
            {
                string Sql = String.Format(@"DELETE FROM {0}; VACUUM;", QuoteTableName(sTableName));
                    SqlCommand cmd = new SqlCommand(Sql);
                    cmd.CommandType = CommandType.Text;
                    return ExecuteNonQuery(cmd);
            }
        } 
    }
}
