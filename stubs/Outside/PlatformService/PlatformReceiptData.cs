// Stand-in for the maker's PlatformService library: the receipt platform's request, with the fields KJFP sets.
using System.Collections.Generic;

namespace PlatformService.Data.PlatformReceiptData
{
    public class ReceiptCreateReq
    {
        public string orderNum;
        public string orderType;
        public string channelCode;
        public string isTradeNo;
        public List<ReceiptItem> list;
    }

    public class ReceiptItem
    {
        public string receiptCode;
        public string receiptNo;
        public string Type;
        public string isVAT;
        public decimal money;
        public string identificationNo;
        public string title;
        public string address;
        public string phone;
        public string bank;
        public string accountNo;
        public string mobileNo;
        public string email;
    }
}
