// Stand-in for the maker's DataProvider library: a database connection with an optional transaction.
using System.Data.Common;

namespace DataProvider
{
    public interface IDataProvider
    {
        DbConnection Connection { get; set; }
        DbTransaction Transaction { get; set; }
    }
}
