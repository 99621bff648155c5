/*
 * Builds electronic-invoice data from point-of-sale ticket records and exchanges it with an
 * external invoicing platform. General handles the encrypted scan flow: GetOrderInfo maps an order
 * number to a till number (sktno) and ticket sequence (jlbh), then GetTicketInfo supplies
 * encrypted ticket data, or insertfpjl stores an issued invoice in FPJL and FPJL_SP. KJFP,
 * CancelFP and CancelPay issue normal and red invoices and record the results in FPJL or FPJL_CH.
 * QueryFP answers from local tables until an FPJL row exists. That FPJL row is the shared state:
 * GetTicketInfo refuses to run once it exists, and GetTicketInfo_Cancel requires it.
 */
using CommonService;
using CommonService.PubData;
using CommonService.Utils.Db;
using DataProvider;
using MiriLin.Data;
using MiriLin.Utils;
using Newtonsoft.Json;
using PlatformService.Data.PlatformReceiptData;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text;

namespace NorvaVo.Proc
{
    /// <summary>
    /// The class has no fields and every method is static, so no state carries over between calls.
    /// Each operation reads its ticket, product, payment and seller data fresh through DbHelper and
    /// returns results through out or ref parameters. The nested OfflineProc class mirrors the two
    /// scan operations with canned answers.
    /// </summary>
    public class PosProc
    {
        /// <summary>
        /// NN数据接口通用处理
        /// </summary>
        /// <param name="reqObj"></param>
        /// <param name="resObj"></param>
        /// <param name="msgInfo"></param>
        /// <returns></returns>
        public static bool General(object reqObj, out object resObj, out MsgInfo msgInfo)
        {
            //增加一个参数控制
            bool isOffline = true;//是否打开离线模式 true为离线 false为在线
            // The TEST app setting chooses offline mode only when its value is exactly "Y". If the
            // key is missing, AppSettings returns null and the Equals call throws. The catch then
            // forces online mode. Either way isOffline is assigned before the branches below, so
            // its initial true is never used.
            try
            {
                isOffline = ConfigurationManager.AppSettings["TEST"].Equals("Y");
            }
            catch
            {
                isOffline = false;
            }
            // resObj stays null on every failure return below, because it is assigned only after a
            // branch has finished. msgInfo is set either by ErrorMsg on a local failure or by
            // GetOrderInfo, which fills it when the order cannot be found.
            resObj = null;
            msgInfo = null;

            MiriLin.Data.invoiceReq req = null;
            // The response object is created up front and passed by ref. The online handlers
            // replace it with a fresh instance, while the offline handlers write into this one.
            // Because of that, it must be non-null before the offline calls.
            MiriLin.Data.invoiceRes res = new MiriLin.Data.invoiceRes();
            try
            {
                // The loosely typed request is converted to invoiceReq by serializing it to JSON
                // and reading it back. Any shape that fails to deserialize lands in the catch and
                // becomes an E2001 error. Nothing is logged for that failure.
                req = MiriLin.Utils.JsonHelper.DeserializeJsonToObject<MiriLin.Data.invoiceReq>(MiriLin.Utils.JsonHelper.SerializeObject(reqObj));
            }
            catch (Exception)
            {
                msgInfo = ErrorMsg.E2001("入参转化失败");
                return false;
            }

            // Dispatch uses exact, case-sensitive string matches on operater. Only
            // "queryInfoByOrderId" and "callback" are handled; any other value falls to the final
            // else and is rejected.
            if (req.operater.Equals("queryInfoByOrderId"))
            {
                //获取开票数据
                //传来的orderno有可能是销售单的,也有可能是退货单的
                MiriLin.Data.BillJLBH_SKTNO jlbhAndSktno = new MiriLin.Data.BillJLBH_SKTNO();
                // In offline mode the empty BillJLBH_SKTNO is passed through unused. The offline
                // handler fills res with fixed sample data, so no database access happens on this
                // path.
                if (isOffline)
                {
                    //离线版本 
                    OfflineProc.queryInfoByOrderId(jlbhAndSktno, ref res);
                }
                else
                {
                    //联机版本
                    MiriLin.Utils.CommonUtils.WriteLog("queryInfoByOrderId", req.orderno);
                    // These locals receive the till and sequence of the order. The original-ticket
                    // values (the _old pair) are also filled by GetOrderInfo but are not used in
                    // this flow.
                    string sktno_temp = "";
                    string jlbh_temp = "";
                    string _sktno_old = "";
                    string _jlbh_old = "";
                    // The lookup uses a store id of 0. When GetOrderInfo fails it has already set
                    // msgInfo, so General returns that message unchanged.
                    bool flag = GetOrderInfo(0, req.orderno, out sktno_temp, out jlbh_temp, out _sktno_old, out _jlbh_old, out msgInfo);
                    if (!flag)
                    {
                        return false;
                    }
                    //获取入参数据---这个销售单号有可能是销售单的,也有可能是退货单的
                    jlbhAndSktno.sktno = sktno_temp;
                    // GetOrderInfo returns jlbh as the text of an Int64. int.Parse therefore
                    // requires the value to fit in int range. Otherwise it throws
                    // OverflowException, and nothing in General catches it.
                    jlbhAndSktno.jlbh = int.Parse(jlbh_temp);
                    MiriLin.Utils.CommonUtils.WriteLog(" queryInfoByOrderId截到的收款台号是：", jlbhAndSktno.sktno);
                    //获取开票数据
                    queryInfoByOrderId(jlbhAndSktno, ref res);
                }
            }
            else if (req.operater.Equals("callback"))
            {
                //增加回调处理
                //数据库做记录
                MiriLin.Data.BillJLBH_SKTNO jlbhAndSktno = new MiriLin.Data.BillJLBH_SKTNO();
                // The offline callback only marks the response as successful. It neither reads the
                // content nor writes anything to the database.
                if (isOffline)
                {
                    //离线版本
                    OfflineProc.callback(jlbhAndSktno, req.content, ref res);
                }
                else
                {
                    //联机版本
                    MiriLin.Utils.CommonUtils.WriteLog(" callback", req.orderno);
                    string sktno_temp = "";
                    string jlbh_temp = "";
                    string _sktno_old = "";
                    string _jlbh_old = "";
                    // Here req.orderno decides which ticket's lines insertfpjl rebuilds through
                    // GetTicketInfo_Callback. The FPJL header row itself is keyed by the order
                    // number inside the callback content, which insertfpjl resolves separately.
                    bool flag = GetOrderInfo(0, req.orderno, out sktno_temp, out jlbh_temp, out _sktno_old, out _jlbh_old, out msgInfo);
                    if (!flag)
                    {
                        return false;
                    }
                    //获取入参数据---这个销售单号有可能是销售单的,也有可能是退货单的
                    jlbhAndSktno.sktno = sktno_temp;
                    jlbhAndSktno.jlbh = int.Parse(jlbh_temp);
                    MiriLin.Utils.CommonUtils.WriteLog(" callback 取参数完毕", req.orderno);
                    MiriLin.Utils.CommonUtils.WriteLog(" req.content 取参数", req.content);

                    //开始调用
                    callback(jlbhAndSktno, req.content, ref res);
                }
            }
            else
            {
                MiriLin.Utils.CommonUtils.WriteLog("异常信息:传入的接口标识异常", "");
                // An unknown operater is logged with an empty second argument and answered with an
                // E2001 error, so no response object is returned.
                msgInfo = ErrorMsg.E2001("不支持此交易类型");
                return false;
            }

            // Both recognised branches reach this point, including the ones whose res.status
            // reports a failure.
            resObj = res;
            return true;
        }

        /// <summary>
        /// 扫小票开票接口-获取待开票数据-已经走完加密流程
        /// </summary>
        /// <param name="_req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public static string queryInfoByOrderId(MiriLin.Data.BillJLBH_SKTNO _req, ref MiriLin.Data.invoiceRes res)
        {
            // GetTicketInfo expects a non-null detail list, which it fills through the ref
            // parameter. The response is rebuilt here, so whatever object the caller passed in is
            // replaced.
            MiriLin.Data.orderData orderData = new MiriLin.Data.orderData();
            orderData.detail = new List<BillingDetail>();
            res = new MiriLin.Data.invoiceRes();
            try
            {
                // The return value is a result-code constant. The human-readable reason for a
                // failure is left in orderData.message.
                string result = GetTicketInfo(_req, ref orderData);
                MiriLin.Utils.CommonUtils.WriteLog("message" + orderData.message, "");
                if (result.Equals(Constant.RETCODE_SUCCESS))
                {
                    // The full invoice payload is logged in plain form before encryption. That
                    // gives a readable copy of exactly what was encrypted for this till.
                    MiriLin.Utils.CommonUtils.WriteBeginLog("开票传给诺诺的数据", MiriLin.Utils.PbUtil.Serialize(orderData), _req.sktno);
                    //将数据进行加密-返回是加密之后的-字符串格式
                    string EncryptedData = orderEncrypt(orderData);
                    // Status "0000" marks success. message then carries the encrypted serialized
                    // orderData rather than text, so the consumer has to decrypt it to read the
                    // invoice data.
                    res.status = "0000";
                    res.message = EncryptedData;
                }
                else
                {
                    MiriLin.Utils.CommonUtils.WriteLog("取开票信息失败原因: " + orderData.message, _req.sktno);
                    // Failure reasons are encrypted in the same way as success payloads, so both
                    // outcomes share one transport format. Only status "9999" tells them apart.
                    res.message = MiriLin.Proc.dzfpEncrypt.Encrypt(orderData.message);
                    res.status = "9999";
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception produces the same encrypted "9999" shape as a data
                // failure. The only difference is that the method returns RETCODE_EXCEPTION
                // instead of RETCODE_SUCCESS.
                res.message = "获取开票信息失败:" + ex.Message.ToString();
                res.message = MiriLin.Proc.dzfpEncrypt.Encrypt(res.message);
                res.status = "9999";
                return Constant.RETCODE_EXCEPTION;
            }
            return Constant.RETCODE_SUCCESS;
        }
/// <summary>
/// 传入SKTNO和JLBH
/// </summary>
/// <param name="req"></param>
/// <param name="res"></param>
/// <returns></returns>
        public static string GetTicketInfo_Callback(MiriLin.Data.BillJLBH_SKTNO req, ref MiriLin.Data.orderData res)
        {
            // Rebuilds invoice data for insertfpjl while a callback is being recorded. It differs
            // from GetTicketInfo in four ways: it does not check FPJL, since the callback is about
            // to create that row; it allocates on SaleMoney without subtracting Discount; it forms
            // orderno from the till and sequence; and it fills no buyer data.
            StringBuilder sbSql = new StringBuilder();
            MiriLin.PosData.TicketInfo ticketInfo = new MiriLin.PosData.TicketInfo();
            // With concatenated SQL this placeholder is handed to DbHelper.SelectAll as its
            // parameter object. None of the statements in this method use named parameters.
            object param = new object();
            bool isToday = false;//判断是否当日交易 true当日交易 false是历史交易

            DataTable dt = new DataTable();
            DataTable dt2 = new DataTable();
            DataTable dt3 = new DataTable();

            //取SKT配置
            SKT sktCfg;
            MsgInfo msgInfo2;
            // The SKT configuration is looked up with whatever fdbh the caller put on req. The SKT
            // query that follows overwrites req.fdbh only afterwards, so the configuration and the
            // later seller lookup can use different fdbh values.
            CommonService.CommonProc.Login.GetSKTInfo(req.sktno, req.fdbh.ToString(), out sktCfg, out msgInfo2);
            if(sktCfg==null)
            {
                // msgInfo2 is a local, so this error text does not reach the caller. Only
                // res.message and the returned code carry the failure.
                msgInfo2 = ErrorMsg.E2001("没有查到款台配置");
                MiriLin.Utils.CommonUtils.WriteLog("没有查到款台配置", req.sktno);
                res.message = "没有查到款台配置";
                return Constant.RETCODE_DATA_ERROR;
            }

            try
            {
                sbSql.Clear();
                // StringToSql quotes the till number for embedding in the SQL. When a row exists
                // its FDBH replaces req.fdbh. With no row, req.fdbh keeps its incoming value,
                // which is then used for the DZFP_DZB seller lookup.
                sbSql.Append("SELECT  FDBH from SKT WHERE SKTNO=" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno));
                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    req.fdbh = DbUtils.GetInt(dt.Rows[0]["FDBH"]);
                    MiriLin.Utils.CommonUtils.WriteLog("取到的FDBH的值是", req.fdbh.ToString());
                }

                sbSql.Clear();
                // A row in SKTPOS_ORDER sets isToday. That choice then switches every later query
                // to SKTPOS_ORDER, SKTORDER_ITEM, SKTORDER_PAY and SKTPOS_ORDER_FREETAX. Otherwise
                // the queries use POS_ORDER, ORDER_ITEM, ORDER_PAY and POS_ORDER_FREETAX.
                sbSql.Append(@"SELECT 1 from SKTPOS_ORDER WHERE SKTNO=" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno)+"and JLBH="+req.jlbh);
                MiriLin.Utils.CommonUtils.WriteSqlLog("查当天数据or历史数据：" + sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    isToday = true;
                }
                else
                {
                    isToday = false;
                }

