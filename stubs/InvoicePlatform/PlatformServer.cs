// Stand-in for the invoice platform's server. It keeps the invoices it issues in memory and computes every answer
// from the request:
// - open API (any path but /redletter; the method in the request header "method"): requestBilling and
//   queryInvoiceResult;
// - red-letter API (/redletter): the form field order = the DES/CBC hex of a BillingOrder, decrypted with the
//   appSettings "dzfpKey".
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using MiriLin.Data;
using MiriLin.PosData;
using Newtonsoft.Json;

namespace InvoicePlatform
{
    public class PlatformServer
    {
        private class KeptInvoice
        {
            public string SerialNo;
            public string InvoiceCode;
            public string InvoiceNo;
            public DateTime Time;
            public InvoiceOrder Order;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly List<KeptInvoice> invoices = new List<KeptInvoice>();
        private int serial;

        public PlatformServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                string answer;
                lock (invoices)
                {
                    answer = context.Request.Url.AbsolutePath.EndsWith("/redletter")
                        ? RedLetter(body)
                        : OpenApi(context.Request.Headers["method"], body);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string NewSerial()
        {
            serial++;
            return DateTime.Now.ToString("yyyyMMddHHmmss") + serial.ToString("D4");
        }

        private string OpenApi(string method, string content)
        {
            if (method == "nuonuo.electronInvoice.requestBilling")
            {
                return RequestBilling(JsonConvert.DeserializeObject<InvoiceOrder1>(content).order);
            }
            if (method == "nuonuo.ElectronInvoice.queryInvoiceResult")
            {
                return QueryInvoiceResult(JsonConvert.DeserializeObject<P_QueryFP>(content));
            }
            return JsonConvert.SerializeObject(new R_FPKJ { code = "E1000", describe = "unknown method " + method });
        }

        private string RequestBilling(InvoiceOrder order)
        {
            string missing = order == null ? "order"
                : string.IsNullOrEmpty(order.orderNo) ? "orderNo"
                : string.IsNullOrEmpty(order.buyerName) ? "buyerName"
                : order.invoiceDetail == null || order.invoiceDetail.Count == 0 ? "invoiceDetail"
                : order.invoiceType == "2" && (string.IsNullOrEmpty(order.invoiceCode) || string.IsNullOrEmpty(order.invoiceNum)) ? "invoiceCode/invoiceNum"
                : null;
            if (missing != null)
            {
                return JsonConvert.SerializeObject(new R_FPKJ { code = "E1001", describe = "missing " + missing });
            }
            KeptInvoice kept = new KeptInvoice
            {
                SerialNo = NewSerial(),
                InvoiceCode = "031001900211",
                InvoiceNo = (10000000 + serial).ToString(),
                Time = DateTime.Now,
                Order = order,
            };
            invoices.Add(kept);
            return JsonConvert.SerializeObject(new R_FPKJ { code = "E0000", describe = "开票提交成功", result = new Result { invoiceSerialNum = kept.SerialNo } });
        }

        private string QueryInvoiceResult(P_QueryFP query)
        {
            // Every kept invoice is reported as issued (status 2) from the moment it was
            // requested. This stub never reports one as still in progress, which the platform's
            // asynchronous issuing can.
            List<Result1> found = invoices
                .Where(k => (query.serialNos != null && query.serialNos.Contains(k.SerialNo)) || (query.orderNos != null && query.orderNos.Contains(k.Order.orderNo)))
                .Select(k => new Result1
                {
                    serialNo = k.SerialNo,
                    orderNo = k.Order.orderNo,
                    status = "2",
                    statusMsg = "开票完成",
                    invoiceCode = k.InvoiceCode,
                    invoiceNo = k.InvoiceNo,
                    invoiceTime = (long)(k.Time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds,
                    orderAmount = Sum(k.Order.invoiceDetail.Select(d => d.taxIncludedAmount)),
                    taxAmount = Sum(k.Order.invoiceDetail.Select(d => d.tax)),
                    exTaxAmount = Sum(k.Order.invoiceDetail.Select(d => d.taxExcludedAmount)),
                    payerName = k.Order.buyerName,
                    phone = k.Order.buyerPhone,
                    invoiceItems = query.isOfferInvoiceDetail != "1" ? null : k.Order.invoiceDetail.Select(d => new InvoiceItemsItem
                    {
                        itemName = d.goodsName,
                        itemUnit = d.unit,
                        itemPrice = d.price,
                        itemTaxRate = d.taxRate,
                        itemNum = d.num,
                        itemAmount = d.taxIncludedAmount,
                        itemTaxAmount = d.tax,
                        itemSpec = d.specType,
                        itemCode = d.goodsCode,
                        isIncludeTax = d.withTaxFlag,
                        invoiceLineProperty = d.invoiceLineProperty,
                        zeroRateFlag = d.zeroRateFlag,
                        favouredPolicyName = d.favouredPolicyName,
                        favouredPolicyFlag = d.favouredPolicyFlag,
                    }).ToList(),
                }).ToList();
            if (found.Count == 0)
            {
                return JsonConvert.SerializeObject(new R_QueryFP { code = "E1002", describe = "no invoice found" });
            }
            return JsonConvert.SerializeObject(new R_QueryFP { code = "E0000", describe = "查询成功", result = found });
        }

        private static string Sum(IEnumerable<string> amounts)
        {
            return amounts.Sum(a => string.IsNullOrEmpty(a) ? 0 : decimal.Parse(a, CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture);
        }

        private string RedLetter(string form)
        {
            BillingOrder order;
            try
            {
                string hex = form.Split('&').Where(p => p.StartsWith("order=")).Select(p => Uri.UnescapeDataString(p.Substring(6))).First();
                order = JsonConvert.DeserializeObject<BillingOrder>(Decrypt(hex));
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new invoiceRes { status = "9999", message = "cannot decrypt the order: " + ex.Message });
            }
            if (string.IsNullOrEmpty(order.identity))
            {
                return JsonConvert.SerializeObject(new invoiceRes { status = "9999", message = "identity is empty" });
            }
            if (order.order.kptype == "2" && (string.IsNullOrEmpty(order.order.fpdm) || string.IsNullOrEmpty(order.order.fphm)))
            {
                return JsonConvert.SerializeObject(new invoiceRes { status = "9999", message = "red invoice without fpdm or fphm" });
            }
            return JsonConvert.SerializeObject(new invoiceRes { status = "0000", message = "冲红请求已受理", fpqqlsh = NewSerial() });
        }

        private static string Decrypt(string hex)
        {
            string secret = ConfigurationManager.AppSettings["dzfpKey"];
            byte[] data = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider { Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            {
                ICryptoTransform decryptor = des.CreateDecryptor(Encoding.UTF8.GetBytes(secret.Substring(0, 8)), Encoding.UTF8.GetBytes(secret.Substring(8, 8)));
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
