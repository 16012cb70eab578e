// Stand-in for SQL Server: a BaseHelper over SQLite (Mono.Data.Sqlite, shipped with Mono).
// No SQL Server can be had on these machines, so the tests run BaseHelper and BaseDao on it.
// It turns the SQL Server forms that BaseDao writes into SQLite's and nothing else:
//   "select top N ..."       -> "select ... limit N" (at the end of that select, subqueries included)
//   "IDENT_CURRENT('T')"     -> T's value in sqlite_sequence
// SQLite does all the work. It is not part of Talravan.dll: the tests compile it in.
using System.Data;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Talravan.DBUtility
{
    public class SqliteHelper : BaseHelper
    {
        public override IDbConnection GetConnection()
        {
            return new SqliteConnection(ConnectionString);
        }

        public override IDbCommand GetCommand()
        {
            return new SqliteCommand();
        }

        public override IDbDataAdapter GetDataAdapter()
        {
            return new SqliteDataAdapter();
        }

        public override IDbDataParameter GetParameter()
        {
            return new SqliteParameter();
        }

        protected override void PrepareCommand(IDbCommand cmd, IDbConnection conn, IDbTransaction trans, CommandType cmdType, string cmdText, IDbDataParameter[] cmdParms)
        {
            base.PrepareCommand(cmd, conn, trans, cmdType, ToSqlite(cmdText), cmdParms);
        }

        /// <summary>
        /// Turns BaseDao's SQL Server text into SQLite's
        /// </summary>
        public static string ToSqlite(string sql)
        {
            sql = Regex.Replace(sql, @"IDENT_CURRENT\('([^']*)'\)", "(select seq from sqlite_sequence where name='$1')", RegexOptions.IgnoreCase);
            MatchCollection tops = Regex.Matches(sql, @"select\s+top\s+(\d+)\s", RegexOptions.IgnoreCase);
            for (int m = tops.Count - 1; m >= 0; m--)
            {
                Match top = tops[m];
                int end = top.Index + top.Length;
                int depth = 0;
                while (end < sql.Length && depth >= 0)
                {
                    if (sql[end] == '(') depth++;
                    if (sql[end] == ')') depth--;
                    if (depth >= 0) end++;
                }
                sql = sql.Substring(0, end) + " limit " + top.Groups[1].Value + sql.Substring(end);
                sql = sql.Substring(0, top.Index) + "select " + sql.Substring(top.Index + top.Length);
            }
            return sql;
        }
    }
}
