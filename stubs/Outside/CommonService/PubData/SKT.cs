// Stand-in for the maker's CommonService library: a till's (SKT row's) settings.
namespace CommonService.PubData
{
    public class SKT
    {
        /// <summary>
        /// 1: tax-free till
        /// </summary>
        public int permit_freetax;
    }
}
