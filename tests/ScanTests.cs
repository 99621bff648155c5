/*
 * Drives the scan-to-invoice handler PosProc.General end to end against the test database. Each
 * test builds tickets with TestData, sends a JObject carrying operater, orderno and content
 * through the Scan helper, and checks the invoiceRes it answers or the rows it writes. Two
 * operaters are exercised: queryInfoByOrderId, whose answer message decrypts to order JSON, and
 * callback, which stores an invoice in FPJL and FPJL_SP. The tests share database rows, so they
 * run one at a time under the assembly-wide setting declared in UtilsTests.
 */
using System.Data;
using CommonService;
using MiriLin.Data;
using Newtonsoft.Json.Linq;
using NorvaVo.Proc;
using Xunit;

namespace Tests
{
    public class ScanTests
    {
        /// <summary>
        /// Packs the three request fields into a JObject for PosProc.General and hands back its
        /// bool. The result object is cast with as, so res is null whenever the handler answers
        /// something other than an invoiceRes. When the bool is false, the reason is read from
        /// msgInfo.
        /// </summary>
        private static bool Scan(string operater, string orderNo, string content, out invoiceRes res, out MsgInfo msgInfo)
        {
            object resObj;
            JObject req = new JObject { ["operater"] = operater, ["orderno"] = orderNo, ["content"] = content };
            bool ok = PosProc.General(req, out resObj, out msgInfo);
            res = resObj as invoiceRes;
            return ok;
        }

        /// <summary>
        /// Runs queryInfoByOrderId for the ticket and requires a true result with status 0000. It
        /// returns the answer message passed through EncryptAndInterfaceParamTests.Decrypt and
        /// parsed as JSON, so any refusal fails the calling test here.
        /// </summary>
        private static JObject QueryInfo(Ticket t)
        {
            invoiceRes res;
            MsgInfo msgInfo;
            Assert.True(Scan("queryInfoByOrderId", t.OrderNo, null, out res, out msgInfo));
            Assert.Equal("0000", res.status);
            return JObject.Parse(EncryptAndInterfaceParamTests.Decrypt(res.message));
        }

        [Fact]
        public void QueryInfoByOrderIdAnswersEncryptedOrderData()
        {
            // today: true writes the SKT-prefixed tables, so this also checks that the handler
            // finds orders stored there.
            Ticket t = TestData.Sale(25, 5, today: true);
            JObject order = QueryInfo(t);
            Assert.Equal(t.OrderNo, (string)order["orderno"]);
            Assert.Equal("25", (string)order["ordertotal"]);
            Assert.Equal("开票员", (string)order["clerk"]);
            Assert.Equal("上海路1号", (string)order["saleaddress"]);
            Assert.Equal("收款人", (string)order["payee"]);
            JArray detail = (JArray)order["detail"];
            Assert.Equal(2, detail.Count);
            Assert.Equal("矿泉水", (string)detail[0]["goodsname"]);
            // The rate is the goods' value in SPXX, 0.13 for water.
            Assert.Equal("0.13", (string)detail[0]["taxrate"]);
            Assert.Equal("8.93", (string)detail[0]["taxamt"]);
            // The unit price is the line's invoiced amount over its quantity: 8.93 / 2 = 4.465.
            Assert.Equal("4.465", (string)detail[0]["price"]);
        }

