using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using ZalveRel.DB;
using ZalveRel.EO;

namespace ZalveRel.FUNC
{
    public class _Enum
    {
        /// <summary>
        /// These values are stored as Int16 in LogEO.iType.
        /// </summary>
        public enum ACTION_TYPE : short { INSERT = 1, UPDATE = 2, DELETE = 3, EXCEPTION = 4, TOKEN_TEST = 5 }
    }

    public static class NullEx
    {
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the zero test applies only to the listed numeric
        /// types. 0 and "" become DBNull, while "0", false and a Single 0 pass through.
        /// </summary>
        public static object getNullValue(object oValue)
        {
            if (oValue == null || "".Equals(oValue) || (oValue is Int16 || oValue is Int32 || oValue is Int64 || oValue is Double || oValue is Decimal) && Convert.ToDouble(oValue) == 0)
                return DBNull.Value;
            return oValue;
        }

        public static String getNullValueSQLite(String sSql)
        {
            // Matches '' with no quote on either side. 'a','' becomes 'a',NULL, while a run like
            // ''' is left alone.
            return Regex.Replace(sSql, @"(?<!')''(?!')", "NULL");
        }
    }

    public static class StringEx
    {
        public static String Trim(String sInput)
        {
            return sInput == null ? null : sInput.Trim();
        }

        /// <summary>
        /// Trims both sides and ignores case. Two nulls are equal, but null and "" are not.
        /// </summary>
        public static Boolean Equals(String sInput1, String sInput2)
        {
            return String.Equals(Trim(sInput1), Trim(sInput2), StringComparison.OrdinalIgnoreCase);
        }

        public static String Remove_Special_Character_SQLite(String sInput)
        {
            // Null becomes "", which the later NULL pass turns into SQL NULL.
            return (sInput ?? "").Replace("'", "");
        }
    }

    public static class ConvertEx
    {
        /// <summary>
        /// Columns with no matching property are ignored. DBNull values and missing columns leave
        /// the default. ChangeType throws when a value can't convert to the property type.
        /// </summary>
        public static object ConvertDataTableToListObject<T>(DataTable dtInput, Type tListType) where T : new()
        {
            IList lstOutput = (IList)Activator.CreateInstance(tListType);
            if (dtInput == null)
                return lstOutput;
            foreach (DataRow dr in dtInput.Rows)
            {
                T obj = new T();
                foreach (PropertyInfo pi in typeof(T).GetProperties())
                    if (dtInput.Columns.Contains(pi.Name) && dr[pi.Name] != DBNull.Value)
                        pi.SetValue(obj, Convert.ChangeType(dr[pi.Name], pi.PropertyType));
                lstOutput.Add(obj);
            }
            return lstOutput;
        }
    }

    public static class CommonsCheck
    {
        public static Boolean ListObject_OK(ICollection lstInput)
        {
            return lstInput != null && lstInput.Count > 0;
        }
    }

    public static class OtherEx
    {
        public static String RemoveDomainInUrl(String sUrl)
        {
            Uri uri;
            // StartsWith("http") accepts http and https. An absolute http URL with path /a/b.aspx
            // and query ?x=1 gives /a/b.aspx. Other schemes and relative URLs return unchanged.
            return Uri.TryCreate(sUrl, UriKind.Absolute, out uri) && uri.Scheme.StartsWith("http") ? uri.AbsolutePath : sUrl;
        }
    }

    public class Logs
    {
        public void WriteLog_To_DB(LogEO objLog, Boolean bOther)
        {
            if (bOther)
                new ShareDAO.LogDAO().LogOther_InsertItem(objLog);
            else
                new ShareDAO.LogDAO().Log_InsertItem(objLog);
        }
    }

    public static class ErrorLog
    {
        public static void WriteToEventLog(String sMessage, String sSource, EventLogEntryType eType, String sLogName)
        {
            // SourceExists and CreateEventSource need administrative rights when the source is
            // new.
            if (!EventLog.SourceExists(sSource))
                EventLog.CreateEventSource(sSource, sLogName);
            EventLog.WriteEntry(sSource, sMessage, eType);
        }
    }
}
