/*
 * Holds process-wide defaults: a connection string read from appSettings and two static database
 * helpers that can be replaced.
 */
using System.Configuration;

namespace Talravan.DBUtility
{
    /// <summary>
    /// 默认的连接字符串与数据库助手
    /// </summary>
    public class ADOHelper
    {
        /// <summary>
        /// These are two separate SqlHelper instances, so assigning one property leaves the other
        /// unchanged.
        /// </summary>
        private static BaseHelper _HelperForTallaZo = new SqlHelper();
        private static BaseHelper _MHelper = new SqlHelper();

        /// <summary>
        /// 默认连接字符串，读取配置文件 appSettings 中的 QingLongConnectionString
        /// </summary>
        public static string QingLongConnectionString
        {
            // Gives null when the key is absent from the configuration file.
            get { return ConfigurationManager.AppSettings["QingLongConnectionString"]; }
        }

        /// <summary>
        /// BaseDao 默认使用的数据库助手
        /// </summary>
        public static BaseHelper HelperForTallaZo
        {
            get { return _HelperForTallaZo; }
            // The field is static, so a new value applies to every later reader in the process.
            set { _HelperForTallaZo = value; }
        }

        /// <summary>
        /// 默认的数据库助手，BaseDao 用它创建连接
        /// </summary>
        public static BaseHelper MHelper
        {
            get { return _MHelper; }
            set { _MHelper = value; }
        }
    }
}
