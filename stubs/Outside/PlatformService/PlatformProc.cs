// Stand-in for the maker's PlatformService library: the receipt platform's server is not rebuilt; the request is
// logged as JSON through LogHelper and accepted.
using CommonService;
using Newtonsoft.Json;
using PlatformService.Data.PlatformReceiptData;

namespace PlatformService.Proc
{
    public class PlatformProc
    {
        public static bool SaveReceipt(ReceiptCreateReq req, out string msg)
        {
            LogHelper.Info(req.orderNum, "SaveReceipt", JsonConvert.SerializeObject(req), "");
            msg = "";
            return true;
        }
    }
}
