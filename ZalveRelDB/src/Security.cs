using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ZalveRel.EO;

namespace ZalveRel.FUNC
{
    public static class Security
    {
        public static String Base64Encode(String sText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(sText ?? ""));
        }

        // The function's token: a hash of its fields, the ID only when bWithID, salted with sKey.
        public static String getTokenFunc(FuncEO _FuncEO, Boolean bWithID, String sKey)
        {
            String sFields = String.Join("|", bWithID ? _FuncEO.PK_iFunctionID : 0, _FuncEO.sName, _FuncEO.sPath, _FuncEO.iAppID, _FuncEO.iParentID, _FuncEO.iRole, sKey);
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sFields))).Replace("-", "");
        }

        public static class Login
        {
            private static Aes Create(String sKey)
            {
                Aes aes = Aes.Create();
                using (SHA256 sha = SHA256.Create())
                    aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(sKey ?? ""));
                return aes;
            }

            public static String Encrypt(String sText, String sKey)
            {
                using (Aes aes = Create(sKey))
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] bText = Encoding.UTF8.GetBytes(sText);
                        cs.Write(bText, 0, bText.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }

            public static String Decrypt(String sText, String sKey)
            {
                byte[] bData = Convert.FromBase64String(sText);
                using (Aes aes = Create(sKey))
                {
                    aes.IV = bData.Take(16).ToArray();
                    using (ICryptoTransform dec = aes.CreateDecryptor())
                        return Encoding.UTF8.GetString(dec.TransformFinalBlock(bData, 16, bData.Length - 16));
                }
            }
        }

        public static class Token
        {
            public static String getToken(TokenEO _TokenEO)
            {
                return Login.Encrypt(String.Join("|", _TokenEO.iType, _TokenEO.tExpire.ToString("o"), _TokenEO.sUsername, _TokenEO.bState), _TokenEO.sKey);
            }
        }
    }
}
