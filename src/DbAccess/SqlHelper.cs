/*
 * Supplies the SQL Server objects that BaseHelper asks for and adds page-at-a-time DataTable
 * reads. The three public paging overloads turn a parameter list into an array and funnel into the
 * protected ExecuteDataTableForPage, which runs the whole command and has SqlDataAdapter.Fill keep
 * only the requested window of rows.
 */
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
namespace Talravan.DBUtility
{
    public class SqlHelper : BaseHelper
    {

        public virtual DataTable ExecuteDataTableForPage(int pageindex, int pagesetup, string cmdText, IList<IDbDataParameter> parms)
        {
            return ExecuteDataTableForPage(pageindex, pagesetup, CommandType.Text, cmdText, IListToParam(parms));
        }
        public virtual DataTable ExecuteDataTableForPageProcedure(int pageindex, int pagesetup, string cmdText, IList<IDbDataParameter> parms)
        {
            return ExecuteDataTableForPage(pageindex, pagesetup, CommandType.StoredProcedure, cmdText, IListToParam(parms));
        }
        public virtual DataTable ExecuteDataTableForPage(int pageindex, int pagesetup, CommandType cmdType, string cmdText, IList<IDbDataParameter> parms)
        {
            return ExecuteDataTableForPage(pageindex, pagesetup, cmdType, cmdText, IListToParam(parms));
        }

        /// <summary>
        /// execute one sql for paging
        /// </summary>
        /// <param name="pageindex">current page index</param>
        /// <param name="pagesetup">count items in one page</param> 
        /// <param name="cmdType"></param>
        /// <param name="cmdText">The T-SQL command text.</param>
        /// <param name="commandParameters">An array of SqlParamters used to execute the command text</param>
        /// <returns>A DataTable containing the results.</returns>
        protected virtual DataTable ExecuteDataTableForPage(int pageindex, int pagesetup, CommandType cmdType, string cmdText, params IDbDataParameter[] commandParameters)
        {
            IDbCommand cmd = GetCommand();
            // A new connection is used for each call and is not opened here; Fill opens a closed
            // connection and closes it again.
            cmd.Connection = GetConnection();
            // A page below 1 becomes 1 and a page size below 1 becomes 15. Example: page 3 of size
            // 20 skips 40 rows and keeps the next 20.
            if (pageindex < 1) pageindex = 1;
            if (pagesetup < 1) pagesetup = 15;
            int pageLowerBound = (pageindex - 1) * pagesetup ;

            PrepareCommand(cmd, null, null, cmdType, cmdText, commandParameters);
            SqlDataAdapter da = (SqlDataAdapter)GetDataAdapter(cmd);
            DataSet ds = new DataSet();
            // Fill still reads the skipped rows from the server and throws them away on the
            // client, then stores the window in a table named data.
            da.Fill(ds, pageLowerBound, pagesetup, "data");
            if (ds.Tables.Count > 0) return ds.Tables[0]; else return null;
        }

        #region 需实现的虚方法

        /// <summary>
        /// 创建Connection对象
        /// </summary>
        /// <returns></returns>

        public override IDbConnection GetConnection()
        {
            // Each call builds a new connection from the current ConnectionString.
            return new SqlConnection(ConnectionString);
        }

        /// <summary>
        /// 创建Command对象
        /// </summary>
        /// <returns></returns>

        public override IDbCommand GetCommand()
        {
            return new SqlCommand();
        }

        /// <summary>
        /// 创建DataAdapter对象
        /// </summary>
        /// <returns></returns>
        public override IDbDataAdapter GetDataAdapter()
        {
            return new SqlDataAdapter();
        }

        /// <summary>
        /// 创建Parameter对象
        /// </summary>
        /// <returns></returns>
        public override IDbDataParameter GetParameter()
        {
            return new SqlParameter();
        }

        public override IDbDataParameter GetParameter(string parameterName, object value)
        {
            return new SqlParameter(parameterName, value);
        }

        #endregion

    }
}