        [Fact]
        public void CallbackStoresInvoiceAndItsLines()
        {
            Ticket t = TestData.Sale(25, 5);
            // The content reports 22.64 before tax and 2.36 tax, which together make the 25.00
            // expected in HSJE. The request serial is tied to the till so the stored FPJL row can
            // be matched.
            string content = "{\"c_orderno\":\"" + t.OrderNo + "\",\"c_kprq\":1765708200000,\"c_fpdm\":\"011001900111\",\"c_fphm\":\"00012345\","
                + "\"c_bhsje\":22.64,\"c_hjse\":2.36,\"c_fpqqlsh\":\"LSH-" + t.Sktno + "\",\"phone\":\"13900000001\",\"buyername\":\"个人\"}";
            invoiceRes res;
            MsgInfo msgInfo;
            Assert.True(Scan("callback", t.OrderNo, content, out res, out msgInfo));
            Assert.Equal("0000", res.status);
            Assert.Equal("同步成功", res.message);

            DataTable fpjl = TestData.Select("select FPDM,FPHM,FPQQLSH,HSJE,BHSJE,BUYERNAME,ORDERNO from FPJL where SKTNO=:SKTNO", new { SKTNO = t.Sktno });
            Assert.Equal(1, fpjl.Rows.Count);
            Assert.Equal("011001900111", fpjl.Rows[0]["FPDM"]);
            Assert.Equal("00012345", fpjl.Rows[0]["FPHM"]);
            Assert.Equal("LSH-" + t.Sktno, fpjl.Rows[0]["FPQQLSH"]);
            Assert.Equal(25.00m, fpjl.Rows[0]["HSJE"]);
            Assert.Equal(22.64m, fpjl.Rows[0]["BHSJE"]);
            Assert.Equal("个人", fpjl.Rows[0]["BUYERNAME"]);
            DataTable lines = TestData.Select("select SP_ID,HSJE,SE from FPJL_SP where SKTNO=:SKTNO order by INX", new { SKTNO = t.Sktno });
            Assert.Equal(2, lines.Rows.Count);
            // Traced for the bread line: 25 x 20 / 30 = 16.67.
            Assert.Equal(9002, lines.Rows[1]["SP_ID"]);
            // the callback's lines split the invoiced 25 over the items' sale amounts, 10 : 20
            Assert.Equal(16.67m, lines.Rows[1]["HSJE"]);

            // a sale whose items are returned has no lines to store: nothing is stored and the platform hears 9999
            Ticket returned = TestData.Sale(25, 5);
            // The Return result is not kept; what matters is that a return now points back to this
            // sale's till.
            TestData.Return(returned);
            // The same content is reused with only the order number swapped, so the returned state
            // of the sale is the one difference from the first call.
            Assert.True(Scan("callback", returned.OrderNo, content.Replace(t.OrderNo, returned.OrderNo), out res, out msgInfo));
            Assert.Equal("9999", res.status);
            Assert.Equal(0, TestData.Select("select 1 from FPJL where SKTNO=:SKTNO", new { SKTNO = returned.Sktno }).Rows.Count);
        }

        [Fact]
        public void OfflineModeAnswersWithoutDatabase()
        {
            // TEST=Y switches the handler to fixed answers, so an unknown order number and empty
            // callback content still succeed.
            TestData.WithAppSetting("TEST", "Y", () =>
            {
                invoiceRes res;
                MsgInfo msgInfo;
                Assert.True(Scan("queryInfoByOrderId", "no-such-order", null, out res, out msgInfo));
                Assert.Equal("0000", res.status);
                Assert.Equal("No.120161v9", (string)JObject.Parse(EncryptAndInterfaceParamTests.Decrypt(res.message))["orderno"]);
                Assert.True(Scan("callback", "no-such-order", "{}", out res, out msgInfo));
                Assert.Equal("同步成功", res.message);
            });
        }

        [Fact]
        public void InvoicedTicketAndReturnAnswer9999WithEncryptedReason()
        {
            Ticket sale = TestData.Sale(25, 5);
            // An FPJL row for the till marks the sale as already invoiced, so the query refuses it
            // with 9999 and a reason that decrypts from the message.
            TestData.Exec("insert into FPJL (SKTNO,JLBH,STATUS,ORDERNO) values (:SKTNO, 1, 0, :ORDERNO)", new { SKTNO = sale.Sktno, ORDERNO = sale.OrderNo });
            invoiceRes res;
            MsgInfo msgInfo;
            Assert.True(Scan("queryInfoByOrderId", sale.OrderNo, null, out res, out msgInfo));
            Assert.Equal("9999", res.status);
            Assert.Contains("已经开过", EncryptAndInterfaceParamTests.Decrypt(res.message));

            // A return ticket is refused with its own fixed reason text.
            Ticket ret = TestData.Return(TestData.Sale(25, 5));
            Assert.True(Scan("queryInfoByOrderId", ret.OrderNo, null, out res, out msgInfo));
            Assert.Equal("9999", res.status);
            Assert.Equal("是退货交易", EncryptAndInterfaceParamTests.Decrypt(res.message));
        }

