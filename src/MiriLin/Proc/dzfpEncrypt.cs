/*
 * Turns a string into uppercase hex ciphertext, cutting both key and IV from one configured
 * secret, so a receiver needs only that secret to decrypt it.
 */
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace MiriLin.Proc
{
    /// <summary>
    /// 电子发票平台数据加密：DES、CBC、PKCS填充，UTF-8字节；
    /// 密钥取appSettings dzfpKey(16位)的前8位，向量取后8位；输出十六进制
    /// </summary>
    public class dzfpEncrypt
    {
        public static string Encrypt(string data)
        {
            string secret = ConfigurationManager.AppSettings["dzfpKey"];
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
            {
                des.Mode = CipherMode.CBC;
                des.Padding = PaddingMode.PKCS7;
                // A secret shorter than 16 characters makes Substring throw. DES needs exactly 8
                // key bytes, so both halves must be one byte per character in UTF-8.
                byte[] key = Encoding.UTF8.GetBytes(secret.Substring(0, 8));
                byte[] iv = Encoding.UTF8.GetBytes(secret.Substring(8, 8));
                byte[] input = Encoding.UTF8.GetBytes(data);
                byte[] output = des.CreateEncryptor(key, iv).TransformFinalBlock(input, 0, input.Length);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in output)
                {
                    sb.Append(b.ToString("X2"));
                }
                return sb.ToString();
            }
        }
    }
}
