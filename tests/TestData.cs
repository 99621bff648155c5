/*
 * Builds the database rows the handler tests read, and runs code with one appSettings value
 * changed. Sale writes shared reference rows with insert ignore, then a fresh till with one order,
 * two items and its payments, in either the plain or the SKT-prefixed tables. Return writes the
 * negated copy of a sale on an R-prefixed till that points back to it. WithAppSetting swaps
 * ConfigurationManager's internal configuration object for a wrapper and always restores it, a
 * process-wide change that needs tests not to run in parallel.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Internal;
using System.Data;
using System.Linq;
using System.Reflection;
using CommonService.Utils.Db;

namespace Tests
{
    /// <summary>
    /// Sale and return tickets of their own till, for the handlers to read.
    /// </summary>
    public class Ticket
    {
        /// <summary>
        /// T or R followed by eight digits. Return reuses the sale's digits, so a sale and its
        /// return differ only in the first letter.
        /// </summary>
        public string Sktno;
        /// <summary>
        /// Always the till number with -1 appended.
        /// </summary>
        public string OrderNo;
    }

    public static class TestData
    {
        /// <summary>
        /// Shared by every Sale call, so each ticket gets a freshly drawn till number.
        /// </summary>
        private static readonly Random random = new Random();

        public static void Exec(string sql, object param)
        {
            // Each statement goes through its own DbHelper transactional insert or update call.
            DbHelper.InsertOrUpdateSqlWithTran(sql, param);
        }

        public static DataTable Select(string sql, object param)
        {
            return DbHelper.SelectAll(sql, param);
        }

        /// <summary>
        /// A sale on a new till of store 9: water 2 x 5.00 and bread 20.00 less a 2.00 discount, paid with the given
        /// cash (invoiceable) and coupon (not invoiceable) amounts.
        /// </summary>
        public static Ticket Sale(decimal cash, decimal coupon, int freeTax = 0, bool today = false)
        {
            // A random number from 0 to 99999999, padded to eight digits; for example, 4521
            // becomes T00004521.
            Ticket t = new Ticket { Sktno = "T" + random.Next(100000000).ToString("D8") };
            t.OrderNo = t.Sktno + "-1";
            // insert ignore skips reference rows whose key already exists, so every Sale can write
            // them. Store 9, payment kinds 91 and 92, and goods 9001 and 9002 are shared by all
            // tickets.
            Exec("insert ignore into DZFP_DZB values (9, :KPRMC, '021-5555', :FDDZ, '6222 0001', :FHRMC, :SKRMC)", new { KPRMC = "开票员", FDDZ = "上海路1号", FHRMC = "复核人", SKRMC = "收款人" });
            Exec("insert ignore into SKFS values (91, :NAME, 0, 1, 0)", new { NAME = "现金" });
            Exec("insert ignore into SKFS values (92, :NAME, 1, 0, 7)", new { NAME = "购物券" });
            Exec("insert ignore into SPXX values (9001, 'W1', :NAME, '01', :UNIT, '550ml', 0.13, '6900000000011', 0)", new { NAME = "矿泉水", UNIT = "瓶" });
            Exec("insert ignore into SPXX values (9002, 'B1', :NAME, '02', :UNIT, '100g', 0.09, '6900000000028', 0)", new { NAME = "面包", UNIT = "个" });
            // The till belongs to store 9 and records the freeTax flag.
            Exec("insert into SKT values (:SKTNO, 9, :FREETAX)", new { SKTNO = t.Sktno, FREETAX = freeTax });
            // today picks the SKT-prefixed order, payment and tax-free tables instead of the plain
            // ones. The item table name below is spelled out but follows the same rule.
            string prefix = today ? "SKT" : "";
            // XSJE 28 is the items' total less discount: 10 + 20 - 2. The fixed end time keeps the
            // ticket independent of the clock.
            Exec("insert into " + prefix + "POS_ORDER (SKTNO,JLBH,ORDERNO,STATUS,JSSJ,XSJE) values (:SKTNO, 1, :ORDERNO, 1, :JSSJ, 28)", new { SKTNO = t.Sktno, ORDERNO = t.OrderNo, JSSJ = new DateTime(2026, 12, 1, 10, 30, 0) });
            string items = "insert into " + (today ? "SKTORDER_ITEM" : "ORDER_ITEM") + " values (:SKTNO, 1, :ORDERNO, :GUID, 1, :INX, :SP_ID, :XSSL, :LSDJ, :XSJE, 0, :ZKJE)";
            Exec(items, new { SKTNO = t.Sktno, ORDERNO = t.OrderNo, GUID = "g1", INX = 1, SP_ID = 9001, XSSL = 2, LSDJ = 5, XSJE = 10, ZKJE = 0 });
            // Bread carries ZKJE 2, the discount that brings its invoiceable share down to 18.
            Exec(items, new { SKTNO = t.Sktno, ORDERNO = t.OrderNo, GUID = "g2", INX = 2, SP_ID = 9002, XSSL = 1, LSDJ = 20, XSJE = 20, ZKJE = 2 });
            string pay = "insert into " + prefix + "ORDER_PAY (SKTNO,JLBH,SKFS,SKJE,YYJE) values (:SKTNO, 1, :SKFS, :SKJE, 0)";
            // Cash, kind 91, is always written, even when zero; the coupon row is written only
            // when nonzero.
            Exec(pay, new { SKTNO = t.Sktno, SKFS = 91, SKJE = cash });
            if (coupon != 0)
            {
                Exec(pay, new { SKTNO = t.Sktno, SKFS = 92, SKJE = coupon });
            }
            if (freeTax == 1)
            {
                string freetax = "insert into " + prefix + "POS_ORDER_FREETAX values (:ORDERNO, :GUID, 0)";
                // Both items are listed in the tax-free table by their GUIDs g1 and g2.
                Exec(freetax, new { ORDERNO = t.OrderNo, GUID = "g1" });
                Exec(freetax, new { ORDERNO = t.OrderNo, GUID = "g2" });
                Exec("insert into " + prefix + "POS_CERTIFICATEINFO values (:ORDERNO, :LKXM, '13700000007')", new { ORDERNO = t.OrderNo, LKXM = "旅客甲" });
            }
            return t;
        }

        /// <summary>
        /// The return of the whole sale, on a till of its own.
        /// </summary>
        public static Ticket Return(Ticket sale)
        {
            // The return till reuses the sale's digits, with R in place of the first letter.
            Ticket t = new Ticket { Sktno = "R" + sale.Sktno.Substring(1) };
            t.OrderNo = t.Sktno + "-1";
            Exec("insert into SKT values (:SKTNO, 9, 0)", new { SKTNO = t.Sktno });
            // The return order stores -28 and passes the sale's till as OLD, which links it back
            // to the sale. It is always written to the plain tables, with the current time.
            Exec("insert into POS_ORDER values (:SKTNO, 1, :ORDERNO, 1, :JSSJ, -28, :OLD, 1)", new { SKTNO = t.Sktno, ORDERNO = t.OrderNo, JSSJ = DateTime.Now, OLD = sale.Sktno });
            string items = "insert into ORDER_ITEM values (:SKTNO, 1, :ORDERNO, :GUID, 1, :INX, :SP_ID, :XSSL, :LSDJ, :XSJE, 0, :ZKJE)";
            // Quantities, amounts and the discount mirror the sale with their signs reversed.
            Exec(items, new { SKTNO = t.Sktno, ORDERNO = t.OrderNo, GUID = "g1", INX = 1, SP_ID = 9001, XSSL = -2, LSDJ = 5, XSJE = -10, ZKJE = 0 });
            Exec(items, new { SKTNO = t.Sktno, ORDERNO = t.OrderNo, GUID = "g2", INX = 2, SP_ID = 9002, XSSL = -1, LSDJ = 20, XSJE = -20, ZKJE = -2 });
            // A single cash refund of -28 balances the negated items.
            Exec("insert into ORDER_PAY (SKTNO,JLBH,SKFS,SKJE,YYJE) values (:SKTNO, 1, 91, -28, 0)", new { SKTNO = t.Sktno });
            return t;
        }

        /// <summary>
        /// Runs the action with one appSettings value changed, for the code that reads ConfigurationManager.AppSettings.
        /// </summary>
        public static void WithAppSetting(string key, string value, Action action)
        {
            // Locates ConfigurationManager's private static field by its type
            // IInternalConfigSystem rather than by name; First throws if no such field exists.
            FieldInfo field = typeof(ConfigurationManager).GetFields(BindingFlags.Static | BindingFlags.NonPublic).First(f => f.FieldType == typeof(IInternalConfigSystem));
            IInternalConfigSystem inner = (IInternalConfigSystem)field.GetValue(null);
            // Copies the current appSettings, so only the one key differs inside the action.
            NameValueCollection settings = new NameValueCollection(ConfigurationManager.AppSettings);
            settings[key] = value;
            field.SetValue(null, new ChangedSettings { inner = inner, settings = settings });
            try
            {
                action();
            }
            finally
            {
                // Restores the original configuration object even when the action throws, so later
                // tests see the real settings.
                field.SetValue(null, inner);
            }
        }

        /// <summary>
        /// Wraps the original configuration: the appSettings section answers with the changed copy,
        /// and every other section and call goes to inner.
        /// </summary>
        private class ChangedSettings : IInternalConfigSystem
        {
            public IInternalConfigSystem inner;
            public NameValueCollection settings;

            public object GetSection(string configKey)
            {
                return configKey == "appSettings" ? settings : inner.GetSection(configKey);
            }

            public void RefreshConfig(string sectionName)
            {
                inner.RefreshConfig(sectionName);
            }

            public bool SupportsUserConfig
            {
                get { return inner.SupportsUserConfig; }
            }
        }
    }
}