        [Fact]
        public void UnknownOrderAndUnsupportedOperaterAnswerFalse()
        {
            invoiceRes res;
            MsgInfo msgInfo;
            // Unlike the 9999 answers, the handler's bool is false here, and the reason comes back
            // in msgInfo.msg rather than in res.
            Assert.False(Scan("queryInfoByOrderId", "no-such-order", null, out res, out msgInfo));
            Assert.Contains("订单没有查到", msgInfo.msg);
            Assert.False(Scan("callback", "no-such-order", "{}", out res, out msgInfo));
            Assert.Contains("订单没有查到", msgInfo.msg);
            // An operater other than the two handled ones is rejected with a fixed message.
            Assert.False(Scan("refund", "no-such-order", null, out res, out msgInfo));
            Assert.Equal("不支持此交易类型", msgInfo.msg);
        }

        [Fact]
        public void GetTicketInfoSplitsTheInvoiceableAmount()
        {
            // cash 25 counts, the coupon does not: 25 split 10 : 18 (20 less the discount), the last line the rest
            JObject order = QueryInfo(TestData.Sale(25, 5));
            // Traced: 25 x 10 / 28 = 8.93 for water, and the bread line takes the rest, 25 - 8.93
            // = 16.07.
            Assert.Equal("25", (string)order["ordertotal"]);
            Assert.Equal("8.93", (string)order["detail"][0]["taxamt"]);
            Assert.Equal("16.07", (string)order["detail"][1]["taxamt"]);
            // tax = amount x rate / (1 + rate), in fen: 893 x 0.13 / 1.13 = 102.7, 1607 x 0.09 / 1.09 = 132.7
            Assert.Equal("1.03", (string)order["detail"][0]["tax"]);
            Assert.Equal("1.33", (string)order["detail"][1]["tax"]);
            // The tax total is 1.03 + 1.33 = 2.36, and the total before tax is 25 - 2.36 = 22.64.
            Assert.Equal("2.36", (string)order["taxtotal"]);
            Assert.Equal("22.64", (string)order["bhtaxtotal"]);

            // cash 35 is capped at the items' total less discount, 28
            order = QueryInfo(TestData.Sale(35, 0));
            Assert.Equal("28", (string)order["ordertotal"]);
            // With the cap, the split reproduces each line exactly: 28 x 10 / 28 = 10 and 28 - 10
            // = 18.
            Assert.Equal("10", (string)order["detail"][0]["taxamt"]);
            Assert.Equal("18", (string)order["detail"][1]["taxamt"]);

            // nothing invoiceable
            invoiceRes res;
            MsgInfo msgInfo;
            // Paying all 28 by coupon leaves nothing invoiceable, which is answered as a 9999
            // refusal rather than a false return.
            Assert.True(Scan("queryInfoByOrderId", TestData.Sale(0, 28).OrderNo, null, out res, out msgInfo));
            Assert.Equal("9999", res.status);
            Assert.Contains("可开票金额为0", EncryptAndInterfaceParamTests.Decrypt(res.message));
        }

        [Fact]
        public void TaxFreeTillCarriesBuyerNameAndPhone()
        {
            // freeTax: 1 makes Sale add the tax-free item rows and the POS_CERTIFICATEINFO row,
            // whose name and phone the answer carries. The total stays 25, as for an ordinary
            // till.
            JObject order = QueryInfo(TestData.Sale(25, 5, freeTax: 1));
            Assert.Equal("旅客甲", (string)order["buyername"]);
            Assert.Equal("13700000007", (string)order["phone"]);
            Assert.Equal("25", (string)order["ordertotal"]);
        }
    }
}