                sbSql.Clear();
                // The header supplies the transaction time and total. A negative XSJE marks a
                // return, and returns are refused here. A zero total passes this check.
                sbSql.Append("SELECT JSSJ,XSJE from " + (isToday ? "SKTPOS_ORDER" : "POS_ORDER") + " WHERE SKTNO=" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno ) + "AND JLBH=" + req.jlbh);
                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    ticketInfo.Jysj = DbUtils.GetString(dt.Rows[0]["JSSJ"]);
                    ticketInfo.TotalMoney = DbUtils.GetMoney(dt.Rows[0]["XSJE"]);
                    if (ticketInfo.TotalMoney < 0)
                    {
                        //退货的-不允许查
                        res.message = "是退货交易";
                        return Constant.RETCODE_DATA_ERROR;
                    }
                }
                else
                {
                    // When the header is missing, only the log records why. res.message is left as
                    // it was and just the error code goes back.
                    MiriLin.Utils.CommonUtils.WriteLog("从XSJL或SKTXSJL中查小票信息失败", req.sktno);
                    return Constant.RETCODE_DATA_ERROR;
                }

                //根据销售记录和销售明细
                sbSql.Clear();
                // With permit_freetax set to 1, the tax recorded for an item in the FREETAX table
                // is taken off its amount. For example, XSJE 1000 with TAXAMOUNT 130 yields 870,
                // and NVL turns a null tax into 0. The join uses plain WHERE conditions, so items
                // without a FREETAX row matching ORDERNO and GUID are not returned.
                if (sktCfg.permit_freetax == 1)
                {
                    sbSql.Append(@"select  A.INX, A.SP_ID, A.XSSL, A.LSDJ, A.XSJE - nvl(B.TAXAMOUNT,0) AS XSJE, A.YHJE, A.ZKJE ");
                }
                else
                {
                    sbSql.Append(@"select  A.INX, A.SP_ID, A.XSSL, A.LSDJ, A.XSJE, A.YHJE, A.ZKJE ");
                }
                sbSql.Append(" from " + (isToday ? "SKTORDER_ITEM" : "ORDER_ITEM") + " A ");
                if (sktCfg.permit_freetax == 1)
                {
                    sbSql.Append("," + (isToday ? "SKTPOS_ORDER_FREETAX" : "POS_ORDER_FREETAX") + " B");
                }
                sbSql.Append(" where  A.SKTNO=" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno) + " AND A.JLBH=" + req.jlbh);
                if (sktCfg.permit_freetax == 1)
                {
                    sbSql.Append(" AND B.ORDERNO=A.ORDERNO AND B.GUID=A.GUID ");
                }
                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Each item row becomes a Goods entry. SaleMoney is the amount that drives the
                    // allocation below, while Price and Discount are copied but do not enter this
                    // method's allocation.
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        MiriLin.PosData.Goods goods = new MiriLin.PosData.Goods();
                        goods.SubGoodsInx_old = DbUtils.GetInt(dt.Rows[i]["INX"]);
                        goods.Id = DbUtils.GetInt(dt.Rows[i]["SP_ID"]);
                        goods.SaleCount = DbUtils.GetDouble(dt.Rows[i]["XSSL"]);
                        goods.Price = DbUtils.GetMoney(dt.Rows[i]["LSDJ"]);
                        goods.SaleMoney = DbUtils.GetMoney(dt.Rows[i]["XSJE"]);
                        goods.Discount = DbUtils.GetMoney(dt.Rows[i]["ZKJE"]);
                        // The header XSJE already seeded TotalMoney, so this running sum adds to
                        // it. Later the total is replaced by the invoiceable amount before
                        // anything reads it.
                        ticketInfo.TotalMoney += goods.SaleMoney;
                        sbSql.Clear();
                        // Product master data is fetched with one query per item, keyed by SP_ID.
                        // Only the first returned row is used.
                        sbSql.Append(" select SPCODE,NAME,SPFL,UNIT,SPGG,XXSL,SSDM,MS_BJ from SPXX S  where S.SP_ID =" + goods.Id);
                        MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                        dt2 = DbHelper.SelectAll(sbSql.ToString(), param);
                        if (dt2 != null && dt2.Rows.Count > 0)
                        {
                            MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A", req.sktno);
                            sbSql.Clear();
                            // This looks for any later order that names this till and sequence as
                            // its original (SKTNO_OLD and JLBH_OLD) and contains the same product.
                            // Finding one means that item was returned against this ticket.
                            sbSql.Append(" SELECT A.JLBH,A.SKTNO,C.SP_ID from " + (isToday ? "SKTPOS_ORDER" : "POS_ORDER") + " A, " + (isToday ? "SKTORDER_ITEM" : "ORDER_ITEM") + " C ");
                            sbSql.Append(" WHERE  A.JLBH = C.JLBH AND A.SKTNO = C.SKTNO  AND A.SKTNO_OLD =" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno));
                            sbSql.Append(" AND A.JLBH_OLD=" + req.jlbh + " AND C.SP_ID=" + goods.Id);
                            MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                            dt3 = DbHelper.SelectAll(sbSql.ToString(), param);
                            if (dt3 != null && dt3.Rows.Count > 0)
                            {
                                MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A1", req.sktno);
                                // A single returned item rejects the whole ticket, so no partial
                                // invoice data is produced.
                                res.message = "商品已选单退货";
                                return Constant.RETCODE_DATA_ERROR;
                            }
                            else
                            {
                                MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A2", req.sktno);
                                // The product's fields are copied from SPXX. XXSL becomes taxrate
                                // and is used as a fraction in the tax formula, for example 0.13.
                                // MS_BJ decides whether the line is written as taxable or exempt.
                                goods.Code = DbUtils.GetString(dt2.Rows[0]["SPCODE"]);
                                goods.Name = DbUtils.GetString(dt2.Rows[0]["NAME"]);
                                goods.ClassType = DbUtils.GetString(dt2.Rows[0]["SPFL"]);
                                goods.Unit = DbUtils.GetString(dt2.Rows[0]["UNIT"]);
                                goods.logoName = DbUtils.GetString(dt2.Rows[0]["SPGG"]);
                                goods.taxrate = DbUtils.GetDouble(dt2.Rows[0]["XXSL"]);
                                goods.BarCode = DbUtils.GetString(dt2.Rows[0]["SSDM"]);
                                goods.Ms_bj = DbUtils.GetInt(dt2.Rows[0]["MS_BJ"]);
                                MiriLin.Utils.CommonUtils.WriteLog("goods.BarCode的值", goods.BarCode);
                            }
                        }
                        else
                        {
                            // If an item's product is missing from SPXX, the whole ticket fails
                            // instead of that item being skipped.
                            MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A3", req.sktno);
                            res.message = "取商品信息失败";
                            return Constant.RETCODE_DATA_ERROR;
                        }
                        ticketInfo.GoodList.Add(goods);
                    }
                }
                // This also catches the case where the freetax join filtered out every item row.
                if (ticketInfo.GoodList.Count == 0)
                {
                    res.message = "取商品信息失败";
                    return Constant.RETCODE_DATA_ERROR;
                }

                //根据销售记录和付款方式表
                sbSql.Clear();
                if (sktCfg.permit_freetax == 1)
                {
                    // Payments are joined to SKFS by code, which supplies the name, type,
                    // invoiceable flag KPBJ and coupon id, and to SKT by till number. Under
                    // permit_freetax the payment's TAXAMOUNT is taken off SKJE, in the same way as
                    // for the items.
                    sbSql.Append("select A.SKFS,B.NAME,B.TYPE,A.SKJE - NVL(A.TAXAMOUNT,0) AS SKJE,A.YYJE,B.KPBJ,B.YHQID");
                }
                else
                {
                    sbSql.Append("select A.SKFS,B.NAME,B.TYPE,A.SKJE,A.YYJE,B.KPBJ,B.YHQID");
                }
                sbSql.Append(" from " + (isToday ? "SKTORDER_PAY" : "ORDER_PAY") + " A, SKFS B ,SKT C");
                sbSql.Append(" where A.JLBH=" + req.jlbh + "  and  A.SKFS = B.CODE and A.SKTNO=C.SKTNO and A.SKTNO=" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno ));
                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A4", req.sktno);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        MiriLin.PosData.Payment payment = new MiriLin.PosData.Payment();
                        payment.Id = DbUtils.GetInt(dt.Rows[i]["SKFS"]);
                        payment.Name = DbUtils.GetString(dt.Rows[i]["NAME"]);
                        payment.PaymentType = DbUtils.GetInt(dt.Rows[i]["TYPE"]);
                        payment.realuserMoney = DbUtils.GetMoney(dt.Rows[i]["SKJE"]);
                        payment.MorePayedMoney = DbUtils.GetMoney(dt.Rows[i]["YYJE"]);
                        payment.yYje = DbUtils.GetMoney(dt.Rows[i]["YYJE"]);
                        // The paid amount adds the overpaid part YYJE to SKJE. For example, SKJE
                        // 950 plus YYJE 50 gives 1000. MorePayedMoney and yYje both hold that same
                        // YYJE value.
                        payment.PayedMoney = payment.realuserMoney + payment.MorePayedMoney;
                        // Only payments whose KPBJ equals 1 count toward the invoiceable total
                        // computed below.
                        payment.bjfp = DbUtils.GetInt(dt.Rows[i]["KPBJ"]);
                        payment.Yhjid = DbUtils.GetInt(dt.Rows[i]["YHQID"]);
                        MiriLin.Utils.CommonUtils.WriteLog("优惠券id的值是：=", payment.Yhjid.ToString());
                        ticketInfo.PayMents.Add(payment);
                    }
                }
                if (ticketInfo.PayMents.Count == 0)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A5", req.sktno);
                    res.message = "取收款方式信息失败:";
                    return Constant.RETCODE_DATA_ERROR;
                }


                //根据销售记录-取开票信息
                int fphj = 0;
                int fphjbfp = 0;
                // Payments are split into an invoiceable total (fphj) and a non-invoiceable total
                // (fphjbfp). For example, cash 900 with KPBJ 1 and a voucher 100 with KPBJ 0 give
                // fphj 900 and fphjbfp 100.
                foreach (MiriLin.PosData.Payment pay in ticketInfo.PayMents)
                {
                    //如果付款方式可以开具发票
                    if (pay.bjfp == 1)
                    {
                        fphj += pay.PayedMoney;
                    }
                    else
                        //不可开票的付款方式
                        fphjbfp += pay.PayedMoney;

                    MiriLin.Utils.CommonUtils.WriteLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 按收款方式计算，本笔交易可开票金额:" + fphj, req.sktno);
                }
                // With nothing invoiceable the request is refused. The message includes the
                // sequence and till number for diagnosis.
                if (fphj == 0)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A7", req.sktno);
                    MiriLin.Utils.CommonUtils.WriteLog("可开票金额为0，JLBH =" + req.jlbh + ",sktno=" + req.sktno, req.sktno);
                    res.message = "可开票金额为0，JLBH =" + req.jlbh + ",sktno=" + req.sktno;
                    return Constant.RETCODE_DATA_ERROR;
                }
                // In this method the item total is the plain sum of SaleMoney, with no discount
                // subtracted. For example, items of 600 and 400 give spsumje 1000.
                int spsumje = 0;
                foreach (MiriLin.PosData.Goods good in ticketInfo.GoodList)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A8", req.sktno);
                    spsumje += good.SaleMoney;
                    MiriLin.Utils.CommonUtils.WriteLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 按单品计算，本笔交易可开票金额:" + spsumje, req.sktno);
                }
                // The invoiceable total is capped at the item total. For example, fphj 1100
                // against spsumje 1000 becomes 1000, and the excess 100 moves to fphjbfp. After
                // this point fphjbfp is only logged.
                if (fphj > spsumje)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A9", req.sktno);
                    fphjbfp = fphjbfp + fphj - spsumje;
                    fphj = spsumje;
                }


                MiriLin.Utils.CommonUtils.WriteLog("最终得到;总开票金额 = " + fphj + ",总不开票金额=" + fphjbfp, req.sktno);


                //本笔小票的合计开票金额为fphj,冗余在ticketInfo.TotalMoney中
                int ticketsummny = fphj;
                // From here on TotalMoney means the invoiceable amount. It becomes ordertotal, and
                // bhtaxtotal is derived from it.
                ticketInfo.TotalMoney = ticketsummny;



                MiriLin.Utils.CommonUtils.WriteLog("开票金额=" + ticketsummny, req.sktno);

                //商品分摊金额
                double fptbl = (double)ticketsummny / spsumje;
                MiriLin.Utils.CommonUtils.WriteLog("开票分摊比率=" + fptbl, req.sktno);
                int fptbl_temp = 0;
                // Every item except the last gets a rounded share, and the last gets the
                // remainder. For example, with ratio 0.9 and items 600 and 400, the first gets
                // RoundMoney(540) = 540 and the last gets 900 − 540 = 360. The shares then always
                // add up exactly to ticketsummny.
                for (int i = 0; i < ticketInfo.GoodList.Count; i++)
                {
                    MiriLin.PosData.Goods g = ticketInfo.GoodList[i];
                    if (i == (ticketInfo.GoodList.Count - 1))
                    {
                        fptbl_temp = ticketsummny - fptbl_temp;
                        g.je = fptbl_temp;
                        //最后一个商品取差额,避免分摊舍入误差
                        MiriLin.Utils.CommonUtils.WriteLog("商品的开票金额=" + g.je, req.sktno);
                        // Tax is extracted from a tax-inclusive amount as je × rate ÷ (1 + rate).
                        // For example, je 360 at rate 0.13 gives about 41.4 before RoundMoney.
                        // Each line's tax is rounded separately and then added to Taxtotal.
                        g.se = MiriLin.Utils.CommonUtils.RoundMoney(g.je * g.taxrate / (1 + g.taxrate));
                        ticketInfo.Taxtotal = ticketInfo.Taxtotal + g.se;
                        MiriLin.Utils.CommonUtils.WriteLog("最后一个商品的税额=" + g.se + "，本笔交易总税额：" + (ticketInfo.Taxtotal), req.sktno);
                    }
                    else
                    {
                        g.je = MiriLin.Utils.CommonUtils.RoundMoney(g.SaleMoney * fptbl);
                        MiriLin.Utils.CommonUtils.WriteLog("商品的开票金额=" + g.je, req.sktno);
                        fptbl_temp = fptbl_temp + g.je;
                        g.se = MiriLin.Utils.CommonUtils.RoundMoney(g.je * g.taxrate / (1 + g.taxrate));
                        ticketInfo.Taxtotal = ticketInfo.Taxtotal + g.se;
                        MiriLin.Utils.CommonUtils.WriteLog("商品的税额=" + g.se + "，本笔交易总税额：" + (ticketInfo.Taxtotal), req.sktno);
                    }
                }


                /*************************************************************/
                //根据经销店的代码取销方信息
                MiriLin.Utils.CommonUtils.WriteLog("填写开票信息_1 ", req.sktno);
                sbSql.Clear();
                // The seller details come from DZFP_DZB by store number, and only the first row is
                // used. KPRMC becomes the clerk, FDLXDH the phone, FDDZ the address, ZH the
                // account, and FHRMC and SKRMC the checker and payee names copied further down.
                sbSql.Append(" select  KPRMC,FDLXDH,FDDZ,ZH,FHRMC,SKRMC from DZFP_DZB where FDBH = " + req.fdbh);
                MiriLin.Utils.CommonUtils.WriteLog("销方信息： " + sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("填写开票信息_salephone ", DbUtils.GetString(dt.Rows[0]["FDLXDH"]));
                    res.clerk = DbUtils.GetString(dt.Rows[0]["KPRMC"]);
                    res.salephone = DbUtils.GetString(dt.Rows[0]["FDLXDH"]);
                    res.saleaddress = DbUtils.GetString(dt.Rows[0]["FDDZ"]);
                    res.saleaccount = DbUtils.GetString(dt.Rows[0]["ZH"]);
                    res.fhrmc = DbUtils.GetString(dt.Rows[0]["FHRMC"]);
                    res.skrmc = DbUtils.GetString(dt.Rows[0]["SKRMC"]);
                    MiriLin.Utils.CommonUtils.WriteLog("填写开票信息res.fhrmc ", res.fhrmc);
                    MiriLin.Utils.CommonUtils.WriteLog("填写开票信息res.skrmc ", res.skrmc);
                }
                else
                {
                    res.message = "取销方信息失败: ";
                    return Constant.RETCODE_DATA_ERROR;
                }


            }
            catch (Exception ex)
            {
                // The exception path puts the full exception text and the till number into
                // res.message, which the caller may log or return.
                MiriLin.Utils.CommonUtils.WriteLog("取开票信息失败: " + ex.ToString(), req.sktno);
                res.message = "取开票信息失败: " + ex.ToString() + req.sktno;
                return Constant.RETCODE_EXCEPTION;
            }

            //收银机小票号一般做为诺诺发票开票订单号
            res.orderno = req.sktno.PadLeft(6, '0') + req.jlbh.ToString().PadLeft(10, '0');

            MiriLin.Utils.CommonUtils.WriteLog("返回的订单号: " + res.orderno, req.sktno);
            // The amounts are turned into strings through MoneyToDouble. The amount without tax is
            // the invoiceable total minus the summed line taxes, so it carries the same per-line
            // rounding as those taxes.
            res.ordertotal = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.TotalMoney));
            res.taxtotal = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.Taxtotal));
            res.bhtaxtotal = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.TotalMoney - ticketInfo.Taxtotal));
            res.kptype = "1";//一般为1，正票
            res.fpdm = "";//发票代码
            res.fphm = "";//发票号码
            res.tsfs = "";
            res.qdbz = "";
            res.qdxmmc = "";
            res.invoicedate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            res.message = "";
            // The payee and checker are copied from the seller row read above, so they are empty
            // strings only if that row held empty values.
            res.payee = res.skrmc;
            res.checker = res.fhrmc;
            res.deptid = "";
            res.clerkid = "0";//0,这个开票员的编码
            res.cpybz = "0";//0，代表正常票。1，代表清单票。

            res.callbackUrl = "http://203.0.113.10:8016/invoice/scan";
            //销售清单
            res.detail = new List<MiriLin.Data.BillingDetail>();
            MiriLin.Utils.CommonUtils.WriteLog("填写开票信息_3 ", req.sktno);
            // One detail line is produced per item, in query order. Unlike GetTicketInfo, this
            // method does not skip zero-price lines, so the FPJL_SP rows that insertfpjl writes
            // match the item list one to one.
            for (int i = 0; i < ticketInfo.GoodList.Count; i++)
            {
                MiriLin.Data.BillingDetail det = new MiriLin.Data.BillingDetail();
                det.goodsname = ticketInfo.GoodList[i].Name;
                det.hsbz = "1";
                det.num = ticketInfo.GoodList[i].SaleCount.ToString();

                // The unit price is the allocated amount divided by quantity, rounded to 8
                // decimals, then divided by 100 for the string. For example, je 360 with quantity
                // 3 gives 120, written as "1.2".
                double price = Math.Round(ticketInfo.GoodList[i].je / ticketInfo.GoodList[i].SaleCount,8);
                MiriLin.Utils.CommonUtils.WriteLog("JE--:" + ticketInfo.GoodList[i].je + "NUM--:" + ticketInfo.GoodList[i].SaleCount + "price--: " + price, req.sktno + "此商品免税标记是: " + ticketInfo.GoodList[i].Ms_bj.ToString());
                det.price = Convert.ToString(price / 100);
                // MS_BJ 0 produces a taxed line with the product rate and computed tax. MS_BJ 1
                // produces an exempt line with rate "0", the exemption flags and no tax. Any other
                // value leaves those tax fields as the BillingDetail instance holds them.
                if (ticketInfo.GoodList[i].Ms_bj == 0)
                {
                    //增值税普通发票
                    det.taxrate = ticketInfo.GoodList[i].taxrate.ToString();
                    det.lslbs = "";
                    det.yhzcbs = "0";
                    det.zzstsgl = "";
                    // The amount without tax is the line amount minus its rounded tax. For
                    // example, 360 − 41 = 319 before MoneyToDouble.
                    det.taxfreeamt = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.GoodList[i].je- ticketInfo.GoodList[i].se));
                    det.tax= Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.GoodList[i].se));
                }
                else if(ticketInfo.GoodList[i].Ms_bj == 1)
                {
                    //免税
                    det.taxrate = "0";
                    det.lslbs = "1";
                    det.yhzcbs = "1";
                    det.zzstsgl = "免税";
                    det.taxfreeamt = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.GoodList[i].je));
                    det.tax = "0";
                }
                // This method never reads TCKT_INX, so tckt_inx carries whatever value a new Goods
                // starts with. Only GetTicketInfo_Cancel fills it from the database.
                det.tckt_inx = ticketInfo.GoodList[i].SubTicktInx_old;
                det.inx = ticketInfo.GoodList[i].SubGoodsInx_old;
                det.sp_id = ticketInfo.GoodList[i].Id;
                det.spec = ticketInfo.GoodList[i].logoName;
                det.unit = ticketInfo.GoodList[i].Unit;          
                det.spbm = ticketInfo.GoodList[i].BarCode;
                MiriLin.Utils.CommonUtils.WriteLog("A_填写开票信息det.spbm的值 ", det.spbm);
                det.zsbm = "";

                det.fphxz = "0";//0,正常，1，被折扣行，2折扣行，3，被折扣行，且具备税收优惠政策

                // taxamt holds the tax-inclusive line amount, while taxfreeamt and tax hold its
                // two parts.
                det.taxamt = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.GoodList[i].je));
                MiriLin.Utils.CommonUtils.WriteLog("填写开票信息det.spbm的值 ", det.spbm);
                res.detail.Add(det);
            }
            MiriLin.Utils.CommonUtils.WriteLog("填写开票信息_4 ", req.sktno);
            //发票买受人姓名
            res.buyername = "";
            //self_flag 是否自开票标记，1-是
            //否则是0-不是，在bill_merchant_tax_no不为空的情况下该必填项为0
            res.self_flag = "1";
            //买受人纳税人识别号
            res.taxnum = "";
            //买受人手机号
            res.phone = ""; 

            //买受人地址
            res.address = "";
            //买受人银行账号
            res.account = "";
            //买受人邮箱
            res.email = "";
            //买受人电话
            res.telephone = "";

            return Constant.RETCODE_SUCCESS;
        }

        //根据传入的笔数和款台，获取开票数据
        public static string GetTicketInfo(MiriLin.Data.BillJLBH_SKTNO req, ref MiriLin.Data.orderData res)
        {
            // Builds invoice data for a sale. It serves both the encrypted scan flow and KJFP for
            // normal invoices. Compared with GetTicketInfo_Callback, it refuses tickets that
            // already have an FPJL row, allocates on SaleMoney minus Discount, uses
            // POS_ORDER.ORDERNO as the order number, adds buyer name and phone from certificate
            // data for freetax tills, and leaves out zero-price lines.
            StringBuilder sbSql = new StringBuilder();
            MiriLin.PosData.TicketInfo ticketInfo = new MiriLin.PosData.TicketInfo();
            object param = new object();
            bool isToday = false;//判断是否当日交易 true当日交易 false是历史交易

            DataTable dt = new DataTable();
            DataTable dt2 = new DataTable();
            DataTable dt3 = new DataTable();

            // These values are captured inside the try block and used after it to fill orderno,
            // buyername and phone on the result.
            string OrderNo = "";
            string CustName = "";
            string Phone = "";
            try
            {
                // Unlike the callback and cancel variants, this method resolves FDBH from SKT
                // before fetching the till configuration. The configuration is therefore looked up
                // with the till's own store when the SKT row exists.
                sbSql.Clear();
                sbSql.Append("SELECT  FDBH from SKT WHERE SKTNO=" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno));
                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    req.fdbh = DbUtils.GetInt(dt.Rows[0]["FDBH"]);
                    MiriLin.Utils.CommonUtils.WriteLog("取到的FDBH的值是", req.fdbh.ToString());
                }

                //取SKT配置
                SKT sktCfg;
                MsgInfo msgInfo2;
                CommonService.CommonProc.Login.GetSKTInfo(req.sktno, req.fdbh.ToString(), out sktCfg, out msgInfo2);
                if (sktCfg == null)
                {
                    msgInfo2 = ErrorMsg.E2001("没有查到款台配置");
                    MiriLin.Utils.CommonUtils.WriteLog("没有查到款台配置", req.sktno);
                    res.message = "没有查到款台配置";
                    return Constant.RETCODE_DATA_ERROR;
                }

                //判断一下当前发票的状态-如果已经是开票状态，那么提示
                sbSql.Clear();
                // Any FPJL row for this till and sequence blocks a new invoice, whatever its
                // STATUS. insertfpjl and KJFP create that row once an invoice is issued.
                sbSql.Append(@"SELECT STATUS from FPJL WHERE SKTNO=" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno) + "and JLBH=" + req.jlbh);
                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("开票时先查询，该笔交易是否已经开过票,已经开过，不能再开", req.sktno);
                    res.message = "开票时先查询，该笔交易是否已经开过票,已经开过，不能再开";
                    return Constant.RETCODE_DATA_ERROR;
                }



                sbSql.Clear();
                sbSql.Append(@"SELECT 1 from SKTPOS_ORDER WHERE SKTNO=" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno)+ "and JLBH="+req.jlbh);
                MiriLin.Utils.CommonUtils.WriteSqlLog("查当天数据or历史数据：" + sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    isToday = true;
                }
                else
                {
                    isToday = false;
                }

                sbSql.Clear();
                // ORDERNO is read together with the header. It becomes the order number sent to
                // the platform and the key for the certificate lookup under permit_freetax.
                sbSql.Append("SELECT JSSJ,XSJE,ORDERNO from " + (isToday ? "SKTPOS_ORDER" : "POS_ORDER") + " WHERE SKTNO=" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno) + "AND JLBH=" + req.jlbh);
                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    ticketInfo.Jysj = DbUtils.GetString(dt.Rows[0]["JSSJ"]);
                    ticketInfo.TotalMoney = DbUtils.GetMoney(dt.Rows[0]["XSJE"]);
                    OrderNo = DbUtils.GetString(dt.Rows[0]["ORDERNO"]);
                    if (ticketInfo.TotalMoney < 0)
                    {
                        //退货的-不允许查
                        res.message = "是退货交易";
                        return Constant.RETCODE_DATA_ERROR;
                    }
                }
                else
                {
                    MiriLin.Utils.CommonUtils.WriteLog("从XSJL或SKTXSJL中查小票信息失败", req.sktno);
                    return Constant.RETCODE_DATA_ERROR;
                }

                //根据销售记录和销售明细
                sbSql.Clear();
                if (sktCfg.permit_freetax == 1)
                {
                    sbSql.Append(@"select  A.INX, A.SP_ID, A.XSSL, A.LSDJ, A.XSJE - nvl(B.TAXAMOUNT,0) AS XSJE, A.YHJE, A.ZKJE ");
                }
                else
                {
                    sbSql.Append(@"select  A.INX, A.SP_ID, A.XSSL, A.LSDJ, A.XSJE, A.YHJE, A.ZKJE ");
                }
                sbSql.Append(" from " + (isToday ? "SKTORDER_ITEM" : "ORDER_ITEM") + " A ");
                if (sktCfg.permit_freetax == 1)
                {
                    sbSql.Append("," + (isToday ? "SKTPOS_ORDER_FREETAX" : "POS_ORDER_FREETAX") + " B");
                }
                sbSql.Append(" where  A.SKTNO=" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno) + " AND A.JLBH=" + req.jlbh);
                if (sktCfg.permit_freetax == 1)
                {
                    sbSql.Append(" AND B.ORDERNO=A.ORDERNO AND B.GUID=A.GUID ");
                }
                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        MiriLin.PosData.Goods goods = new MiriLin.PosData.Goods();
                        goods.SubGoodsInx_old = DbUtils.GetInt(dt.Rows[i]["INX"]);
                        goods.Id = DbUtils.GetInt(dt.Rows[i]["SP_ID"]);
                        goods.SaleCount = DbUtils.GetDouble(dt.Rows[i]["XSSL"]);
                        goods.Price = DbUtils.GetMoney(dt.Rows[i]["LSDJ"]);
                        goods.SaleMoney = DbUtils.GetMoney(dt.Rows[i]["XSJE"]);
                        goods.Discount = DbUtils.GetMoney(dt.Rows[i]["ZKJE"]);
                        // TotalMoney again gathers the item amounts on top of the header total. It
                        // is overwritten with the invoiceable amount before use.
                        ticketInfo.TotalMoney += goods.SaleMoney;
                        sbSql.Clear();
                        sbSql.Append(" select SPCODE,NAME,SPFL,UNIT,SPGG,XXSL,SSDM,MS_BJ from SPXX S  where S.SP_ID =" + goods.Id);
                        MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                        dt2 = DbHelper.SelectAll(sbSql.ToString(), param);
                        if (dt2 != null && dt2.Rows.Count > 0)
                        {
                            MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A", req.sktno);
                            sbSql.Clear();
                            sbSql.Append(" SELECT A.JLBH,A.SKTNO,C.SP_ID from " + (isToday ? "SKTPOS_ORDER" : "POS_ORDER") + " A, " + (isToday ? "SKTORDER_ITEM" : "ORDER_ITEM") + " C ");
                            sbSql.Append(" WHERE  A.JLBH = C.JLBH AND A.SKTNO = C.SKTNO  AND A.SKTNO_OLD =" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno));
                            sbSql.Append(" AND A.JLBH_OLD=" + req.jlbh + " AND C.SP_ID=" + goods.Id);
                            MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                            dt3 = DbHelper.SelectAll(sbSql.ToString(), param);
                            if (dt3 != null && dt3.Rows.Count > 0)
                            {
                                MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A1", req.sktno);
                                res.message = "商品已选单退货";
                                return Constant.RETCODE_DATA_ERROR;
                            }
                            else
                            {
                                MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A2", req.sktno);
                                goods.Code = DbUtils.GetString(dt2.Rows[0]["SPCODE"]);
                                goods.Name = DbUtils.GetString(dt2.Rows[0]["NAME"]);
                                goods.ClassType = DbUtils.GetString(dt2.Rows[0]["SPFL"]);
                                goods.Unit = DbUtils.GetString(dt2.Rows[0]["UNIT"]);
                                goods.logoName = DbUtils.GetString(dt2.Rows[0]["SPGG"]);
                                goods.taxrate = DbUtils.GetDouble(dt2.Rows[0]["XXSL"]);
                                goods.BarCode = DbUtils.GetString(dt2.Rows[0]["SSDM"]);
                                goods.Ms_bj = DbUtils.GetInt(dt2.Rows[0]["MS_BJ"]);
                                MiriLin.Utils.CommonUtils.WriteLog("goods.BarCode的值", goods.BarCode);
                            }
                        }
                        else
                        {
                            MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A3", req.sktno);
                            res.message = "取商品信息失败";
                            return Constant.RETCODE_DATA_ERROR;
                        }
                        ticketInfo.GoodList.Add(goods);
                    }
                }
                if (ticketInfo.GoodList.Count == 0)
                {
                    res.message = "取商品信息失败";
                    return Constant.RETCODE_DATA_ERROR;
                }

                //根据销售记录和付款方式表
                sbSql.Clear();
                if (sktCfg.permit_freetax == 1)
                {
                    sbSql.Append("select A.SKFS,B.NAME,B.TYPE,A.SKJE - NVL(A.TAXAMOUNT,0) AS SKJE,A.YYJE,B.KPBJ,B.YHQID");
                }
                else
                {
                    sbSql.Append("select A.SKFS,B.NAME,B.TYPE,A.SKJE,A.YYJE,B.KPBJ,B.YHQID");
                }
                sbSql.Append(" from " + (isToday ? "SKTORDER_PAY" : "ORDER_PAY") + " A, SKFS B ,SKT C");
                sbSql.Append(" where A.JLBH=" + req.jlbh + "  and  A.SKFS = B.CODE and A.SKTNO=C.SKTNO and A.SKTNO=" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno ));
                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A4", req.sktno);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        MiriLin.PosData.Payment payment = new MiriLin.PosData.Payment();
                        payment.Id = DbUtils.GetInt(dt.Rows[i]["SKFS"]);
                        payment.Name = DbUtils.GetString(dt.Rows[i]["NAME"]);
                        payment.PaymentType = DbUtils.GetInt(dt.Rows[i]["TYPE"]);
                        payment.realuserMoney = DbUtils.GetMoney(dt.Rows[i]["SKJE"]);
                        payment.MorePayedMoney = DbUtils.GetMoney(dt.Rows[i]["YYJE"]);
                        payment.yYje = DbUtils.GetMoney(dt.Rows[i]["YYJE"]);
                        payment.PayedMoney = payment.realuserMoney + payment.MorePayedMoney;
                        payment.bjfp = DbUtils.GetInt(dt.Rows[i]["KPBJ"]);
                        payment.Yhjid = DbUtils.GetInt(dt.Rows[i]["YHQID"]);
                        MiriLin.Utils.CommonUtils.WriteLog("优惠券id的值是：=", payment.Yhjid.ToString());
                        ticketInfo.PayMents.Add(payment);
                    }
                }
                if (ticketInfo.PayMents.Count == 0)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A5", req.sktno);
                    res.message = "取收款方式信息失败:";
                    return Constant.RETCODE_DATA_ERROR;
                }


                //根据销售记录-取开票信息
                int fphj = 0;
                int fphjbfp = 0;
                foreach (MiriLin.PosData.Payment pay in ticketInfo.PayMents)
                {
                    //如果付款方式可以开具发票
                    if (pay.bjfp == 1)
                    {
                        fphj += pay.PayedMoney;
                    }
                    else
                        //不可开票的付款方式
                        fphjbfp += pay.PayedMoney;

                    MiriLin.Utils.CommonUtils.WriteLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 按收款方式计算，本笔交易可开票金额:" + fphj, req.sktno);
                }
                if (fphj == 0)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A7", req.sktno);
                    MiriLin.Utils.CommonUtils.WriteLog("可开票金额为0，JLBH =" + req.jlbh + ",sktno=" + req.sktno, req.sktno);
                    res.message = "可开票金额为0，JLBH =" + req.jlbh + ",sktno=" + req.sktno;
                    return Constant.RETCODE_DATA_ERROR;
                }
                int spsumje = 0;
                foreach (MiriLin.PosData.Goods good in ticketInfo.GoodList)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A8", req.sktno);
                    // Here the item total is net of discount. For example, SaleMoney 600 with
                    // Discount 50 contributes 550, so the cap and the ratio below work on net
                    // amounts.
                    spsumje += good.SaleMoney - good.Discount;
                    MiriLin.Utils.CommonUtils.WriteLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 按单品计算，本笔交易可开票金额:" + spsumje, req.sktno);
                }
                if (fphj > spsumje)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A9", req.sktno);
                    fphjbfp = fphjbfp + fphj - spsumje;
                    fphj = spsumje;
                }


                MiriLin.Utils.CommonUtils.WriteLog("最终得到;总开票金额 = " + fphj + ",总不开票金额=" + fphjbfp, req.sktno);


                //本笔小票的合计开票金额为fphj,冗余在ticketInfo.TotalMoney中
                int ticketsummny = fphj;
                ticketInfo.TotalMoney = ticketsummny;



                MiriLin.Utils.CommonUtils.WriteLog("开票金额=" + ticketsummny, req.sktno);

                //商品分摊金额
                double fptbl = (double)ticketsummny / spsumje;
                MiriLin.Utils.CommonUtils.WriteLog("开票分摊比率=" + fptbl, req.sktno);
                int fptbl_temp = 0;
                for (int i = 0; i < ticketInfo.GoodList.Count; i++)
                {
                    MiriLin.PosData.Goods g = ticketInfo.GoodList[i];
                    if (i == (ticketInfo.GoodList.Count - 1))
                    {
                        fptbl_temp = ticketsummny - fptbl_temp;
                        g.je = fptbl_temp;
                        //最后一个商品取差额,避免分摊舍入误差
                        MiriLin.Utils.CommonUtils.WriteLog("商品的开票金额=" + g.je, req.sktno);
                        g.se = MiriLin.Utils.CommonUtils.RoundMoney(g.je * g.taxrate / (1 + g.taxrate));
                        ticketInfo.Taxtotal = ticketInfo.Taxtotal + g.se;
                        MiriLin.Utils.CommonUtils.WriteLog("最后一个商品的税额=" + g.se + "，本笔交易总税额：" + (ticketInfo.Taxtotal), req.sktno);
                    }
                    else
                    {
                        // Shares are based on net amounts. For example, items with net 550 and 450
                        // and an invoiceable total of 900 give ratio 0.9, a first share of 495 and
                        // a last share of 405.
                        g.je = MiriLin.Utils.CommonUtils.RoundMoney((g.SaleMoney - g.Discount) * fptbl);
                        MiriLin.Utils.CommonUtils.WriteLog("商品的开票金额=" + g.je, req.sktno);
                        fptbl_temp = fptbl_temp + g.je;
                        g.se = MiriLin.Utils.CommonUtils.RoundMoney(g.je * g.taxrate / (1 + g.taxrate));
                        ticketInfo.Taxtotal = ticketInfo.Taxtotal + g.se;
                        MiriLin.Utils.CommonUtils.WriteLog("商品的税额=" + g.se + "，本笔交易总税额：" + (ticketInfo.Taxtotal), req.sktno);
                    }
                }


                /*************************************************************/
                //根据经销店的代码取销方信息
                MiriLin.Utils.CommonUtils.WriteLog("填写开票信息_1 ", req.sktno);
                sbSql.Clear();
                sbSql.Append(" select  KPRMC,FDLXDH,FDDZ,ZH,FHRMC,SKRMC from DZFP_DZB where FDBH = " + req.fdbh);
                MiriLin.Utils.CommonUtils.WriteLog("销方信息： " + sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("填写开票信息_salephone ", DbUtils.GetString(dt.Rows[0]["FDLXDH"]));
                    res.clerk = DbUtils.GetString(dt.Rows[0]["KPRMC"]);
                    res.salephone = DbUtils.GetString(dt.Rows[0]["FDLXDH"]);
                    res.saleaddress = DbUtils.GetString(dt.Rows[0]["FDDZ"]);
                    res.saleaccount = DbUtils.GetString(dt.Rows[0]["ZH"]);
                    res.fhrmc = DbUtils.GetString(dt.Rows[0]["FHRMC"]);
                    res.skrmc = DbUtils.GetString(dt.Rows[0]["SKRMC"]);
                    MiriLin.Utils.CommonUtils.WriteLog("填写开票信息res.fhrmc ", res.fhrmc);
                    MiriLin.Utils.CommonUtils.WriteLog("填写开票信息res.skrmc ", res.skrmc);
                }
                else
                {
                    res.message = "取销方信息失败: ";
                    return Constant.RETCODE_DATA_ERROR;
                }

                //判断是否免税
                if (sktCfg.permit_freetax == 1)
                {
                    //取乘客的姓名和手机号码
                    sbSql.Clear();
                    sbSql.Append("SELECT LKXM,SJHM from " + (isToday ? "SKTPOS_CERTIFICATEINFO" : "POS_CERTIFICATEINFO") + " WHERE ORDERNO=" + MiriLin.Utils.CommonUtils.StringToSql(OrderNo));
                    MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                    dt = DbHelper.SelectAll(sbSql.ToString(), param);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        CustName = DbUtils.GetString(dt.Rows[0]["LKXM"]);
                        Phone = DbUtils.GetString(dt.Rows[0]["SJHM"]);
                    }
                    else
                    {
                        MiriLin.Utils.CommonUtils.WriteLog("从交易中查乘客信息失败", req.sktno);
                        return Constant.RETCODE_DATA_ERROR;
                    }
                }


            }
            catch (Exception ex)
            {
                MiriLin.Utils.CommonUtils.WriteLog("取开票信息失败: " + ex.ToString(), req.sktno);
                res.message = "取开票信息失败: " + ex.ToString() + req.sktno;
                return Constant.RETCODE_EXCEPTION;
            }

            //传给诺诺的订单号orderno=(POS_ORDER）ORDERNO
            res.orderno = OrderNo;

            MiriLin.Utils.CommonUtils.WriteLog("返回的订单号: " + res.orderno, req.sktno);
            res.ordertotal = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.TotalMoney));
            res.taxtotal = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.Taxtotal));
            res.bhtaxtotal = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.TotalMoney - ticketInfo.Taxtotal));
            res.kptype = "1";//一般为1，正票
            res.fpdm = "";//发票代码
            res.fphm = "";//发票号码
            res.tsfs = "";
            res.qdbz = "";
            res.qdxmmc = "";
            res.invoicedate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            res.message = "";
            res.payee = res.skrmc;
            res.checker = res.fhrmc;
            res.deptid = "";
            res.clerkid = "0";//0,这个开票员的编码
            res.cpybz = "0";//0，代表正常票。1，代表清单票。

            res.callbackUrl = "http://203.0.113.10:8016/invoice/scan";
            //销售清单
            res.detail = new List<MiriLin.Data.BillingDetail>();
            MiriLin.Utils.CommonUtils.WriteLog("填写开票信息_3 ", req.sktno);
            for (int i = 0; i < ticketInfo.GoodList.Count; i++)
            {
                MiriLin.Data.BillingDetail det = new MiriLin.Data.BillingDetail();
                det.goodsname = ticketInfo.GoodList[i].Name;
                det.hsbz = "1";
                det.num = ticketInfo.GoodList[i].SaleCount.ToString();

                // A zero unit price means a zero allocated amount, and that line is left out of
                // res.detail. The header totals are not affected, because the line added nothing
                // to them. KJFP, which stores res.detail in FPJL_SP, therefore writes no row for
                // such an item.
                double price = Math.Round(ticketInfo.GoodList[i].je / ticketInfo.GoodList[i].SaleCount,8);

                if (price == 0)
                {
                    continue;
                }
                MiriLin.Utils.CommonUtils.WriteLog("JE--:" + ticketInfo.GoodList[i].je + "NUM--:" + ticketInfo.GoodList[i].SaleCount + "price--: " + price, req.sktno + "此商品免税标记是: " + ticketInfo.GoodList[i].Ms_bj.ToString());
                det.price = Convert.ToString(price / 100);
                if (ticketInfo.GoodList[i].Ms_bj == 0)
                {
                    //增值税普通发票
                    det.taxrate = ticketInfo.GoodList[i].taxrate.ToString();
                    det.lslbs = "";
                    det.yhzcbs = "0";
                    det.zzstsgl = "";
                    det.taxfreeamt = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.GoodList[i].je - ticketInfo.GoodList[i].se));
                    det.tax = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.GoodList[i].se));
                }
                else if (ticketInfo.GoodList[i].Ms_bj == 1)
                {
                    //免税
                    det.taxrate = "0";
                    det.lslbs = "1";
                    det.yhzcbs = "1";
                    det.zzstsgl = "免税";
                    det.taxfreeamt = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.GoodList[i].je));
                    det.tax = "0";
                }
                det.tckt_inx = ticketInfo.GoodList[i].SubTicktInx_old;
                det.inx = ticketInfo.GoodList[i].SubGoodsInx_old;
                det.sp_id = ticketInfo.GoodList[i].Id;
                det.spec = ticketInfo.GoodList[i].logoName;
                det.unit = ticketInfo.GoodList[i].Unit;
                det.spbm = ticketInfo.GoodList[i].BarCode;
                MiriLin.Utils.CommonUtils.WriteLog("A_填写开票信息det.spbm的值 ", det.spbm);
                det.zsbm = "";

                det.fphxz = "0";//0,正常，1，被折扣行，2折扣行，3，被折扣行，且具备税收优惠政策

                det.taxamt = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.GoodList[i].je));
                MiriLin.Utils.CommonUtils.WriteLog("填写开票信息det.spbm的值 ", det.spbm);
                res.detail.Add(det);
            }
            MiriLin.Utils.CommonUtils.WriteLog("填写开票信息_4 ", req.sktno);
            //发票买受人姓名
            res.buyername = CustName;
            //self_flag 是否自开票标记，1-是
            //否则是0-不是，在bill_merchant_tax_no不为空的情况下该必填项为0
            res.self_flag = "1";
            //买受人纳税人识别号
            res.taxnum = "";
            //传给诺诺的手机号码
            res.phone = Phone;

            //买受人地址
            res.address = "";
            //买受人银行账号
            res.account = "";
            //买受人邮箱
            res.email = "";
            //买受人电话
            res.telephone = "";

            return Constant.RETCODE_SUCCESS;
        }

        /// <summary>
        /// 根据传入的笔数和款台，获取冲红数据
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public static string GetTicketInfo_Cancel(MiriLin.Data.BillJLBH_SKTNO req, ref MiriLin.Data.orderData res)
        {
            // Builds red-invoice data for a return ticket. Lines and payments come from the return
            // ticket itself (req.sktno and req.jlbh), read only from the history tables POS_ORDER,
            // ORDER_ITEM and ORDER_PAY. The buyer and the invoice code and number come from the
            // FPJL row of the original sale (sktno_old and jlbh_old).
            StringBuilder sbSql = new StringBuilder();
            MiriLin.PosData.TicketInfo ticketInfo = new MiriLin.PosData.TicketInfo();
            object param = new object();
            DataTable dt = new DataTable();
            DataTable dt2 = new DataTable();
            DataTable dt3 = new DataTable();
            string CUSTNAME = "";
            string PHONE = "";
            string FPDM = "";
            string FPHM = "";
            //取SKT配置
            SKT sktCfg;
            MsgInfo msgInfo2;
            // As in the callback variant, the configuration uses the fdbh the caller supplied.
            // CancelFP supplies none, while KJFP passes its storeId.
            CommonService.CommonProc.Login.GetSKTInfo(req.sktno, req.fdbh.ToString(), out sktCfg, out msgInfo2);
            if (sktCfg == null)
            {
                msgInfo2 = ErrorMsg.E2001("没有查到款台配置");
                MiriLin.Utils.CommonUtils.WriteLog("没有查到款台配置", req.sktno);
                res.message = "没有查到款台配置";
                return Constant.RETCODE_DATA_ERROR;
            }
            try
            {
                sbSql.Clear();
                sbSql.Append("SELECT  FDBH from SKT WHERE SKTNO=" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno));
                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    req.fdbh = DbUtils.GetInt(dt.Rows[0]["FDBH"]);
                    MiriLin.Utils.CommonUtils.WriteLog("取到的FDBH的值是", req.fdbh.ToString());
                }

                //判断冲红的时候，原交易是否已经开过发票了
                sbSql.Clear();
                // An FPJL row for the original sale is required; without one there is nothing to
                // reverse. Its FPDM and FPHM later identify the invoice being reversed, and its
                // buyer name and phone are carried onto the red invoice.
                sbSql.Append(@"SELECT BUYERNAME,PHONE,FPDM,FPHM,STATUS from FPJL WHERE SKTNO=" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno_old) + "and JLBH=" + req.jlbh_old);
                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    CUSTNAME = DbUtils.GetString(dt.Rows[0]["BUYERNAME"]);
                    PHONE = DbUtils.GetString(dt.Rows[0]["PHONE"]);
                    FPDM = DbUtils.GetString(dt.Rows[0]["FPDM"]);
                    FPHM = DbUtils.GetString(dt.Rows[0]["FPHM"]);
                }
                else
                {
                    MiriLin.Utils.CommonUtils.WriteLog("开票时先查询，该笔交易是否已经开过票,没开过不需要冲红", req.sktno_old);
                    res.message = "开票时先查询，该笔交易是否已经开过票,没开过不需要冲红";
                    return Constant.RETCODE_DATA_ERROR;
                }

                sbSql.Clear();
                // A positive XSJE means a sale, and sales are refused. Zero and negative totals
                // pass. Only the history table is consulted.
                sbSql.Append(@"SELECT JSSJ,XSJE from POS_ORDER WHERE SKTNO=" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno) + "AND JLBH=" + req.jlbh);
                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    ticketInfo.Jysj = DbUtils.GetString(dt.Rows[0]["JSSJ"]);
                    ticketInfo.TotalMoney = DbUtils.GetMoney(dt.Rows[0]["XSJE"]);
                    if (ticketInfo.TotalMoney > 0)
                    {
                        //销售的-不允许冲红
                        res.message = "是销售交易";
                        return Constant.RETCODE_DATA_ERROR;
                    }
                }
                else
                {
                    MiriLin.Utils.CommonUtils.WriteLog("从销售记录中查小票信息失败", req.sktno);
                    return Constant.RETCODE_DATA_ERROR;
                }

                //根据销售记录和销售明细
                sbSql.Clear();
                if (sktCfg.permit_freetax == 1)
                {
                    // TCKT_INX is read only in this variant. It fills SubTicktInx_old, which
                    // reaches det.tckt_inx and then the TCKT_INX column of FPJL_CH_SP.
                    sbSql.Append(@"select  A.TCKT_INX,A.INX, A.SP_ID, A.XSSL, A.LSDJ, A.XSJE - nvl(B.TAXAMOUNT,0) AS XSJE, A.YHJE, A.ZKJE ");
                }
                else
                {
                    sbSql.Append(@"select  A.TCKT_INX,A.INX, A.SP_ID, A.XSSL, A.LSDJ, A.XSJE, A.YHJE, A.ZKJE ");
                }
                sbSql.Append(" from ORDER_ITEM A ");
                if (sktCfg.permit_freetax == 1)
                {
                    sbSql.Append(",POS_ORDER_FREETAX B");
                }
                sbSql.Append(" where  A.SKTNO=" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno) + " AND A.JLBH=" + req.jlbh);
                if (sktCfg.permit_freetax == 1)
                {
                    sbSql.Append(" AND B.ORDERNO=A.ORDERNO AND B.GUID=A.GUID ");
                }
                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        MiriLin.PosData.Goods goods = new MiriLin.PosData.Goods();
                        goods.SubTicktInx_old = DbUtils.GetInt(dt.Rows[i]["TCKT_INX"]);
                        goods.SubGoodsInx_old = DbUtils.GetInt(dt.Rows[i]["INX"]);
                        goods.Id = DbUtils.GetInt(dt.Rows[i]["SP_ID"]);
                        goods.SaleCount = DbUtils.GetDouble(dt.Rows[i]["XSSL"]);
                        goods.Price = DbUtils.GetMoney(dt.Rows[i]["LSDJ"]);
                        goods.SaleMoney = DbUtils.GetMoney(dt.Rows[i]["XSJE"]);
                        goods.Discount = DbUtils.GetMoney(dt.Rows[i]["ZKJE"]);
                        sbSql.Clear();
                        sbSql.Append(" select SPCODE,NAME,SPFL,UNIT,SPGG,XXSL,SSDM,MS_BJ from SPXX S  where S.SP_ID =" + goods.Id);
                        MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                        dt2 = DbHelper.SelectAll(sbSql.ToString(), param);
                        if (dt2 != null && dt2.Rows.Count > 0)
                        {
                            MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A", req.sktno);
                            sbSql.Clear();
                            // This looks for any order that names the return ticket itself as its
                            // original and contains the same product. Finding one rejects the
                            // whole request.
                            sbSql.Append(" SELECT A.JLBH,A.SKTNO,C.SP_ID from POS_ORDER A, ORDER_ITEM C ");
                            sbSql.Append(" WHERE  A.JLBH = C.JLBH AND A.SKTNO = C.SKTNO  AND A.SKTNO_OLD =" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno));
                            sbSql.Append(" AND A.JLBH_OLD=" + req.jlbh + " AND C.SP_ID=" + goods.Id);
                            MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                            dt3 = DbHelper.SelectAll(sbSql.ToString(), param);
                            if (dt3 != null && dt3.Rows.Count > 0)
                            {
                                MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A1", req.sktno);
                                res.message = "商品已选单退货";
                                return Constant.RETCODE_DATA_ERROR;
                            }
                            else
                            {
                                MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A2", req.sktno);
                                goods.Code = DbUtils.GetString(dt2.Rows[0]["SPCODE"]);
                                goods.Name = DbUtils.GetString(dt2.Rows[0]["NAME"]);
                                goods.ClassType = DbUtils.GetString(dt2.Rows[0]["SPFL"]);
                                goods.Unit = DbUtils.GetString(dt2.Rows[0]["UNIT"]);
                                goods.logoName = DbUtils.GetString(dt2.Rows[0]["SPGG"]);
                                goods.taxrate = DbUtils.GetDouble(dt2.Rows[0]["XXSL"]);
                                goods.BarCode = DbUtils.GetString(dt2.Rows[0]["SSDM"]);
                                goods.Ms_bj = DbUtils.GetInt(dt2.Rows[0]["MS_BJ"]);
                                MiriLin.Utils.CommonUtils.WriteLog("goods.BarCode的值", goods.BarCode);
                            }
                        }
                        else
                        {
                            MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A3", req.sktno);
                            res.message = "取商品信息失败";
                            return Constant.RETCODE_DATA_ERROR;
                        }
                        ticketInfo.GoodList.Add(goods);
                    }
                }
                if (ticketInfo.GoodList.Count == 0)
                {
                    res.message = "取商品信息失败";
                    return Constant.RETCODE_DATA_ERROR;
                }

                //根据销售记录和付款方式表
                sbSql.Clear();
                if (sktCfg.permit_freetax == 1)
                {
                    sbSql.Append("select A.SKFS,B.NAME,B.TYPE,A.SKJE - NVL(A.TAXAMOUNT,0) AS SKJE,A.YYJE,B.KPBJ,B.YHQID");
                }
                else
                {
                    sbSql.Append("select A.SKFS,B.NAME,B.TYPE,A.SKJE,A.YYJE,B.KPBJ,B.YHQID");
                }
                sbSql.Append(" from ORDER_PAY A, SKFS B ,SKT C");
                sbSql.Append(" where A.JLBH=" + req.jlbh + "  and  A.SKFS = B.CODE and A.SKTNO=C.SKTNO and A.SKTNO=" + MiriLin.Utils.CommonUtils.StringToSql(req.sktno ));
                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A4", req.sktno);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        MiriLin.PosData.Payment payment = new MiriLin.PosData.Payment();
                        payment.Id = DbUtils.GetInt(dt.Rows[i]["SKFS"]);
                        payment.Name = DbUtils.GetString(dt.Rows[i]["NAME"]);
                        payment.PaymentType = DbUtils.GetInt(dt.Rows[i]["TYPE"]);
                        payment.realuserMoney = DbUtils.GetMoney(dt.Rows[i]["SKJE"]);
                        payment.MorePayedMoney = DbUtils.GetMoney(dt.Rows[i]["YYJE"]);
                        payment.yYje = DbUtils.GetMoney(dt.Rows[i]["YYJE"]);
                        payment.PayedMoney = payment.realuserMoney + payment.MorePayedMoney;
                        payment.bjfp = DbUtils.GetInt(dt.Rows[i]["KPBJ"]);
                        payment.Yhjid = DbUtils.GetInt(dt.Rows[i]["YHQID"]);
                        MiriLin.Utils.CommonUtils.WriteLog("优惠券id的值是：=", payment.Yhjid.ToString());
                        ticketInfo.PayMents.Add(payment);
                    }
                }
                if (ticketInfo.PayMents.Count == 0)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A5", req.sktno);
                    res.message = "取收款方式信息失败:";
                    return Constant.RETCODE_DATA_ERROR;
                }


                //根据销售记录-取开票信息
                int fphj = 0;
                int fphjbfp = 0;
                foreach (MiriLin.PosData.Payment pay in ticketInfo.PayMents)
                {
                    //如果付款方式可以开具发票
                    if (pay.bjfp == 1)
                    {
                        fphj += pay.PayedMoney;
                    }
                    else
                        //不可开票的付款方式
                        fphjbfp += pay.PayedMoney;

                    MiriLin.Utils.CommonUtils.WriteLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 按收款方式计算，本笔交易可开票金额:" + fphj, req.sktno);
                }
                if (fphj == 0)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A7", req.sktno);
                    MiriLin.Utils.CommonUtils.WriteLog("可开票金额为0，JLBH =" + req.jlbh + ",sktno=" + req.sktno, req.sktno);
                    res.message = "可开票金额为0，JLBH =" + req.jlbh + ",sktno=" + req.sktno;
                    return Constant.RETCODE_DATA_ERROR;
                }
                int spsumje = 0;
                foreach (MiriLin.PosData.Goods good in ticketInfo.GoodList)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A8", req.sktno);
                    spsumje += good.SaleMoney - good.Discount;
                    MiriLin.Utils.CommonUtils.WriteLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 按单品计算，本笔交易可开票金额:" + spsumje, req.sktno);
                }
                // When the return amounts are negative the cap acts in the other direction. For
                // example, fphj −900 against spsumje −1000 makes the comparison true, so fphj
                // becomes −1000 and fphjbfp rises by 100.
                if (fphj > spsumje)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("开始加日志—A9", req.sktno);
                    fphjbfp = fphjbfp + fphj - spsumje;
                    fphj = spsumje;
                }

                MiriLin.Utils.CommonUtils.WriteLog("最终得到;总开票金额 = " + fphj + ",总不开票金额=" + fphjbfp, req.sktno);


                //本笔小票的合计开票金额为fphj,冗余在ticketInfo.TotalMoney中
                int ticketsummny = fphj;
                ticketInfo.TotalMoney = ticketsummny;



                MiriLin.Utils.CommonUtils.WriteLog("开票金额=" + ticketsummny, req.sktno);

                //商品分摊金额
                double fptbl = (double)ticketsummny / spsumje;
                MiriLin.Utils.CommonUtils.WriteLog("开票分摊比率=" + fptbl, req.sktno);
                int fptbl_temp = 0;
                for (int i = 0; i < ticketInfo.GoodList.Count; i++)
                {
                    MiriLin.PosData.Goods g = ticketInfo.GoodList[i];
                    if (i == (ticketInfo.GoodList.Count - 1))
                    {
                        fptbl_temp = ticketsummny - fptbl_temp;
                        g.je = fptbl_temp;
                        //最后一个商品取差额,避免分摊舍入误差
                        MiriLin.Utils.CommonUtils.WriteLog("商品的开票金额=" + g.je, req.sktno);
                        g.se = MiriLin.Utils.CommonUtils.RoundMoney(g.je * g.taxrate / (1 + g.taxrate));
                        ticketInfo.Taxtotal = ticketInfo.Taxtotal + g.se;
                        MiriLin.Utils.CommonUtils.WriteLog("最后一个商品的税额=" + g.se + "，本笔交易总税额：" + (ticketInfo.Taxtotal), req.sktno);
                    }
                    else
                    {
                        g.je = MiriLin.Utils.CommonUtils.RoundMoney((g.SaleMoney - g.Discount) * fptbl);
                        MiriLin.Utils.CommonUtils.WriteLog("商品的开票金额=" + g.je, req.sktno);
                        fptbl_temp = fptbl_temp + g.je;
                        g.se = MiriLin.Utils.CommonUtils.RoundMoney(g.je * g.taxrate / (1 + g.taxrate));
                        ticketInfo.Taxtotal = ticketInfo.Taxtotal + g.se;
                        MiriLin.Utils.CommonUtils.WriteLog("商品的税额=" + g.se + "，本笔交易总税额：" + (ticketInfo.Taxtotal), req.sktno);
                    }
                }


                /*************************************************************/
                //根据经销店的代码取销方信息
                MiriLin.Utils.CommonUtils.WriteLog("填写开票信息_1 ", req.sktno);
                sbSql.Clear();
                sbSql.Append(" select  KPRMC,FDLXDH,FDDZ,ZH,FHRMC,SKRMC from DZFP_DZB where FDBH = " + req.fdbh);
                MiriLin.Utils.CommonUtils.WriteLog("销方信息： " + sbSql.ToString(), req.sktno);
                dt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dt != null && dt.Rows.Count > 0)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("填写开票信息_salephone ", DbUtils.GetString(dt.Rows[0]["FDLXDH"]));
                    res.clerk = DbUtils.GetString(dt.Rows[0]["KPRMC"]);
                    res.salephone = DbUtils.GetString(dt.Rows[0]["FDLXDH"]);
                    res.saleaddress = DbUtils.GetString(dt.Rows[0]["FDDZ"]);
                    res.saleaccount = DbUtils.GetString(dt.Rows[0]["ZH"]);
                    res.fhrmc = DbUtils.GetString(dt.Rows[0]["FHRMC"]);
                    res.skrmc = DbUtils.GetString(dt.Rows[0]["SKRMC"]);
                    MiriLin.Utils.CommonUtils.WriteLog("填写开票信息res.fhrmc ", res.fhrmc);
                    MiriLin.Utils.CommonUtils.WriteLog("填写开票信息res.skrmc ", res.skrmc);
                }
                else
                {
                    res.message = "取销方信息失败: ";
                    return Constant.RETCODE_DATA_ERROR;
                }


            }
            catch (Exception ex)
            {
                MiriLin.Utils.CommonUtils.WriteLog("取开票信息失败: " + ex.ToString(), req.sktno);
                res.message = "取开票信息失败: " + ex.ToString() + req.sktno;
                return Constant.RETCODE_EXCEPTION;
            }

            //收银机小票号一般做为诺诺发票开票订单号
            res.orderno = req.sktno.PadLeft(6, '0') + req.jlbh.ToString().PadLeft(10, '0');

            MiriLin.Utils.CommonUtils.WriteLog("返回的订单号: " + res.orderno, req.sktno);
            res.ordertotal = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.TotalMoney));
            res.taxtotal = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.Taxtotal));
            res.bhtaxtotal = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.TotalMoney - ticketInfo.Taxtotal));
            // The invoice type is written as "1" here. CancelFP overwrites it with "2" on its own
            // request before sending.
            res.kptype = "1";
            //开票时查的对应FPJL中的
            res.fpdm = FPDM;
            res.fphm = FPHM;
            res.tsfs = "";
            res.qdbz = "";
            res.qdxmmc = "";
            res.invoicedate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            res.message = "";
            // Unlike the other builders, this one leaves payee and checker empty instead of
            // copying the seller row's names.
            res.payee = "";
            res.checker = "";
            res.deptid = "";
            res.clerkid = "0";//0,这个开票员的编码
            res.cpybz = "0";//0，代表正常票。1，代表清单票。
            res.callbackUrl = "http://203.0.113.10:8016/invoice/scan";
            //销售清单
            res.detail = new List<MiriLin.Data.BillingDetail>();
            MiriLin.Utils.CommonUtils.WriteLog("填写开票信息_3 ", req.sktno);
            for (int i = 0; i < ticketInfo.GoodList.Count; i++)
            {
                MiriLin.Data.BillingDetail det = new MiriLin.Data.BillingDetail();
                det.goodsname = ticketInfo.GoodList[i].Name;
                det.hsbz = "1";
                det.num = ticketInfo.GoodList[i].SaleCount.ToString();

                double price = Math.Round(ticketInfo.GoodList[i].je / ticketInfo.GoodList[i].SaleCount,8);
                MiriLin.Utils.CommonUtils.WriteLog("JE--:" + ticketInfo.GoodList[i].je + "NUM--:" + ticketInfo.GoodList[i].SaleCount + "price--: " + price, req.sktno + "此商品免税标记是: " + ticketInfo.GoodList[i].Ms_bj.ToString());
                det.price = Convert.ToString(price / 100);
                if (ticketInfo.GoodList[i].Ms_bj == 0)
                {
                    //增值税普通发票
                    det.taxrate = ticketInfo.GoodList[i].taxrate.ToString();
                    det.lslbs = "";
                    det.yhzcbs = "0";
                    det.zzstsgl = "";
                    det.taxfreeamt = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.GoodList[i].je - ticketInfo.GoodList[i].se));
                    det.tax = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.GoodList[i].se));
                }
                else if (ticketInfo.GoodList[i].Ms_bj == 1)
                {
                    //免税
                    det.taxrate = "0";
                    det.lslbs = "1";
                    det.yhzcbs = "1";
                    det.zzstsgl = "免税";
                    det.taxfreeamt = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.GoodList[i].je));
                    det.tax = "0";
                }
                det.tckt_inx = ticketInfo.GoodList[i].SubTicktInx_old;
                det.inx = ticketInfo.GoodList[i].SubGoodsInx_old;
                det.sp_id = ticketInfo.GoodList[i].Id;
                det.spec = ticketInfo.GoodList[i].logoName;
                det.unit = ticketInfo.GoodList[i].Unit;
                det.spbm = ticketInfo.GoodList[i].BarCode;
                MiriLin.Utils.CommonUtils.WriteLog("A_填写开票信息det.spbm的值 ", det.spbm);
                det.zsbm = "";

                det.fphxz = "0";//0,正常，1，被折扣行，2折扣行，3，被折扣行，且具备税收优惠政策

                det.taxamt = Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ticketInfo.GoodList[i].je));
                MiriLin.Utils.CommonUtils.WriteLog("填写开票信息det.spbm的值 ", det.spbm);
                res.detail.Add(det);
            }
            MiriLin.Utils.CommonUtils.WriteLog("填写开票信息_4 ", req.sktno);
            //发票买受人姓名
            res.buyername = CUSTNAME;
            //self_flag 是否自开票标记，1-是
            //否则是0-不是，在bill_merchant_tax_no不为空的情况下该必填项为0
            res.self_flag = "1";
            //买受人纳税人识别号
            res.taxnum = "";
            //原发票的手机号
            res.phone = PHONE;

            //买受人地址
            res.address = "";
            //买受人银行账号
            res.account = "";
            //买受人邮箱
            res.email = "";
            //买受人电话
            res.telephone = "";

            return Constant.RETCODE_SUCCESS;
        }

        /// <summary>
        /// 发票平台同步结果通知返回
        /// </summary>
        /// <param name="_req"></param>
        /// <param name="content"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public static string callback(MiriLin.Data.BillJLBH_SKTNO _req, string content, ref MiriLin.Data.invoiceRes res)
        {
            
            // The outer try protects the whole callback. The inner try gives deserialization
            // failures their own log entry and the same "9999" answer.
            try
            {
                MiriLin.Utils.CommonUtils.WriteLog(" callback进入proc", _req.sktno);
                callbackContent req = new callbackContent();
                // The response is replaced before any work starts, so every exit below returns a
                // fresh object through ref.
                res = new MiriLin.Data.invoiceRes();

                //将传来的数据反序列化
                try
                {
                    MiriLin.Utils.CommonUtils.WriteLog(" content值是", content);
                    // content is parsed with PbUtil into callbackContent, whose c_orderno and
                    // amount fields drive insertfpjl.
                    req = MiriLin.Utils.PbUtil.Deserialize<callbackContent>(content);
                    MiriLin.Utils.CommonUtils.WriteBeginLog("callback", MiriLin.Utils.PbUtil.Serialize(req), "");
                }
                catch (Exception ex)
                {
                    MiriLin.Utils.CommonUtils.WriteLog("callback", "反序列化出错了：" + ex.ToString());
                    res.message = "异常信息";
                    res.status = "9999";
                    return Constant.RETCODE_EXCEPTION;
                }
                //先将信息入库
                string result = insertfpjl(_req, req, ref res);

                // The result code becomes the response status. The method itself returns
                // RETCODE_SUCCESS even when recording failed, so callers must read res.status.
                if (result.Equals(Constant.RETCODE_SUCCESS))
                {
                    res.status = "0000";
                    res.message = "同步成功";
                }
                else
                {
                    res.message = "异常信息";
                    res.status = "9999";
                }
               
            }
            catch (Exception)
            {
                res.message = "异常信息";
                res.status = "9999";
                return Constant.RETCODE_EXCEPTION;
            }
            return Constant.RETCODE_SUCCESS;
        }

        /// <summary>
        /// 发票平台回调结果入库-FPJL和FPJL_SP
        /// </summary>
        /// <param name="_req"></param>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public static string insertfpjl(MiriLin.Data.BillJLBH_SKTNO _req, callbackContent req, ref MiriLin.Data.invoiceRes res)
        {
            // Records an issued invoice. It first rebuilds the line data from _req, then resolves
            // c_orderno to a till and sequence. Inside one transaction it inserts the FPJL header
            // and one FPJL_SP row per detail line. Any failure rolls back and returns
            // RETCODE_DATA_ERROR.
            MiriLin.Utils.CommonUtils.WriteLog(" callback进入insertfpjl", req.c_orderno);
            MiriLin.Data.orderData orderData = new MiriLin.Data.orderData();
            orderData.detail = new List<BillingDetail>();
            // The lines are rebuilt before the transaction starts, so a data failure here returns
            // without any database writes.
            string result = GetTicketInfo_Callback(_req, ref orderData);
            if (!result.Equals(Constant.RETCODE_SUCCESS))
            {
                return Constant.RETCODE_DATA_ERROR;
            }
            IDataProvider provider = DbHelper.PosProvider();
            object param = new object();
            StringBuilder sbSql = new StringBuilder();
            try
            {
                DbHelper.BeginTransaction(provider);
                MiriLin.Utils.CommonUtils.WriteLog(" callback 数据库proc 12345", req.c_orderno);
                string sktno;
                string jlbh;
                string sktno_old;
                string jlbh_old;
                MsgInfo msgInfo;
                // The header is keyed by the till and sequence of the order number inside the
                // callback content, while the lines came from _req. The two agree only when both
                // order numbers resolve to the same ticket.
                bool flag = GetOrderInfo(0, req.c_orderno, out sktno, out jlbh, out sktno_old, out jlbh_old, out msgInfo);
                if (!flag)
                {
                    DbHelper.RollBackTransaction(provider);
                    return Constant.RETCODE_DATA_ERROR;
                }
                MiriLin.Utils.CommonUtils.WriteLog("callback—sktno的值", sktno);
                int jlbhValue = int.Parse(jlbh);
                int ret = 0;
                //插入FPJL
                sbSql.Length = 0;
                // The invoice date is converted from the callback's c_kprq text through
                // ConvertStringToDateTime. A value it cannot convert throws into the catch below
                // and rolls back.
                DateTime kprq = MiriLin.Utils.CommonUtils.ConvertStringToDateTime(req.c_kprq.ToString());
                sbSql.Append(@"insert into FPJL(SKTNO,JLBH,STATUS,KPRQ,FPDM,FPHM,BHSJE,HSJE,PHONE,BUYERNAME,FPQQLSH,ORDERNO) ");
                sbSql.Append(@" values(:SKTNO,:JLBH,:STATUS,:KPRQ,:FPDM,:FPHM,:BHSJE,:HSJE,:PHONE,:BUYERNAME,:FPQQLSH,:ORDERNO)");
                // STATUS 0 marks an issued invoice. HSJE is formed from the callback's c_bhsje and
                // c_hjse fields, and the order number is c_orderno.
                param = new { SKTNO = sktno, JLBH = jlbh, STATUS = 0, KPRQ = kprq, FPDM = req.c_fpdm, FPHM = req.c_fphm, BHSJE = req.c_bhsje, HSJE = req.c_bhsje + req.c_hjse, PHONE = req.phone, BUYERNAME = req.buyername, FPQQLSH = req.c_fpqqlsh, ORDERNO = req.c_orderno };
                MiriLin.Utils.CommonUtils.WriteLog("req.phone值是：=" + req.phone + "req.buyername值是：=" + req.buyername, sktno);
                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), sktno);
                ret = DbHelper.InsertOrUpdateSqlWithTran(sbSql.ToString(), param);
                // The header insert must report exactly one affected row, otherwise the
                // transaction is rolled back.
                if (ret != 1)
                {
                    LogHelper.Error("FPJL保存失败！sktno=" + sktno + " JLBH=" + jlbh, null);
                    DbHelper.RollBackTransaction(provider);
                    return Constant.RETCODE_DATA_ERROR;
                }
                MiriLin.Utils.CommonUtils.WriteLog("插入fpjl", sktno);
                //将销售清单-商品信息表保存
                foreach (BillingDetail det in orderData.detail)
                {
                    sbSql.Clear();
                    sbSql.Append(@"insert into FPJL_SP (SKTNO,JLBH,RQ,TCKT_INX,INX,SP_ID,XSSL,HSJE,BHSJE,SE,SL) ");
                    sbSql.Append(@"values(:SKTNO,:JLBH,:RQ,:TCKT_INX,:INX,:SP_ID,:XSSL,:HSJE,:BHSJE,:SE,:SL)");
                    // Each detail line writes its stored strings and indexes. The affected-row
                    // count of these inserts is not checked, so only an exception stops the loop.
                    param = new { SKTNO = sktno, JLBH = jlbh, RQ = DateTime.Now, TCKT_INX = det.tckt_inx, INX = det.inx, SP_ID = det.sp_id, XSSL = det.num, HSJE = det.taxamt, BHSJE = det.taxfreeamt, SE = det.tax, SL = det.taxrate };
                    MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), sktno);
                    ret = DbHelper.InsertOrUpdateSql(provider, sbSql.ToString(), param);
                    MiriLin.Utils.CommonUtils.WriteLog("插入FPJL_CH", sktno);
                }
                MiriLin.Utils.CommonUtils.WriteLog("插入FPJL_CH_SP_1", sktno);
                DbHelper.CommitTransaction(provider);
            }
            catch (Exception)
            {
                // Any exception after BeginTransaction undoes both the header and the lines, so a
                // partial invoice record is not kept.
                DbHelper.RollBackTransaction(provider);
                return Constant.RETCODE_DATA_ERROR;
            }
            return Constant.RETCODE_SUCCESS;
        }

        //***************************************************************************************************
        //离线专用
        public class OfflineProc
        {

            /// <summary>
            /// 离线时返回固定的开票数据
            /// </summary>
            /// <param name="_req"></param>
            /// <param name="res"></param>
            /// <returns></returns>
            public static string queryInfoByOrderId(MiriLin.Data.BillJLBH_SKTNO _req, ref MiriLin.Data.invoiceRes res)
            {
                // Returns a fixed sample invoice, encrypted like the online result, so the scan
                // flow can be exercised without a database. _req is ignored. res is written in
                // place rather than replaced, which relies on General passing a non-null instance.
                MiriLin.Data.orderData orderData = new MiriLin.Data.orderData();
                orderData.detail = new List<BillingDetail>();
                try
                {
                    orderData.orderno = "No.120161v9";
                    orderData.invoicedate = "2016-06-15 01:51:41";
                    orderData.ordertotal = "39.99";
                    orderData.kptype = "1";
                    orderData.taxtotal = "5.81";
                    orderData.bhtaxtotal = "34.18";
                    orderData.fpdm = "";
                    orderData.fphm = "";
                    orderData.message = "10 月发票开具";
                    orderData.address = "";
                    orderData.phone = "13800000000";
                    orderData.taxnum = "110101EXAMPLE01";
                    orderData.buyername = "个人";
                    orderData.account = "";
                    orderData.qdbz = "1";
                    orderData.qdxmmc = "1111";
                    //销售清单

                    BillingDetail det = new BillingDetail();
                    det.goodsname = "1";
                    det.spec = "1";
                    det.unit = "1";
                    det.hsbz = "1";
                    det.num = "1";
                    det.price = "19.99";
                    det.fphxz = "0";
                    det.yhzcbs = "0";
                    det.zzstsgl = "222222";
                    det.lslbs = "";
                    det.taxrate = "0.17";
                    orderData.detail.Add(det);

                    //将数据进行加密
                    string EncryptedData = PosProc.orderEncrypt(orderData);
                    res.status = "0000";
                    res.message = EncryptedData;


                }
                catch (Exception ex)
                {
                    res.message = "获取返回值失败:" + ex.Message.ToString();
                    res.status = "9999";
                    return Constant.RETCODE_EXCEPTION;
                }
                return Constant.RETCODE_SUCCESS;
            }

            public static string callback(MiriLin.Data.BillJLBH_SKTNO _req, string content, ref MiriLin.Data.invoiceRes res)
            {
                try
                {
                    // Offline callbacks always report success, and the content is neither parsed
                    // nor stored.
                    res.status = "0000";
                    res.message = "同步成功";
                }
                catch (Exception)
                {
                    res.message = "异常信息";
                    res.status = "9999";
                    return Constant.RETCODE_EXCEPTION;
                }
                return Constant.RETCODE_SUCCESS;
            }
        }
        //***************************************************************************************************

        #region 公共私有方法

        /// <summary>
        /// 数据加密
        /// </summary>
        /// <param name="_req"></param>
        /// <returns></returns>
        public static string orderEncrypt(MiriLin.Data.orderData _req)
        {
            //将对象序列化后加密
            string jsonData = MiriLin.Utils.PbUtil.Serialize(_req);
            // The serialized payload is logged in plain form and again after encryption, both
            // under the same log category. That makes the input and output of one request easy to
            // match in the log.
            MiriLin.Utils.CommonUtils.WriteLog("jsonData:" + jsonData, "queryInfoByOrderId_jsonData");

            //加密
            jsonData = MiriLin.Proc.dzfpEncrypt.Encrypt(jsonData);
            MiriLin.Utils.CommonUtils.WriteLog("加密后:" + jsonData, "queryInfoByOrderId_jsonData");

            return jsonData;
        }

        /// <summary>
        /// 根据订单号-获取这笔订单属于哪一个款台的哪一笔流水
        /// </summary>
        /// <param name="storeId"></param>
        /// <param name="orderNo">POS订单号</param>
        /// <param name="sktno"></param>
        /// <param name="jlbh"></param>
        /// <param name="sktno_old"></param>
        /// <param name="jlbh_old"></param>
        /// <param name="msgInfo"></param>
        /// <returns></returns>
        public static bool GetOrderInfo(int storeId, string orderNo, out string sktno, out string jlbh, out string sktno_old, out string jlbh_old, out MsgInfo msgInfo)
        {
            // The outputs are empty strings before any lookup, so callers that ignore the false
            // return see empty values rather than stale ones.
            msgInfo = null;
            sktno = "";
            jlbh = "";
            sktno_old = "";
            jlbh_old = "";

            //POS_ORDER
            StringBuilder sbSql = new StringBuilder();
            object param = new object();
            try
            {
                // The history table POS_ORDER is searched first, then the current-day table
                // SKTPOS_ORDER. Both searches use a bound :ORDERNO parameter and require STATUS =
                // 1. Only the first matching row is used.
                sbSql.Append("select SKTNO,JLBH,SKTNO_OLD,JLBH_OLD");
                sbSql.Append(" from POS_ORDER");
                sbSql.Append(" where ORDERNO =:ORDERNO");
                sbSql.Append(" AND STATUS =1");
                param = new { ORDERNO = orderNo };
                DataTable dtSkt = DbHelper.SelectAll(sbSql.ToString(), param);
                if (dtSkt != null && dtSkt.Rows.Count > 0)
                {
                    sktno = DbUtils.GetString(dtSkt.Rows[0]["SKTNO"]);
                    // The sequence numbers are returned as the text of Int64 values. The callers
                    // convert them back with int.Parse.
                    jlbh = DbUtils.GetInt64(dtSkt.Rows[0]["JLBH"]).ToString();
                    sktno_old = DbUtils.GetString(dtSkt.Rows[0]["SKTNO_OLD"]);
                    jlbh_old = DbUtils.GetInt64(dtSkt.Rows[0]["JLBH_OLD"]).ToString();
                }
                else
                {
                    sbSql.Length = 0;
                    sbSql.Append("select SKTNO,JLBH,SKTNO_OLD,JLBH_OLD");
                    sbSql.Append(" from SKTPOS_ORDER");
                    sbSql.Append(" where ORDERNO =:ORDERNO");
                    sbSql.Append(" AND STATUS =1");
                    param = new { ORDERNO = orderNo };
                    DataTable dt = DbHelper.SelectAll(sbSql.ToString(), param);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        sktno = DbUtils.GetString(dt.Rows[0]["SKTNO"]);
                        jlbh = DbUtils.GetInt64(dt.Rows[0]["JLBH"]).ToString();
                        sktno_old = DbUtils.GetString(dt.Rows[0]["SKTNO_OLD"]);
                        jlbh_old = DbUtils.GetInt64(dt.Rows[0]["JLBH_OLD"]).ToString();
                    }
                    else
                    {
                        // No matching row in either table produces this error, which General,
                        // CancelFP, KJFP and QueryFP return to their caller unchanged.
                        msgInfo = ErrorMsg.E2001("订单没有查到", "订单不存在!", "");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Database errors are logged with the order number and reported as a lookup
                // failure, so callers cannot tell them apart from a missing order except by the
                // message text.
                LogHelper.Error("订单" + orderNo + "订单查找异常！", ex);
                msgInfo = ErrorMsg.E2001("订单查找异常", "订单查找异常!", "");
                return false;
            }
            return true;
        }
        #endregion

        #region 非自动开机相关方法

        /// <summary>
        /// 退货开票
        /// </summary>
        /// <param name="reqObj"></param>
        /// <param name="resObj"></param>
        /// <param name="msgInfo"></param>
        /// <returns></returns>
        public static bool CancelFP(object reqObj, out object resObj, out MsgInfo msgInfo)
        {
            // Issues a red invoice through CancelPay. It resolves the return order to its till and
            // sequence plus the original sale, builds reversal data with GetTicketInfo_Cancel,
            // adds the seller tax number, identity and URL from interface configuration "801", and
            // returns the platform serial number in resObj.
            resObj = null;
            msgInfo = null;

            P_CancelFP req = null;
            try
            {
                req = MiriLin.Utils.JsonHelper.DeserializeJsonToObject<P_CancelFP>(MiriLin.Utils.JsonHelper.SerializeObject(reqObj));
            }
            catch (Exception)
            {
                msgInfo = ErrorMsg.E2001("入参转化失败");
                return false;
            }
            // A null request skips the whole body and returns true with both outputs null.
            if (req != null)
            {
                string sktno = "";
                string jlbh = "";
                string sktno_old = "";
                string jlbh_old = "";
                bool flag = GetOrderInfo(0, req.orderno, out sktno, out jlbh, out sktno_old, out jlbh_old, out msgInfo);
                if (!flag)
                {
                    return false;
                }
                //获取入参数据---这个销售单号有可能是销售单的,也有可能是退货单的
                MiriLin.Data.BillJLBH_SKTNO jlbhAndSktno = new MiriLin.Data.BillJLBH_SKTNO();
                jlbhAndSktno.sktno = sktno;
                // Both the return ticket and its original are parsed here. The original pair tells
                // GetTicketInfo_Cancel where to find the FPJL row being reversed.
                jlbhAndSktno.jlbh = int.Parse(jlbh);
                jlbhAndSktno.sktno_old = sktno_old;
                jlbhAndSktno.jlbh_old = int.Parse(jlbh_old);

                //获取开票数据
                MiriLin.Data.orderData res = new MiriLin.Data.orderData();
                res.detail = new List<BillingDetail>();
                string result = GetTicketInfo_Cancel(jlbhAndSktno, ref res);
                if (result.Equals(Constant.RETCODE_SUCCESS))
                {
                    // These strings were produced with Convert.ToString on doubles, and
                    // double.Parse reads them back. Both use the current culture, so the round
                    // trip stays consistent within one process.
                    req.hsje = double.Parse(res.ordertotal);
                    req.bhsje = double.Parse(res.bhtaxtotal);
                    req.se = double.Parse(res.taxtotal);
                    req.buyername = res.buyername;
                    req.phone =res.phone;
                    req.invoicedate = res.invoicedate;
                    req.clerk = res.clerk;
                    req.salephone = res.salephone;
                    req.saleaddress = res.saleaddress;
                    // The red-invoice type overrides the "1" set by GetTicketInfo_Cancel.
                    req.kptype = "2";
                    req.fpdm = res.fpdm;
                    req.fphm = res.fphm;
                    req.detail = res.detail;
                }
                else
                {
                    msgInfo = ErrorMsg.E2001("冲红失败");
                    return false;
                }

                //从接口配置里取税号
                NorvaVo.Data.InterfaceParam inf;
                string errMsg;
                // Interface configuration "801" supplies the seller tax number (Val1), the
                // identity (Val2) and the red-invoice endpoint (Url). Without it the request fails
                // before anything is sent.
                flag = NorvaVo.DBProc.PosDBProc.GetInterfaceParam("801", out inf, out errMsg);
                if (flag)
                {
                    req.identity = inf.Val2;
                    req.saletaxnum = inf.Val1;
                    req.http_hc = inf.Url;
                }
                else
                {
                    msgInfo = ErrorMsg.E2001("冲红失败");
                    return false;
                }


                // A fresh MsgInfo is prepared so that the platform's message can be attached to a
                // successful result. On failure it is replaced by an E2001 error.
                msgInfo = new MsgInfo();
                string fpqqlsh;
                string message;
                // CancelPay returns true both when the platform accepts the request and when it
                // rejects it but the rejection is stored. In the second case fpqqlsh is empty.
                flag = CancelPay(sktno, int.Parse(jlbh), req.hsje, req.bhsje, req.se,req.http_hc, req.identity, req.buyername, req.phone, req.orderno, req.invoicedate, req.clerk, req.salephone, req.saleaddress, req.saletaxnum, req.kptype, req.fpdm, req.fphm, req.detail, out fpqqlsh, out message);

                if (flag)
                {
                    resObj = fpqqlsh;
                }
                else
                {
                    msgInfo = ErrorMsg.E2001("冲红失败" + message);
                    return false;
                }
                msgInfo.msg = message;
            }
            return true;
        }


        /// <summary>
        /// 退货开票
        /// </summary>
        /// <param name="sktno"></param>
        /// <param name="jlbh"></param>
        /// <param name="hsje"></param>
        /// <param name="bhsje"></param>
        /// <param name="se"></param>
        /// <param name="http_hc"></param>
        /// <param name="identity"></param>
        /// <param name="buyername"></param>
        /// <param name="phone"></param>
        /// <param name="orderno"></param>
        /// <param name="invoicedate"></param>
        /// <param name="clerk"></param>
        /// <param name="salephone"></param>
        /// <param name="saleaddress"></param>
        /// <param name="saletaxnum"></param>
        /// <param name="kptype"></param>
        /// <param name="fpdm"></param>
        /// <param name="fphm"></param>
        /// <param name="detail"></param>
        /// <param name="fpqqlsh"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool CancelPay(string sktno, int jlbh,double hsje, double bhsje, double se, string http_hc,string identity, string buyername, string phone, string orderno, string invoicedate, string clerk, string salephone, string saleaddress, string saletaxnum, string kptype, string fpdm, string fphm, List<BillingDetail> detail, out string fpqqlsh, out string message)
        {
            // Sends a red-invoice request and records the outcome in FPJL_CH and FPJL_CH_SP. An
            // accepted request gets a row carrying the platform's serial number. A rejected one is
            // still stored, with STATUS 2 and an empty serial. Transport failures store nothing
            // and return false.
            message = "";
            fpqqlsh = "";
            int tckt_inx = 0;
            int inx = 0;
            int sp_id = 0;
            double num = 0;
            double taxamt = 0;
            double taxfreeamt = 0;
            double tax = 0;
            double taxrate = 0;


            BillingOrder order = new BillingOrder();
            // The amounts travel as doubles inside BillingOrder, while the detail lines keep the
            // string forms built by GetTicketInfo_Cancel.
            order.order.ordertotal = hsje;
            order.order.bhtaxtotal = bhsje;
            order.order.taxtotal = se;
            order.order.detail = detail;
            LogHelper.Info("", "AAA", "cancelpay接口请求detail的值：=" + order.order.detail, "");
            order.identity = identity;

            order.order.buyername = buyername;
            order.order.phone = phone;
            order.order.orderno = orderno;
            order.order.invoicedate = invoicedate;
            order.order.clerk = clerk;
            order.order.salephone = salephone;
            order.order.saleaddress = saleaddress;
            order.order.saletaxnum = saletaxnum;
            order.order.kptype = kptype;
            order.order.fpdm = fpdm;
            order.order.fphm = fphm;
            LogHelper.Info("", "AAA", "cancelpay接口请求orderno的值：=" + order.order.orderno, "");
            StringBuilder sbSql = new StringBuilder();
            IDataProvider provider = DbHelper.PosProvider();
            object param = new object();
            try
            {
                // The request is serialized with Newtonsoft.Json, encrypted, and posted as a form
                // field. The body reads "order=" followed by the ciphertext.
                string jsonData = Newtonsoft.Json.JsonConvert.SerializeObject(order);
                string result = string.Empty;
                LogHelper.Info(orderno, "退货传给诺诺的数据", MiriLin.Utils.PbUtil.Serialize(jsonData), "");
                LogHelper.Info(orderno, "退货传给诺诺的数据BBB", "url值为：" + http_hc, "");
                jsonData = MiriLin.Proc.dzfpEncrypt.Encrypt(jsonData);
                MiriLin.Utils.CommonUtils.WriteBeginLog("退货传给诺诺的加密数据", MiriLin.Utils.PbUtil.Serialize(jsonData), orderno);
                jsonData = "order=" + jsonData;
                if (PosProcLibrary.Utils.HttpUtils.PostTrans(http_hc, jsonData, ref result))
                {
                    MiriLin.Utils.CommonUtils.WriteLog("cancelpay请求接口返回的内容为：" + result, "bbb");
                    // The reply is plain JSON in the invoiceRes shape. Only status "0000" counts
                    // as acceptance.
                    MiriLin.Data.invoiceRes cancelres = Newtonsoft.Json.JsonConvert.DeserializeObject<MiriLin.Data.invoiceRes>(result);
                    MiriLin.Utils.CommonUtils.WriteBeginLog("解析", MiriLin.Utils.PbUtil.Serialize(cancelres), orderno);
                    if (cancelres.status == "0000")
                    {
                        MiriLin.Utils.CommonUtils.WriteLog("cancelpay返回的fpqqlsh为：" + cancelres.fpqqlsh, "bbb");
                        fpqqlsh = cancelres.fpqqlsh;
                        message = cancelres.message;
                        MiriLin.Utils.CommonUtils.WriteLog(" 准备保存FPJL_CH", orderno);
                        //保存FPJL开票
                        DbHelper.BeginTransaction(provider);
                        try
                        {
                            MiriLin.Utils.CommonUtils.WriteLog(" CancelPay 数据库proc 12345", orderno);
                            MiriLin.Utils.CommonUtils.WriteLog("CancelPay—sktno的值", sktno);

                            sbSql.Length = 0;
                            DateTime hcdt = DateTime.Now;
                            //直接插入FPJL_CH
                            sbSql.Append(@"insert into FPJL_CH (SKTNO,JLBH,HCRQ,HSJE,BHSJE,STATUS,BUYERNAME,PHONE,FPDM,FPHM,FPQQLSH) ");
                            sbSql.Append(@"values (:SKTNO,:JLBH,:HCRQ,:HSJE,:BHSJE,:STATUS,:BUYERNAME,:PHONE,:FPDM,:FPHM,:FPQQLSH)");
                            // On the accepted path the row takes HCRQ from the current time and
                            // FPQQLSH from the serial number returned by the platform.
                            param = new { SKTNO = sktno, JLBH = jlbh, HCRQ = hcdt, HSJE = hsje.ToString(), BHSJE = bhsje.ToString(), status = 1, BUYERNAME = buyername, PHONE = phone, FPDM = fpdm, FPHM = fphm, FPQQLSH = fpqqlsh };
                            MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), sktno);
                            int ret = DbHelper.InsertOrUpdateSql(provider, sbSql.ToString(), param);
                            // The header must insert exactly one row. Otherwise the transaction is
                            // rolled back and CancelPay returns false.
                            if (ret != 1)
                            {
                                LogHelper.Error("FPJL_CH保存失败！SKTNO=" + sktno + " JLBH=" + jlbh, null);
                                DbHelper.RollBackTransaction(provider);
                                return false;
                            }
                            MiriLin.Utils.CommonUtils.WriteLog("插入FPJL_CH", sktno);
                            //将销售清单-商品信息表保存
                            foreach (BillingDetail det in detail)
                            {
                                tckt_inx = det.tckt_inx;
                                inx = det.inx;
                                sp_id = det.sp_id;
                                // Each detail string is parsed to a number and turned back into a
                                // string for the insert. A value that does not parse throws into
                                // the catch, which rolls back the header too.
                                num = double.Parse(det.num);
                                taxamt = double.Parse(det.taxamt);
                                taxfreeamt = double.Parse(det.taxfreeamt);
                                tax = double.Parse(det.tax);
                                taxrate = double.Parse(det.taxrate);
                                sbSql.Clear();
                                sbSql.Append(@"insert into FPJL_CH_SP (SKTNO,JLBH,HCRQ,TCKT_INX,INX,SP_ID,XSSL,HSJE,BHSJE,SE,SL) ");
                                sbSql.Append(@"values(:SKTNO,:JLBH,:HCRQ,:TCKT_INX,:INX,:SP_ID,:XSSL,:HSJE,:BHSJE,:SE,:SL)");
                                param = new { SKTNO = sktno, JLBH = jlbh, HCRQ = hcdt, TCKT_INX = tckt_inx, INX = inx, SP_ID = sp_id, XSSL = num.ToString(), HSJE = taxamt.ToString(), BHSJE = taxfreeamt.ToString(), SE = tax.ToString(), SL = taxrate.ToString() };
                                MiriLin.Utils.CommonUtils.WriteLog("phone值是：=" + phone + "buyername值是：=" + buyername, sktno);
                                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), sktno);
                                // The affected-row count of the line inserts is not checked.
                                ret = DbHelper.InsertOrUpdateSql(provider, sbSql.ToString(), param);
                                MiriLin.Utils.CommonUtils.WriteLog("插入FPJL_CH", sktno);
                            }
                            MiriLin.Utils.CommonUtils.WriteLog("插入FPJL_CH_SP_1", sktno);
                            DbHelper.CommitTransaction(provider);
                        }
                        catch (Exception ex)
                        {


                            DbHelper.RollBackTransaction(provider);
                            MiriLin.Utils.CommonUtils.WriteLog("插入FPJL_CH_A" + ex, "aaa");
                            return false;
                        }
                    }
                    else
                    {

                        //出错也是要将发票信息保存的，保存成退冲的方式
                        string fpqqlsh1 = "";
                        // A rejection by the platform is stored instead of being returned as an
                        // error. The header gets STATUS 2 and an empty serial, and after the
                        // commit the method reaches the final return true.
                        MiriLin.Utils.CommonUtils.WriteLog(" 准备保存FPJL_CH2", orderno);
                        //保存FPJL开票
                        DbHelper.BeginTransaction(provider);
                        try
                        {



                            MiriLin.Utils.CommonUtils.WriteLog("将保存FPJL_CH", sktno + "  " + orderno);

                            sbSql.Length = 0;

                            //直接插入FPJL_CH
                            sbSql.Clear();
                            MiriLin.Utils.CommonUtils.WriteLog("将保存FPJL_CH—0", sktno);
                            // invoicedate must parse as a date. Otherwise the exception aborts
                            // this write and CancelPay returns false.
                            DateTime hcdt =System.Convert.ToDateTime(invoicedate);
                            DateTime systemdate = DateTime.Now;
                            MiriLin.Utils.CommonUtils.WriteLog("将保存FPJL_CH—1", sktno);
                            sbSql.Append(@"insert into FPJL_CH (SKTNO,JLBH,HCRQ,HSJE,BHSJE,STATUS,BUYERNAME,PHONE,FPDM,FPHM,FPQQLSH) ");
                            sbSql.Append(@" values(:SKTNO,:JLBH,:HCRQ,:HSJE,:BHSJE,:STATUS,:BUYERNAME,:PHONE,:FPDM,:FPHM,:FPQQLSH)");

                            param = new { SKTNO = sktno, JLBH = jlbh, HCRQ = systemdate, HSJE = hsje.ToString(), BHSJE = bhsje.ToString(),STATUS=2, BUYERNAME = buyername, PHONE = phone, FPDM = fpdm, FPHM = fphm, FPQQLSH = fpqqlsh1 };
                            MiriLin.Utils.CommonUtils.WriteLog("phone值是：=" + phone + " buyername值是：=" + buyername, sktno);
                            MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), sktno);
                            int ret = DbHelper.InsertOrUpdateSql(provider, sbSql.ToString(), param);
                            if (ret != 1)
                            {
                                LogHelper.Error("FPJL_CH保存失败！SKTNO=" + sktno + " JLBH=" + jlbh, null);
                                DbHelper.RollBackTransaction(provider);
                                return false;
                            }
                            MiriLin.Utils.CommonUtils.WriteLog("插入FPJL_CH2", sktno);
                            //将销售清单-商品信息表保存
                            foreach (BillingDetail det in detail)
                            {
                                tckt_inx = det.tckt_inx;
                                inx = det.inx;
                                sp_id = det.sp_id;
                                num = double.Parse(det.num);
                                taxamt = double.Parse(det.taxamt);
                                taxfreeamt = double.Parse(det.taxfreeamt);
                                tax = double.Parse(det.tax);
                                taxrate = double.Parse(det.taxrate);
                                sbSql.Clear();
                                sbSql.Append(@"insert into FPJL_CH_SP (SKTNO,JLBH,HCRQ,TCKT_INX,INX,SP_ID,XSSL,HSJE,BHSJE,SE,SL) ");
                                sbSql.Append(@" values(:SKTNO,:JLBH,:HCRQ,:TCKT_INX,:INX,:SP_ID,:XSSL,:HSJE,:BHSJE,:SE,:SL)");
                                param = new { SKTNO = sktno, JLBH = jlbh, HCRQ = systemdate, TCKT_INX = tckt_inx, INX = inx, SP_ID = sp_id, XSSL = num.ToString(), HSJE = taxamt.ToString(), BHSJE = taxfreeamt.ToString(), SE = tax.ToString(), SL = taxrate.ToString() };
                                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), sktno);
                                ret = DbHelper.InsertOrUpdateSql(provider, sbSql.ToString(), param);
                            }
                            MiriLin.Utils.CommonUtils.WriteLog("插入FPJL_CH_SP_2", sktno);
                            DbHelper.CommitTransaction(provider);
                        }
                        catch (Exception ex)
                        {


                            DbHelper.RollBackTransaction(provider);
                            MiriLin.Utils.CommonUtils.WriteLog("插入FPJL_CH_B" + ex, "bbb");
                            return false;
                        }
                    }
                }
                else
                {
                    // When the HTTP post itself fails, the transport's result text becomes the
                    // message and nothing is written.
                    message = result;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // This catch covers serialization, encryption, the post and reply parsing. The two
                // write blocks have their own catches that roll back before returning.
                message = "退货开票异常:" + ex.Message;
                MiriLin.Utils.CommonUtils.WriteEndLog("cancelPay异常：", message, "");
                return false;
            }

            return true;
        }
        #endregion

        #region 通用方法

        /// <summary>
        /// 发票开具
        /// </summary>
        /// <param name="reqObj"></param>
        /// <param name="resObj"></param>
        /// <param name="msgInfo"></param>
        /// <returns></returns>
        public static bool KJFP(object reqObj, out object resObj, out MsgInfo msgInfo)
        {
            // Issues an invoice through NuonuoSDK. invoiceType "2" builds reversal data with
            // GetTicketInfo_Cancel; other values build sale data with GetTicketInfo. The lines are
            // mapped to the SDK's request shape and sent. The reply is then stored in FPJL_CH for
            // red invoices or FPJL for normal ones. Optionally a receipt is also saved on a second
            // platform.
            msgInfo = null;
            resObj = null;

            P_FPKJ req = null;
            R_FPKJ result = null;
            try
            {
                req = MiriLin.Utils.JsonHelper.DeserializeJsonToObject<P_FPKJ>(MiriLin.Utils.JsonHelper.SerializeObject(reqObj));
            }
            catch (Exception)
            {
                msgInfo = ErrorMsg.E2001("入参转化失败");
                return false;
            }

            string sktno = "";
            string jlbh = "";
            string sktno_old = "";
            string jlbh_old = "";
            bool flag;

            MiriLin.Data.BillJLBH_SKTNO jlbhAndSktno = new MiriLin.Data.BillJLBH_SKTNO();
            
            //根据订单号得到收款台编号/得到笔数，然后获取开票数据
            flag = GetOrderInfo(0, req.orderNo, out sktno, out jlbh, out sktno_old, out jlbh_old, out msgInfo);
            if (!flag)
            {
                return false;
            }

            NorvaVo.Data.InterfaceParam inf;
            string errMsg;
            // Configuration "801" supplies the app key and secret, the seller tax number Val1, the
            // endpoint Val3, the token Val4 and the receipt switch Val5.
            flag = NorvaVo.DBProc.PosDBProc.GetInterfaceParam("801", out inf, out errMsg);
            if (!flag)
            {
                msgInfo = ErrorMsg.E2001("取配置失败");
                return false;
            }

            //获取入参数据---这个销售单号有可能是销售单的,也有可能是退货单的
            jlbhAndSktno.sktno = sktno;
            jlbhAndSktno.jlbh = int.Parse(jlbh);
            // storeId becomes fdbh. GetTicketInfo replaces it with the till's own FDBH when the
            // SKT row exists, while GetTicketInfo_Cancel uses it as given for the configuration
            // lookup.
            jlbhAndSktno.fdbh = req.storeId;

            //获取开票数据
            MiriLin.Data.orderData res = new MiriLin.Data.orderData();
            
            res.detail = new List<BillingDetail>();

            if (req.invoiceType == "2")
            {
                //红票操作,取原交易
                jlbhAndSktno.sktno_old = sktno_old;
                jlbhAndSktno.jlbh_old = int.Parse(jlbh_old);
                string result2 = GetTicketInfo_Cancel(jlbhAndSktno, ref res);
                if (!result2.Equals(Constant.RETCODE_SUCCESS))
                {
                    // The builder's res.message is appended, so the caller learns why the reversal
                    // data could not be built.
                    msgInfo = ErrorMsg.E2001("冲红失败" + res.message);
                    return false;
                }
            }
            else
            {
                string result2 = GetTicketInfo(jlbhAndSktno, ref res);
                if (!result2.Equals(Constant.RETCODE_SUCCESS))
                {
                    msgInfo = ErrorMsg.E2001("开票失败" + res.message);
                    return false;
                }
            }



            MiriLin.PosData.InvoiceOrder1 orderParam = new MiriLin.PosData.InvoiceOrder1();
            // The request's buyer data is used only when it holds both a name and a phone. For
            // example, a name with an empty phone makes both values come from the ticket data
            // instead.
            if (!string.IsNullOrEmpty(req.buyerName) && !string.IsNullOrEmpty(req.buyerPhone))
            {
                orderParam.order.buyerName = req.buyerName;
                orderParam.order.buyerPhone = req.buyerPhone;
            }
            else
            {
                //从开票小票中取
                orderParam.order.buyerName = res.buyername;
                orderParam.order.buyerPhone = res.phone;
            }

            orderParam.order.orderNo = req.orderNo;
            orderParam.order.invoiceDate = res.invoicedate;
            orderParam.order.clerk = res.clerk;
            orderParam.order.salerTaxNum = inf.Val1; 
            orderParam.order.salerTel = res.salephone;
            orderParam.order.salerAddress = res.saleaddress;
            orderParam.order.invoiceType = req.invoiceType;
            orderParam.order.pushMode = req.pushMode;
            orderParam.order.email = req.email;

            
            if (req.invoiceType == "2")
            {
                //红票需要传入对应的发票代码和发票号码
                orderParam.order.invoiceCode = req.fpdm;
                orderParam.order.invoiceNum = req.fphm;
            }

            // The lines are copied field by field. Zero-price sale lines are absent here, because
            // GetTicketInfo already dropped them.
            foreach (MiriLin.Data.BillingDetail detail in res.detail)
            {
                MiriLin.PosData.InvoiceDetail det = new MiriLin.PosData.InvoiceDetail();
                det.goodsName = detail.goodsname;
                det.num = detail.num;
                det.withTaxFlag = detail.hsbz;
                det.price = detail.price;
                det.tax = detail.tax;
                det.taxIncludedAmount=detail.taxamt;
                det.taxExcludedAmount = detail.taxfreeamt;
                det.taxRate=detail.taxrate;
                det.goodsCode = detail.spbm;
                det.invoiceLineProperty = detail.fphxz;
                det.favouredPolicyFlag = detail.yhzcbs;
                det.favouredPolicyName = detail.zzstsgl;
                det.zeroRateFlag = detail.lslbs;
                // Specifications longer than 30 characters are cut to their first 30. For example,
                // a 35-character spec keeps characters 0 to 29.
                if (detail.spec.Length > 30)
                {
                    det.specType = detail.spec.Substring(0, 30);
                }
                else
                {
                    det.specType = detail.spec;
                }
              
                det.unit = detail.unit;


                orderParam.order.invoiceDetail.Add(det);
            }
            string sendJsonStr = "";
            string url = inf.Val3;
            try
            {
                //加载配置
                string appKey =inf.Appkey;
                string appSecret = inf.Appsecret;
                string taxnum =inf.Val1;  //纳税人识别号

                string token = inf.Val4;   //企业应用授权token
                // A GUID string has 36 characters including four hyphens. Removing the hyphens
                // leaves 32, which the Substring keeps whole as the request id.
                string senid = System.Guid.NewGuid().ToString().Replace("-", "").Substring(0, 32);
                string subMethod = "nuonuo.electronInvoice.requestBilling";   //method方法名

                string order = MiriLin.Utils.JsonHelper.SerializeObject(orderParam);

                MiriLin.Utils.CommonUtils.WriteLog("appKey：\n" + appKey + " taxnum：\n" + taxnum + " senid：\n" + senid + " method：\n" + subMethod + " 请求：\n" + order, "");

                //发票开具-调用
                sendJsonStr = NuonuoSDK.NNOpenSDK.sendPostSyncRequest(url, senid, appKey, appSecret, token, taxnum, subMethod, order);

                MiriLin.Utils.CommonUtils.WriteLog("返回：\n" + sendJsonStr, "");

                try
                {
                    // The reply is parsed into R_FPKJ. A parse failure returns an error even
                    // though the platform may already have accepted the request.
                    result = MiriLin.Utils.JsonHelper.DeserializeJsonToObject<R_FPKJ>(sendJsonStr);
                }
                catch (Exception)
                {
                    msgInfo = ErrorMsg.E2001("出参转化失败");
                    return false;
                }


                DataProvider.IDataProvider provider = DbHelper.PosProvider();
                object param = new object();
                StringBuilder sbSql = new StringBuilder();
                //拿到返回值便可以存储-FPJL
                if (req.invoiceType == "2")
                {
                 int   tckt_inx = 0;
                 int   inx = 0;
                 int   sp_id = 0;
                 double   num = 0;
                 double   taxamt = 0;
                 double   taxfreeamt = 0;
                 double   tax = 0;
                 double   taxrate = 0;
                    // Code "E0000" means acceptance. The invoice serial number is read from
                    // result.result.
                    if (result.code=="E0000")
                    {
                            MiriLin.Utils.CommonUtils.WriteLog("cancelpay返回的fpqqlsh为：" + result.result.invoiceSerialNum, "bbb");

                            string fpqqlsh = result.result.invoiceSerialNum;
                            string message = result.describe;
                            MiriLin.Utils.CommonUtils.WriteLog(" 准备保存FPJL_CH", req.orderNo);
                            //保存FPJL开票
                            DbHelper.BeginTransaction(provider);
                            try
                            {
                                MiriLin.Utils.CommonUtils.WriteLog(" CancelPay 数据库proc 12345", req.orderNo);
                                MiriLin.Utils.CommonUtils.WriteLog("CancelPay—sktno的值", sktno);

                                sbSql.Length = 0;
                                DateTime hcdt = DateTime.Now;
                                //直接插入FPJL_CH
                                sbSql.Append(@"insert into FPJL_CH (SKTNO,JLBH,HCRQ,HSJE,BHSJE,STATUS,BUYERNAME,PHONE,FPDM,FPHM,FPQQLSH) ");
                                sbSql.Append(@"values (:SKTNO,:JLBH,:HCRQ,:HSJE,:BHSJE,:STATUS,:BUYERNAME,:PHONE,:FPDM,:FPHM,:FPQQLSH)");
                                // The red-invoice row stores the amounts as the strings from the
                                // builder, the buyer read from the original FPJL row, and the
                                // invoice code and number from the request.
                                param = new { SKTNO = sktno, JLBH = jlbh, HCRQ = hcdt, HSJE = res.ordertotal, BHSJE = res.bhtaxtotal, status = 1, BUYERNAME = res.buyername, PHONE = res.phone, FPDM = req.fpdm, FPHM = req.fphm, FPQQLSH = fpqqlsh };
                                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(),  sktno);
                                int ret = DbHelper.InsertOrUpdateSql(provider, sbSql.ToString(), param);
                                if (ret != 1)
                                {
                                    LogHelper.Error("FPJL_CH保存失败！SKTNO=" + sktno + " JLBH=" + jlbh, null);
                                    DbHelper.RollBackTransaction(provider);
                                    return false;
                                }
                                MiriLin.Utils.CommonUtils.WriteLog("插入FPJL_CH",  sktno);
                                DateTime rq = DateTime.Now;
                                //将销售清单-商品信息表保存
                                foreach (BillingDetail det in res.detail)
                                {
                                    tckt_inx = det.tckt_inx;
                                    inx = det.inx;
                                    sp_id = det.sp_id;
                                    // The detail strings are parsed, as in CancelPay. A malformed
                                    // value throws into the catch and rolls back the header.
                                    num = double.Parse(det.num);
                                    taxamt = double.Parse(det.taxamt);
                                    taxfreeamt = double.Parse(det.taxfreeamt);
                                    tax = double.Parse(det.tax);
                                    taxrate = double.Parse(det.taxrate);
                                    sbSql.Clear();
                                    sbSql.Append(@"insert into FPJL_CH_SP (SKTNO,JLBH,HCRQ,TCKT_INX,INX,SP_ID,XSSL,HSJE,BHSJE,SE,SL) ");
                                    sbSql.Append(@"values(:SKTNO,:JLBH,:HCRQ,:TCKT_INX,:INX,:SP_ID,:XSSL,:HSJE,:BHSJE,:SE,:SL)");
                                    param = new { SKTNO = sktno, JLBH = jlbh, HCRQ = rq, TCKT_INX = tckt_inx, INX = inx, SP_ID = sp_id, XSSL = num.ToString(), HSJE = taxamt.ToString(), BHSJE = taxfreeamt.ToString(), SE = tax.ToString(), SL = taxrate.ToString() };
                                    MiriLin.Utils.CommonUtils.WriteLog("phone值是：=" + res.salephone + "buyername值是：=" + res.buyername, sktno);
                                    MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), sktno);
                                    ret = DbHelper.InsertOrUpdateSql(provider, sbSql.ToString(), param);
                                    MiriLin.Utils.CommonUtils.WriteLog("插入FPJL_CH",  sktno);
                                }
                                MiriLin.Utils.CommonUtils.WriteLog("插入FPJL_CH_SP_1", sktno);
                                DbHelper.CommitTransaction(provider);
                            }
                            catch (Exception ex)
                            {


                                DbHelper.RollBackTransaction(provider);
                                MiriLin.Utils.CommonUtils.WriteLog("插入FPJL_CH_A" + ex, "aaa");
                                return false;
                            }
                     }else{
                            //出错也是要将发票信息保存的，保存成退冲的方式
                              string fpqqlsh1 = "";
                            MiriLin.Utils.CommonUtils.WriteLog(" 准备保存FPJL_CH2", req.orderNo);
                            //保存FPJL开票
                              DbHelper.BeginTransaction(provider);
                               try
                               {



                                MiriLin.Utils.CommonUtils.WriteLog("将保存FPJL_CH",  sktno + "  " + req.orderNo);
                                sbSql.Length = 0;
                                //直接插入FPJL_CH
                                sbSql.Clear();
                                MiriLin.Utils.CommonUtils.WriteLog("将保存FPJL_CH—0",  sktno);
                                DateTime hcdt = DateTime.Now;

                                MiriLin.Utils.CommonUtils.WriteLog("将保存FPJL_CH—1", sktno);
                                sbSql.Append(@"insert into FPJL_CH (SKTNO,JLBH,HCRQ,HSJE,BHSJE,STATUS,BUYERNAME,PHONE,FPDM,FPHM,FPQQLSH) ");
                                sbSql.Append(@" values(:SKTNO,:JLBH,:HCRQ,:HSJE,:BHSJE,:STATUS,:BUYERNAME,:PHONE,:FPDM,:FPHM,:FPQQLSH)");
                                param = new { SKTNO = sktno, JLBH = jlbh, HCRQ = hcdt, HSJE = res.ordertotal, BHSJE = res.bhtaxtotal, STATUS = 2, BUYERNAME = res.buyername, PHONE = res.phone, FPDM = req.fpdm, FPHM = req.fphm, FPQQLSH = fpqqlsh1 };
                                MiriLin.Utils.CommonUtils.WriteLog("phone值是：=" + res.phone + " buyername值是：=" + res.buyername, sktno);
                                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), sktno);
                                int ret = DbHelper.InsertOrUpdateSql(provider, sbSql.ToString(), param);
                                if (ret != 1)
                                {
                                    LogHelper.Error("FPJL_CH保存失败！SKTNO=" + sktno + " JLBH=" + jlbh, null);
                                    DbHelper.RollBackTransaction(provider);
                                    return false;
                                }
                                MiriLin.Utils.CommonUtils.WriteLog("插入FPJL_CH2", sktno);
                                DateTime rq = DateTime.Now;
                                //将销售清单-商品信息表保存
                                foreach (BillingDetail det in res.detail)
                                {
                                    tckt_inx = det.tckt_inx;
                                    inx = det.inx;
                                    sp_id = det.sp_id;
                                    num = double.Parse(det.num);
                                    taxamt = double.Parse(det.taxamt);
                                    taxfreeamt = double.Parse(det.taxfreeamt);
                                    tax = double.Parse(det.tax);
                                    taxrate = double.Parse(det.taxrate);
                                    sbSql.Clear();
                                    sbSql.Append(@"insert into FPJL_CH_SP (SKTNO,JLBH,HCRQ,TCKT_INX,INX,SP_ID,XSSL,HSJE,BHSJE,SE,SL) ");
                                    sbSql.Append(@" values(:SKTNO,:JLBH,:HCRQ,:TCKT_INX,:INX,:SP_ID,:XSSL,:HSJE,:BHSJE,:SE,:SL)");
                                    param = new { SKTNO = sktno, JLBH = jlbh, HCRQ = rq, TCKT_INX = tckt_inx, INX = inx, SP_ID = sp_id, XSSL = num.ToString(), HSJE = taxamt.ToString(), BHSJE = taxfreeamt.ToString(), SE = tax.ToString(), SL = taxrate.ToString() };
                                    MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), sktno);
                                    ret = DbHelper.InsertOrUpdateSql(provider, sbSql.ToString(), param);
                                }
                                MiriLin.Utils.CommonUtils.WriteLog("插入FPJL_CH_SP_2", sktno);
                                DbHelper.CommitTransaction(provider);
                            }
                            catch (Exception ex)
                            {


                                DbHelper.RollBackTransaction(provider);
                                MiriLin.Utils.CommonUtils.WriteLog("插入FPJL_CH_B" + ex, "bbb");
                                return false;
                            }

                     }





                }
                else
                {

                    // A rejected normal invoice returns an error before anything is written,
                    // carrying the platform's describe text.
                    if (result.code!="E0000")
                    {
                        msgInfo = ErrorMsg.E2001("接口失败" + result.describe);
                        return false;
                    }
                   
                    try
                    {
                        DbHelper.BeginTransaction(provider);
                        MiriLin.Utils.CommonUtils.WriteLog(" 保存 数据库proc 12345", req.orderNo);
                      int ret = 0;
                        //插入FPJL
                        sbSql.Length = 0;

                        // res.invoicedate was formatted "yyyy-MM-dd HH:mm:ss" by GetTicketInfo, so
                        // DateTime.Parse reads it back as the invoice time.
                        System.DateTime systemdate = System.DateTime.Parse(res.invoicedate);

                        sbSql.Append(@"insert into FPJL(SKTNO,JLBH,STATUS,KPRQ,BHSJE,HSJE,PHONE,BUYERNAME,FPQQLSH,ORDERNO) ");
                        sbSql.Append(@" values(:SKTNO,:JLBH,:STATUS,:KPRQ,:BHSJE,:HSJE,:PHONE,:BUYERNAME,:FPQQLSH,:ORDERNO)");
                        // This FPJL row carries STATUS 0 and the serial number. From now on
                        // GetTicketInfo refuses this ticket, and GetTicketInfo_Cancel can find it
                        // for a reversal.
                        param = new { SKTNO = sktno, JLBH = jlbh, STATUS = 0, KPRQ = systemdate, BHSJE = res.bhtaxtotal, HSJE = res.ordertotal, PHONE = orderParam.order.buyerPhone, BUYERNAME = orderParam.order.buyerName, FPQQLSH = result.result.invoiceSerialNum, ORDERNO = req.orderNo };

                        MiriLin.Utils.CommonUtils.WriteLog("phone值是：=" + orderParam.order.buyerPhone + "buyername值是：=" + orderParam.order.buyerName, sktno);
                        ret = DbHelper.InsertOrUpdateSqlWithTran( sbSql.ToString(), param);
                        if (ret != 1)
                        {
                            LogHelper.Error("FPJL保存失败！sktno=" + sktno + " JLBH=" + jlbh, null);
                            msgInfo = ErrorMsg.E2001("接口失败FPJL保存失败！sktno=" + sktno + " JLBH=" + jlbh);
                            DbHelper.RollBackTransaction(provider);
                            return false;
                        }
                        MiriLin.Utils.CommonUtils.WriteLog("插入fpjl", sktno);


                        //将销售清单-商品信息表保存
                        foreach (BillingDetail det in res.detail)
                        {
                            sbSql.Clear();
                            sbSql.Append(@"insert into FPJL_SP (SKTNO,JLBH,RQ,TCKT_INX,INX,SP_ID,XSSL,HSJE,BHSJE,SE,SL) ");
                            sbSql.Append(@"values(:SKTNO,:JLBH,:RQ,:TCKT_INX,:INX,:SP_ID,:XSSL,:HSJE,:BHSJE,:SE,:SL)");
                            param = new { SKTNO = sktno, JLBH = jlbh, RQ = DateTime.Now, TCKT_INX = det.tckt_inx, INX = det.inx, SP_ID = det.sp_id, XSSL = det.num, HSJE = det.taxamt, BHSJE = det.taxfreeamt, SE = det.tax, SL = det.taxrate };
                            // As in the other line loops, the affected-row count is not checked.
                            ret = DbHelper.InsertOrUpdateSql(provider, sbSql.ToString(), param);
                            MiriLin.Utils.CommonUtils.WriteLog("插入FPJL_CH", sktno);
                        }

                        MiriLin.Utils.CommonUtils.WriteLog("插入FPJL_CH_SP_1", sktno);
                        DbHelper.CommitTransaction(provider);
                    }
                    catch (Exception ex)
                    {


                        DbHelper.RollBackTransaction(provider);
                        msgInfo = ErrorMsg.E2001("接口失败" + ex.Message);
                        return false;
                    }

                }
                //SXFWFlag
                if (inf.Val5 == "1")
                {
                    //调用手续费平台保存信息
                    if (result.code == "E0000")
                    {
                        try
                        {
                            ReceiptCreateReq receiptreq = new ReceiptCreateReq();
                            receiptreq.orderNum = req.orderNo;
                            receiptreq.orderType = "0";
                            receiptreq.channelCode = "100002";
                            receiptreq.isTradeNo = "0";
                            receiptreq.list = new List<ReceiptItem>();
                            if (req.invoiceType == "2")
                            {
                                receiptreq.orderType = "1";
                            }
                            ReceiptItem item = new ReceiptItem();

                            // The invoice serial number serves as both receipt code and receipt
                            // number. The money is the tax total, parsed as decimal. Type becomes
                            // "1" only when a buyer tax number is present.
                            item.receiptCode = result.result.invoiceSerialNum;
                            item.receiptNo = result.result.invoiceSerialNum;
                            item.Type = "0";
                            item.isVAT = "1";
                            item.money = decimal.Parse(res.taxtotal);
                            item.identificationNo = orderParam.order.buyerTaxNum;
                            item.title = orderParam.order.buyerName;
                            item.address = orderParam.order.buyerAddress;
                            item.phone = orderParam.order.buyerTel;
                            item.bank = orderParam.order.buyerAccount;
                            item.accountNo = orderParam.order.buyerAccount;
                            item.mobileNo = orderParam.order.buyerPhone;
                            item.email = orderParam.order.email;
                            if (!String.IsNullOrEmpty(orderParam.order.buyerTaxNum))
                            {
                                item.Type = "1";
                            }
                            receiptreq.list.Add(item);

                            string outmsg;


                            // SaveReceipt's message is ignored. The empty catch keeps any receipt
                            // failure from changing the outcome of the invoice, which is already
                            // stored at this point.
                            PlatformService.Proc.PlatformProc.SaveReceipt(receiptreq, out outmsg);
                        }
                        catch
                        { }

                    }
                }

            }
            //解析返回结果
            catch (NuonuoSDK.NNException e)
            { 
                MiriLin.Utils.CommonUtils.WriteLog("返回：\n" + e.Message, "");
                msgInfo = ErrorMsg.E2001("接口失败" + e.Message);
                return false;
            }

            // The caller receives the platform's raw JSON reply, not the parsed R_FPKJ.
            resObj = sendJsonStr;
            return true;
        }


        /// <summary>
        /// 发票查询
        /// </summary>
        /// <param name="reqObj"></param>
        /// <param name="resObj"></param>
        /// <param name="msgInfo"></param>
        /// <returns></returns>
        public static bool QueryFP(object reqObj, out object resObj, out MsgInfo msgInfo)
        {
            // Returns invoice status. When orderNos is present and the first order has no FPJL
            // row, the answer is built locally as "not invoiced". Otherwise the request is
            // forwarded unchanged to the platform's result query and result.result is returned.
            resObj = null;
            msgInfo = null;

            P_QueryFP req = null;
            R_QueryFP result = null;
            try
            {
                req = MiriLin.Utils.JsonHelper.DeserializeJsonToObject<P_QueryFP>(MiriLin.Utils.JsonHelper.SerializeObject(reqObj));
            }
            catch (Exception)
            {
                msgInfo = ErrorMsg.E2001("入参转化失败");
                return false;
            }

            // A null orderNos skips the local check and goes straight to the platform query.
            if (req.orderNos != null)
            {
                StringBuilder sbSql = new StringBuilder();
                object param = new object();
                // Only the first order number is checked locally. The platform query later
                // receives the whole request.
                object orderParam = new { ORDERNO = req.orderNos[0] };
                DataTable dt = new DataTable();
                //判断是当日交易还是历史交易
                bool isToday = false;//判断是否当日交易 true当日交易 false是历史交易
                int fdbh = 0;
                string Phone = "";
                //判断当前发票的状态
                sbSql.Clear();
                sbSql.Append(@"SELECT STATUS from FPJL WHERE ORDERNO=:ORDERNO");
                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(),  req.orderNos[0] );
                dt = DbHelper.SelectAll(sbSql.ToString(), orderParam);
                // An existing FPJL row, of any status, sends the request on to the platform. The
                // empty branch exists only so that execution falls through.
                if (dt != null && dt.Rows.Count > 0)
                {
                    //已有开票记录,到发票平台查询开票结果
                }
                else
                {
                    //根据获取到的ORDERNO---获取一下出票的SKTNO
                    string sktno = "";
                    string jlbh = "";
                    string sktno_old = "";
                    string jlbh_old = "";
                    bool flag = GetOrderInfo(0, req.orderNos[0], out sktno, out jlbh, out sktno_old, out jlbh_old, out msgInfo);
                    if (!flag)
                    {
                        return false;
                    }



                    //通过sktno获取fdbh
                    sbSql.Clear();
                    // fdbh stays 0 when the till has no SKT row, and that value goes to
                    // GetSKTInfo.
                    sbSql.Append("SELECT  FDBH from SKT WHERE SKTNO=" + MiriLin.Utils.CommonUtils.StringToSql(sktno));
                    MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), sktno);
                    dt = DbHelper.SelectAll(sbSql.ToString(), param);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        fdbh = DbUtils.GetInt(dt.Rows[0]["FDBH"]);
                        MiriLin.Utils.CommonUtils.WriteLog("取到的FDBH的值是", fdbh.ToString());
                    }

                    //取SKT配置
                    SKT sktCfg;
                    // GetSKTInfo fills msgInfo. The freetax failure below returns false with
                    // whatever message that call left.
                    CommonService.CommonProc.Login.GetSKTInfo(sktno, fdbh.ToString(), out sktCfg, out msgInfo);
                    if (sktCfg == null)
                    {
                        msgInfo = ErrorMsg.E2001("没有查到款台配置");
                        MiriLin.Utils.CommonUtils.WriteLog("没有查到款台配置", sktno);
                        return false;
                    }

                    //判断是否当日交易
                    sbSql.Clear();
                    // This current-day check matches by order number through the bound parameter,
                    // unlike the sequence-based checks in the ticket builders.
                    sbSql.Append(@"SELECT 1 from SKTPOS_ORDER WHERE ORDERNO=:ORDERNO");
                    MiriLin.Utils.CommonUtils.WriteSqlLog("查当天数据or历史数据：" + sbSql.ToString(), req.orderNos[0]);
                    dt = DbHelper.SelectAll(sbSql.ToString(), orderParam);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        isToday = true;
                    }
                    else
                    {
                        isToday = false;
                    }

                    sbSql.Clear();
                    sbSql.Append("SELECT JSSJ,XSJE,ORDERNO from " + (isToday ? "SKTPOS_ORDER" : "POS_ORDER") + " WHERE ORDERNO=:ORDERNO");
                    MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), req.orderNos[0]);
                    dt = DbHelper.SelectAll(sbSql.ToString(), orderParam);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        string jysj = DbUtils.GetString(dt.Rows[0]["JSSJ"]);
                        int ordertotal = DbUtils.GetMoney(dt.Rows[0]["XSJE"]);
                        // Zero totals are refused here as well as returns, which is stricter than
                        // GetTicketInfo, where only a negative total fails.
                        if (ordertotal <= 0)
                        {
                            //退货的-不允许查
                            msgInfo = ErrorMsg.E2001("不是销售交易");
                            return false;
                        }
                        else
                        {
                            // The local answer reports status "0" with the transaction time and
                            // the amount, without contacting the platform.
                            R_QueryFP_result res_r = new R_QueryFP_result();
                            res_r.status = "0";
                            res_r.jysj = jysj;
                            res_r.statusMsg = "未开票";
                            res_r.orderAmount =Convert.ToString(MiriLin.Utils.CommonUtils.MoneyToDouble(ordertotal));

                            // For freetax tills the phone comes from the certificate data. A
                            // missing row returns false.
                            if (sktCfg.permit_freetax == 1)
                            {
                                sbSql.Clear();
                                sbSql.Append("SELECT LKXM,SJHM from " + (isToday ? "SKTPOS_CERTIFICATEINFO" : "POS_CERTIFICATEINFO") + " WHERE ORDERNO=:ORDERNO");
                                MiriLin.Utils.CommonUtils.WriteSqlLog(sbSql.ToString(), sktno);
                                dt = DbHelper.SelectAll(sbSql.ToString(), orderParam);
                                if (dt != null && dt.Rows.Count > 0)
                                {
                                    //获取手机号
                                    Phone = DbUtils.GetString(dt.Rows[0]["SJHM"]);
                                }
                                else
                                {
                                    MiriLin.Utils.CommonUtils.WriteLog("从交易中查乘客信息失败", sktno);
                                    return false;
                                }
                            }
                            res_r.phone = Phone;


                            MiriLin.Data.R_QueryFP_result_list rs = new R_QueryFP_result_list();
                            rs.result.Add(res_r);
                           
                           // resObj receives the result list, which holds this one entry, and the
                           // platform is not called.
                           resObj = rs.result;
                            return true;


                        }
                    }
                    else
                    {
                        // No header row for the order in the chosen table yields a "transaction
                        // not found" error.
                        MiriLin.Utils.CommonUtils.WriteLog("从XSJL或SKTXSJL中查小票信息失败",  req.orderNos[0]);
                        msgInfo = ErrorMsg.E2001("交易不存在");
                        return false;
                    }
                }
            }



            NorvaVo.Data.InterfaceParam inf;
            string errMsg;
            bool isOk = NorvaVo.DBProc.PosDBProc.GetInterfaceParam("801", out inf, out errMsg);
            if (!isOk)
            {
                msgInfo = ErrorMsg.E2001("取配置失败");
                return false;
            }


            string senid = "";
            string subUrl = inf.Val3;
            string order = "";

            try
            {
                string appKey = inf.Appkey;
                string appSecret = inf.Appsecret;
                string taxnum = inf.Val1;
                string token = inf.Val4;
                senid = System.Guid.NewGuid().ToString().Replace("-", "").Substring(0, 32);
                string subMethod = "nuonuo.ElectronInvoice.queryInvoiceResult";
                // The whole incoming request is serialized as the query payload, so its field
                // names must match what the platform expects.
                order = MiriLin.Utils.JsonHelper.SerializeObject(req);

                MiriLin.Utils.CommonUtils.WriteLog("appKey：\n" + appKey, "");

                MiriLin.Utils.CommonUtils.WriteLog("taxnum：\n" + taxnum, "");

                MiriLin.Utils.CommonUtils.WriteLog("senid：\n" + senid, "");

                MiriLin.Utils.CommonUtils.WriteLog("method：\n" + subMethod, "");

                MiriLin.Utils.CommonUtils.WriteLog("请求：\n" + order, "");


                // The query goes through the same synchronous SDK call as invoicing, with a fresh
                // 32-character request id and the configured credentials.
                string sendJsonStr = NuonuoSDK.NNOpenSDK.sendPostSyncRequest(subUrl, senid, appKey, appSecret, token, taxnum, subMethod, order);

                MiriLin.Utils.CommonUtils.WriteLog("返回：\n" + sendJsonStr, "");


                try
                {
                    result = MiriLin.Utils.JsonHelper.DeserializeJsonToObject<R_QueryFP>(sendJsonStr);
                }
                catch (Exception)
                {
                    msgInfo = ErrorMsg.E2001("出参转化失败");
                    return false;
                }
                // Any code other than "E0000" becomes an error carrying the platform's describe
                // text.
                if (result.code!="E0000")
                {
                    msgInfo = ErrorMsg.E2001("接口失败" + result.describe);
                    return false;
                }
            }
            catch (NuonuoSDK.NNException ex)
            {

                MiriLin.Utils.CommonUtils.WriteLog("返回：\n" + ex.Message, "");
                msgInfo = ErrorMsg.E2001("接口失败" + ex.Message);
                return false;
            }

            // On success resObj is the platform's result payload, not the whole reply.
            resObj = result.result;
            return true;
        }
        #endregion
    }
}
