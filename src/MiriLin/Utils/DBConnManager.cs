/*
 * Creates DbConnection objects that are not yet open from named connectionStrings entries, using
 * each entry's providerName to find the registered DbProviderFactory. The parameterless helpers
 * fix the name to ERPDB, PTKDB or LOADDB. Callers open and dispose the connection themselves.
 */
using System;
using System.Data.Common;

using System.Configuration;

namespace MiriLin.Utils
{
    public class DBConnManager
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy, and every call to GetDBConnection(string)
        /// on that thread overwrites it.
        /// </summary>
        [ThreadStatic]
        private static string DbConnStr = null;
        [ThreadStatic]
        private static DbProviderFactory DbProviderFactory = null;

        /// <summary>  
        /// 通过DbProviderFactory获取DbConnection。
        /// </summary>  
        /// <param name="name">提供连接信息的connectionStrings节点的名称</param>  
        /// <param name="adapter">初始化一个DbProviderFactory类型的对象。他主要通过全局配置下的providerKey的值如OracleClient、sqlclient、ole、odbc进入相应的case块的DbDataAdapter</param>  
        public static DbConnection GetDBConnection(string name, out DbDataAdapter adapter)
        {
            // An unknown name yields a null entry, and the next line then throws
            // NullReferenceException; the adapter comes from the same factory as the connection.
            ConnectionStringSettings connSettings = ConfigurationManager.ConnectionStrings[name];
            DbProviderFactory factory = DbProviderFactories.GetFactory(connSettings.ProviderName);//从注册表中读取相应的工厂类型
            DbConnection conn = factory.CreateConnection();
            conn.ConnectionString = connSettings.ConnectionString;
            adapter = factory.CreateDataAdapter();
            return conn;
        }

        public static DbConnection GetDBConnection()
        {
            return GetDBConnection("ERPDB");
        }
        /// <summary>
        /// 获取商品库连接
        /// </summary>
        public static DbConnection GetDBConnection_PTK()
        {
            return GetDBConnection("PTKDB");
        }

        /// <summary>
        /// 获取物流库连接
        /// </summary>
        public static DbConnection GetDBConnection_LOAD()
        {
            return GetDBConnection("LOADDB");
        }
        
        /// <summary>
        /// 获取指定数据库连接
        /// </summary>
        public static DbConnection GetDBConnection(string DbName)
        {
            ConnectionStringSettings connSettings = ConfigurationManager.ConnectionStrings[DbName];
            DbProviderFactory = DbProviderFactories.GetFactory(connSettings.ProviderName);//从注册表中读取相应的工厂类型
            DbConnStr = connSettings.ConnectionString;

            DbConnection conn = DbProviderFactory.CreateConnection();
            conn.ConnectionString = DbConnStr;

            return conn;
        }
    }
}
