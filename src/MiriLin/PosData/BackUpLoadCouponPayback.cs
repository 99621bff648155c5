/**********************************************
 * 类作用：回传优惠券信息
**********************************************/
namespace MiriLin.PosData
{
    public class BackUpLoadCouponPayback
    {
        /// <summary>
        /// 优惠券类别
        /// </summary>
        public int couponType;
        /// <summary>
        /// 优惠券类别名称
        /// </summary>
        public string couponTypeName;
        /// <summary>
        /// 支付金额
        /// </summary>
        public int payMoney;
    }
}
