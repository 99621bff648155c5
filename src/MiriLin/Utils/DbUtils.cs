/*
 * Reads column values by index from a DbDataReader, or from DataRow cell objects, mapping database
 * null to 0, an empty string, DateTime.MinValue or false so callers never see DBNull.
 */
using System;
using System.Data;
using System.Data.Common;

namespace MiriLin.Utils
{
    // 数据库工具类
    public class DbUtils
    {
        public static int GetInt(DbDataReader reader, int index)
        {
            if (reader.IsDBNull(index)) return 0;
            // Parses the value's text, so a numeric column holding 12 works but 12.5 throws
            // FormatException.
            return Int32.Parse(reader.GetValue(index).ToString());
        }

        public static double GetDouble(DbDataReader reader, int index)
        {
            if (reader.IsDBNull(index)) return 0;
            return Double.Parse(reader.GetValue(index).ToString());
        }

        public static String GetString(DbDataReader reader, int index)
        {
            if (reader.IsDBNull(index)) return "";
            // The reader's GetString needs a string-typed column, whereas the object overload
            // calls ToString on any value.
            return reader.GetString(index);
        }

        public static bool GetBool(DbDataReader reader, int index)
        {
            return GetInt(reader, index) != 0;
        }

        public static DateTime GetDateTime(DbDataReader reader, int index)
        {
            if (reader.IsDBNull(index)) return DateTime.MinValue;
            return reader.GetDateTime(index);
        }

        public static int GetMoney(DbDataReader reader, int index)
        {
            if (reader.IsDBNull(index)) return 0;
            // Goes through StringToMoney, so a column value of 12.34 becomes 1234.
            return CommonUtils.StringToMoney(reader.GetValue(index).ToString());

        }

        #region DataRow取值
        public static int GetInt(object value)
        {
            if (value is DBNull) return 0;
            return Int32.Parse(value.ToString());
        }

        public static Int64 GetInt64(object value)
        {
            if (value is DBNull) return 0;
            return Int64.Parse(value.ToString());
        }

        public static double GetDouble(object value)
        {
            if (value is DBNull) return 0;
            return Double.Parse(value.ToString());
        }

        public static String GetString(object value)
        {
            if (value is DBNull) return "";
            return value.ToString();
        }

        public static int GetMoney(object value)
        {
            if (value is DBNull) return 0;
            return CommonUtils.StringToMoney(value.ToString());
        }
        #endregion

    }
}
