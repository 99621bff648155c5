/*
 * Holds the shared return codes with their descriptions, the integer transaction-type codes, and
 * DbConnSettings, a holder for a connection name, provider name, connection string and provider
 * factory.
 */
namespace MiriLin.Utils
{
    //全局参数
    public class Constant
    {
        /// <summary>
        /// 错误码： 成功
        /// </summary>
        public const string RETCODE_SUCCESS = "00";
        public const string RETCODE_SUCCESS_DESC = "操作成功";

        public const string RETCODE_DATABASE_OPENFAILED = "01";
        public const string RETCODE_DATABASE_OPENFAILED_DESC = "数据库打开失败";

        public const string RETCODE_EXCEPTION = "-1";

        public const string RETCODE_DATA_ERROR = "02";
  

        public const string RETCODE_SALEDATA_ERROR = "03";
        public const string RETCODE_SALEDATA_ERROR_DESC = "支付成功但保存数据失败！";

        public const string RETCODE_PARAM_ERROR = "04";
        public const string RETCODE_PARAM_ERROR_DESC = "参数错误";

        /// <summary>
        /// Transaction types are ints while return codes are two-character strings such as "00", so
        /// compare each with its own type.
        /// </summary>
        public const int TYPE_O2O_SALE = 0;//O2O预约交易
        public const int TYPE_O2O_CANCEL = 1;//O2O预约交易取消
        public const int TYPE_O2O_BACK = 2;//O2O退货

        public const int TYPE_O2O_SALEBL = 3;//O2O预约交易
        public const int TYPE_O2O_BACKBL = 4;//O2O退货
    }

    // 数据连接参数
    public class DbConnSettings
    {
        public string ConnName = string.Empty;
        public string ProviderName = string.Empty;
        public string ConnStr = string.Empty;

        /// <summary>
        /// Stays null until some code assigns a factory.
        /// </summary>
        public System.Data.Common.DbProviderFactory ProviderFactory = null;
    }
}
