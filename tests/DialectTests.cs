/*
 * Checks the SQL text each DbType label produces, using instances from Common.Dialect that are
 * disposed by using blocks. Most assertions compare generated strings only. Where the MYSQL
 * instance also runs its output, the result shows the text works on the live connection. The
 * paging test builds a d_page table and points the static DBHelper.DBFunc at one instance at a
 * time. It resets DBFunc to null in finally so no dialect carries over into later tests.
 */
using System;
using GARLAZA;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// SQL text per DbType; the DataAccess runs over MariaDB, only its DbType label changes.
    /// </summary>
    public class DialectTests
    {
        [Fact]
        public void FunctionsPerDbType()
        {
            using (var oracle = Common.Dialect("ORACLE"))
            using (var polar = Common.Dialect("POLAR"))
            using (var sql = Common.Dialect("SQL"))
            using (var mysql = Common.Dialect("MYSQL"))
            {
                // POLAR shares Oracle's nvl form, and the no-argument overload on the next line
                // returns only the function name.
                Assert.Equal(new[] { "nvl(f,0)", "nvl(f,0)", "isnull(f,0)", "ifnull(f,0)" }, new[] { oracle.IsNull("f"), polar.IsNull("f"), sql.IsNull("f"), mysql.IsNull("f") });
                Assert.Equal(new[] { "nvl", "isnull", "ifnull" }, new[] { polar.IsNull(), sql.IsNull(), mysql.IsNull() });
                // Running the bare MYSQL name on the live connection shows it is usable, because
                // ifnull(null, 1) yields 1.
                Assert.Equal("1", mysql.GetStringValue("select " + mysql.IsNull() + "(null, 1)"));

                // MYSQL has no infix operator, so its separator is empty and the array overload
                // wraps the parts in CONCAT instead.
                Assert.Equal(new[] { " || ", " + ", "" }, new[] { oracle.AppendStringInSql(), sql.AppendStringInSql(), mysql.AppendStringInSql() });
                var parts = new[] { "a", "b" };
                Assert.Equal(new[] { "a || b", "a + b", "CONCAT(a,b)" }, new[] { polar.AppendStringInSql(parts), sql.AppendStringInSql(parts), mysql.AppendStringInSql(parts) });
                Assert.Equal(new[] { "sysdate", "getdate()", "now()" }, new[] { oracle.ParseGetdate(), sql.ParseGetdate(), mysql.ParseGetdate() });
                // A label outside the known set gets null here rather than a default expression.
                Assert.Null(Common.Dialect("H2").ParseGetdate());

                var month = new DateTime(2020, 2, 10);
                Assert.Equal("(select to_char(last_day(to_date('2020-02-10 00:00:00','yyyy-MM-dd hh24:mi:ss')), 'yyyy-mm-dd') from dual)", oracle.MonthLastDay(month));
                Assert.StartsWith("(select CONVERT(date,(Select dateadd(ms,-3,DATEADD(mm, DATEDIFF(m,0,'", sql.MonthLastDay(month));
                // MYSQL has no last-day expression and returns null.
                Assert.Null(mysql.MonthLastDay(month));

                Assert.Equal("to_char(f)", polar.toChar("f"));
                Assert.Equal("f", mysql.toChar("f"));
                Assert.Equal(new[] { "trunc(f)", "CONVERT(varchar(20),CONVERT(varchar(100), f, 23), 20)", "DATE_FORMAT(f,'%Y-%m-%d')" }, new[] { oracle.parseDate("f"), sql.parseDate("f"), mysql.parseDate("f") });
                // The Oracle input carries surrounding spaces, which the expected output shows are
                // trimmed before wrapping.
                Assert.Equal(new[] { "to_char(f,'hh24:mi:ss')", "convert(varchar(8),f,24)", "DATE_FORMAT(f,'%T')" }, new[] { oracle.parseTime(" f "), sql.parseTime("f"), mysql.parseTime("f") });
            }
        }

        [Fact]
        public void LiteralsAndNumbers()
        {
            using (var oracle = Common.Dialect("ORACLE"))
            using (var sql = Common.Dialect("SQL"))
            using (var mysql = Common.Dialect("MYSQL"))
            {
                // parse recognises a date-time string and wraps it in the dialect's conversion; a
                // date-only value, as in the SQL case, gains 00:00:00.
                Assert.Equal("to_date('2020-01-02 03:04:05','yyyy-MM-dd hh24:mi:ss')", oracle.parse("2020-01-02 03:04:05"));
                Assert.Equal("date_format('2020-01-02 03:04:05', '%Y-%m-%d %T')", mysql.parse("2020-01-02 03:04:05"));
                Assert.Equal("CONVERT(varchar(20),'2020-01-02 00:00:00',20)", sql.parse("2020-01-02"));
                // Text is trimmed and its ASCII apostrophe is swapped for a typographic one, so
                // the literal needs no quote escaping; parsetext does the same swap.
                Assert.Equal("'it’s'", mysql.parse(" it's "));
                Assert.Equal("'1.5'", mysql.parse("1.5"));
                // A numeric string stays a quoted text literal, while an empty string becomes the
                // keyword null.
                Assert.Equal("null", mysql.parse(""));
                Assert.Equal("'a’b'", mysql.parsetext("a'b"));

                Assert.Equal(new[] { "to_number(-1.5)", "cast(-1.5 as decimal(19,6))", "convert('-1.5',decimal(19,6))" }, new[] { oracle.parseNumber("-1.5"), sql.parseNumber("-1.5"), mysql.parseNumber("-1.5") });
                // A second decimal point makes the value invalid, and the thrown message carries
                // the fixed text the test looks for.
                Assert.Contains("无法转化为一个有效的数值", Assert.ThrowsAny<Exception>(() => mysql.parseNumber("1.2.3")).Message);
                Assert.True(mysql.IsNum(" -12.5 "));
                // Surrounding spaces and a leading minus are accepted, but a minus between digits
                // is not.
                Assert.False(mysql.IsNum("1-2"));

                // 2020 is a leap year so 29 February passes, 2021 is not, and slash separators are
                // rejected.
                Assert.True(mysql.CheckDateString("2020-02-29"));
                Assert.False(mysql.CheckDateString("2021-02-29"));
                Assert.False(mysql.CheckDateString("2020/02/29"));

                var old = new DateTime(1600, 1, 1);
                // SQL raises dates before 1753 to 1753 while Oracle keeps 1600; the SQL IsDate
                // below shows the same clamp inside its literal.
                Assert.Equal(1753, sql.IsDateless1753(old).Year);
                Assert.Equal(1600, oracle.IsDateless1753(old).Year);
                Assert.Equal(" to_date('2020-01-02','yyyy-mm-dd') ", oracle.IsDate("2020-01-02", "yyyy-mm-dd"));
                Assert.Equal(" CONVERT(datetime,'1753-01-01',20) ", sql.IsDate("1600-01-01", null));
                Assert.Equal(" CONVERT('2020-01-02', datetime) ", mysql.IsDate("2020-01-02", null));
            }
        }

        [Fact]
        public void PagingSqlRunsOnMariaDb()
        {
            using (var oracle = Common.Dialect("ORACLE"))
            using (var sql = Common.Dialect("SQL"))
            using (var mysql = Common.Dialect("MYSQL"))
            {
                mysql.RunQuery("drop table if exists d_page");
                mysql.RunQuery("create table d_page(id int, name varchar(5))");
                // _pstr(1) gives one ?, which becomes (?,?), and two more tuples follow, so the
                // six getParam values fill rows (1,a), (2,b), (3,c).
                mysql.RunQuery("insert into d_page values " + NH._pstr(1).Replace("?", "(?,?)") + ",(?,?),(?,?)", NH.getParam(1, "a", 2, "b", 3, "c"));
                Assert.Equal("?,?,?", NH._pstr(3));
                Assert.Equal("", NH._pstr(0));

                string src = "select id, name from d_page order by id";
                // Page 2 of size 2 maps to rows 3 and 4: r <= 2*2 and r > (2-1)*2.
                Assert.Equal("select * from (select rownum r, ZZZZ.* from (" + src + ") ZZZZ) where r <= 4 and r > 2", oracle.datapagerSql(2, 2, src));
                Assert.Contains("ROW_NUMBER() OVER(ORDER BY TMPTABLE1.id)", sql.datapagerSql(2, 2, src, "id"));
                Assert.Contains("ORDER BY TMPTABLE1.tmpt", sql.datapagerSql(2, 2, src));
                // The test expects the SQL-typed clone to fail on this connection, with a message
                // that includes the source wrapped and aliased TMPTABLE_T.
                Assert.Contains("(select 1 a) TMPTABLE_T", Assert.ThrowsAny<Exception>(() => sql.GetTableClone("select 1 a")).Message);
                // Page 0 returns the source unchanged.
                Assert.Equal(src, mysql.datapagerSql(0, 2, src));
                // Page 2 of size 2 over ids 1 to 3 holds only id 3.
                Assert.Equal("3", mysql.GetStringValue(mysql.datapagerSql(2, 2, src)));

                try
                {
                    DBHelper.DBFunc = () => mysql;
                    // The first nine characters of the generated text are replaced by "select id
                    // ", so the scalar read takes id; page 2 of size 1 gives 2.
                    Assert.Equal("2", mysql.GetStringValue("select id " + NH.getPageSql("d_page", "id,name", 2, 1, "id").Substring(9)));
                    Assert.Equal(new[] { "3" }, mysql.GetOneDimArray(NH.getPageSql(src, 2, 2)));
                    DBHelper.DBFunc = () => oracle;
                    // The paging text follows whichever instance DBFunc returns; here the Oracle
                    // form bounds row_ to rows 3 and 4.
                    Assert.EndsWith(" ) WHERE row_ > 2 AND row_ <= 4", NH.getPageSql("t", "id", 2, 2, "id", "id > 0"));
                    Assert.Equal("SELECT * FROM (SELECT tps.*, ROWNUM row_ from(select 1) tps WHERE ROWNUM <= 4) WHERE row_ > 2", NH.getPageSql("select 1", 2, 2));
                    DBHelper.DBFunc = () => sql;
                    Assert.Contains(") _temptbname1 WHERE row_ > 2", NH.getPageSql("t", "id", 2, 2, "id"));
                    // TOP takes page times size rows, 4 here, and offset 2 then skips the first
                    // page.
                    Assert.StartsWith("select * from (SELECT TOP 4 id from t) _temptbname1 order by 1 offset 2", NH.getPageSql("select id from t", 2, 2));
                    Assert.Contains("必须以SELECT 开始", Assert.Throws<EX>(() => NH.getPageSql("update t", 1, 1)).Message);
                }
                finally
                {
                    DBHelper.DBFunc = null;
                }
                // An object array among the arguments is spread into separate parameters, so 1,
                // null, "a", "b" gives four, with the null kept as a value.
                var pars = NH.getParam(1, null, new object[] { "a", "b" });
                Assert.Equal(4, pars.Count);
                Assert.Null(pars[1].paramsvalue);
                Assert.Equal("b", pars[3].paramsvalue);
                // An int array is spread the same way.
                Assert.Equal(2, NH.getParam(new[] { 1, 2 })[1].paramsvalue);
            }
        }
    }
}
