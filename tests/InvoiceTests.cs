using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using CommonService;
using InvoicePlatform;
using MiriLin.Data;
using Newtonsoft.Json.Linq;
using NorvaVo.Proc;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The invoice platform stand-in, where INTERFACE_PARAM 801 of db/schema.sql points.
    /// </summary>
    public class PlatformFixture : IDisposable
    {
        private readonly PlatformServer server = new PlatformServer("http://127.0.0.1:8017/");

        public PlatformFixture()
        {
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    public class InvoiceTests : IClassFixture<PlatformFixture>
    {
        private delegate bool Handler(object reqObj, out object resObj, out MsgInfo msgInfo);

        private static bool Call(Handler handler, string json, out object resObj, out MsgInfo msgInfo)
        {
            // Passing a JObject rather than the raw string matches what the host hands the
            // handlers.
            return handler(JObject.Parse(json), out resObj, out msgInfo);
        }

        private static void Invoiced(Ticket sale, string fpdm, string fphm)
        {
            // Marks a sale as already invoiced with an FPJL row: STATUS 0, the given invoice code
            // and number, and a fixed buyer name and phone. The return tests expect these to be
            // copied into FPJL_CH.
            TestData.Exec("insert into FPJL (SKTNO,JLBH,STATUS,FPDM,FPHM,BUYERNAME,PHONE,ORDERNO) values (:SKTNO, 1, 0, :FPDM, :FPHM, :BUYERNAME, '13900000003', :ORDERNO)",
                new { SKTNO = sale.Sktno, FPDM = fpdm, FPHM = fphm, BUYERNAME = "买方", ORDERNO = sale.OrderNo });
        }

        private static DataTable Rows(string table, Ticket t)
        {
            return TestData.Select("select * from " + table + " where SKTNO=:SKTNO order by 1", new { SKTNO = t.Sktno });
        }

        [Fact]
        public void KjfpIssuesBlueInvoiceAndSendsReceipt()
        {
            // The asserts below rely on this sale having two lines, 9001 and 9002, with the second
            // worth 18.00 and a total of 28.00.
            Ticket sale = TestData.Sale(28, 0);
            StringWriter output = new StringWriter();
            TextWriter old = Console.Out;
            // Output is captured because the receipt stub reports SaveReceipt only through
            // LogHelper on standard output. The finally restores it even if KJFP throws.
            Console.SetOut(output);
            object resObj;
            MsgInfo msgInfo;
            bool ok;
            try
            {
                ok = Call(PosProc.KJFP, "{\"storeId\":9,\"orderNo\":\"" + sale.OrderNo + "\",\"buyerName\":\"测试公司\",\"buyerPhone\":\"13900000002\",\"invoiceType\":\"1\",\"pushMode\":\"0\",\"email\":\"a@example.com\"}", out resObj, out msgInfo);
            }
            finally
            {
                Console.SetOut(old);
            }
            Assert.True(ok);
            JObject answer = JObject.Parse((string)resObj);
            Assert.Equal("E0000", (string)answer["code"]);
            // This platform serial must reappear as FPQQLSH on the FPJL row and as receiptNo in
            // the receipt request.
            string serial = (string)answer["result"]["invoiceSerialNum"];

            DataTable fpjl = Rows("FPJL", sale);
            Assert.Equal(1, fpjl.Rows.Count);
            Assert.Equal(serial, fpjl.Rows[0]["FPQQLSH"]);
            Assert.Equal(28.00m, fpjl.Rows[0]["HSJE"]);
            Assert.Equal("测试公司", fpjl.Rows[0]["BUYERNAME"]);
            DataTable lines = TestData.Select("select SP_ID,INX,HSJE from FPJL_SP where SKTNO=:SKTNO order by INX", new { SKTNO = sale.Sktno });
            Assert.Equal(2, lines.Rows.Count);
            Assert.Equal(9001, lines.Rows[0]["SP_ID"]);
            Assert.Equal(9002, lines.Rows[1]["SP_ID"]);
            Assert.Equal(2, lines.Rows[1]["INX"]);
            Assert.Equal(18.00m, lines.Rows[1]["HSJE"]);
            // orderNum is the first field of ReceiptCreateReq, so it follows the logged title
            // directly.
            Assert.Contains("SaveReceipt {\"orderNum\":\"" + sale.OrderNo + "\"", output.ToString());
            Assert.Contains("\"receiptNo\":\"" + serial + "\"", output.ToString());
        }

        [Fact]
        public void KjfpIssuesRedInvoiceForReturn()
        {
            Ticket sale = TestData.Sale(28, 0);
            // The request names the invoice to reverse by the same code and number, sent as fpdm
            // and fphm.
            Invoiced(sale, "011001900111", "00000001");
            Ticket ret = TestData.Return(sale);
            object resObj;
            MsgInfo msgInfo;
            Assert.True(Call(PosProc.KJFP, "{\"storeId\":9,\"orderNo\":\"" + ret.OrderNo + "\",\"invoiceType\":\"2\",\"fpdm\":\"011001900111\",\"fphm\":\"00000001\",\"pushMode\":\"0\"}", out resObj, out msgInfo));
            string serial = (string)JObject.Parse((string)resObj)["result"]["invoiceSerialNum"];

            DataTable ch = Rows("FPJL_CH", ret);
            Assert.Equal(1, ch.Rows.Count);
            Assert.Equal(1, ch.Rows[0]["STATUS"]);
            Assert.Equal(serial, ch.Rows[0]["FPQQLSH"]);
            // Return amounts are stored negated: the 28.00 sale becomes -28.00.
            Assert.Equal(-28.00m, ch.Rows[0]["HSJE"]);
            // The buyer comes from the original FPJL row, since the request carries none.
            Assert.Equal("买方", ch.Rows[0]["BUYERNAME"]);
            Assert.Equal(2, Rows("FPJL_CH_SP", ret).Rows.Count);
        }

        [Fact]
        public void CancelFpPostsRedLetterAndStoresItsSerial()
        {
            Ticket sale = TestData.Sale(28, 0);
            Invoiced(sale, "011001900111", "00000002");
            Ticket ret = TestData.Return(sale);
            object resObj;
            MsgInfo msgInfo;
            // CancelFP answers with the red-letter serial as a plain string, not a JSON document.
            Assert.True(Call(PosProc.CancelFP, "{\"orderno\":\"" + ret.OrderNo + "\"}", out resObj, out msgInfo));
            Assert.False(string.IsNullOrEmpty((string)resObj));

            DataTable ch = Rows("FPJL_CH", ret);
            Assert.Equal(1, ch.Rows.Count);
            Assert.Equal(1, ch.Rows[0]["STATUS"]);
            Assert.Equal(resObj, ch.Rows[0]["FPQQLSH"]);
            Assert.Equal("00000002", ch.Rows[0]["FPHM"]);
            DataTable lines = TestData.Select("select SP_ID,HSJE from FPJL_CH_SP where SKTNO=:SKTNO order by INX", new { SKTNO = ret.Sktno });
            Assert.Equal(2, lines.Rows.Count);
            Assert.Equal(-18.00m, lines.Rows[1]["HSJE"]);

            // the red-letter API unreachable: false, and nothing stored
            Ticket sale2 = TestData.Sale(28, 0);
            Invoiced(sale2, "011001900111", "00000004");
            Ticket ret2 = TestData.Return(sale2);
            // Points the red-letter URL at a port the fixture does not serve, so the post fails.
            // The finally restores 8017 because this row is shared by every test.
            TestData.Exec("update INTERFACE_PARAM set URL='http://127.0.0.1:8019/redletter' where CODE='801'", new { });
            try
            {
                Assert.False(Call(PosProc.CancelFP, "{\"orderno\":\"" + ret2.OrderNo + "\"}", out resObj, out msgInfo));
            }
            finally
            {
                TestData.Exec("update INTERFACE_PARAM set URL='http://127.0.0.1:8017/redletter' where CODE='801'", new { });
            }
            // Both failure texts arrive run together in one message, and no FPJL_CH row is kept.
            Assert.Contains("冲红失败访问失败", msgInfo.msg);
            Assert.Equal(0, Rows("FPJL_CH", ret2).Rows.Count);
        }

        [Fact]
        public void QueryFpAnswersLocallyThenFromThePlatform()
        {
            Ticket sale = TestData.Sale(28, 0);
            string query = "{\"orderNos\":[\"" + sale.OrderNo + "\"],\"isOfferInvoiceDetail\":\"1\"}";
            object resObj;
            MsgInfo msgInfo;
            Assert.True(Call(PosProc.QueryFP, query, out resObj, out msgInfo));
            // Before any invoice exists, QueryFP answers from local data, typed as
            // R_QueryFP_result with status 0.
            R_QueryFP_result local = Assert.Single((List<R_QueryFP_result>)resObj);
            Assert.Equal("0", local.status);
            Assert.Equal("未开票", local.statusMsg);
            // The local amount is written without trailing zeros: 28, not 28.00.
            Assert.Equal("28", local.orderAmount);
            Assert.Contains("2026", local.jysj);

            Assert.True(Call(PosProc.KJFP, "{\"storeId\":9,\"orderNo\":\"" + sale.OrderNo + "\",\"buyerName\":\"测试公司\",\"buyerPhone\":\"13900000002\",\"invoiceType\":\"1\"}", out resObj, out msgInfo));
            string serial = (string)JObject.Parse((string)resObj)["result"]["invoiceSerialNum"];
            Assert.True(Call(PosProc.QueryFP, query, out resObj, out msgInfo));
            Result1 invoice = Assert.Single((List<Result1>)resObj);
            Assert.Equal(serial, invoice.serialNo);
            Assert.Equal("2", invoice.status);
            Assert.Equal("28", invoice.orderAmount);
            Assert.Equal("测试公司", invoice.payerName);
            Assert.Equal(2, invoice.invoiceItems.Count);
        }

        [Fact]
        public void PlatformRefusals()
        {
            // blue: a sale without a buyer name is refused; nothing is stored
            Ticket sale = TestData.Sale(28, 0);
            object resObj;
            MsgInfo msgInfo;
            Assert.False(Call(PosProc.KJFP, "{\"storeId\":9,\"orderNo\":\"" + sale.OrderNo + "\",\"invoiceType\":\"1\"}", out resObj, out msgInfo));
            Assert.Contains("接口失败", msgInfo.msg);
            Assert.Equal(0, Rows("FPJL", sale).Rows.Count);

            // red: a refusal (no invoice code and number) stores STATUS 2
            Invoiced(sale, "011001900111", "00000003");
            Ticket ret = TestData.Return(sale);
            Assert.True(Call(PosProc.KJFP, "{\"storeId\":9,\"orderNo\":\"" + ret.OrderNo + "\",\"invoiceType\":\"2\"}", out resObj, out msgInfo));
            DataTable ch = Rows("FPJL_CH", ret);
            Assert.Equal(2, ch.Rows[0]["STATUS"]);
            Assert.Equal("", ch.Rows[0]["FPQQLSH"]);

            // red letter: an invoice stored without code and number is refused and stored with STATUS 2
            Ticket sale2 = TestData.Sale(28, 0);
            Invoiced(sale2, null, null);
            Ticket ret2 = TestData.Return(sale2);
            // A refused red letter still returns true, with an empty string as the serial, and
            // both line rows are kept.
            Assert.True(Call(PosProc.CancelFP, "{\"orderno\":\"" + ret2.OrderNo + "\"}", out resObj, out msgInfo));
            Assert.Equal("", resObj);
            Assert.Equal(2, Rows("FPJL_CH", ret2).Rows[0]["STATUS"]);
            Assert.Equal(2, Rows("FPJL_CH_SP", ret2).Rows.Count);
        }

        [Fact]
        public void CancelFpWithoutInvoiceAndQueryFpOfUnknownOrderAnswerFalse()
        {
            object resObj;
            MsgInfo msgInfo;
            Ticket sale = TestData.Sale(28, 0);
            // The sale has no FPJL row to reverse, so the answer is false with only the failure
            // text.
            Assert.False(Call(PosProc.CancelFP, "{\"orderno\":\"" + sale.OrderNo + "\"}", out resObj, out msgInfo));
            Assert.Equal("冲红失败", msgInfo.msg);
            Assert.Equal(0, Rows("FPJL_CH", sale).Rows.Count);

            // An order that matches nothing gives false rather than an empty list.
            Assert.False(Call(PosProc.QueryFP, "{\"orderNos\":[\"no-such-order\"]}", out resObj, out msgInfo));
            Assert.Contains("订单没有查到", msgInfo.msg);
        }
    }
}
