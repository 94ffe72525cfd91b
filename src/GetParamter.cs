/*
 * Keeps five settings in a text file, one DES-encrypted, Base64-encoded value per line. The first
 * three lines go to Program's SY_ fields, and the last two are '#'-joined pairs for the database
 * server and the login. setPara merges new, already-encrypted values into the existing lines and
 * rewrites the whole file. getPara decrypts every line and copies the results into Program's
 * static fields.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WeiShopClient
{
    static class GetParamter
    {
        private static readonly string FILE_NAME = "WeiShopClient.cfg";
        private static readonly byte[] KEY = Encoding.ASCII.GetBytes("WeiShop8");
        private static readonly byte[] IV = Encoding.ASCII.GetBytes("Client12");

        #region ## 加密 ##
        public static string strEncrypt(string str)
        {
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
            {
                byte[] data = Encoding.UTF8.GetBytes(str);
                // DES here uses the default CBC mode with PKCS7 padding, so the output is whole
                // 8-byte blocks. For example, the 3-byte input "a#b" pads to 8 bytes and becomes
                // 12 Base64 characters.
                byte[] result = des.CreateEncryptor(KEY, IV).TransformFinalBlock(data, 0, data.Length);
                return Convert.ToBase64String(result);
            }
        }
        #endregion

        #region ## 解密 ##
        public static string strUncrypt(string str)
        {
            try
            {
                using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
                {
                    byte[] data = Convert.FromBase64String(str);
                    byte[] result = des.CreateDecryptor(KEY, IV).TransformFinalBlock(data, 0, data.Length);
                    return Encoding.UTF8.GetString(result);
                }
            }
            catch
            {
                // Anything that is not valid Base64 or does not decrypt with this key and IV comes
                // back as an empty string. That includes a plain-text line, and an empty line
                // yields an empty string either way.
                return "";
            }
        }
        #endregion

        #region ## 读取文件 ##
        private static string[] readPara()
        {
            string[] paras = { "", "", "", "", "" };
            if (File.Exists(FILE_NAME))
            {
                string[] lines = File.ReadAllLines(FILE_NAME);
                // The result always has five entries: missing lines stay empty and lines past the
                // fifth are ignored. For example, a two-line file gives its two lines followed by
                // three empty strings.
                Array.Copy(lines, paras, Math.Min(lines.Length, paras.Length));
            }
            return paras;
        }
        #endregion

        #region ## 保存参数 ##
        public static void setPara(string domain, string companyNo, string psd, string db, string login)
        {
            string[] paras = readPara();
            string[] values = { domain, companyNo, psd, db, login };
            for (int i = 0; i < values.Length; i++)
            {
                // An empty argument keeps the stored line, so no entry can be cleared through this
                // method.
                if (values[i] != "")
                {
                    paras[i] = values[i];
                }
            }
            File.WriteAllLines(FILE_NAME, paras);
        }
        #endregion

        #region ## 读取参数 ##
        public static bool getPara()
        {
            if (!File.Exists(FILE_NAME))
            {
                return false;
            }
            string[] paras = readPara();
            for (int i = 0; i < paras.Length; i++)
            {
                paras[i] = strUncrypt(paras[i]);
            }
            // If any of the first three entries is empty, the method returns false before setting
            // any Program field, so the database pair is not loaded either.
            if (paras[0] == "" || paras[1] == "" || paras[2] == "")
            {
                return false;
            }
            Program.SY_DOMAIN = paras[0];
            Program.SY_SCOMPANYNO = paras[1];
            Program.SY_PSD = paras[2];
            string[] db = paras[3].Split('#');
            if (db.Length >= 2)
            {
                Program.DB_SERVER_IP = db[0];
                Program.DB_DBNAME = db[1];
            }
            string[] login = paras[4].Split('#');
            if (login.Length >= 2)
            {
                Program.DB_DBUSER = login[0];
                Program.DB_DBPASSWORD = login[1];
            }
            return true;
        }
        #endregion
    }
}
