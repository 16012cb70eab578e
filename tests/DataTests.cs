/*
 * Tests BaseHelper and BaseDao through SqliteHelper, each fact on its own SQLite file with a GUID
 * in its name. xUnit makes a new DataTests instance for each fact, so the constructor gives every
 * test a fresh Person table, and ID values start at 1. Person and Tag are plain entities whose
 * property names match their table columns, and PersonDao and TagDao add nothing to BaseDao. Every
 * helper error is routed into _Errors, so tests that expect success can assert that the list is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using Talravan.DBUtility;
using Xunit;

namespace Talravan.Tests
{
    /// <summary>
    /// Its properties line up with the columns in CreateTable; Born is read back and compared, so
    /// dates must round-trip.
    /// </summary>
    public class Person
    {
        private long _ID;
        private string _Name;
        private double _Score;
        private DateTime _Born;

        public long ID { get { return _ID; } set { _ID = value; } }
        public string Name { get { return _Name; } set { _Name = value; } }
        public double Score { get { return _Score; } set { _Score = value; } }
        public DateTime Born { get { return _Born; } set { _Born = value; } }
    }

    /// <summary>
    /// No members: every call in the tests comes from BaseDao&lt;Person&gt;.
    /// </summary>
    public class PersonDao : BaseDao<Person>
    {
    }

    /// <summary>
    /// The ID property and the ID column both come after Name, so lookups by key are checked with
    /// the key in last place.
    /// </summary>
    public class Tag
    {
        private string _Name;
        private long _ID;

        public string Name { get { return _Name; } set { _Name = value; } }
        public long ID { get { return _ID; } set { _ID = value; } }
    }

    public class TagDao : BaseDao<Tag>
    {
    }

    public class DataTests
    {
        /// <summary>
        /// AUTOINCREMENT matters: SQLite keeps sqlite_sequence only for such tables, and
        /// SqliteHelper reads the current identity from there.
        /// </summary>
        private const string CreateTable = "create table Person (ID integer primary key autoincrement, Name text, Score real, Born datetime)";
        private readonly SqliteHelper _Helper = new SqliteHelper();
        /// <summary>
        /// Bad SQL makes the helper return -1 or null rather than throw, so only this list shows
        /// that an error occurred.
        /// </summary>
        private readonly List<Exception> _Errors = new List<Exception>();

        public DataTests()
        {
            _Helper.ConnectionString = "Data Source=" + Path.Combine(Path.GetTempPath(), "talravan-" + Guid.NewGuid() + ".db");
            _Helper.OnError += delegate(object send, Exception e) { _Errors.Add(e); };
            // Runs before every fact because xUnit builds a new instance per test.
            _Helper.ExecuteNonQuery(CommandType.Text, CreateTable);
        }

        /// <summary>
        /// Unlike the Tag DAO, this one gets its own open connection through Conn as well as the
        /// helper.
        /// </summary>
        private PersonDao NewDao()
        {
            PersonDao dao = new PersonDao();
            dao.Helper = _Helper;
            dao.Conn = _Helper.GetConnection(_Helper.ConnectionString);
            return dao;
        }

        private static Person NewPerson(string name, double score)
        {
            // BaseDao passes a date as text in the current culture's form (SQL Server parses it);
            // SQLite's reader takes dates in ISO form, which is sv-SE's form.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("sv-SE");
            Person p = new Person();
            p.Name = name;
            p.Score = score;
            // Day and month differ, so a swapped date order on the way back would fail the
            // comparison.
            p.Born = new DateTime(2000, 1, 2);
            return p;
        }

        /// <summary>
        /// Row i gets score i+1 and, in a fresh table, key i+1: for ("a", "b"), a has ID 1 and
        /// score 1, and b has ID 2 and score 2.
        /// </summary>
        private PersonDao DaoWith(params string[] names)
        {
            PersonDao dao = NewDao();
            for (int i = 0; i < names.Length; i++)
                Assert.True(dao.Add(NewPerson(names[i], i + 1)));
            return dao;
        }

        [Fact]
        public void DaoAddsAndGetsByKey()
        {
            PersonDao dao = DaoWith("a", "b");
            // After two inserts, both the sequence value and the highest key are 2.
            Assert.Equal(2, dao.GetIdentity());
            Assert.Equal(2, dao.GetMaxKeyId());
            Person b = dao.Get(2L);
            Assert.Equal("b", b.Name);
            Assert.Equal(2.0, b.Score);
            Assert.Equal(new DateTime(2000, 1, 2), b.Born);
            Assert.True(dao.Exists(1L));
            Assert.False(dao.Exists(9L));
            // A missing key yields null, not an empty Person.
            Assert.Null(dao.Get(9L));

            _Helper.ExecuteNonQuery(CommandType.Text, "create table Tag (Name text, ID integer primary key autoincrement)");
            // No Conn is set here, so the Tag DAO works from the helper alone.
            TagDao tags = new TagDao();
            tags.Helper = _Helper;
            Tag tag = new Tag();
            tag.Name = "key last";
            Assert.True(tags.Add(tag));
            Assert.Equal("key last", tags.Get(1L).Name);
            Assert.Empty(_Errors);
        }

        /// <summary>
        /// Runs the helper's three overload groups in turn: by its own connection string, on an
        /// open connection, and inside a transaction.
        /// </summary>
        [Fact]
        public void HelperRunsSqlByConnectionStringOnAConnectionAndInATransaction()
        {
            Assert.Equal(1, _Helper.ExecuteNonQuery(CommandType.Text, "insert into Person(Name) values(@n)", _Helper.GetParameter("@n", "a")));
            // SQLite returns count(*) as a long, hence 1L.
            Assert.Equal(1L, _Helper.ExecuteScalar(CommandType.Text, "select count(*) from Person"));
            using (IDataReader reader = _Helper.ExecuteReader(CommandType.Text, "select Name from Person"))
            {
                Assert.True(reader.Read());
                Assert.Equal("a", reader[0]);
            }
            Assert.Equal("a", _Helper.ExecuteDataSet("select * from Person").Tables[0].Rows[0]["Name"]);

            using (IDbConnection conn = _Helper.GetConnection(_Helper.ConnectionString))
            {
                Assert.Equal(1, _Helper.ExecuteNonQuery(conn, CommandType.Text, "insert into Person(Name) values('b')"));
                // The first insert took ID 1, so the row just added is ID 2.
                Assert.Equal("b", _Helper.ExecuteScalar(conn, CommandType.Text, "select Name from Person where ID=2"));
                using (IDataReader reader = _Helper.ExecuteReader(conn, CommandType.Text, "select Name from Person order by ID desc"))
                {
                    Assert.True(reader.Read());
                    Assert.Equal("b", reader[0]);
                }
                IDbTransaction tran = conn.BeginTransaction();
                Assert.Equal(1, _Helper.ExecuteNonQuery(tran, CommandType.Text, "insert into Person(Name) values('c')"));
                // The transaction sees its own uncommitted row: a, b and c make 3.
                Assert.Equal(3L, _Helper.ExecuteScalar(tran, CommandType.Text, "select count(*) from Person"));
                tran.Rollback();
            }
            // A different connection string creates the table in another file, so the count in the
            // default database stays at a and b, since c was rolled back.
            _Helper.ExecuteNonQuery("Data Source=" + Path.Combine(Path.GetTempPath(), "talravan-" + Guid.NewGuid() + ".db"), CommandType.Text, "create table Other (x)");
            Assert.Equal(2L, _Helper.ExecuteScalar(CommandType.Text, "select count(*) from Person"));
            Assert.Empty(_Errors);
        }

        [Fact]
        public void HelperReportsBadSqlToOnErrorWhenCallDbErr()
        {
            // Each of the four calls fails once and raises OnError once, giving 4 entries.
            Assert.Equal(-1, _Helper.ExecuteNonQuery(CommandType.Text, "bad sql"));
            Assert.Null(_Helper.ExecuteScalar(CommandType.Text, "bad sql"));
            Assert.Null(_Helper.ExecuteReader(CommandType.Text, "bad sql"));
            Assert.Null(_Helper.ExecuteDataSet("bad sql"));
            Assert.Equal(4, _Errors.Count);

            // With CallDbErr off, the failed call still returns -1 but nothing reaches OnError.
            _Helper.CallDbErr = false;
            Assert.Equal(-1, _Helper.ExecuteNonQuery(CommandType.Text, "bad sql"));
            Assert.Equal(4, _Errors.Count);
        }

        [Fact]
        public void PrepareSqlParameterTurnsEmptyValuesIntoDbNull()
        {
            DateTime born = new DateTime(2000, 1, 2);
            IDbDataParameter[] parms = new IDbDataParameter[] {
                _Helper.GetParameter("@a", null),
                _Helper.GetParameter("@b", ""),
                _Helper.GetParameter("@c", default(DateTime), DbType.DateTime),
                _Helper.GetParameter("@d", born, DbType.DateTime),
                _Helper.GetParameter("@e", "x") };
            // Null, an empty string and default(DateTime) become DBNull; a real date and a
            // non-empty string are left as they are.
            _Helper.PrepareSqlParameter(parms);
            Assert.Equal(DBNull.Value, parms[0].Value);
            Assert.Equal(DBNull.Value, parms[1].Value);
            Assert.Equal(DBNull.Value, parms[2].Value);
            Assert.Equal(born, parms[3].Value);
            Assert.Equal("x", parms[4].Value);
        }

        [Fact]
        public void DaoFallsBackOnAdoHelperDefaults()
        {
            // Both static helpers are replaced before any DAO is made; this DAO gets neither
            // Helper nor Conn, so it falls back on these defaults.
            ADOHelper.HelperForTallaZo = new SqliteHelper();
            ADOHelper.MHelper = new SqliteHelper();
            // The default connection string names a relative file that outlives a run, so the
            // table is dropped and created again first.
            Assert.Equal("Data Source=talravan-tests.db", ADOHelper.QingLongConnectionString);
            PersonDao dao = new PersonDao();
            dao.ExecuteNonQuery("drop table if exists Person", null);
            dao.ExecuteNonQuery(CreateTable, null);
            dao.TransactionStart();
            Assert.True(dao.Add(NewPerson("a", 1)));
            dao.Commit();
            // A brand-new DAO reads the row back, which shows the commit reached the file.
            Assert.Equal("a", new PersonDao().Get(1L).Name);
        }

        [Fact]
        public void DaoSaveAddsNewAndUpdatesExisting()
        {
            PersonDao dao = NewDao();
            // The new person has ID 0 and is added; the one read back has ID 1 and is updated, so
            // the highest key stays 1.
            Assert.True(dao.Save(NewPerson("a", 1)));
            Person p = dao.Get(1L);
            p.Name = "b";
            Assert.True(dao.Save(p));
            Assert.Equal(1, dao.GetMaxKeyId());
            Assert.Equal("b", dao.Get(1L).Name);
        }

        [Fact]
        public void DaoGetsColumnsByWhereItemsInOrder()
        {
            PersonDao dao = DaoWith("a", "b", "c");
            List<WhereItem> where = new List<WhereItem>();
            where.Add(new WhereItem("Score", 1, false));
            where.Add(new WhereItem("Score", 3, true));
            // Only ID and Name are selected, so Score comes back as 0. The rows returned for the
            // flags fit a false flag joining an item to the next one with OR: Score=1 or Score=3,
            // highest score first, gives c.
            Person p = dao.Get("ID,Name", where, "Score desc");
            Assert.Equal(3L, p.ID);
            Assert.Equal("c", p.Name);
            Assert.Equal(0.0, p.Score);
            // An empty column list still yields a row with Name filled; ordering by Score
            // ascending gives a.
            Assert.Equal("a", dao.Get("", where, "Score").Name);
        }

        [Fact]
        public void DaoUpdateKeepsEmptyValuesUnlessOverEmptyAndSkipsColumns()
        {
            PersonDao dao = DaoWith("a");
            Person p = new Person();
            p.ID = 1;
            p.Name = "";
            p.Born = new DateTime(2001, 1, 2);
            // With false, empty values are skipped: Name "" and Score 0 leave a and 1.0 in place,
            // while the 2001 date is written.
            Assert.True(dao.Update(p, false));
            p.Name = "x";
            p.Born = default(DateTime);
            // Now Name is written, and the default date is skipped, so 2001 stays.
            Assert.True(dao.Update(p, false));
            Person stored = dao.Get(1L);
            Assert.Equal("x", stored.Name);
            Assert.Equal(1.0, stored.Score);
            Assert.Equal(new DateTime(2001, 1, 2), stored.Born);
            p.Score = 0.5;
            Assert.True(dao.Update(p, false));
            Assert.Equal(0.5, dao.Get(1L).Score);

            // Name is skipped, and the row is found by the WhereItem rather than by p's ID, which
            // is 0 here; only Score 7 lands.
            dao.SkipUpdateColumns = "Name";
            p = NewPerson("z", 7);
            Assert.True(dao.Update(p, new WhereItem("Name", "x", true), true));
            stored = dao.Get(1L);
            Assert.Equal("x", stored.Name);
            Assert.Equal(7.0, stored.Score);

            dao.SkipUpdateColumns = "";
            p = new Person();
            p.ID = 1;
            p.Name = "";
            // The one-argument overload writes empty values too: Name "", Score 0 and no date.
            Assert.True(dao.Update(p));
            stored = dao.Get(1L);
            Assert.Equal("", stored.Name);
            Assert.Equal(0.0, stored.Score);
            Assert.Equal(default(DateTime), stored.Born);
        }

        [Fact]
        public void DaoDeletesByKeyWhereItemsAndWhereText()
        {
            PersonDao dao = DaoWith("a", "b", "c", "d", "e", "f");
            Assert.True(dao.Delete(1L));

            List<WhereItem> group = new List<WhereItem>();
            group.Add(new WhereItem("Name", "b", false));
            // The brackets group the first two items. With the flags read as in the earlier fact,
            // this is (Name=b or Name=c) and Score=3, which deletes only c, ID 3.
            group[0].JoinFront = "(";
            group.Add(new WhereItem("Name", "c", true));
            group[1].JoinAfter = ")";
            group.Add(new WhereItem("Score", 3, true));
            Assert.True(dao.Delete(group));
            Assert.NotNull(dao.Get(2L));
            Assert.Null(dao.Get(3L));

            List<WhereItem> sameColumn = new List<WhereItem>();
            sameColumn.Add(new WhereItem("Name", "d", false));
            sameColumn.Add(new WhereItem("Name", "e", false));
            // Both false flags join with OR on the same column, so d and e both go.
            Assert.True(dao.Delete(sameColumn));
            Assert.False(dao.Exists(4L));
            Assert.False(dao.Exists(5L));

            List<IDbDataParameter> parms = new List<IDbDataParameter>();
            parms.Add(_Helper.GetParameter("@n", "f"));
            Assert.True(dao.Delete("Name=@n", parms));
            // Empty where text with no parameters returns the single row left, b.
            Assert.Equal("b", dao.Get("", "", null).Name);
            // Deleting a key that no longer exists returns false.
            Assert.False(dao.Delete(9L));
            Assert.Empty(_Errors);
        }

        [Fact]
        public void DaoPagesWithItemCount()
        {
            PersonDao dao = DaoWith("a", "b", "c", "d", "e");
            WhereItem where = new WhereItem("Score", 1, true);
            where.Operate = ">";
            int count = 0;
            // Score>1 matches b to e, so count is the total, 4. With both paging numbers at 2, the
            // result is the third and fourth rows, d and e, which fits pages of two numbered from
            // 1.
            List<Person> page = dao.Get("", where, "ID", 2, 2, ref count);
            Assert.Equal(4, count);
            Assert.Equal(2, page.Count);
            Assert.Equal("d", page[0].Name);
            Assert.Equal("e", page[1].Name);

            List<WhereItem> either = new List<WhereItem>();
            either.Add(new WhereItem("Name", "a", false));
            either.Add(new WhereItem("Score", 2, false));
            either[1].Operate = ">";
            // Name=a or Score>2 matches a, c, d and e: again 4 rows, and page two holds d and e.
            page = dao.Get("", either, "ID", 2, 2, ref count);
            Assert.Equal(4, count);
            Assert.Equal("d", page[0].Name);
            Assert.Equal("e", page[1].Name);
        }

        [Fact]
        public void DaoTransactionCommitsAndRollsBack()
        {
            PersonDao dao = NewDao();
            dao.TransactionStart();
            Assert.True(dao.Add(NewPerson("a", 1)));
            // Reads inside the open transaction see the uncommitted row.
            Person a = dao.Get(1L);
            Assert.Equal("a", a.Name);
            Assert.True(dao.Save(a));
            Assert.Equal(1, dao.ExecuteDataSet("select * from Person", null).Tables[0].Rows.Count);
            dao.Commit();

            dao.TransactionStart();
            Assert.True(dao.Add(NewPerson("b", 2)));
            // The rollback also undoes the sqlite_sequence update, so the later insert of c reuses
            // ID 2.
            dao.RollBack();

            Assert.Equal(1, NewDao().GetMaxKeyId());
            Assert.Equal("a", NewDao().Get(1L).Name);
            // After Commit or RollBack, Add works again outside any transaction.
            Assert.True(dao.Add(NewPerson("c", 3)));
            Assert.Equal("c", NewDao().Get(2L).Name);
        }

        [Fact]
        public void DaoRunsSqlText()
        {
            PersonDao dao = DaoWith("a");
            List<IDbDataParameter> parms = new List<IDbDataParameter>();
            parms.Add(_Helper.GetParameter("@n", "b"));
            // Returns the affected-row count, 1.
            Assert.Equal(1, dao.ExecuteNonQuery("update Person set Name=@n", parms));
            Assert.Equal("b", dao.ExecuteScalar("select Name from Person", null));
            using (IDataReader reader = dao.ExecuteReader("select Name from Person", null))
            {
                Assert.True(reader.Read());
                Assert.Equal("b", reader[0]);
            }
            Assert.Equal(1, dao.ExecuteDataSet("select * from Person", null).Tables[0].Rows.Count);
        }
    }
}
