using System;

namespace ZalveRel.EO
{
    /// <summary>
    /// Property names match column names. ConvertDataTableToListObject fills them by name.
    /// </summary>
    public class AccountEO
    {
        public Int32 PK_iAccountID { get; set; }
        public String sUsername { get; set; }
        public String sPassword { get; set; }
        public String sEmail { get; set; }
        public String sFullName { get; set; }
        public String sAddress { get; set; }
        public String sPhoneNumber { get; set; }
        public String sPermission { get; set; }
        public Int32 iPermission { get; set; }
        public DateTime tDateOfBirth { get; set; }
        public Boolean bState { get; set; }
    }

    public class FuncEO
    {
        public Int32 PK_iFunctionID { get; set; }
        public String sName { get; set; }
        public String sPath { get; set; }
        public String sToken { get; set; }
        public Int32 iAppID { get; set; }
        public Int32 iParentID { get; set; }
        public Int32 iRole { get; set; }
        public Boolean bStatus { get; set; }
    }

    public class LogEO
    {
        /// <summary>
        /// Begin and end start equal, so an entry whose end is never set records 0 ms. Run passes
        /// type 0 for SQL calls, a value outside ACTION_TYPE.
        /// </summary>
        public LogEO(String _sContent, Int16 _iType)
        {
            sContent = _sContent;
            iType = _iType;
            tTimeBegin = tTimeEnd = DateTime.Now;
        }

        public String sContent { get; set; }
        public String sUrl { get; set; }
        public String sUrlRef { get; set; }
        public String sIP { get; set; }
        public String sDatabase { get; set; }
        public Int16 iType { get; set; }
        public Double dProcessTime { get; set; }
        public Boolean bStatus { get; set; }
        public DateTime tTimeBegin { get; set; }
        public DateTime tTimeEnd { get; set; }
    }

    /// <summary>
    /// The test cookie builds one with TOKEN_TEST, a one-day expiry and an empty key.
    /// </summary>
    public class TokenEO
    {
        public TokenEO(Int16 _iType, DateTime _tExpire, String _sUsername, String _sKey, Boolean _bState)
        {
            iType = _iType;
            tExpire = _tExpire;
            sUsername = _sUsername;
            sKey = _sKey;
            bState = _bState;
        }

        public Int16 iType { get; set; }
        public DateTime tExpire { get; set; }
        public String sUsername { get; set; }
        public String sKey { get; set; }
        public Boolean bState { get; set; }
    }
}
