/*
 * Two plain holders for an exchange: invoiceReq keeps its three strings as properties, while
 * invoiceRes exposes status, message and fpqqlsh as public fields.
 */
using System;

namespace MiriLin.Data
{
    #region    开票请求类
    public class invoiceReq
    {
        public String operater { get; set; }
        public String orderno { get; set; }

        public String content { get; set; }
    }
    #endregion

    #region    开票返回结果类
    public class invoiceRes
    {
        public String status;
        public String message;
        public String fpqqlsh;
    }
    #endregion
}
