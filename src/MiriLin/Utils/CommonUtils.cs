/*
 * Static helpers used across the code: code-page transcoding, SQL literal builders, money
 * conversion between text and integer hundredths (分), time helpers, a rolling-key byte cipher, a
 * discount time-slot check, DES-ECB decryption and logging wrappers. Money comes in through
 * StringToMoney and RoundMoney and goes out through MoneyToDouble or MoneyToDecimal. Logging goes
 * to LogHelper.InfoInterface, except WriteServiceLog, which goes through LogFileWriter to the
 * folder named by the logPath app setting. Encrypt and Decrypt reuse the constants in
 * PasswordEncryptUtils.
 */
using System;
using System.Text;
using System.Data;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using CommonService;


namespace MiriLin.Utils
{
    public class CommonUtils
    {
        /// <summary>
        /// Serves as both key and IV in DesDecryptBF8; DES needs exactly eight bytes.
        /// </summary>
        static byte[] btKey = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
        
        #region   写service日志 格式统一
        public static void WriteBeginLog(string appCode, string msg, string terminal)
        {
            LogHelper.InfoInterface(appCode + " " + msg, terminal);
        }
        #endregion
        #region gbk转cp850
        ///<summary>
        /// (防止汉字乱码,传入汉字转成cp850编码,然后emfu打印机正常识别)
        ///</summary>
        ///<params>
        ///<param name="value">GBK编码字符串</param>
        ///</params>
        ///<returns>cp850编码的字符串</returns>
        public static string GetChinese(object value)
        {
            if (value == null)
                return null;
            // Trims, encodes in code page 850, then reads those bytes as code page 936.
            return TransStr(value.ToString().Trim(), 850, 936);
        }

        public static string TransStr(string src, int srcCodepage, int desCodepage)
        {
            if (src == null)
                return src;
            // Characters the source code page cannot represent are replaced during GetBytes, so
            // they do not survive the conversion.
            byte[] temp = Encoding.GetEncoding(srcCodepage).GetBytes(src);
            return Encoding.GetEncoding(desCodepage).GetString(temp);
        }
        #endregion

        #region 字符串转Sql对应的格式
        public static string StringToSql(string value)
        {
            // Doubles each single quote and adds outer quotes, so it's becomes 'it''s'; null gives
            // '' because concatenating null adds nothing.
            return "'" + (value == null ? value : value.Replace("'", "''")) + "'";
        }
        #endregion

        #region 字符串转换为“分”
        public static int StringToMoney(string value)
        {
            // value must not be null; an empty string means 0. Example: "0.125" gives 12.5, which
            // RoundMoney turns into 13.
            if (value.Equals(""))
            {
                return 0;
            }
            double money = Double.Parse(value);
            money = money * 100;


            return RoundMoney(money);
        }
        #endregion

        #region 四舍五入到金额的最小单位(分)
        public static int RoundMoney(double money)
        {
            if (money > 0)
            {
                // The int cast truncates toward zero, so adding or subtracting 0.5 first rounds
                // halves away from zero: 12.5 gives 13 and -12.5 gives -13.
                return (int)(money + 0.5);
            }
            else if (money == 0)
            {
                return 0;
            }
            else
            {
                return (int)(money - 0.5);
            }
        }

        public static int RoundMoney(decimal money)
        {
            if (money > 0)
            {
                // Same rounding on decimal, which avoids binary fraction error.
                return (int)(money + 0.5M);
            }
            else if (money == 0)
            {
                return 0;
            }
            else
            {
                return (int)(money - 0.5M);
            }
        }
        #endregion

        #region 与Oracle相关的SQL格式转换
        public static string DateTimeToSqlForOracle(
            DateTime value)
        {
            // Both format strings are 24-hour and to the second, so Oracle reads back the same
            // instant; the value is inlined into the SQL text.
            return "to_date('" + value.ToString("yyyy-MM-dd HH:mm:ss")
                + "','yyyy-MM-dd HH24:mi:ss')";
        }

        public static string PasswordToSqlForOracle(string pass)
        {
            return "hextoraw('" + (pass == null ? pass : pass.Replace("'", "''")) + "')";
        }

        #endregion

        #region 将unix时间转换为datetime
        public static DateTime ConvertStringToDateTime(string timeStamp)
        {
            DateTime dtStart = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            // Appending four zeros multiplies by 10,000, turning milliseconds into 100-ns ticks:
            // "1500" gives 15,000,000 ticks, 1.5 s after the epoch, which was first shifted to
            // local time.
            long lTime = long.Parse(timeStamp + "0000");
            TimeSpan toNow = new TimeSpan(lTime);
            return dtStart.Add(toNow);
        }
        #endregion



