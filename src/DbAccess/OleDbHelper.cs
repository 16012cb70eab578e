/*
 * Supplies the OLE DB objects behind the factory methods that BaseHelper declares, so BaseHelper's
 * shared logic runs against OLE DB providers. Each call returns a new instance, and only the
 * connection is configured, from the inherited ConnectionString.
 */
using System.Data;
using System.Data.OleDb;

namespace Talravan.DBUtility
{
    public class OleDbHelper : BaseHelper
    {

        #region 需实现的虚方法

        /// <summary>
        /// 创建Connection对象
        /// </summary>
        /// <returns></returns>

        public override IDbConnection GetConnection()
        {
            // The connection is returned unopened, so opening and disposing it is left to the
            // caller.
            return new OleDbConnection(ConnectionString);
        }

        /// <summary>
        /// 创建Command对象
        /// </summary>
        /// <returns></returns>

        public override IDbCommand GetCommand()
        {
            return new OleDbCommand();
        }

        /// <summary>
        /// 创建DataAdapter对象
        /// </summary>
        /// <returns></returns>
        public override IDbDataAdapter GetDataAdapter()
        {
            return new OleDbDataAdapter();
        }

        /// <summary>
        /// 创建Parameter对象
        /// </summary>
        /// <returns></returns>
        public override IDbDataParameter GetParameter()
        {
            return new OleDbParameter();
        }

        #endregion


    }
}
