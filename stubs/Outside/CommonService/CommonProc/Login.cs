// Stand-in for the maker's CommonService library: reads the till's SKT row.
using System;
using System.Data;
using CommonService.PubData;
using CommonService.Utils.Db;

namespace CommonService.CommonProc
{
    public class Login
    {
        /// <summary>
        /// The callers pass fdbh "0" before they know the store, so SKTNO alone finds the row.
        /// </summary>
        public static bool GetSKTInfo(string sktno, string fdbh, out SKT skt, out MsgInfo msgInfo)
        {
            skt = null;
            msgInfo = null;
            DataTable dt = DbHelper.SelectAll("select PERMIT_FREETAX from SKT where SKTNO=:SKTNO", new { SKTNO = sktno });
            if (dt.Rows.Count == 0)
            {
                msgInfo = ErrorMsg.E2001("款台不存在:" + sktno);
                return false;
            }
            object freetax = dt.Rows[0]["PERMIT_FREETAX"];
            skt = new SKT { permit_freetax = freetax is DBNull ? 0 : Convert.ToInt32(freetax) };
            return true;
        }
    }
}