        #region 平台接口返回字符串解密
        public static string Decrypt(byte[] s)
{
    ushort key = PasswordEncryptUtils.KeyWord;
    byte[] str = new byte[s.Length];
    for (int i = 0; i < s.Length; i++)
    {
        // Shift binds tighter than XOR, so each byte is XORed with the key's high byte. The key
        // then advances from the ciphertext byte (s[i] here, the output in Encrypt), so the two
        // methods invert each other. The ushort cast keeps the key within 16 bits.
        str[i] = (byte)(s[i] ^ key >> 8);
        key = (ushort)((s[i] + key) * PasswordEncryptUtils.C1 + PasswordEncryptUtils.C2);
    }
    // The plain bytes are read with the system default code page.
    return Encoding.Default.GetString(str, 0, str.Length);
}
        #endregion 
#region 平台接口返回字符串加密
public static byte[] Encrypt(byte[] s)
{
    ushort key = PasswordEncryptUtils.KeyWord;
    byte[] str = new byte[s.Length];
    for (int i = 0; i < s.Length; i++)
    {
        str[i] = (byte)(s[i] ^ key >> 8);
        key = (ushort)((str[i] + key) * PasswordEncryptUtils.C1 + PasswordEncryptUtils.C2);
    }
    return str;
}
        #endregion 

        #region 判断是否在折扣时间里
        public static bool InDiscountPeriod(byte[] zksd)
        {
            int hour = DateTime.Now.Hour;
            int minute = DateTime.Now.Minute;
            // Slots are quarter hours offset by one, so byte 0 is never read: 10:40 gives 10*4+2+1
            // = 43, and a full day needs 97 bytes. Bit n of the slot byte enables weekday n, with
            // Sunday as bit 0.
            int i = hour * 4 + minute / 15 + 1;
            if (i >= zksd.Length)
            {
                return false;
            }
            
            int value = zksd[i];
            int day = (int)DateTime.Now.DayOfWeek;
            return ((value & (1 << day)) > 0);
        }
        #endregion 

        #region 金额转换
        // 金额以“分”为单位转换为double值
        public static double MoneyToDouble(int money)
        {
            return money / 100.0;
        }
        // 金额以“分”为单位转换为decimal值
        public static decimal MoneyToDecimal(int money)
        {
            return ((decimal)money) / 100;
        } 
        #endregion 

        #region 写日志
        public static void WriteLog(string msg, string terminal)
        {
            LogHelper.InfoInterface(msg, terminal);
        }
        #endregion 

        #region 写service日志
        public static void WriteServiceLog(string appCode, string msg, string terminal)
        {
            string logPath = ConfigurationManager.AppSettings["logPath"];

            // Each entry is "[terminal]_timestamp  [appCode]" followed by "data:" and the message
            // on a new line.
            LogFileWriter.WriteService(logPath, "[" + terminal + "]_" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  [" + appCode + "] \r\ndata:" + msg + "\r\n");
        }
        #endregion

        #region 写sql日志
        public static void WriteSqlLog(string msg, string terminal)
        {
            LogHelper.InfoInterface(msg, terminal);
        }
        #endregion

        #region 与appCode日志格式
        public static void WriteEndLog(string appCode, string msg, string terminal)
        {
            LogHelper.InfoInterface(appCode + " " + msg, terminal);

        }

        public static string DateTimeToSqlForOracle1(DateTime value)
        {
            return "to_date('" + value.ToString("yyyy-MM-dd HH:mm:ss")
                + "','yyyy-MM-dd HH24:mi:ss')";
        }


        #endregion

        #region 取得星期的天数
        public static int DayOfWeek(DateTime now)
        {
            // Gives 1 to 7 with Monday as 1, moving Sunday from 0 to 7.
            if (now.DayOfWeek == System.DayOfWeek.Sunday)
            {
                return 7;
            }
            return (int)now.DayOfWeek;
        }
        #endregion

        public static string cp850ToGbk(string str)
        {
            // Same conversion as GetChinese, chosen by encoding name, without trimming or null
            // handling.
            Encoding gb = Encoding.GetEncoding("gbk");
            Encoding cp850 = Encoding.GetEncoding("cp850");
            byte[] bytes = cp850.GetBytes(str);
            return gb.GetString(bytes);
        }


        #region   DES解密方法
        public static byte[] DesDecryptBF8(byte[] inData)
        {
            byte[] btIV = btKey;
            System.Security.Cryptography.DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            // ECB ignores the IV, and with no padding inData must be a multiple of 8 bytes or
            // decryption throws; the catch rethrows the exception unchanged.
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.None;
            using (MemoryStream outStream = new MemoryStream())
            {
                try
                {
                    //DES64位解密 
                    using (CryptoStream encStream = new CryptoStream(outStream, des.CreateDecryptor(btKey, btIV), CryptoStreamMode.Write))
                    {
                        encStream.Write(inData, 0, inData.Length);
                        encStream.FlushFinalBlock();
                    }
                    return outStream.ToArray();
                }
                catch
                {
                    throw;
                }
            }
        }
        #endregion
    }
}
