/*
 * Reversible string cipher for passwords. PasswordEncrypt reverses the text, runs a rolling-key
 * XOR over it and writes each result as three decimal digits; PasswordDecrypt undoes these steps
 * in the opposite order. C1, C2 and KeyWord also seed the byte cipher in CommonUtils.
 */
using System.Text;

namespace MiriLin.Utils
{
    /// <summary>
    /// 密码加密
    /// </summary>
    public class PasswordEncryptUtils
    {
        internal const int C1 = 21469;
        internal const int C2 = 12347;
        internal const int KeyWord = 26493;

        /// <summary>
        /// 密码加密算法
        /// </summary>
        /// <param name="src">需加密的密码</param>
        /// <returns>加密后的密码</returns>
        private static string Encrypt(string src)
        {
            int key = KeyWord;
            char[] str = new char[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                // Only the low byte of each char is used, so characters above 255 do not survive a
                // round trip. The key advances from the output char here and from the input char
                // in Decrypt, so both sides see the same byte.
                str[i] = (char)(((byte)src[i]) ^ (key >> 8));
                key = (((str[i] + key) * C1) + C2) % 65536;
            }
            return new string(str);
        }

        /// <summary>
        /// 密码解密算法
        /// </summary>
        /// <param name="src">需解码的密码</param>
        /// <returns>解码后的密码</returns>
        private static string Decrypt(string src)
        {
            int key = KeyWord;
            char[] str = new char[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                str[i] = (char)(((byte)src[i]) ^ (key >> 8));
                key = (((src[i] + key) * C1) + C2) % 65536;
            }
            return new string(str);
        }


        /// <summary>
        /// 密码加密算法(加反转内容)
        /// </summary>
        /// <param name="src">需加密的密码</param>
        /// <returns>加密密码</returns>
        public static string PasswordEncrypt(string src)
        {
            int len = src.Length;
            char[] chTemp = new char[len];
            for (int i = 0; i < len; i++)
            {
                chTemp[i] = src[len - i - 1];
            }
            string strTemp = PasswordEncryptUtils.Encrypt(new string(chTemp));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < len; i++)
            {
                // Each byte fits in three digits, so "ab" becomes six digits and the output is
                // always three times the input length.
                sb.Append(((byte)strTemp[i]).ToString("d3"));
            }
            return sb.ToString();
        }
        /// <summary>
        /// 密码解密算法(解反转内容)
        /// </summary>
        /// <param name="src">需解密的密码</param>
        /// <returns>解密密码</returns>
        public static string PasswordDecrypt(string src)
        {
            int len = src.Length;
            // Input that is not a positive multiple of three, or that has a non-numeric triple,
            // returns an empty string instead of throwing.
            if (len <= 0 || len % 3 != 0)
            {
                return string.Empty;
            }
            len /= 3;
            try
            {
                char[] chTemp = new char[len];
                for (int i = 0; i < len; i++)
                {
                    chTemp[i] = (char)int.Parse(src.Substring(i * 3, 3));
                }
                string strTemp = PasswordEncryptUtils.Decrypt(new string(chTemp));
                chTemp = new char[len];
                for (int i = 0; i < len; i++)
                {
                    chTemp[i] = strTemp[len - i - 1];
                }
                return new string(chTemp);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
