/*
 * Declares the data shapes for orders, their detail lines, cancel and billing requests, generic
 * and search results, a callback payload, and query requests and replies. None of the classes has
 * behaviour beyond constructors or initializers that create empty lists, so code can append detail
 * lines without a null check. Members are public fields or auto-properties, mostly strings. That
 * is the form Json.NET and JavaScriptSerializer map by member name, so renaming a member changes
 * the field name they read and write.
 */
using System;
using System.Collections.Generic;

using System.Data.Common;

using MiriLin.Utils;

namespace MiriLin.Data
{
    #region    订单信息
    /// <summary>
    /// The totals ordertotal, taxtotal and bhtaxtotal are strings here, while BillingOrderReq holds
    /// the same-named totals as doubles, so moving values between the two means parsing and
    /// formatting them.
    /// </summary>
    public class orderData
    {
        public String orderno;
        public String ordertotal;
        public String taxtotal;
        public String bhtaxtotal;
        public String kptype;
        public String fpdm;
        public String fphm;
        public String tsfs;
        public String qdbz;
        public String qdxmmc;
        public String invoicedate;
        public String message;


        public String clerk;
        public String payee;
        public String checker;
        public String deptid;
        public String clerkid;
        public String cpybz;

        /// <summary>
        /// 购方单位
        /// </summary>
        public String buyername;
        public String self_flag;

        /// <summary>
        /// 购方税号
        /// </summary>
        public String taxnum;

        /// <summary>
        /// 购方电话
        /// </summary>
        public String phone;

        /// <summary>
        /// 购方地址
        /// </summary>
        public String address;

        /// <summary>
        /// 购方账号
        /// </summary>
        public String account;

        /// <summary>
        /// 邮箱
        /// </summary>
        public String email;

        /// <summary>
        /// 电话
        /// </summary>
        public String telephone;

        /// <summary>
        /// 销货地址
        /// </summary>
        public String saleaddress;

        /// <summary>
        /// 销货电话
        /// </summary>
        public String salephone;

        /// <summary>
        /// 销货账号
        /// </summary>
        public String saleaccount;

        public string callbackUrl;

        /// <summary>
        /// 非增值税商品
        /// </summary>
        public string fhrmc;

        /// <summary>
        /// 页面修改收款人
        /// </summary>
        public string skrmc;

        /// <summary>
        /// Created empty with each orderData, so a new order has zero lines rather than null; an
        /// explicit null in deserialized input replaces it.
        /// </summary>
        public System.Collections.Generic.List<BillingDetail> detail = new System.Collections.Generic.List<BillingDetail>();
    }
    #endregion

    #region    BillingDetail
    /// <summary>
    /// One entry of a detail list. It mixes string members (goodsname through taxfreeamt) with int
    /// and double members, and nothing here converts between them, so whichever form a consumer
    /// reads is the one that must be filled.
    /// </summary>
    public class BillingDetail
    {
        public String goodsname;
        public String num;
        public String hsbz;
        public String price;
        public String taxrate;
        public String spec;

        public String unit;
        public String spbm;
        public String zsbm;
        public String fphxz;
        public String yhzcbs;

        public String zzstsgl;

        public String lslbs;
        public String tax;
        public String taxamt;
        public String taxfreeamt;
        /// <summary>
        /// The int and double members default to 0 when unset or absent from input, so 0 cannot be
        /// told apart from a missing value.
        /// </summary>
        public int tckt_inx;

        public int inx;
        public int sp_id;

        public double xssl;
        public double hsje;
        public double bhsje;
        public double se;
        public double sl;
    }
    #endregion

    /// <summary>
    /// Its totals are doubles, and its detail list is built in the constructor; the same
    /// BillingDetail type also fills BillingOrderReq and orderData.
    /// </summary>
    public class P_CancelFP
    {
        public double hsje;
        public double bhsje;
        public double se;

        public string http_hc;
        public string identity;
        public string buyername;
        public string phone;
        public string orderno;
        public string invoicedate;
        public string clerk;

        public string salephone;
        public string saleaddress;
        public string saletaxnum;
        public string kptype;
        public string fpdm;
        public string fphm;
        public List<BillingDetail> detail;

        public P_CancelFP()
        {
            detail = new List<BillingDetail>();
        }
    }

    /// <summary>
    /// Has no members, so deserializing a reply into it succeeds but keeps none of the reply's
    /// fields.
    /// </summary>
    public class R_CancelFP
    {

    }
    //开具发票


    public class BillingOrder
    {
        /// <summary>
        /// order is created up front, so callers fill its fields in place rather than assigning a
        /// new request.
        /// </summary>
        public string http_hc;
        public string identity;
        public BillingOrderReq order = new BillingOrderReq();
    }

    /// <summary>
    /// Shares many field names with orderData, but its totals are doubles, it adds saletaxnum and
    /// dkbz, and it has no callbackUrl, deptid, clerkid or cpybz.
    /// </summary>
    public class BillingOrderReq
    {
        public string buyername;
        public string self_flag;//Y/N 是否自提
        public string taxnum;
        public string phone;
        public string address;
        public string account;
        public string orderno;
        public string invoicedate;
        public string clerk;
        public string saleaccount;
        public string salephone;
        public string saleaddress;
        public string saletaxnum;
        public string kptype;
        public string message;
        public string payee;
        public string checker;
        public string fpdm;
        public string fphm;
        public string tsfs;
        public string email;
        public string qdxmmc;
        public double ordertotal;
        public double taxtotal;
        public double bhtaxtotal;
        public string telephone;
        public string dkbz;
        public List<BillingDetail> detail = new List<BillingDetail>();
    }
    #region    请求平台与返回类
    /// <summary>
    /// The class constraint limits T to reference types, so Data is null when the payload is
    /// absent.
    /// </summary>
    public class ResultInfo<T> where T : class
    {
        public string Code;
        public string Msg;
        public T Data;
    }

