namespace MiriLin.PosData
{
    /// <summary>
    /// Point values returned after checkout. Both are doubles, so fractional points are kept as
    /// given, with no rounding or range check.
    /// </summary>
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
