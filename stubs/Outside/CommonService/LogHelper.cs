// Stand-in for the maker's CommonService logger: one timestamped line on standard output each.
using System;

namespace CommonService
{
    public class LogHelper
    {
        public static void InfoInterface(string msg, string terminal)
        {
            Write("INFO", "[" + terminal + "] " + msg);
        }

        public static void Info(string orderNo, string title, string msg, string terminal)
        {
            Write("INFO", "[" + terminal + "] " + orderNo + " " + title + " " + msg);
        }

        public static void Error(string msg, Exception ex)
        {
            Write("ERROR", msg + (ex == null ? "" : " " + ex));
        }

        private static void Write(string level, string text)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + text);
        }
    }
}
