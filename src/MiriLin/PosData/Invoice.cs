using System.Collections.Generic;


namespace MiriLin.PosData
{
    public class InvoiceDetail
    {
        /// <summary>
        /// 规格型号
        /// </summary>
        public string specType { get; set; }
        /// <summary>
        /// 不含税金额
        /// </summary>
        public string taxExcludedAmount { get; set; }
        /// <summary>
        /// 发票行性质
        /// </summary>
        public string invoiceLineProperty { get; set; }
        /// <summary>
        /// 优惠政策名称
        /// </summary>	
        public string favouredPolicyName { get; set; }
        /// <summary>
        /// 数量
        /// </summary>
        public string num { get; set; }
        /// <summary>
        /// 含税标志：
        /// 0不含税，
        /// 1含税
        /// </summary>
        public string withTaxFlag { get; set; }
        /// <summary>
        /// 税额
        /// </summary>
        public string tax { get; set; }
        /// <summary>
        /// 优惠政策标识：
        /// 0不使用，
        /// 1使用
        /// </summary>
        public string favouredPolicyFlag { get; set; }
        /// <summary>
        /// 税率
        /// </summary>
        public string taxRate { get; set; }
        /// <summary>
        /// 计量单位
        /// </summary>
        public string unit { get; set; }
        /// <summary>
        /// 折扣金额
        /// </summary>
        public string deduction { get; set; }
        /// <summary>
        /// 商品单价
        /// </summary>
        public string price { get; set; }
        /// <summary>
        /// 零税率标识：
        /// 空，非零税率，
        /// 0，出口零税，
        /// 1，免税，
        /// 2，不征收
        /// </summary>
        public string zeroRateFlag { get; set; }
        /// <summary>
        /// 商品编码
        /// </summary>
        public string goodsCode { get; set; }
        /// <summary>
        /// 自行编码
        /// </summary>
        public string selfCode { get; set; }
        /// <summary>
        /// 商品名称
        /// </summary>
        public string goodsName { get; set; }
        /// <summary>
        /// 含税金额
        /// </summary>
        public string taxIncludedAmount { get; set; }
    }

    //该类为了生成json数据
    public class InvoiceOrder1
    {
        public InvoiceOrder order = new InvoiceOrder();
    }
    public class InvoiceOrder
    {
        public InvoiceOrder()
        {
            invoiceDetail = new List<InvoiceDetail>();
        }
        /// <summary>
        /// 发票类型：（0,正票，1：负票）
        /// invoiceType
        /// </summary>
        public string invoiceType { get; set; }
        /// <summary>
        /// 清单标志：0不使用，1使用
        /// </summary>
        public string listFlag { get; set; }
        /// <summary>
        /// 推送方式：0否，1是
        /// pushMode
        /// </summary>
        public string pushMode { get; set; }
        /// <summary>
        /// 是否代理开票：Y代开 N不代开
        /// </summary>
        public string proxyInvoiceFlag { get; set; }

        public string departmentId { get; set; }//门店部门id
        public string clerkId { get; set; }//店员id
        public string buyerTel { get; set; }//购买方电话
        public string remark { get; set; }//备注
        public string checker { get; set; }//复核人 开票时传递
        public string payee { get; set; }//收款人
        public string buyerAddress { get; set; }//购买方地址
        public string buyerTaxNum { get; set; }//购买方的纳税人识别号
        public string invoiceLine { get; set; }//发票行性质:0正常行，1折扣行，2被折扣行
        public string email { get; set; }//邮件地址
        public string salerAccount { get; set; }//销售方银行账户
        public string orderNo { get; set; }//订单号
        public string salerTel { get; set; }//销售方电话
        public string callBackUrl { get; set; }//支付后回调地址:http://127.0.0.1:8081/pay/resultBack ,返回参数include:{“orderNo”:”12331321343123”,”code”:”0000”,”message”:”操作成功:,”result”:{“code”:”010”,”message”:”成功”}}
        public string billInfoNo { get; set; }//传递交易流水值
        public string buyerName { get; set; }//购买方名称
        public string invoiceDate { get; set; }//开票日期
        public string invoiceCode { get; set; }//发票代码
        public string invoiceNum { get; set; }//发票号码
        public string salerAddress { get; set; }//销售方地址
        public string clerk { get; set; }//店员 开票时传递
        public string buyerPhone { get; set; }//购买方电话
        public string buyerAccount { get; set; }//购买方银行账户
        public string productOilFlag { get; set; }//成品油标志：Y成品油，N非成品油
        public string salerTaxNum { get; set; }//销售方的纳税人识别号：开票时传递
        public string listName { get; set; }//清单名称：根据实际业务自定义名称：
        public List<InvoiceDetail> invoiceDetail { get; set; }

        //发票上送明细

    }
}
