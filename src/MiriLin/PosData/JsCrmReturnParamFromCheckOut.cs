/*
 * Carries two point figures returned at checkout as doubles; each public property reads and writes
 * its private field directly, with no validation or rounding.
 */
namespace MiriLin.PosData
{
    public class JsCrmReturnParamFromCheckOut
    {
        /// <summary>
        /// 小票积分
        /// </summary>
        private double billCentcheckout;
        /// <summary>
        /// 小票积分
        /// </summary>
        public double BillCentcheckout
        {
            get { return billCentcheckout; }
            // Any double is stored exactly as given, including negative values.
            set { billCentcheckout = value; }
        }
        /// <summary>
        /// 可兑积分
        /// </summary>
        private double vipCent;
        /// <summary>
        /// 可兑积分
        /// </summary>
        public double VipCent
        {
            get { return vipCent; }
            set { vipCent = value; }
        }
    }
}
