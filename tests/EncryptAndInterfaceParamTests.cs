/*
 * Checks that dzfpEncrypt output decrypts back with the same configured secret. Also checks that
 * GetInterfaceParam copies every column of a stored row and refuses an unknown code. Both tests
 * use the test config's dzfpKey and its ERPDB database.
 */
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CommonService.Utils.Db;
using MiriLin.Proc;
using NorvaVo.Data;
using NorvaVo.DBProc;
using Xunit;

namespace Tests
{
    public class EncryptAndInterfaceParamTests
    {
        /// <summary>
        /// Reverses the encryption: each hex pair goes back to a byte, the key comes from the first
        /// 8 characters of the secret and the IV from the next 8.
        /// </summary>
        public static string Decrypt(string hex)
        {
            string secret = ConfigurationManager.AppSettings["dzfpKey"];
            byte[] data = Enumerable.Range(0, hex.Length / 2).Select(i => System.Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            DESCryptoServiceProvider des = new DESCryptoServiceProvider { Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 };
            ICryptoTransform decryptor = des.CreateDecryptor(Encoding.UTF8.GetBytes(secret.Substring(0, 8)), Encoding.UTF8.GetBytes(secret.Substring(8, 8)));
            return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
        }

        [Fact]
        public void DzfpEncryptDecryptsBackWithKeyAndIv()
        {
            // The sample mixes multi-byte UTF-8 with a space and an ampersand, so the round trip
            // must keep every byte.
            string hex = dzfpEncrypt.Encrypt("{\"orderno\":\"订单 1&2\"}");
            Assert.Matches("^[0-9A-F]+$", hex);
            // PKCS7 pads to whole 8-byte blocks, which come out as 16 hex characters each.
            Assert.Equal(0, hex.Length % 16);
            Assert.Equal("{\"orderno\":\"订单 1&2\"}", Decrypt(hex));
        }

        [Fact]
        public void GetInterfaceParamReadsStoredCodeAndRefusesMissingOne()
        {
            // Deleting first lets the test rerun on the same database. With no transaction open on
            // this thread, each call commits its own.
            DbHelper.InsertOrUpdateSqlWithTran("delete from INTERFACE_PARAM where CODE=:CODE", new { CODE = "T01" });
            DbHelper.InsertOrUpdateSqlWithTran("insert into INTERFACE_PARAM (CODE,URL,APPKEY,APPSECRET,VAL1,VAL2,VAL3,VAL4,VAL5) values (:CODE,:URL,:APPKEY,:APPSECRET,:VAL1,:VAL2,:VAL3,:VAL4,:VAL5)",
                new { CODE = "T01", URL = "http://127.0.0.1:1/red", APPKEY = "key", APPSECRET = "secret", VAL1 = "tax", VAL2 = "id", VAL3 = "http://127.0.0.1:1/open", VAL4 = "token", VAL5 = (string)null });
            InterfaceParam inf;
            string errMsg;
            Assert.True(PosDBProc.GetInterfaceParam("T01", out inf, out errMsg));
            Assert.Equal("http://127.0.0.1:1/red", inf.Url);
            Assert.Equal("key", inf.Appkey);
            Assert.Equal("secret", inf.Appsecret);
            Assert.Equal("tax", inf.Val1);
            Assert.Equal("id", inf.Val2);
            Assert.Equal("http://127.0.0.1:1/open", inf.Val3);
            Assert.Equal("token", inf.Val4);
            Assert.Equal("", inf.Val5);

            // Passes only while no T02 row exists; the failure also leaves inf null.
            Assert.False(PosDBProc.GetInterfaceParam("T02", out inf, out errMsg));
            Assert.Null(inf);
            Assert.Contains("T02", errMsg);
        }
    }
}
