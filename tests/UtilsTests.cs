/*
 * Exercises the shared helpers of MiriLin.Utils and the database utilities: password and platform
 * encryption round trips, money rounding, time and code-page conversions, log writers, reader
 * getters, connection selection, and JSON and PbUtil serialization. The assembly attribute turns
 * off parallel runs for all test classes. This matters because these tests and ScanTests share
 * process-wide state such as Console.Out, the configuration swap in TestData and the test
 * database.
 */
using System;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MiriLin.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class UtilsTests
    {
        [Fact]
        public void PasswordRoundTrip()
        {
            // The encrypted form differs from the input and is 21 characters long for this
            // 7-character password.
            string encrypted = PasswordEncryptUtils.PasswordEncrypt("Abc123!");
            Assert.NotEqual("Abc123!", encrypted);
            Assert.Equal(21, encrypted.Length);
            Assert.Equal("Abc123!", PasswordEncryptUtils.PasswordDecrypt(encrypted));
            // Input that does not decrypt, such as 1234, gives an empty string rather than an
            // exception.
            Assert.Equal("", PasswordEncryptUtils.PasswordDecrypt("1234"));
        }

        [Fact]
        public void PlatformStringsAndDesDecrypt()
        {
            byte[] plain = Encoding.ASCII.GetBytes("platform-text");
            // Encrypt takes and returns bytes, while Decrypt returns text, so the round trip ends
            // in a string.
            byte[] encrypted = CommonUtils.Encrypt(plain);
            Assert.NotEqual(plain, encrypted);
            Assert.Equal("platform-text", CommonUtils.Decrypt(encrypted));

            byte[] key = { 1, 2, 3, 4, 5, 6, 7, 8 };
            // Encrypts one 8-byte block with DES in ECB mode without padding, using the key shown
            // as both key and IV, and expects DesDecryptBF8 to return the original block.
            DESCryptoServiceProvider des = new DESCryptoServiceProvider { Mode = CipherMode.ECB, Padding = PaddingMode.None };
            byte[] block = Encoding.ASCII.GetBytes("8bytes!!");
            byte[] cipher = des.CreateEncryptor(key, key).TransformFinalBlock(block, 0, 8);
            Assert.Equal(block, CommonUtils.DesDecryptBF8(cipher));
        }

        [Fact]
        public void MoneyTimeAndTextHelpers()
        {
            // Money is held as integer hundredths, rounded half away from zero: 12.345 gives 1235
            // and -12.345 gives -1235. An empty string counts as 0.
            Assert.Equal(1235, CommonUtils.StringToMoney("12.345"));
            Assert.Equal(-1235, CommonUtils.StringToMoney("-12.345"));
            Assert.Equal(0, CommonUtils.StringToMoney(""));
            // RoundMoney rounds halves away from zero for both double and decimal input, where
            // banker's rounding would give 2 for 2.5.
            Assert.Equal(-3, CommonUtils.RoundMoney(-2.5));
            Assert.Equal(3, CommonUtils.RoundMoney(2.5m));
            Assert.Equal(12.34, CommonUtils.MoneyToDouble(1234));
            Assert.Equal(12.34m, CommonUtils.MoneyToDecimal(1234));
            // Truncate drops -2.99 toward zero to -2, yet 2.99999 is expected to come out as 3.
            Assert.Equal(-2, MathUtils.Truncate(-2.99));
            Assert.Equal(3, MathUtils.Truncate(2.99999));

            // The text is read as milliseconds after the Unix epoch in local time, so 1500 is the
            // local epoch plus 1.5 seconds.
            DateTime local = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            Assert.Equal(local.AddMilliseconds(1500), CommonUtils.ConvertStringToDateTime("1500"));
            // Consecutive days give 7 then 1, so the week numbers run from 1 to 7 and wrap between
            // these two days.
            Assert.Equal(7, CommonUtils.DayOfWeek(new DateTime(2026, 12, 13)));
            Assert.Equal(1, CommonUtils.DayOfWeek(new DateTime(2026, 12, 14)));
            // An empty period table never matches, while 97 bytes of 0x7F match whenever the test
            // runs.
            Assert.False(CommonUtils.InDiscountPeriod(new byte[0]));
            byte[] allDay = new byte[97];
            for (int i = 0; i < allDay.Length; i++) allDay[i] = 0x7F;
            Assert.True(CommonUtils.InDiscountPeriod(allDay));

            // The embedded apostrophe is doubled inside the quotes, as SQL string literals need.
            Assert.Equal("'O''Neil'", CommonUtils.StringToSql("O'Neil"));
            DateTime at = new DateTime(2026, 1, 2, 3, 4, 5);
            Assert.Equal("to_date('2026-01-02 03:04:05','yyyy-MM-dd HH24:mi:ss')", CommonUtils.DateTimeToSqlForOracle(at));
            Assert.Equal("hextoraw('AB''C')", CommonUtils.PasswordToSqlForOracle("AB'C"));

            // Produces garbled text by reading the code page 936 bytes of the word back as code
            // page 850. GetChinese trims the spaces and reverses this.
            string garbled = Encoding.GetEncoding(850).GetString(Encoding.GetEncoding(936).GetBytes("发票"));
            Assert.Equal("发票", CommonUtils.GetChinese(" " + garbled + " "));
            // Plain ASCII survives the 850-to-936 re-decoding unchanged.
            Assert.Equal("abc", CommonUtils.TransStr("abc", 850, 936));
            Assert.Equal("abc", CommonUtils.cp850ToGbk("abc"));
            Assert.Equal("发票", CommonUtils.cp850ToGbk(garbled));
        }

        [Fact]
        public void LogsGoToStdoutAndDailyFiles()
        {
            StringWriter output = new StringWriter();
            TextWriter old = Console.Out;
            // Console output is redirected so the four log writers' lines can be checked. The
            // finally block restores the real console even if a writer throws.
            Console.SetOut(output);
            try
            {
                CommonUtils.WriteLog("log-line", "T1");
                CommonUtils.WriteSqlLog("select 1", "T1");
                CommonUtils.WriteBeginLog("APP", "begin", "T1");
                CommonUtils.WriteEndLog("APP", "end", "T1");
            }
            finally
            {
                Console.SetOut(old);
            }
            Assert.Contains("[T1] log-line", output.ToString());
            Assert.Contains("[T1] select 1", output.ToString());
            Assert.Contains("[T1] APP begin", output.ToString());
            Assert.Contains("[T1] APP end", output.ToString());

            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            LogFileWriter.Write(dir, "file-line");
            // Daily log files are named by the current date.
            Assert.Contains("file-line", ReadShared(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd") + ".log")));

            // eight threads logging to two folders in turn lose no line
            string dir2 = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Parallel.For(0, 8, t =>
            {
                // Even values of i go to dir and odd ones to dir2, 100 lines per thread, 800 in
                // all.
                for (int i = 0; i < 100; i++) LogFileWriter.Write(i % 2 == 0 ? dir : dir2, "line " + t + " " + i);
            });
            string day = DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            // 802 is the earlier file-line plus 800 lines, making 801 newline-ended lines, plus
            // the empty piece Split leaves after the last newline.
            Assert.Equal(802, (ReadShared(Path.Combine(dir, day)) + ReadShared(Path.Combine(dir2, day))).Split('\n').Length);

            CommonUtils.WriteServiceLog("APP", "service-line", "T2");
            // The service log lands under the logPath appSetting, with Service before the daily
            // name.
            string service = Path.Combine(ConfigurationManager.AppSettings["logPath"], "Service" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            Assert.Contains("[APP] \r\ndata:service-line", ReadShared(service));
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite, so reading succeeds while another handle keeps the file
        /// open for writing.
        /// </summary>
        private static string ReadShared(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void ErpdbConnectionAndReaderGetters()
        {
            // The connection comes back unopened; the test opens it and disposes it.
            using (DbConnection conn = DBConnManager.GetDBConnection())
            {
                conn.Open();
                DbCommand cmd = conn.CreateCommand();
                // A single row with int, text, double, money, NULL and timestamp columns for the
                // getters below.
                cmd.CommandText = "select 7, 'x', 2.5, 12.345, NULL, TIMESTAMP'2026-01-02 03:04:05'";
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal(7, DbUtils.GetInt(reader, 0));
                    // A nonzero integer column reads as true.
                    Assert.True(DbUtils.GetBool(reader, 0));
                    Assert.Equal("x", DbUtils.GetString(reader, 1));
                    Assert.Equal(2.5, DbUtils.GetDouble(reader, 2));
                    // 12.345 becomes 1235 hundredths, the same result as StringToMoney.
                    Assert.Equal(1235, DbUtils.GetMoney(reader, 3));
                    // NULL reads as each getter's default: 0, an empty string and
                    // DateTime.MinValue.
                    Assert.Equal(0, DbUtils.GetInt(reader, 4));
                    Assert.Equal("", DbUtils.GetString(reader, 4));
                    Assert.Equal(DateTime.MinValue, DbUtils.GetDateTime(reader, 4));
                    Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), DbUtils.GetDateTime(reader, 5));
                }
            }

            // threads asking for different databases at once each get their own
            int wrong = 0;
            // Even threads call GetDBConnection and odd ones GetDBConnection_PTK, 5000 times each.
            // Only the former are expected to name Database=POS, and each mismatch is counted with
            // Interlocked.
            Parallel.For(0, 8, t =>
            {
                for (int i = 0; i < 5000; i++)
                {
                    DbConnection conn = t % 2 == 0 ? DBConnManager.GetDBConnection() : DBConnManager.GetDBConnection_PTK();
                    if (conn.ConnectionString.Contains("Database=POS") != (t % 2 == 0)) Interlocked.Increment(ref wrong);
                }
            });
            Assert.Equal(0, wrong);
        }

        public class Sample
        {
            public string name;
            public int count;
            public string[] tags;
        }

        [Fact]
        public void JsonRoundTrips()
        {
            Sample sample = new Sample { name = "发票", count = 3, tags = new[] { "a", "b" } };
            // Serializing and deserializing keeps the Chinese text and the array intact.
            Sample back = JsonHelper.DeserializeJsonToObject<Sample>(JsonHelper.SerializeObject(sample));
            Assert.Equal("发票", back.name);
            Assert.Equal(new[] { "a", "b" }, back.tags);
            // Missing fields take their defaults, and the list keeps the order of the JSON array.
            Assert.Equal(2, JsonHelper.DeserializeJsonToList<Sample>("[{\"count\":1},{\"count\":2}]")[1].count);
            // The anonymous template only supplies the type; its count of 0 is replaced by 5.
            Assert.Equal(5, JsonHelper.DeserializeAnonymousType("{\"count\":5}", new { count = 0 }).count);

            // The PbUtil round trip of the same object keeps count and name.
            Sample pb = PbUtil.Deserialize<Sample>(PbUtil.Serialize(sample));
            Assert.Equal(3, pb.count);
            Assert.Equal("发票", pb.name);
        }
    }
}
