/*
 * Provides a provider-neutral base for running SQL. Subclasses supply the connection, command,
 * adapter and parameter objects through the abstract factory methods, and the Execute methods
 * build a command from them, pass it through PrepareCommand, run it and then clear its parameters.
 * Overloads take a connection string, an existing connection or a transaction, and shorter forms
 * fall back to the ConnectionString property and to CommandType.Text. Exceptions raised inside the
 * Execute try blocks are caught and passed to CallOnError, and the method returns null or -1
 * instead of throwing. Whether the method or the caller closes the connection depends on the
 * overload.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Web;

namespace Talravan.DBUtility
{
    /// <summary>
    /// 数据库助手基类
    /// </summary>
    public abstract class BaseHelper
    {
        /// <summary>
        /// 是否调用 DbError 方法
        /// </summary>
        public bool CallDbErr
        {
            get { return _CallDbErr; }
            set { _CallDbErr = value; }
        }
        /// <summary>
        /// Defaults to true, so any OnError handler that is attached receives failures until a
        /// caller turns this off.
        /// </summary>
        private bool _CallDbErr = true;
        private string _ConnectionString;
        /// <summary>
        /// 连接字符串
        /// </summary>
        public string ConnectionString
        {
            get
            {
                // A null or empty value falls back to ADOHelper.QingLongConnectionString on each
                // read. Setting the property to null or "" therefore restores that default rather
                // than leaving it blank.
                if (string.IsNullOrEmpty(_ConnectionString))
                {                    
                    _ConnectionString = ADOHelper.QingLongConnectionString;
                }
                return _ConnectionString;
            }
            set
            {
                _ConnectionString = value;
            }
        }

        /// <summary>
        /// 返回数据库连接对象
        /// </summary>
        /// <returns>数据库连接对象</returns>
        public abstract System.Data.IDbConnection GetConnection();

        /// <summary>
        /// 返回数据库连接对象
        /// </summary>
        /// <param name="ConnectionString">连接字符串</param>
        /// <returns>数据库连接对象</returns>
        public virtual System.Data.IDbConnection GetConnection(string ConnectionString)
        {
            // Builds on the subclass's parameterless factory. The object it returns is new, so its
            // ConnectionString can still be assigned here before the connection is opened.
            System.Data.IDbConnection tmpconn = GetConnection();
            tmpconn.ConnectionString = ConnectionString;
            return tmpconn;
        }

        /// <summary>
        /// 发生异常时触发(没抓到异常并且没打开/关闭连接的异常)
        /// </summary>

        public DbError OnError;

        /// <summary>
        /// 呼叫执系统发生例外事件
        /// </summary>
        /// <param name="send">呼叫事件物件</param>
        /// <param name="e">例外触发器</param>
        protected virtual void CallOnError(object send, Exception e)
        {
            // Both conditions must hold for the handler to run. With no handler attached or
            // CallDbErr set to false, the exception is dropped, and the caller only sees the null
            // or -1 that the Execute method returns.
            if (OnError != null && CallDbErr == true)
            {
                OnError(send, e);
            }
        }

        /// <summary>
        /// 呼叫系统发生例外事件
        /// </summary>
        /// <param name="send">呼叫事件物件</param>
        /// <param name="e">例外触发器</param>
        public void OutCallOnError(object send, Exception e)
        {
            // Public entry to the same gated error path, so code outside this class can report its
            // own exceptions through OnError and the CallDbErr switch.
            CallOnError(send, e);
        }
        /// <summary>
        /// 创建DbCommand实例
        /// </summary>
        /// <returns>数据库命令对象</returns>
        public abstract System.Data.IDbCommand GetCommand();

        /// <summary>
        /// 创建DbCommand实例
        /// </summary>
        /// <param name="cmdText">SQL语句</param>
        /// <returns>数据库命令对象</returns>
        public virtual System.Data.IDbCommand GetCommand(string cmdText)
        {
            // Only the text is set here. The connection, command type and parameters are attached
            // later by PrepareCommand.
            System.Data.IDbCommand tmpcmd = GetCommand();
            tmpcmd.CommandText = cmdText;
            return tmpcmd;
        }

        /// <summary>
        /// 创建DbDataAdapter实例
        /// </summary>
        /// <returns>数据库适配器对象</returns>
        public abstract System.Data.IDbDataAdapter GetDataAdapter();

        /// <summary>
        /// 创建DbDataAdapter实例
        /// </summary>
        /// <param name="cmd">数据库命令对象</param>
        /// <returns>数据库适配器对象</returns>
        public virtual System.Data.IDbDataAdapter GetDataAdapter(System.Data.IDbCommand cmd)
        {
            // The adapter is given only a SelectCommand, which is enough for Fill but not for
            // pushing changes back to the database.
            System.Data.IDbDataAdapter tmpadap = GetDataAdapter();
            tmpadap.SelectCommand = cmd;
            return tmpadap;
        }

        /// <summary>
        /// 创建参数对象
        /// </summary>
        /// <returns>数据库参数对象</returns>
        public abstract System.Data.IDbDataParameter GetParameter();

         

        /// <summary>
        /// 创建参数对象
        /// </summary>
        /// <param name="ParameterName">参数名</param>
        /// <param name="value">参数值</param>
        /// <returns>数据库参数对象</returns>
        public virtual System.Data.IDbDataParameter GetParameter(string ParameterName, object value)
        {
            // The DbType is left at whatever the provider's new parameter sets. Use the overload
            // below when the type matters, for example to make PrepareSqlParameter's DateTime
            // check apply.
            System.Data.IDbDataParameter tmppara = GetParameter();
            tmppara.ParameterName = ParameterName;
            tmppara.Value = value;
            return tmppara;
        }

        /// <summary>
        /// 创建参数对象
        /// </summary>
        /// <param name="ParameterName">参数名</param>
        /// <param name="value">参数值</param>
        /// <param name="dbtype">数据库类型</param>
        /// <returns>数据库参数对象</returns>
        public virtual System.Data.IDbDataParameter GetParameter(string ParameterName, object value, System.Data.DbType dbtype)
        {
            System.Data.IDbDataParameter tmppara = GetParameter();
            tmppara.ParameterName = ParameterName;
            tmppara.Value = value;
            tmppara.DbType = dbtype;
            return tmppara;
        }

        /// <summary>
        /// 执行命令前准备
        /// </summary>
        /// <param name="cmd">将要执行的命令</param>
        /// <param name="conn">连接对象</param>
        /// <param name="trans">事务管理对象</param>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="cmdParms">语句参数</param>
        protected virtual void PrepareCommand(System.Data.IDbCommand cmd, System.Data.IDbConnection conn, System.Data.IDbTransaction trans, System.Data.CommandType cmdType, string cmdText, System.Data.IDbDataParameter[] cmdParms)
        {
            // The connection is opened only when one is passed and it is not already open. A null
            // conn leaves the command's existing connection untouched, which is what the
            // ExecuteDataSet connection-string overload relies on. A caller's open connection is
            // reused as it is.
            if (conn != null && conn.State != System.Data.ConnectionState.Open)
                conn.Open();
            if (conn != null)
                cmd.Connection = conn;
            cmd.CommandText = cmdText;
            // The transaction is set after the connection so the command is bound to
            // trans.Connection before the transaction is attached.
            if (trans != null)
                cmd.Transaction = trans;
            cmd.CommandType = cmdType;

            // Parameters are appended, not replaced. Each Execute method builds a fresh command,
            // so nothing is carried over from an earlier call. A null array simply adds no
            // parameters.
            if (cmdParms != null)
            {
                foreach (System.Data.IDbDataParameter parm in cmdParms)
                    cmd.Parameters.Add(parm);
            }
        }

        /// <summary>
        /// 将List<IDbDataParameter>对象转成IDbDataParameter[]数组对象
        /// </summary>
        /// <param name="dbplist"></param>
        /// <returns></returns>
        public virtual System.Data.IDbDataParameter[] IListToParam(IList<IDbDataParameter> dbplist)
        { 
            // Both a null list and an empty list give null, which PrepareCommand treats as "no
            // parameters". For example, a list of three parameters yields a three-element array
            // holding the same parameter objects.
            if (dbplist == null)
                return null;
            if (dbplist.Count<1)
                return null;
            System.Data.IDbDataParameter [] dbParam = new IDbDataParameter[dbplist.Count];
            for (int i = 0; i < dbplist.Count; i++)
            {
                dbParam[i] = dbplist[i];
            }
            return dbParam;
        }

        /// <summary>
        /// 指执行SQL语句返回一个数据集合(DataSet)
        /// </summary>
        /// <param name="connectionString">连接字符串</param>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="commandParameters">语句参数</param>
        /// <returns>数据集合(DataSet)</returns>
        public virtual System.Data.DataSet ExecuteDataSet(string connectionString, System.Data.CommandType cmdType, string cmdText, params System.Data.IDbDataParameter[] commandParameters)
        {
            try
            {
                // The using block disposes the connection when the method leaves it, whether it
                // returns the DataSet or throws.
                using (System.Data.IDbConnection conn = GetConnection(connectionString))
                {
                    // The command is created from the connection, so it is already bound to it.
                    // That is why null is passed as the connection to PrepareCommand on the next
                    // line, and the connection is still closed at that point.
                    System.Data.IDbCommand cmd = conn.CreateCommand();
                    PrepareCommand(cmd, null, null, cmdType, cmdText, commandParameters);
                    System.Data.IDbDataAdapter da = GetDataAdapter(cmd);
                    System.Data.DataSet ds = new System.Data.DataSet();

                    // The adapter's Fill opens the still-closed connection for the query and
                    // closes it again afterwards.
                    da.Fill(ds);
                    // Detaches the parameter objects from this command so the caller can add the
                    // same objects to another command.
                    cmd.Parameters.Clear();

                    return ds;
                }
            }
            catch (Exception e)
            { CallOnError(this, e); return null; }

        }
        /// <summary>
        /// 指执行SQL语句返回一个数据集合(DataSet)
        /// </summary>
        /// <param name="trans">事务管理</param>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="commandParameters">语句参数</param>
        /// <returns>数据集合(DataSet)</returns>
        public virtual System.Data.DataSet ExecuteDataSet(System.Data.IDbTransaction trans, System.Data.CommandType cmdType, string cmdText, params System.Data.IDbDataParameter[] commandParameters)
        {
            try
            {
                System.Data.IDbCommand cmd = GetCommand();
                // The command uses the transaction's own connection. A null trans throws here, and
                // that exception is caught and reported like any other failure.
                PrepareCommand(cmd, trans.Connection, trans, cmdType, cmdText, commandParameters);
                System.Data.DataSet ds = new System.Data.DataSet();
                GetDataAdapter(cmd).Fill(ds);
                cmd.Parameters.Clear();
                return ds;
            }
            catch (Exception e)
            { CallOnError(this, e); return null; }
        }

        /// <summary>
        /// 指执行SQL语句返回一个数据集合(DataSet)
        /// </summary>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="commandParameters">语句参数</param>
        /// <returns>数据集合(DataSet)</returns>
        public virtual System.Data.DataSet ExecuteDataSet(System.Data.CommandType cmdType, string cmdText, params System.Data.IDbDataParameter[] commandParameters)
        {

            // Resolves the connection through the ConnectionString property, including its
            // fallback default.
            return ExecuteDataSet(ConnectionString, cmdType, cmdText, commandParameters);
        }

        /// <summary>
        /// 指执行SQL语句返回一个数据集合(DataSet)
        /// </summary>
        /// <param name="cmdText">语句</param>
        /// <param name="commandParameters">语句参数</param>
        /// <returns>数据集合(DataSet)</returns>
        public virtual System.Data.DataSet ExecuteDataSet(string cmdText, params System.Data.IDbDataParameter[] commandParameters)
        {

            // Shortest form: the statement is treated as plain text and the property's connection
            // string is used.
            return ExecuteDataSet(System.Data.CommandType.Text, cmdText, commandParameters);
        }

        /// <summary>
        /// 指执行SQL语句返回影响行数
        /// </summary>
        /// <param name="connectionString">连接字符串</param>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="commandParameters">语句参数</param>
        /// <returns>执行成功返回影响的行数，失败则返回-1</returns>
        public virtual int ExecuteNonQuery(string connectionString, System.Data.CommandType cmdType, string cmdText, params System.Data.IDbDataParameter[] commandParameters)
        {
            try
            {
                System.Data.IDbCommand cmd = GetCommand();
                // PrepareCommand opens this connection, and the using block closes and disposes it
                // once the row count has been read.
                using (System.Data.IDbConnection conn = GetConnection(connectionString))
                {
                    PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);

                    // The count comes from the provider. -1 is also returned on failure, so a -1
                    // result can only be treated as a failure if the statement is one that reports
                    // a real count.
                    int val = cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                    return val;
                }
            }
            catch (Exception e)
            { CallOnError(this, e); return -1; }
        }

        /// <summary>
        /// 指执行SQL语句返回影响行数
        /// </summary>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="commandParameters">语句参数</param>
        /// <returns>执行成功返回影响的行数，失败则返回-1</returns>
        public virtual int ExecuteNonQuery(System.Data.CommandType cmdType, string cmdText, params System.Data.IDbDataParameter[] commandParameters)
        {

            return ExecuteNonQuery(ConnectionString, cmdType, cmdText, commandParameters);
        }

        /// <summary>
        /// 指执行SQL语句返回影响行数
        /// </summary>
        /// <param name="connection">事务连接</param>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="commandParameters">语句参数</param>
        /// <returns>执行成功返回影响的行数，失败则返回-1</returns>
        public virtual int ExecuteNonQuery(System.Data.IDbConnection connection, System.Data.CommandType cmdType, string cmdText, params System.Data.IDbDataParameter[] commandParameters)
        {
            try
            {
                System.Data.IDbCommand cmd = GetCommand();
                // A closed connection is opened here and left open afterwards, so the caller stays
                // responsible for closing it.
                PrepareCommand(cmd, connection, null, cmdType, cmdText, commandParameters);
                int val = cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                return val;
            }
            catch (Exception e)
            { CallOnError(this, e); return -1; }
        }

        /// <summary>
        /// 指执行SQL语句返回影响行数
        /// </summary>
        /// <param name="trans">事务管理</param>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="commandParameters">语句参数</param>
        /// <returns>执行成功返回影响的行数，失败则返回-1</returns>
        public virtual int ExecuteNonQuery(System.Data.IDbTransaction trans, System.Data.CommandType cmdType, string cmdText, params System.Data.IDbDataParameter[] commandParameters)
        {
            try
            {
                System.Data.IDbCommand cmd = GetCommand();
                // Runs inside the caller's transaction. Committing or rolling back is left to the
                // caller.
                PrepareCommand(cmd, trans.Connection, trans, cmdType, cmdText, commandParameters);
                int val = cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                return val;
            }
            catch (Exception e)
            { CallOnError(this, e); return -1; }
        }

        /// <summary>
        /// 执行SQL语句返回首行第一列
        /// </summary>
        /// <param name="connectionString">连接字符串</param>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="commandParameters">语句参数</param>
        /// <returns>首行第一列</returns>
        public virtual object ExecuteScalar(string connectionString, System.Data.CommandType cmdType, string cmdText, params System.Data.IDbDataParameter[] commandParameters)
        {
            try
            {
                System.Data.IDbCommand cmd = GetCommand();

                using (System.Data.IDbConnection conn = GetConnection(connectionString))
                {
                    PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);
                    // Returns the first column of the first row. With no rows it gives the
                    // provider's empty result, and a failure also gives null, so null alone does
                    // not show which case happened.
                    object val = cmd.ExecuteScalar();
                    cmd.Parameters.Clear();
                    return val;
                }
            }
            catch (Exception e)
            { CallOnError(this, e); return null; }
        }

        /// <summary>
        /// 执行SQL语句返回首行第一列
        /// </summary>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="commandParameters">语句参数</param>
        /// <returns>首行第一列</returns>
        public virtual object ExecuteScalar(System.Data.CommandType cmdType, string cmdText, params System.Data.IDbDataParameter[] commandParameters)
        {

            return ExecuteScalar(ConnectionString, cmdType, cmdText, commandParameters);
        }

        /// <summary>
        /// 执行SQL语句返回首行第一列
        /// </summary>
        /// <param name="connection">事务连接</param>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="commandParameters">语句参数</param>
        /// <returns>首行第一列</returns>
        public virtual object ExecuteScalar(System.Data.IDbConnection connection, System.Data.CommandType cmdType, string cmdText, params System.Data.IDbDataParameter[] commandParameters)
        {
            try
            {
                System.Data.IDbCommand cmd = GetCommand();
                // As with ExecuteNonQuery on a connection, the connection may be opened here and
                // is then left open for the caller to close.
                PrepareCommand(cmd, connection, null, cmdType, cmdText, commandParameters);
                object val = cmd.ExecuteScalar();
                cmd.Parameters.Clear();
                return val;
            }
            catch (Exception e)
            { CallOnError(this, e); return null; }
        }

        /// <summary>
        /// 执行SQL语句返回首行第一列
        /// </summary>
        /// <param name="trans">事务管理</param>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="commandParameters">语句参数</param>
        /// <returns>首行第一列</returns>
        public virtual object ExecuteScalar(System.Data.IDbTransaction trans, System.Data.CommandType cmdType, string cmdText, params System.Data.IDbDataParameter[] commandParameters)
        {
            try
            {
                System.Data.IDbCommand cmd = GetCommand();
                PrepareCommand(cmd, trans.Connection, trans, cmdType, cmdText, commandParameters);
                object val = cmd.ExecuteScalar();
                cmd.Parameters.Clear();
                return val;
            }
            catch (Exception e)
            { CallOnError(this, e); return null; }
        }

        /// <summary>
        /// 指执行SQL语句返回一个IDataReader对象，读取数据流
        /// </summary>
        /// <param name="connectionString">连接字符串</param>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="commandParameters">语句参数</param>
        /// <returns>IDataReader对象</returns>
        public virtual System.Data.IDataReader ExecuteReader(string connectionString, System.Data.CommandType cmdType, string cmdText, params System.Data.IDbDataParameter[] commandParameters)
        {
            // The connection is created before the try block so the catch can close it. An
            // exception from GetConnection itself is therefore not caught or reported.
            System.Data.IDbConnection conn = GetConnection(connectionString);
            try
            {
                System.Data.IDbCommand cmd = GetCommand();
                PrepareCommand(cmd, conn, null, cmdType, cmdText, commandParameters);
                // CloseConnection ties the connection's lifetime to the reader: the connection
                // closes when the caller closes or disposes the returned reader. The caller must
                // do so, since nothing else here closes it on success.
                System.Data.IDataReader rdr = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                cmd.Parameters.Clear();
                return rdr;
            }
            catch (Exception e)
            {
                // On failure there is no reader to close the connection, so it is closed here
                // before reporting and returning null.
                conn.Close();
                CallOnError(this, e); return null;
            }
        }

        /// <summary>
        /// 指执行SQL语句返回一个IDataReader对象，读取数据流
        /// </summary>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="commandParameters">语句参数</param>
        /// <returns>IDataReader对象</returns>
        public virtual System.Data.IDataReader ExecuteReader(System.Data.CommandType cmdType, string cmdText, params System.Data.IDbDataParameter[] commandParameters)
        {

            return ExecuteReader(ConnectionString, cmdType, cmdText, commandParameters);
        }

        /// <summary>
        /// 指执行SQL语句返回一个IDataReader对象，读取数据流
        /// </summary>
        /// <param name="connection">事务连接</param>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="commandParameters">语句参数</param>
        /// <returns>IDataReader对象</returns>
        public virtual System.Data.IDataReader ExecuteReader(System.Data.IDbConnection connection, System.Data.CommandType cmdType, string cmdText, params System.Data.IDbDataParameter[] commandParameters)
        {
            try
            {
                System.Data.IDbCommand cmd = GetCommand();
                PrepareCommand(cmd, connection, null, cmdType, cmdText, commandParameters);
                // No CloseConnection flag is passed, so closing the reader leaves the caller's
                // connection open.
                System.Data.IDataReader rdr = cmd.ExecuteReader();
                cmd.Parameters.Clear();
                return rdr;
            }
            catch (Exception e)
            {
                // The caller's connection is closed on failure, even if it was already open before
                // the call.
                connection.Close();
                CallOnError(this, e); return null;
            }
        }

        /// <summary>
        /// 指执行SQL语句返回一个IDataReader对象，读取数据流
        /// </summary>
        /// <param name="trans">事务管理</param>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="commandParameters">语句参数</param>
        /// <returns>IDataReader对象</returns>
        public virtual System.Data.IDataReader ExecuteReader(System.Data.IDbTransaction trans, System.Data.CommandType cmdType, string cmdText, params System.Data.IDbDataParameter[] commandParameters)
        {
            try
            {
                System.Data.IDbCommand cmd = GetCommand();
                PrepareCommand(cmd, trans.Connection, trans, cmdType, cmdText, commandParameters);
                // The connection is not closed on success or failure here, because it belongs to
                // the transaction the caller is still using.
                System.Data.IDataReader rdr = cmd.ExecuteReader();
                cmd.Parameters.Clear();
                return rdr;
            }
            catch (Exception e)
            { CallOnError(this, e); return null; }
        }

        /// <summary>
        /// 参数处理
        /// </summary>
        /// <param name="parm">处理参数</param>
        public virtual void PrepareSqlParameter(System.Data.IDbDataParameter[] parm)
        {
            // Callers must invoke this themselves, because none of the Execute methods call it.
            // The array must not be null. Each value is mapped to DBNull in one of three cases: a
            // null value, a DateTime-typed value equal to default(DateTime), or any other value
            // whose ToString() is empty. For example, "" on a String parameter becomes DBNull.
            foreach (System.Data.IDbDataParameter parameter in parm)
            {
                if (parameter.Value == null)
                    parameter.Value = System.DBNull.Value;
                else if (parameter.DbType == DbType.DateTime)
                {
                    // Convert.ToDateTime must be able to read the value. For DateTime-typed
                    // parameters the empty-string check below is skipped.
                    if (Convert.ToDateTime(parameter.Value) == default(DateTime))
                        parameter.Value = System.DBNull.Value;
                }
                else if (string.IsNullOrEmpty(parameter.Value.ToString()))
                    parameter.Value = System.DBNull.Value;
            }
        }

        /// <summary>
        /// 发生异常时调用的方法
        /// </summary>
        /// <param name="send">触发对象</param>
        /// <param name="e">例外类</param>
        public delegate void DbError(object send, Exception e);
    }
}