    public class SearchResult
    {
        public string status;
        public string message;
    }
    #endregion 

    #region    订单对账单信息
    /// <summary>
    /// Pairs a current sktno and jlbh with an _old pair under one fdbh; the int members read 0 when
    /// unset.
    /// </summary>
    public class BillJLBH_SKTNO
    {
        public int fdbh;
        public string sktno;
        public int jlbh;
        public string sktno_old;
        public int jlbh_old;
    }
    #endregion

    /// <summary>
    /// c_kprq is an Int64, not a DateTime, so turning it into a date is left to the code that reads
    /// it.
    /// </summary>
    public class callbackContent
    {
        public Int64 c_kprq { get; set; }
        public String c_fpdm { get; set; }
        public String c_fphm { get; set; }
        public double c_hjse { get; set; }
        public double c_bhsje { get; set; }
        public String c_url  { get; set; }
        public String c_orderno  { get; set; }
        public String c_fpqqlsh { get; set; }

        public String c_jpg_url { get; set; }
        public String email { get; set; }
        public String phone { get; set; }
        public String buyername { get; set; }
    }

    //V1.0日志记录&备份
    public class P_FPKJ
    {
        /// <summary>
        /// storeId is the only int member; every other value is passed as text.
        /// </summary>
        public int storeId;
        public string orderNo;
        public string ddly;
        public string buyerName;
        public string invoiceType;
        public string buyerPhone;
        public string email;
        public string pushMode;
        public string fphm;
        public string fpdm;
    }

    /// <summary>
    /// result stays null when the reply has no result object, so read invoiceSerialNum only after
    /// checking it.
    /// </summary>
    public class R_FPKJ
    {
        public string code;
        public string describe;
        public Result result;
    }

    public class Result
    {
        public string invoiceSerialNum;
    }

    /// <summary>
    /// serialNos and orderNos have no initializer and stay null until assigned;
    /// isOfferInvoiceDetail is a string, not a bool.
    /// </summary>
    public class P_QueryFP
    {
        public List<string> serialNos;
        public List<string> orderNos;
        public string isOfferInvoiceDetail;
    }

    /// <summary>
    /// result holds Result1 records, not R_QueryFP_result.
    /// </summary>
    public class R_QueryFP
    {
        public string code;
        public string describe;
        public List<Result1> result;
    }

    public class R_QueryFP_result_list
    {
        public List<R_QueryFP_result> result;
        /// <summary>
        /// Unlike R_QueryFP, this holder starts with an empty list.
        /// </summary>
        public R_QueryFP_result_list()
        {
            result = new List<R_QueryFP_result>();
        }
    }

    public class R_QueryFP_result
    {
        public string jysj;
        public string phone;
        public string orderAmount;
        public string status;
        public string statusMsg;
    }

    /// <summary>
    /// Every member, including prices, amounts and rates, is a string, so arithmetic needs parsing
    /// first.
    /// </summary>
    public class InvoiceItemsItem
    {
        public string itemName { get; set; }
        public string itemUnit { get; set; }
        public string itemPrice { get; set; }
        public string itemTaxRate { get; set; }
        public string itemNum { get; set; }
        public string itemAmount { get; set; }
        public string itemTaxAmount { get; set; }
        public string itemSpec { get; set; }
        public string itemCode { get; set; }
        public string isIncludeTax { get; set; }
        public string invoiceLineProperty { get; set; }
        public string zeroRateFlag { get; set; }
        public string favouredPolicyName { get; set; }
        public string favouredPolicyFlag { get; set; }
    }

    /// <summary>
    /// productOilFlag is an int and invoiceTime an Int64, so both read 0 when absent.
    /// </summary>
    public class Result1
    {
        public string address { get; set; }
        public string bankAccount { get; set; }
        public string checker { get; set; }
        public string clerk { get; set; }
        public string clerkId { get; set; }
        public string deptId { get; set; }
        public string extensionNumber { get; set; }
        public string imgUrls { get; set; }
        public string listFlag { get; set; }
        public string listName { get; set; }
        public string notifyEmail { get; set; }
        public string ofdUrl { get; set; }
        public string oldInvoiceCode { get; set; }
        public string oldInvoiceNo { get; set; }
        public string orderAmount { get; set; }
        public string payee { get; set; }
        public string phone { get; set; }
        public int productOilFlag { get; set; }
        public string remark { get; set; }
        public string saleName { get; set; }
        public string salerAccount { get; set; }
        public string salerAddress { get; set; }
        public string salerTaxNum { get; set; }
        public string salerTel { get; set; }
        public string telephone { get; set; }
        public string terminalNumber { get; set; }
        public string serialNo { get; set; }
        public string orderNo { get; set; }
        public string status { get; set; }
        public string statusMsg { get; set; }
        public string failCause { get; set; }
        public string pdfUrl { get; set; }
        public string pictureUrl { get; set; }
        public Int64 invoiceTime { get; set; }
        public string invoiceCode { get; set; }
        public string invoiceNo { get; set; }
        public string exTaxAmount { get; set; }
        public string taxAmount { get; set; }
        public string payerName { get; set; }
        public string payerTaxNo { get; set; }
        public string invoiceKind { get; set; }
        public string checkCode { get; set; }
        public string qrCode { get; set; }
        public string machineCode { get; set; }
        public string cipherText { get; set; }

        /// <summary>
        /// No initializer, so it is null unless the input sets it.
        /// </summary>
        public List<InvoiceItemsItem> invoiceItems { get; set; }
    }

}
