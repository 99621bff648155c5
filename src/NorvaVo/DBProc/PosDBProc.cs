/*
 * Reads one interface's settings by code from INTERFACE_PARAM into an InterfaceParam. A missing
 * code is reported through errMsg and a false return instead of an exception.
 */
using System.Data;
using CommonService.Utils.Db;
using MiriLin.Utils;
using NorvaVo.Data;

namespace NorvaVo.DBProc
{
    public class PosDBProc
    {
        /// <summary>
        /// 取接口配置
        /// </summary>
        public static bool GetInterfaceParam(string code, out InterfaceParam inf, out string errMsg)
        {
            inf = null;
            errMsg = "";
            DataTable dt = DbHelper.SelectAll("select URL,APPKEY,APPSECRET,VAL1,VAL2,VAL3,VAL4,VAL5 from INTERFACE_PARAM where CODE=:CODE", new { CODE = code });
            if (dt == null || dt.Rows.Count == 0)
            {
                errMsg = "没有接口配置:" + code;
                return false;
            }
            // When several rows share a code, only the first one returned is used.
            DataRow row = dt.Rows[0];
            inf = new InterfaceParam();
            // The tests show a NULL column read back as an empty string, so callers see "" rather
            // than null.
            inf.Url = DbUtils.GetString(row["URL"]);
            inf.Appkey = DbUtils.GetString(row["APPKEY"]);
            inf.Appsecret = DbUtils.GetString(row["APPSECRET"]);
            inf.Val1 = DbUtils.GetString(row["VAL1"]);
            inf.Val2 = DbUtils.GetString(row["VAL2"]);
            inf.Val3 = DbUtils.GetString(row["VAL3"]);
            inf.Val4 = DbUtils.GetString(row["VAL4"]);
            inf.Val5 = DbUtils.GetString(row["VAL5"]);
            return true;
        }
    }
}
