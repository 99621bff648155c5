/**********************************************
 * 类作用：销售单对象
**********************************************/

using System.Collections.Generic;

namespace MiriLin.PosData
{
    /// <summary>
    /// 子小票
    /// </summary>
    public class SubTicket
    {
        /// <summary>
        /// 子小票自增ID
        /// </summary>
        public int subTicktInx; 
        /// <summary>
        /// 营业员Id
        /// </summary>
        public int personId;
        /// <summary>
        /// 营业员代码
        /// </summary>
        public string personCode;
        /// <summary>
        /// 营业员部门ID
        /// </summary>
        public int personDeptid;  
        /// <summary>
        /// 部门Code
        /// </summary>
        public string deptCode; 
        /// <summary>
        /// 导购员导入的小票ID
        /// </summary>
        public int mobileBillId;    
        /// <summary>
        /// 商品信息
        /// </summary>
        public List<Goods> goods; 
        /// <summary>
        /// 部门Id
        /// </summary>
        public int deptId;
        /// <summary>
        /// 部门名称
        /// </summary>
        private string DeptName;
        /// <summary>
        /// 部门名称
        /// </summary>
        public string deptName
        {
            get
            {
                return DeptName;
            }
            set
            {
                DeptName = value;
            }
        }

    }

    /// <summary>
    /// 生成小票明细对象
    /// </summary>
    public class GoodsVipDisc
    {
        /// <summary>
        /// 折扣系数
        /// </summary>
        public double DiscRate;
        /// <summary>
        /// 零售价折扣系数
        /// </summary>
        public double MultiDiscRate;
        /// <summary>
        /// 优惠精度
        /// </summary>
        public int PrecisionType;
        /// <summary>
        /// 优惠组合方式
        /// </summary>
        public int DiscCombinationType;
        /// <summary>
        /// 优惠单号
        /// </summary>
        public int DiscBillId;
        /// <summary>
        /// 业务流水号
        /// </summary>
        public int GoodInx;
        /// <summary>
        ///  优惠金额
        /// </summary>
        public int DiscMoney;
    }
    /// <summary>
    /// 部门商品编码
    /// </summary>
    public class DeptGoodsCode
    {
        public string deptCode;
        public string articleCode;
    }
    /// <summary>
    /// 支付方式
    /// </summary>
    public class Payment
    {
        /// <summary>
        /// 付款代码
        /// </summary>
        public int Id;

        /// <summary>
        /// 付款名称
        /// </summary>
        public string Name;
        public int PaymentType;

        /// <summary>
        /// 零钞只用类型 1 微信  2 支付宝
        /// </summary>
        public int ChangeType;
        public int Yhjid;
        public int PayedMoney;

        /// <summary>
        /// 超收金额
        /// </summary>
        public int MorePayedMoney;
        public int realuserMoney;
        public int zlclfs;
        public int mZLYYJE;
        /// <summary>
        /// 销售实洋
        /// </summary>
        public int xssx;
        /// <summary>
        /// 本次积分付款
        /// </summary>
        public int bj_jf;
        /// <summary>
        /// 会员余额
        /// </summary>
        public int yYje;
        /// <summary>
        /// 这一笔付款之后的总付款
        /// </summary>
        public int sumSkfsMoney;
        /// <summary>
        /// 付款记录
        /// </summary>
        public int sumSkfsNumber;
        /// <summary>
        /// 本次分付
        /// </summary>
        public int bjfp;

    }

    /// <summary>
    /// 商品(金额以“分”为单位)
    /// </summary>
    public class Goods
    {
        /// <summary>
        /// 商品ID
        /// </summary>
        public int Id;
        public string Code;
        public string Name;
        /// <summary>
        /// 商品分类
        /// </summary>
        public string ClassType;
        public string Unit;
        /// <summary>
        /// 规格
        /// </summary>
        public string logoName;
        public string BarCode;
        public double SaleCount;
        public int Price;
        public int SaleMoney;
        public int Discount;
        /// <summary>
        /// 税率
        /// </summary>
        public double taxrate;
        /// <summary>
        /// 免税标记
        /// </summary>
        public int Ms_bj;
        /// <summary>
        /// 原子小票序号
        /// </summary>
        public int SubTicktInx_old;
        /// <summary>
        /// 原商品序号
        /// </summary>
        public int SubGoodsInx_old;
        /// <summary>
        /// 开票金额
        /// </summary>
        public int je;
        /// <summary>
        /// 税额
        /// </summary>
        public int se;
    }

    /// <summary>
    /// 小票信息(金额以“分”为单位)
    /// </summary>
    public class TicketInfo
    {
        /// <summary>
        /// 交易时间
        /// </summary>
        public string Jysj;
        public int TotalMoney;
        public int Taxtotal;
        public List<Goods> GoodList = new List<Goods>();
        public List<Payment> PayMents = new List<Payment>();
    }
}
