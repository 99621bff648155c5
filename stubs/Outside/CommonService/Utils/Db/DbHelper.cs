// Stand-in for the maker's CommonService database helper. It runs SQL on the connection string "ERPDB" of the
// config, with its provider through DbProviderFactories; ":NAME" placeholders take the properties of the param
// object, names matched regardless of case.
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DataProvider;

namespace CommonService.Utils.Db
{
    public class DbHelper
    {
        private static readonly Regex Placeholder = new Regex(@"'[^']*'|:(\w+)");

        // the provider whose transaction BeginTransaction opened on this thread
        [ThreadStatic]
        private static IDataProvider threadProvider;

        private class PosDataProvider : IDataProvider
        {
            public DbConnection Connection { get; set; }
            public DbTransaction Transaction { get; set; }
        }

        public static IDataProvider PosProvider()
        {
            return new PosDataProvider();
        }

        public static DataTable SelectAll(string sql, object param)
        {
            using (DbConnection conn = Open())
            using (DbCommand cmd = Command(conn, null, sql, param))
            using (DbDataReader reader = cmd.ExecuteReader())
            {
                DataTable dt = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    dt.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                }
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    dt.Rows.Add(values);
                }
                return dt;
            }
        }

        public static void BeginTransaction(IDataProvider provider)
        {
            if (provider.Connection == null)
            {
                provider.Connection = Open();
            }
            provider.Transaction = provider.Connection.BeginTransaction();
            threadProvider = provider;
        }

        public static void CommitTransaction(IDataProvider provider)
        {
            if (provider.Transaction != null)
            {
                provider.Transaction.Commit();
            }
            Close(provider);
        }

        public static void RollBackTransaction(IDataProvider provider)
        {
            if (provider.Transaction != null)
            {
                provider.Transaction.Rollback();
            }
            Close(provider);
        }

        public static int InsertOrUpdateSql(IDataProvider provider, string sql, object param)
        {
            if (provider.Connection == null)
            {
                provider.Connection = Open();
            }
            using (DbCommand cmd = Command(provider.Connection, provider.Transaction, sql, param))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public static int InsertOrUpdateSqlWithTran(string sql, object param)
        {
            if (threadProvider != null)
            {
                return InsertOrUpdateSql(threadProvider, sql, param);
            }
            IDataProvider provider = PosProvider();
            BeginTransaction(provider);
            try
            {
                int ret = InsertOrUpdateSql(provider, sql, param);
                CommitTransaction(provider);
                return ret;
            }
            catch
            {
                RollBackTransaction(provider);
                throw;
            }
        }

        private static void Close(IDataProvider provider)
        {
            if (provider.Connection != null)
            {
                provider.Connection.Dispose();
            }
            provider.Connection = null;
            provider.Transaction = null;
            if (threadProvider == provider)
            {
                threadProvider = null;
            }
        }

        private static DbConnection Open()
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["ERPDB"];
            DbConnection conn = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection();
            conn.ConnectionString = settings.ConnectionString;
            conn.Open();
            return conn;
        }

        private static DbCommand Command(DbConnection conn, DbTransaction tran, string sql, object param)
        {
            DbCommand cmd = conn.CreateCommand();
            cmd.Transaction = tran;
            PropertyInfo[] props = param.GetType().GetProperties();
            cmd.CommandText = Placeholder.Replace(sql, m =>
            {
                if (!m.Groups[1].Success)
                {
                    return m.Value;
                }
                string name = "@" + m.Groups[1].Value;
                if (!cmd.Parameters.Contains(name))
                {
                    PropertyInfo prop = props.FirstOrDefault(p => string.Equals(p.Name, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
                    if (prop == null)
                    {
                        throw new ArgumentException("no value for " + m.Value);
                    }
                    DbParameter p2 = cmd.CreateParameter();
                    p2.ParameterName = name;
                    p2.Value = prop.GetValue(param) ?? DBNull.Value;
                    cmd.Parameters.Add(p2);
                }
                return name;
            });
            return cmd;
        }
    }
}
