/*
 * Maps an entity type T onto a database table by reflection, building insert, update, delete and
 * paged select SQL from T's public properties and running it through a BaseHelper. Save picks
 * between Add and Update by asking Exists, which runs the paged Get for one row on the key column.
 * Condition lists of WhereItem are turned into parameterised where text before they reach the
 * string-based Update, Delete and Get overloads. Every executing method checks Tran first: after
 * TransactionStart begins a transaction on Conn, calls run inside it until Commit or RollBack
 * clears it and closes the connection.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Reflection;
using Talravan.DBUtility;
using System.Data;
using System.Collections;

namespace Talravan.DBUtility
{
    public abstract class BaseDao<T>
    {
        #region 变量与属性

        /// <summary>
        /// Name of the key property and column. Add and Update leave it out of their column lists,
        /// comparing without case, and Get, Exists, Delete and the paging subquery all filter on
        /// it.
        /// </summary>
        protected string _KeyColumn = "ID";

        /// <summary>
        /// Put around each column name in the insert and update column lists; RowRight also carries
        /// a trailing space.
        /// </summary>
        public string _RowLeft = "[";
        public string _RowRight = "] ";

        /// <summary>
        /// While this stays null, the Helper getter returns ADOHelper.HelperForTallaZo on every
        /// read without storing it here.
        /// </summary>
        protected BaseHelper _Helper = null;
        protected string _connectionString = null;
        /// <summary>
        /// Filled lazily by Conn from ADOHelper.MHelper rather than from Helper, and kept for reuse
        /// across transactions.
        /// </summary>
        protected IDbConnection _con = null;
        protected IDbTransaction _Tran = null;

        /// <summary>
        /// Comma separated property names that the string-based Update never writes; matching
        /// ignores case and empty entries.
        /// </summary>
        private  string _skipupdatecolumns = "";
         public string SkipUpdateColumns
         {
             set { _skipupdatecolumns = value; }
             get { return _skipupdatecolumns; }
         }

        protected string _TableName;
        public BaseHelper Helper
        {
            set { _Helper = value; }
            // The ConnectionString setter writes through this getter, so with no helper assigned
            // it changes the fallback helper's connection string.
            get { if (_Helper == null) return ADOHelper.HelperForTallaZo; return _Helper; }
        }

        public string ConnectionString
        {
            get { return Helper.ConnectionString; }
            set { Helper.ConnectionString = value; }
        }        

        public IDbConnection Conn
        {
            // Created once and kept; Commit and RollBack close it but keep the object, so
            // TransactionStart can open it again.
            get { if (_con == null) _con = ADOHelper.MHelper.GetConnection(); return _con; }
            set { _con = value; }
        }

        public IDbTransaction Tran
        {
            get { return _Tran; }
            set { _Tran = value; }
        }

        public string KeyColumn
        {
            set { _KeyColumn = value; }
            get { return _KeyColumn; }
        }

        public string RowLeft
        {
            set { _RowLeft = value; }
            get { return _RowLeft; }
        }

        public string RowRight
        {
            set { _RowRight = value; }
            get { return _RowRight; }
        }

        public string TableName
        {
            get
            {
                // With no table name set, the simple class name of T is used, for example a class
                // Order maps to table Order.
                if (!String.IsNullOrEmpty(_TableName)) return _TableName;
                return this.EntityType.Name; //返回对应于T的类型的表名
            }
            set
            {
                _TableName = value;
            }
        }
        #endregion

        public string _Sqltext = null;

        public string Sqltext
        {
            set { _Sqltext = value; }
            get { return _Sqltext; }
        }

        public Type EntityType
        {
            get
            {
                return typeof(T);
            }
        }      

        /// <summary>
        /// Activator.CreateInstance needs a public parameterless constructor on T and throws when
        /// there is none.
        /// </summary>
        protected virtual T GetEntity()
        {
            return (T)Activator.CreateInstance(EntityType);
        }
        /// <summary>
        /// 获得实体字段集合
        /// </summary>
        /// <returns></returns>
        protected virtual IList<PropertyInfo> GetEntityItems()
        {
            // The property list is built once per table name and served from EntityItems on later
            // calls.
            if (!EntityItems.ContainsKey("EntityItems_" + this.TableName))
            {
                PropertyInfo[] items = EntityType.GetProperties();
                IList<PropertyInfo> result = new List<PropertyInfo>();
                foreach (PropertyInfo item in items)
                    result.Add(item);
                EntityItems["EntityItems_" + this.TableName] = result;
            }
            return (IList<PropertyInfo>)EntityItems["EntityItems_" + this.TableName];            
        } 


        /// <summary>
        /// Being a static field of a generic class, each closed type BaseDao&lt;T&gt; has its own
        /// table; inside it entries are keyed by "EntityItems_" plus the table name.
        /// </summary>
        protected static Hashtable EntityItems = new Hashtable();

        /// <summary>
        /// 获得实体属性的值
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="columnname"></param>
        /// <returns></returns>
           protected virtual object GetEntityValue(T entity, string columnname)
        {
            object objValue = typeof(T).InvokeMember(columnname, BindingFlags.GetProperty, null, entity, null);

            foreach (PropertyInfo p in this.EntityType.GetProperties())
            {
                if (p.Name == columnname)
                {
                    if (p.PropertyType.Name.ToLower() == "double")
                    {
                        objValue = Convert.ToDouble(objValue);
                    }
                }
            }
            return objValue;
        }

           /// <summary>
           /// Returns false only when entity is null; otherwise the property is set and true is
           /// returned.
           /// </summary>
           protected virtual bool SetEntityValue(T entity, string columnname, object value)
           {
               if (entity == null) return false;

               if (value == DBNull.Value) value = null;

               foreach(PropertyInfo p in this.EntityType.GetProperties())
               {
                   if(p.Name == columnname)
                   {
                       if(p.PropertyType.Name.ToLower() == "double")
                       {
                           value = Convert.ToDouble(value);
                       }
                   }
               }

               typeof(T).InvokeMember(columnname, BindingFlags.SetProperty, null, entity, new object[] { value });

               return true;
           }

        /// <summary>
        /// 保存实体对象info如果存在则更新，不存在则添加
        /// </summary>
        /// <param name="info">待保存的实体对象</param>
        /// <returns></returns>
        public virtual bool Save(T info)
        {
            // Passes overempty false, so an existing row only gets the non-empty, non-zero values
            // of info written.
            return this.Save(info,false);
        }

        /// <summary>
        /// 保存实体对象info如果存在则更新，不存在则添加
        /// </summary>
        /// <param name="info">待保存的实体对象</param>
        /// <returns></returns>
        public virtual bool Save(T info, bool overempty)
        {
            // A null key goes straight to Add. A non-null key, including 0 for an int key, costs
            // one select through Exists; if no row matches, Add runs, and because Add never writes
            // the key column the key held in info is not sent.
            object keyid = GetEntityValue(info, KeyColumn);
            if (keyid==null)
                return Add(info);

            if (Exists(keyid))
                return Update(info, overempty);
            else
                return Add(info);
        }

        /// <summary>
        /// 添加实体对象，主键字段不参与插入
        /// </summary>
        /// <param name="info">实体对象</param>
        /// <returns>true如果操作成功，false如果操作不成功</returns>
        public virtual bool Add(T info)
        {
            // One parameter is made per non-key property, named @ plus the property name.
            IList<IDbDataParameter> parms = new List<IDbDataParameter>();
            IList<PropertyInfo> props = GetEntityItems();

            StringBuilder  sqltext = new StringBuilder("insert into " + TableName);

            string columns = "";
            string values = "";
            for (int i = 0; i < props.Count; i++)
            {
                if (props[i].Name.ToLower() != KeyColumn.ToLower() )
                {
                    object objValue = GetEntityValue(info, props[i].Name);

                    // Null values are sent as an empty string; the DbType comes from
                    // PropertyTypeToDbType.
                    IDbDataParameter parm = Helper.GetParameter("@" + props[i].Name, objValue == null ? "" : objValue, PropertyTypeToDbType(props[i].PropertyType));
                    parms.Add(parm);

                    columns = columns + RowLeft + props[i].Name + RowRight;
                    // values holds the bare names; the @ prefixes are added when the statement is
                    // put together below.
                    values += props[i].Name;

                    // A comma follows every column except the last property, so when the key is
                    // the last property a trailing comma is left for TrimEnd to remove.
                    if (i + 1 < props.Count)
                    {
                        columns += ",";
                        values += ",";
                    }
                }
            }
            // Example with properties ID, Name, Age and key ID: columns is "[Name] ,[Age] ",
            // values is "Name,Age", and the result is "insert into T([Name] ,[Age] )
            // values(@Name,@Age)". Replace prefixes each later name and the literal prefixes the
            // first.
            sqltext.Append("(" + columns.TrimEnd(',') + ") values(@" + values.TrimEnd(',').Replace(",", ",@") + ")");

            int result = 0;
            // Inside a transaction the command runs on Tran; otherwise the helper overload is
            // called without the connection string that Update and Delete pass.
            if(Tran!=null)
                result = Helper.ExecuteNonQuery(Tran, CommandType.Text, sqltext.ToString(), Helper.IListToParam(parms));
            else
                result = Helper.ExecuteNonQuery(CommandType.Text, sqltext.ToString(), Helper.IListToParam(parms));
            // True when at least one row was affected.
            if (result > 0)
                return true;
            return false;
        }

        /// <summary>
        /// 把属性类型转换成DbType类型
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        protected DbType PropertyTypeToDbType(Type t)
        {
            // Only Boolean and Double get their own DbType; every other type, including Int32,
            // DateTime and any Nullable, is sent as String.
            if (t.Name == "Boolean")
                return DbType.Boolean;

            if (t.Name == "Double")
                return DbType.Double;

            return DbType.String;

        }

        /// <summary>
        /// 获得表最后插入数据的自增字段值
        /// </summary>
        /// <returns></returns>
        public virtual int GetIdentity()
        {
            // IDENT_CURRENT is the SQL Server function giving the last identity value made for the
            // named table in any session. This call goes to Helper directly and so ignores Tran.
            object result = (Helper.ExecuteScalar(CommandType.Text, "select  IDENT_CURRENT('" + TableName + "')"));
            // A table with no identity value yields NULL, reported as -1.
            if (result == null || result == DBNull.Value) return -1;
            return Convert.ToInt32(result);
        }

        public virtual int GetMaxKeyId()
        {
            // Goes through ExecuteScalar, so it runs inside Tran when one is open; MAX over an
            // empty table is NULL and gives -1.
            object result = ExecuteScalar("select max(" + KeyColumn + ") from " + TableName + " ", null);
            if (result == null || result == DBNull.Value) return -1;
            return Convert.ToInt32(result);
        }

        /// <summary>
        /// 根据主键获得实体对象
        /// </summary>
        /// <param name="keyid">主键值</param>
        /// <returns>实体</returns>
        public virtual T Get(object keyid)
        {
            // A null key returns default(T) without a query; otherwise the key column is matched
            // and all properties are loaded.
            if (keyid == null) return default(T);
            WhereItem where = new WhereItem();
            where.Column = KeyColumn;
            where.Value = keyid;

            T result = Get("", where);
           
            return result;
        }


        /// <summary>
        /// 根据条件进行数据库查询
        /// </summary>
        /// <returns>实体</returns>

        public virtual T Get(string columns, string where, IList<IDbDataParameter> parm)
        {
            int countitem = -1;
            // Page 1 of size 1 gives "select top 1"; countitem -1 tells the paged Get to skip its
            // count query.
            IList<T> result = Get(columns, where, "", parm, 1, 1, ref countitem);
            if (result.Count > 0)
                return result[0];
            return default(T);
        }

        /// <summary>
        /// 根据条件进行数据库查询
        /// </summary>
        /// <returns>实体</returns>

        public virtual T Get(string columns, IList<WhereItem> where)
        {
            return Get(columns, where, "");
        }

        /// <summary>
        /// 根据条件进行数据库查询
        /// </summary>
        /// <returns>实体</returns>
        public virtual T Get(string columns, IList<WhereItem> where, string order)
        {
            int countitem = -1;
            IList<T> result = Get(columns, where, order, 1, 1, ref countitem);
            if (result.Count > 0)
                return result[0];
            return default(T);
        }

        /// <summary>
        /// 根据条件进行数据库查询
        /// </summary>
        /// <returns>实体</returns>

        public virtual T Get(string columns, WhereItem where)
        {
            return Get(columns, where, "");
        }

        public virtual T Get(string columns, WhereItem where, string order)
        {
            int countitem = -1;
            IList<T> result = Get(columns, where, order, 1, 1, ref countitem);
            if (result.Count > 0)
                return result[0];
            return default(T);
        }

        /// <summary>
        /// 根据主键判断实体是否存在
        /// </summary>
        /// <param name="keyid">主键值</param>
        /// <returns>true存在，false不存在</returns>
        public virtual bool Exists(object keyid)
        {
            // Only the key column is selected, one row at most, since just the presence of a row
            // matters.
            if (keyid == null) return false;
            IList<T> result = null;

            WhereItem item = new WhereItem();
            item.Column = KeyColumn;
            item.Value = keyid;

            int countitem = -1;
            result = Get(KeyColumn, item, "", 1, 1, ref countitem);
            
            if (result.Count > 0)
                return true;
            return false;
        }

        public void TransactionStart()
        {
            // Opens Conn when closed and begins a transaction only if none is open, so a second
            // call reuses the current transaction.
            if (Conn.State == ConnectionState.Closed)
                Conn.Open();
            if(Tran==null)
                Tran = Conn.BeginTransaction();
        }

        public void Commit()
        {
            // Without an open transaction this does nothing; otherwise it commits, clears Tran so
            // later calls run outside a transaction, and closes Conn.
            if (Tran != null)
            {
                Tran.Commit();
                Tran = null;
                Conn.Close();
            }
        }

        public void RollBack()
        {
            // Same as Commit but rolls back; Tran is cleared and Conn closed either way.
            if (Tran != null)
            {
                Tran.Rollback();
                Tran = null;
                Conn.Close();
            }
        }

        /// <summary>
        /// 更新实体对象info
        /// </summary>
        /// <param name="info">实体对象，主键字段不为null</param>
        /// <returns>true操作成功,fasle操作不成功</returns>
        public virtual bool Update(T info)
        {
            // Null where text and overempty true: every non-key, non-skipped property is written,
            // nulls as empty strings, filtered on the key.
            return Update(info,null,null,true);
        }

        /// <summary>
        /// 更新实体对象info
        /// </summary>
        /// <param name="info">实体对象，主键字段不为null</param>
        /// <returns>true操作成功,fasle操作不成功</returns>
        public virtual bool Update(T info,bool overempty)
        {
            return Update(info, null, null, overempty);
        }

        public virtual bool Update(T info,WhereItem where, bool overempty)
        {
            IList<WhereItem> arglist = new List<WhereItem>();
            arglist.Add(where);
            return Update(info, arglist, overempty);
        }

        public virtual bool Update(T info, IList<WhereItem> where, bool overempty)
        {
            // A null or empty condition list falls back to the key-based update.
            if (where == null) return Update(info,overempty);

            if (where.Count < 1) return Update(info,overempty);

            IList<IDbDataParameter> parmwhere = new List<IDbDataParameter>();
            // GetWhereItemList fills parmwhere with the condition parameters, which are passed on
            // with the where text.
            string whereText = GetWhereItemList(ref where, ref parmwhere);
            return Update(info, whereText, parmwhere, overempty);
        }


        public virtual bool Update(T info, string where, IList<IDbDataParameter> parm, bool OverEmpty)
        {
            IList<IDbDataParameter> parms = new List<IDbDataParameter>();
            StringBuilder updateExpr = new StringBuilder("update  " + TableName + " set ");

            IList<PropertyInfo> props = GetEntityItems();

            string updateColumns = "";
            for (int i = 0; i < props.Count; i++)
            {
                bool isskip = false;
                // A property listed in SkipUpdateColumns is left out of the set list whatever its
                // value.
                foreach (string sc in SkipUpdateColumns.Split(new char[]{','},StringSplitOptions.RemoveEmptyEntries))
                {
                    if (sc.ToLower() == props[i].Name.ToLower())
                    {
                        isskip = true;
                        break;
                    }
                }
                if (props[i].Name.ToLower() != KeyColumn.ToLower() && !isskip)
                {
                    object objValue = GetEntityValue(info, props[i].Name);
                    // With OverEmpty false, null values, numeric zeros, default DateTime and
                    // values whose text is empty are skipped, so such an update cannot clear a
                    // column to 0 or empty. Example: Age 0 and Name "" leave both columns
                    // untouched.
                    if (!OverEmpty)
                    {
                        if (objValue != null)
                        {
                            if (TypeOf.IsNumber(objValue) && Convert.ToDouble(objValue) == 0)
                                    continue;
                            else if (TypeOf.IsDateTime(objValue) && Convert.ToDateTime(objValue) == default(DateTime))
                                    continue;
                            else if (String.IsNullOrEmpty(objValue.ToString()))
                                continue;
                        }
                        else
                            if (objValue == null) continue;
                    }

                    IDbDataParameter columnparm = Helper.GetParameter("@" + props[i].Name, objValue == null ? "" : objValue, PropertyTypeToDbType(props[i].PropertyType));
                    parms.Add(columnparm);

                    updateColumns = updateColumns + RowLeft + props[i].Name + RowRight + "=@" + props[i].Name;

                    // A comma is added after every column but the last property; a skipped or key
                    // property at the end leaves a trailing comma, removed just below.
                    if (i + 1 < props.Count) updateColumns += ",";
                }
            }

            if (!String.IsNullOrEmpty(updateColumns) && updateColumns[updateColumns.Length - 1] == ',')
                updateColumns = updateColumns.Substring(0, updateColumns.Length - 1);

            // Without a where text the row is matched on the key, with its value sent as a String
            // parameter named @ plus the key column.
            if (String.IsNullOrEmpty(where))
            {
                where = KeyColumn + "=@" + KeyColumn + "";
                parms.Add(Helper.GetParameter("@" + KeyColumn, GetEntityValue(info, KeyColumn), DbType.String));
            }
            updateExpr.Append(updateColumns + (String.IsNullOrEmpty(where) ? "" : " where " + where));
            int result = 0;
            // Condition parameters go after the column parameters; those from GetWhereItemList are
            // named @where plus index plus column.
            if (parm != null)
            {
                foreach (IDbDataParameter item in parm) parms.Add(item);
            }

            // Outside a transaction ConnectionString is passed to the helper explicitly.
            if(Tran!=null)
                result = Helper.ExecuteNonQuery(Tran, CommandType.Text, updateExpr.ToString(), Helper.IListToParam(parms));
            else
                result = Helper.ExecuteNonQuery(ConnectionString, CommandType.Text, updateExpr.ToString(), Helper.IListToParam(parms));
            if (result > 0)
                return true;
            return false;
        }

        /// <summary>
        /// 根据主键删除实体对象
        /// </summary>
        /// <param name="keyid">主键值</param>
        /// <returns>true操作成功，false操作失败</returns>
        public virtual bool Delete(object keyid)
        {
            // A null key deletes nothing and returns false.
            if (keyid == null) return false;
            IList<WhereItem> arglist = new List<WhereItem>();
            WhereItem item = new WhereItem();
            item.Column = KeyColumn;
            item.Value = keyid;
            arglist.Add(item);
            return Delete(arglist);
        }



        protected virtual string GetWhereItemList(ref IList<WhereItem> where, ref IList<IDbDataParameter> parm)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < where.Count; i++)
            {
                result.Append(where[i].JoinFront);
                if (where[i].Pram == null)
                {
                    result.Append(where[i].Column + where[i].Operate + "@where" + i + where[i].Column);
                    parm.Add(Helper.GetParameter("@where" + i + where[i].Column, where[i].Value, DbType.String));
                }
                else
                {
                    result.Append(where[i].Column + where[i].Operate + where[i].Pram.ParameterName);
                    parm.Add(where[i].Pram);
                }

                result.Append(where[i].JoinAfter);
                if (i + 1 < where.Count) result.Append(where[i].Join);
            }

            return result.ToString();
        }
        /// <summary>
        /// 根据条件删除实体对象
        /// </summary>
        /// <param name="where">删除条件</param>
        /// <returns>true操作成功，false操作失败</returns>
        public virtual bool Delete(WhereItem where)
        {
            IList<WhereItem> arglist = new List<WhereItem>();
            arglist.Add(where);
            return Delete(arglist);
        }

        public virtual bool Delete(IList<WhereItem> where)
        {
            // A null or empty list returns false instead of deleting every row.
            if (where == null) return false;

            if (where.Count < 1) return false;

            IList<IDbDataParameter> parmwhere = new List<IDbDataParameter>();
            string whereText = GetWhereItemList(ref where, ref parmwhere);
            return Delete(whereText,parmwhere);
        }

        public virtual bool Delete(string where, IList<IDbDataParameter> parm)
        {

            // An empty where returns false, so this method never issues a delete without a
            // condition.
            if (String.IsNullOrEmpty(where)) return false;
            StringBuilder del = new StringBuilder("delete from " + TableName + " where " + where);
            
            int result = 0;
            if(Tran==null)
                result = Helper.ExecuteNonQuery(ConnectionString, CommandType.Text, del.ToString(), Helper.IListToParam(parm));
            else
                result = Helper.ExecuteNonQuery(Tran, CommandType.Text, del.ToString(), Helper.IListToParam(parm));


            if (result > 0)
                return true;
            return false;
        }


        public virtual List<T> Get(string columns, WhereItem where, string order,int pageindex,int pagesetup, ref int countitem)
        {
            IList<WhereItem> arglist = new List<WhereItem>();
            // A null condition leaves the list empty, which the list overload treats as no filter.
            if(where!=null)
                arglist.Add(where);

            return Get(columns,arglist, order, pageindex, pagesetup, ref countitem);

        }

       #region  Procedure

        public virtual int ExecProcedureNonQuery(string procedureName, IList<IDbDataParameter> parms)
        {
            // Each procedure call runs inside Tran when one is open, otherwise on the helper's own
            // connection.
            if(Tran!=null)
                return Helper.ExecuteNonQuery(Tran,CommandType.StoredProcedure,procedureName,Helper.IListToParam(parms));
            else
                return Helper.ExecuteNonQuery(CommandType.StoredProcedure, procedureName, Helper.IListToParam(parms));
        }


        public virtual object ExecProcedureScalar(string procedureName, IList<IDbDataParameter> parms)
        {
            if(Tran!=null)
                return Helper.ExecuteScalar(Tran, CommandType.StoredProcedure, procedureName, Helper.IListToParam(parms));
            else
                return Helper.ExecuteScalar(CommandType.StoredProcedure, procedureName, Helper.IListToParam(parms));
        }

        public virtual DataSet ExecProcedureDataSet(string procedureName, IList<IDbDataParameter> parms)
        {
            if(Tran!=null)
                return Helper.ExecuteDataSet(Tran, CommandType.StoredProcedure, procedureName, Helper.IListToParam(parms));
            else
                return Helper.ExecuteDataSet(CommandType.StoredProcedure, procedureName, Helper.IListToParam(parms));
        }

        public virtual IDataReader ExecProcedureReader(string procedureName, IList<IDbDataParameter> parms)
        {
            if(Tran!=null)
                return Helper.ExecuteReader(Tran, CommandType.StoredProcedure, procedureName, Helper.IListToParam(parms));
            else
                return Helper.ExecuteReader(CommandType.StoredProcedure, procedureName, Helper.IListToParam(parms));
        }

        #endregion

        #region sqltext

        public virtual int ExecuteNonQuery(string sqltext, IList<IDbDataParameter> parm)
        {
            if (Tran != null)
                return Helper.ExecuteNonQuery(Tran, CommandType.Text, sqltext, Helper.IListToParam(parm));
            else
                return Helper.ExecuteNonQuery(CommandType.Text, sqltext, Helper.IListToParam(parm));
        }

        public virtual object ExecuteScalar(string sqltext, IList<IDbDataParameter> parm)
        {
            if (Tran != null)
                return Helper.ExecuteScalar(Tran, CommandType.Text, sqltext, Helper.IListToParam(parm));
            else
                return Helper.ExecuteScalar(CommandType.Text, sqltext, Helper.IListToParam(parm));
        }

        public virtual IDataReader ExecuteReader(string sqltext, IList<IDbDataParameter> parm)
        {
            // The reader comes back open; the caller has to close it.
            if (Tran != null)
                return Helper.ExecuteReader(Tran, CommandType.Text, sqltext, Helper.IListToParam(parm));
            else
                return Helper.ExecuteReader(CommandType.Text, sqltext, Helper.IListToParam(parm));
        }

        public virtual DataSet ExecuteDataSet(string sqltext, IList<IDbDataParameter> parm)
        {
            if (Tran != null)
                return Helper.ExecuteDataSet(Tran, CommandType.Text, sqltext, Helper.IListToParam(parm));
            else
                return Helper.ExecuteDataSet(CommandType.Text, sqltext, Helper.IListToParam(parm));
        }


        #endregion

        /// <summary>
        /// 根据条件集合进行数据库查询
        /// </summary>
        /// <returns>IList<实体></returns>
        public virtual List<T> Get(string columns,IList<WhereItem> where, string order,int pageindex,int pagesetup, ref int countitem)
        {

            // A null or empty list means no where clause and no parameters.
            if (where == null) return Get(columns, "", order, null, pageindex, pagesetup, ref countitem);

            if (where.Count < 1) return Get(columns,"", order, null, pageindex, pagesetup, ref countitem);

            StringBuilder whereText = new StringBuilder();
            IList<IDbDataParameter> parmwhere = new List<IDbDataParameter>();
            for (int i = 0; i < where.Count; i++)
            {

                whereText.Append(where[i].JoinFront);
                // An item with no column is matched on the key, and the key column name is written
                // back into the caller's WhereItem.
                if (String.IsNullOrEmpty(where[i].Column)) where[i].Column = KeyColumn;
                // The text is built the same way as in GetWhereItemList, with the same @where plus
                // index plus column parameter names.
                if (where[i].Pram == null)
                {
                    whereText.Append(where[i].Column + where[i].Operate + "@where" + i + where[i].Column);
                    parmwhere.Add(Helper.GetParameter("@where" + i + where[i].Column, where[i].Value, DbType.String));
                }
                else
                {
                    whereText.Append(where[i].Column + where[i].Operate + where[i].Pram.ParameterName);
                    parmwhere.Add(where[i].Pram);
                }

                whereText.Append(where[i].JoinAfter);
                if (i + 1 < where.Count) whereText.Append(where[i].Join);
            }

            return Get(columns, whereText.ToString(), order, parmwhere, pageindex, pagesetup, ref countitem);

        }

        /// <summary>
        /// Returns the properties named in a comma list, matched without case and in the list's
        /// order. Names with no matching property are dropped, a name given twice comes back twice,
        /// and empty input returns an empty list.
        /// </summary>
        protected virtual IList<PropertyInfo> GetEntityItems(string columns)
        {
            IList<PropertyInfo> props = new List<PropertyInfo>();
            IList<PropertyInfo> all= GetEntityItems();
            if(String.IsNullOrEmpty(columns)) 
                return props;

            foreach (string c in columns.Trim().Split(new char[]{','},StringSplitOptions.RemoveEmptyEntries))
            {
                for (int i = 0; i < all.Count; i++)
                {
                    if (all[i].Name.ToLower() == c.ToLower())
                        props.Add(all[i]);
                }
            }

            return props;
        }

        /// <summary>
        /// 根据条件语句进行分页查询
        /// </summary>
        /// <returns>IList<实体></returns>
        public virtual List<T> Get(string columns,string where, string order,  IList<IDbDataParameter> parm, int pageindex, int pagesetup, ref int itemcount)
        {
            // With no columns given, * is selected and every property is filled; otherwise the
            // text is put into the select list as written.
            StringBuilder sqltext =new StringBuilder( "select top " + pagesetup + " " + (String.IsNullOrEmpty(columns) ? " * " : columns ) + "  from " + TableName + " ");
            string prewhere="";
            if(!String.IsNullOrEmpty(where))
            {
               prewhere = " where ";
               where = "(" + where + ")";
            }
            
            if (!String.IsNullOrEmpty(order)) order = " order by " + order; else order = "";

            // Pages after the first exclude the keys of the earlier rows under the same filter and
            // order. Example: pageindex 3, pagesetup 10, where "Age>@a", order "Name" gives
            // "select top 10  *   from T  where ID not in (select top 20 ID  from T  where
            // (Age>@a) order by Name ) and (Age>@a) order by Name".
            if (pageindex > 1)
            {
                sqltext.Append(" where " + KeyColumn + " not in (select top " + (pagesetup * (pageindex - 1)) + " " +KeyColumn +"  from " + TableName + " " + prewhere+ where + order + " )");

                if(!String.IsNullOrEmpty(prewhere))
                    sqltext.Append(" and ");
            }
            else
            {
                sqltext.Append(prewhere);
            }
            sqltext.Append(where);
            sqltext.Append(order);


            IDataReader reader = ExecuteReader(sqltext.ToString(), parm);

            List<T> result = new List<T>();

            // A null reader gives an empty list and leaves itemcount unchanged.
            if(reader==null)
                return result;

            while (reader.Read())
            {
                T entity = GetEntity();

                IList<PropertyInfo> items = new List<PropertyInfo>();
                if(!String.IsNullOrEmpty(columns))
                {
                    items = GetEntityItems(columns);
                }else
                {
                    items = GetEntityItems();
                }
                foreach (PropertyInfo item in items)
                {
                    try
                    {
                        // A column missing from the result, or a value that cannot be set, is
                        // reported through Helper.OutCallOnError; the property keeps its default
                        // and the row is still added.
                        SetEntityValue(entity, item.Name, reader[item.Name]);
                    }catch(Exception ex)
                    {
                        Helper.OutCallOnError(this, ex);
                    }
                }
                result.Add(entity);
            }
            // The reader is closed before the count query is run.
            if (!reader.IsClosed) reader.Close();

            // -1 means no count; any other input asks for the total number of matching rows,
            // returned through the ref argument. The count uses the same filter and parameters
            // without paging or order.
            if (itemcount != -1)
            {
                string counttext = "select count(" + KeyColumn + ") from " + TableName + " " + prewhere + where;
                object count = ExecuteScalar(counttext, parm);
                itemcount = Convert.ToInt32(count);
            }

            return result;

        }

    }
}
