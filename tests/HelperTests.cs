/*
 * Exercises the library's helpers: the EX error type and its shortcuts, string, JSON and
 * collection extensions, NH checks, conversions and path building, and Helper keys, compression
 * and row copies. It also covers the Transform conversions between objects, JSON, XML, DataTables
 * and data readers. File tests write under the application base directory. The download test
 * serves requests from a local HttpListener on a port chosen at run time. Dated and Row are
 * fixtures whose property types the conversion tests need.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using GARLAZA;
using GARLAZA.Transform;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Fixture for serialization; the Log attribute on Secret is what LogResolver honours by
    /// leaving the property out.
    /// </summary>
    public class Dated
    {
        public string Name { get; set; }
        public DateTime When { get; set; }
        [Log(NoWrite = true)]
        public string Secret { get; set; }
    }

    public class HelperTests
    {
        [Fact]
        public void ErrorsCarryCodeContentAndFunction()
        {
            // Error throws rather than returns; the exception keeps code and content apart and
            // records the calling method's name in Func.
            var ex = Assert.Throws<EX>(() => EX.Error("broken", "E9"));
            Assert.Equal("E9", ex.Code);
            Assert.Equal("broken", ex.Content);
            Assert.Contains("ErrorsCarryCodeContentAndFunction", ex.Func);
            Assert.Equal("broken", ex.Message);
            Assert.Equal("E9", (string)ex.GetJson()["Code"]);
            // GetJson exposes the same data as JSON, with Path as an array.
            Assert.Equal(JTokenType.Array, ex.GetJson()["Path"].Type);
            // With a false condition nothing is thrown and null comes back; the bool and string
            // extensions below are shortcuts for the same check.
            Assert.Null(EX.Error(false, "fine"));
            Assert.Null(false.Error("fine"));
            Assert.Equal("again", Assert.Throws<EX>(() => true.Error("again")).Message);
            Assert.Equal("text", Assert.Throws<EX>(() => "text".Error()).Message);

            var inner = new InvalidOperationException("deep");
            // An ErrCode entry in Data becomes the wrapped error's Code; without one, the code is
            // "1".
            inner.Data["ErrCode"] = "42";
            var wrapped = EX.Error(inner);
            Assert.Equal("42", wrapped.Code);
            Assert.Equal("deep", wrapped.Message);
            // Type holds the wrapped exception's class name, without namespace.
            Assert.Equal("InvalidOperationException", wrapped.Type);
            // A second argument replaces the message.
            Assert.Equal("shown", EX.Error(new Exception("raw"), "shown").Message);
            Assert.Equal("1", EX.Error(new Exception("raw")).Code);
            // GetException walks InnerException down to the deepest one, here two levels below the
            // outer exception.
            Assert.Same(inner, EX.GetException(new Exception("outer", new Exception("middle", inner))));

            // The friendly message is set once: the second call does not replace "first".
            var friendly = new Exception("x").DsFriendlyMsg("first").DsFriendlyMsg("second");
            Assert.Equal("first", friendly.Data["FriendlyMsg"]);
        }

        [Fact]
        public void StringAndCollectionExtensions()
        {
            Assert.Equal("abc", "abcdef".SubstringEx(0, 3));
            Assert.Equal("ab", "ab".SubstringEx(0, 3));
            Assert.Equal("", ((string)null).SubstringEx(0, 3));
            // SubstringEx clips the length to what remains, so from index 4 of "abcdef" only "ef"
            // is left; null gives an empty string.
            Assert.Equal("cdef", "abcdef".SubstringEx(2, 10));
            Assert.Equal("ef", "abcdef".SubstringEx(4, 3));
            Assert.Equal("Or", MLogic.Or.GetStr());
            // Whitespace counts as empty.
            Assert.True(" ".IsEmpty());
            Assert.Equal("d", " ".IfEmpty("d"));
            bool called = false;
            "".IfEmpty(() => called = true);
            Assert.True(called);
            Assert.Equal("w", "v".IfNotEmpty("w"));
            Assert.Equal("", "".IfNotEmpty("w"));
            Assert.Equal("V", "v".IfNotEmpty(s => s.ToUpper()));
            string seen = null;
            // The cast selects the Action overload, which hands the value to the callback and
            // returns the input itself.
            Assert.Equal("v", "v".IfNotEmpty((Action<string>)(s => seen = s)));
            Assert.Equal("v", seen);
            Assert.Equal("yes", true.TrueString("yes", "no"));
            Assert.Equal("no", false.TrueString("yes", "no"));
            // With the third argument true, a false condition selects the first string.
            Assert.Equal("yes", false.TrueString("yes", "no", true));
            Assert.Equal("", ((JToken)null).GetString());
            // GetString writes indented JSON, so the test strips newlines and indentation before
            // comparing.
            Assert.Equal("{\"a\": 1}", JObject.Parse("{\"a\":1}").GetString().Replace("\n", "").Replace("  ", ""));
            Assert.Equal("1-2", new[] { 1, 2 }.ContactStr(i => i.ToString(), "-"));
            Assert.Equal("a,b", new[] { "a", "b" }.ContactStr(","));
            // A null sequence joins to an empty string.
            Assert.Equal("", ((IEnumerable<string>)null).ContactStr(","));
        }

        [Fact]
        public void NhChecksAndConversions()
        {
            Assert.True("b".IsIn("a", "b"));
            Assert.True("c".NotIn("a", "b"));
            // A null list counts as not containing the value.
            Assert.True("c".NotIn(null));
            Assert.True(NH.notNull("a", "b"));
            // A whitespace-only argument makes notNull false.
            Assert.False(NH.notNull("a", " "));
            // isNull is true for an array holding an empty string and a null.
            Assert.True(NH.isNull(new JToken[] { JValue.CreateString(""), null }));
            Assert.True(NH.notNull((object)5));
            // A DataTable with no rows counts as null.
            Assert.True(NH.isNull(new DataTable()));
            Assert.Equal("d", NH.str((object)null, "d"));
            Assert.Equal("5", ((object)5).str());
            Assert.Equal("x", NH.str(JValue.CreateString("x")));
            Assert.True(NH.GetBool("TRUE"));
            Assert.False(NH.GetBool(null));
            Assert.True(NH.isNumberic("0123"));
            Assert.False(NH.isNumberic("12a"));
            // 100 = 1×62 + 38, so two base-62 digits result: 1, then the digit for 38, which is C.
            Assert.Equal("1C", NH.DecimalTo62("100"));
            // long.MaxValue survives the round trip; a larger value or a negative one throws.
            Assert.Equal("9223372036854775807", NH.DecimalFrom62(NH.DecimalTo62("9223372036854775807")));
            Assert.Throws<EX>(() => NH.DecimalTo62("12345678901234567890"));
            Assert.Throws<EX>(() => NH.DecimalTo62("-1"));
            Assert.Matches("^[0-9a-zA-Z]{2,20}$", NH.GetShortID());
            Assert.Equal("ababab", NH.RepeatString("ab", 3));
            Assert.Equal("ab,ab,ab", NH.RepeatString("ab", 3, ","));
            Assert.True("aZ9".IsSimpleStr());
            Assert.False("a-b".IsSimpleStr());
            // The characters : / * ? are removed, not replaced.
            Assert.Equal("abc.txt", NH.FileFilterFileName("a:b/c*?.txt"));
        }

        [Fact]
        public void NhPathsFilesAndDownload()
        {
            // NH drops BaseDirectory's last character, the separator that .NET ends it with.
            string basedir = AppDomain.CurrentDomain.BaseDirectory;
            basedir = basedir.Substring(0, basedir.Length - 1).Replace("\\", "/");
            // Empty segments are skipped and both kinds of slash become single separators under
            // the base directory.
            Assert.Equal(basedir + "/a/b/c.txt", NH.GetFullPath("/a/", "", "b\\", "c.txt"));
            // With "b" as the last segment the call throws, unlike "c.txt" above; no arguments at
            // all also throw.
            Assert.Contains("缺失文件名", Assert.Throws<EX>(() => NH.GetFullPath("a", "b")).Message);
            Assert.Throws<EX>(() => NH.GetFullPath());
            // The directory form keeps a trailing slash.
            Assert.Equal(basedir + "/a/b/", NH.GetFilePath("a", "/b/"));
            Assert.Throws<EX>(() => NH.GetFilePath());

            string csv = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nh.csv");
            File.WriteAllText(csv, "a,b\n1,2");
            Assert.Equal("a,b\n1,2", NH.getCSVStr(csv));
            // A missing file gives null instead of an exception.
            Assert.Null(NH.getCSVStr(csv + ".missing"));

            // Binding port 0 lets the system pick a free port, and stopping the probe frees it for
            // the HttpListener.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                var serve = Task.Run(() =>
                {
                    // The server answers four requests, the three failing downloads plus the good
                    // one, each with a body naming the requested path.
                    for (int i = 0; i < 4; i++)
                    {
                        var ctx = listener.GetContext();
                        byte[] body = System.Text.Encoding.UTF8.GetBytes("downloaded " + ctx.Request.Url.AbsolutePath);
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                });
                // A failed write gives its connection back, so later downloads still get one.
                Directory.CreateDirectory(basedir + "/dl/busy");
                // /dl/busy exists as a directory, so saving a file named busy into /dl/ fails
                // after the request has been answered.
                for (int i = 0; i < 3; i++)
                    Assert.ThrowsAny<Exception>(() => NH.Download("http://127.0.0.1:" + port + "/busy", "/dl/", "busy"));
                // The download runs on a task with a five-second wait so a hang fails the test
                // instead of blocking it; Download returns true on success.
                var download = Task.Run(() => NH.Download("http://127.0.0.1:" + port + "/file.txt", "/dl/", "file.txt"));
                Assert.True(download.Wait(5000) && download.Result);
                // Waiting for the server loop keeps the listener alive until all four requests are
                // served.
                serve.Wait(5000);
            }
            Assert.Equal("downloaded /file.txt", File.ReadAllText(basedir + "/dl/file.txt"));
        }

        [Fact]
        public void HelperKeysCompressionAndTopRows()
        {
            // The arguments are length then count, giving three distinct 12-digit keys.
            var keys = Helper.GetUniqueKey(12, 3);
            Assert.Equal(3, keys.Distinct().Count());
            Assert.All(keys, k => Assert.Matches("^[0-9]{12}$", k));
            // An alphabet string restricts the characters, here five from A and B.
            Assert.Matches("^[AB]{5}$", Helper.GetUniqueKey("AB", 5, 1)[0]);
            Assert.Matches("^[A-Z0-9]{20}$", Helper.GetSingleUniqueKey());
            // The true flag limits the 20 characters to digits.
            Assert.Matches("^[0-9]{20}$", Helper.GetSingleUniqueKey(true));

            // Repeating a short phrase 2000 times gives compressible text with non-ASCII
            // characters, so the round trip also checks the encoding.
            string text = string.Concat(Enumerable.Repeat("压缩 text ", 2000));
            Assert.Equal(text, Helper.StringDeCompress(Helper.StringCompress(text)));

            var dt = new DataTable();
            dt.Columns.Add("n", typeof(int));
            for (int i = 0; i < 5; i++) dt.Rows.Add(i);
            // The first two rows are copied into a new table that keeps the int column type.
            var top = Helper.DtSelectTop(2, dt);
            Assert.Equal(new[] { 0, 1 }, top.Rows.Cast<DataRow>().Select(r => (int)r["n"]));
            Assert.Equal(typeof(int), top.Columns["n"].DataType);
            // Asking for more rows than exist returns the same table, not a copy.
            Assert.Same(dt, Helper.DtSelectTop(9, dt));

            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string src = Path.Combine(dir, "plain.txt"), gz = Path.Combine(dir, "plain.gz"), back = Path.Combine(dir, "back.txt");
            File.WriteAllText(src, text);
            Helper.CompressFile(src, gz);
            Assert.True(new FileInfo(gz).Length < new FileInfo(src).Length);
            Helper.DecompressFile(gz, back);
            Assert.Equal(text, File.ReadAllText(back));
            // A missing source throws FileNotFoundException in both directions.
            Assert.Throws<FileNotFoundException>(() => Helper.CompressFile(src + ".missing", gz));
            Assert.Throws<FileNotFoundException>(() => Helper.DecompressFile(gz + ".missing", back));
        }

        [Fact]
        public void TransformJsonXmlAndObjects()
        {
            var when = new DateTime(2020, 3, 4, 5, 6, 7);
            var d = new Dated { Name = "n", When = when, Secret = "s" };
            // The default conversion writes dates as yyyy/MM/dd HH:mm:ss and ignores the Log
            // attribute, so Secret is present.
            Assert.Equal("{\"Name\":\"n\",\"When\":\"2020/03/04 05:06:07\",\"Secret\":\"s\"}", d.ObjectToJsonString());
            Assert.Equal("2020/03/04 05:06:07", (string)d.ObjectToJson()["When"]);
            // Secret is null here, so the IgnoreNull variant drops it.
            Assert.Equal("{\"Name\":\"n\",\"When\":\"2020/03/04 05:06:07\"}", new Dated { Name = "n", When = when }.ObjectToJsonString_IgnoreNull());
            // LogResolver leaves out the NoWrite property, and with no date settings Json.NET's
            // ISO format is used.
            Assert.Equal("{\"Name\":\"n\",\"When\":\"2020-03-04T05:06:07\"}",
                JsonConvert.SerializeObject(d, new JsonSerializerSettings { ContractResolver = new LogResolver() }));
            // Camel casing renames Name, DefaultValueHandling.Ignore drops When at its default
            // DateTime, and the attribute drops Secret.
            Assert.Equal("{\"name\":\"n\"}", JsonConvert.SerializeObject(new Dated { Name = "n", Secret = "s" },
                new JsonSerializerSettings { ContractResolver = new LogResolver { NamingStrategy = new CamelCaseNamingStrategy() }, DefaultValueHandling = DefaultValueHandling.Ignore }));

            Assert.Equal(2, (int)"{\"a\":[1,2]}".JsonToJson()["a"][1]);
            Assert.Equal("x", (string)"<r><a>x</a></r>".XmlToJson()["r"]["a"]);
            Assert.Equal("{\"r\":{\"a\":\"x\"}}", "<r><a>x</a></r>".XmlToXml().XmlToJsonString());
            // JsonToXml wraps the object in a root element.
            Assert.Equal("<root><a>1</a></root>", "{\"a\":1}".JsonToXml().OuterXml);
            // The root and item element names are passed in; without them, as on the next line,
            // root and child are used.
            Assert.Equal("<list><item><a>1</a></item><item><a>2</a></item></list>", JArray.Parse("[{\"a\":1},{\"a\":2}]").JsonToXmlString("list", "item"));
            Assert.Equal("<root><child>1</child><child>a</child></root>", JArray.Parse("[1,\"a\"]").JsonToXmlString());
            Assert.Equal("<r><a>1</a></r>", "<r><a>1</a></r>".ObjectToXml().XmlToString());
            string xml = d.ObjectToXmlString();
            Assert.Contains("<Name>n</Name>", xml);
            // Both the object's own XML and an ISO date parse back to the same When; lists use an
            // ArrayOfDated root.
            Assert.Equal(when, xml.XmlToObject<Dated>().When);
            var back = new List<Dated> { new Dated { Name = "a" }, d }.ObjectToXmlString().XmlToList<Dated>();
            Assert.Equal(new[] { "a", "n" }, back.Select(x => x.Name));
            Assert.Equal(when, "<Dated><Name>n</Name><When>2020-03-04T05:06:07</When></Dated>".XmlToObject<Dated>().When);
            Assert.Equal("b", "<ArrayOfDated><Dated><Name>a</Name></Dated><Dated><Name>b</Name></Dated></ArrayOfDated>".XmlToList<Dated>()[1].Name);

            // A null Secret in the JSON deserialises without error.
            Assert.Equal("n", "{\"Name\":\"n\",\"Secret\":null}".JsonToObject<Dated>().Name);
            Assert.Equal(2, "[{\"Name\":\"a\"},{\"Name\":\"b\"}]".JsonToList<Dated>().Count);
            Assert.Equal("b", JToken.Parse("[{\"Name\":\"a\"},{\"Name\":\"b\"}]").JsonToList<Dated>()[1].Name);
            Assert.Equal("a", JToken.Parse("{\"Name\":\"a\"}").JsonToObject<Dated>().Name);
            Assert.Equal("{\"a\": 1}", JObject.Parse("{\"a\":1}").JsonToString().Replace("\n", "").Replace("  ", ""));
        }

        /// <summary>
        /// Has one property per converted type, including nullable decimal, char, long beyond int
        /// range and an enum.
        /// </summary>
        public class Row
        {
            public int ID { get; set; }
            public string NAME { get; set; }
            public decimal? PRICE { get; set; }
            public DateTime MADE { get; set; }
            public bool OK { get; set; }
            public char C { get; set; }
            public double RATE { get; set; }
            public long BIG { get; set; }
            public DayOfWeek DAY { get; set; }
        }

        [Fact]
        public void TransformTablesAndReadersToLists()
        {
            var dt = new DataTable();
            // Columns added without a type are string columns, so each value must be converted to
            // its property type; OTHER has no matching property.
            foreach (var c in new[] { "ID", "NAME", "PRICE", "MADE", "OK", "C", "RATE", "OTHER", "BIG", "DAY" }) dt.Columns.Add(c);
            dt.Rows.Add("1", "a", "2.5", "2020-01-02 03:04:05", "true", "x", "1.5", "o", "5000000000", "Friday");
            // The second row is all nulls: the callback then sets NAME, and nullable PRICE stays
            // null.
            dt.Rows.Add("2", null, null, null, null, null, null, null, null, null);
            var rows = dt.ToList<Row>(r => { r.NAME = r.NAME ?? "none"; return r; });
            Assert.Equal(2.5m, rows[0].PRICE);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), rows[0].MADE);
            Assert.True(rows[0].OK);
            Assert.Equal('x', rows[0].C);
            Assert.Equal(1.5, rows[0].RATE);
            // 5000000000 exceeds int range, so this checks a long conversion.
            Assert.Equal(5000000000L, rows[0].BIG);
            // The enum is read from its name.
            Assert.Equal(DayOfWeek.Friday, rows[0].DAY);
            Assert.Equal("none", rows[1].NAME);
            Assert.Null(rows[1].PRICE);
            Assert.Equal(2, dt.Rows[1].ToObject<Row>().ID);
            // Reading one column by name skips the null in row two; a missing column gives an
            // empty list.
            Assert.Equal(new[] { "a" }, dt.ToList<string>("NAME"));
            Assert.Empty(dt.ToList<string>("NOPE"));

            using (var reader = dt.CreateDataReader())
            {
                // The reader path maps the same columns as the table path.
                var fromReader = reader.ToList<Row>();
                Assert.Equal(new[] { 1, 2 }, fromReader.Select(r => r.ID));
                Assert.Equal("a", fromReader[0].NAME);
                Assert.Equal(5000000000L, fromReader[0].BIG);
            }
        }
    }
}
