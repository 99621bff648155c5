/**********************************************
 * 类作用：回传优惠券回传数据接口
**********************************************/
namespace MiriLin.PosData
{
    public class BackUpLoadOfferBackCoupon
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
        /// 有效期
        /// </summary>
        public string validDate;
        /// <summary>
        /// 上送金额
        /// </summary>
        public int offerMoney;
        /// <summary>
        /// 余额
        /// </summary>
        public int balance;
        /// <summary>
        /// 差额
        /// </summary>
        public int difference;
    }
}
