/*
 * Exercises the Create, Open and Save commands against the real host from HostFixture, which all
 * tests in the class share through IClassFixture. Each test checks both the JSON reply and the
 * files under src. Paths are the fixture Prefix plus a per-test suffix, so tests don't collide and
 * the fixture can delete their files. Replies carry a Result of "OK" or "FAIL"; a failure carries
 * Exception.__Value with Message and Name.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace ZalneRix
{
    /// <summary>
    /// 通过真实宿主测试 Create、Open、Save 三个命令。
    /// </summary>
    public class LesktopTests : IClassFixture<HostFixture>
    {
        HostFixture m_Host;

        public LesktopTests(HostFixture host) { m_Host = host; }

        /// <summary>
        /// GetProperty throws if the reply lacks the field, which fails the test rather than
        /// returning null.
        /// </summary>
        static string Result(JsonElement reply) { return reply.GetProperty("Result").GetString()!; }

        static string Message(JsonElement reply)
        {
            return reply.GetProperty("Exception").GetProperty("__Value").GetProperty("Message").GetString()!;
        }

        [Fact]
        public void CreateWritesFourFilesOnce()
        {
            string path = m_Host.Prefix + "create";
            // Arguments are sent as XML attributes here, while the Save test sends child elements,
            // so both request forms get exercised.
            string request = string.Format("<Request Command=\"Create\" Path=\"{0}\" Solution=\"sln\"/>", path);

            // One Create yields four files: the solution text, an empty .lesktop.bk history, a .js
            // under System and a .css under Themes/Default.
            Assert.Equal("OK", Result(m_Host.Post(request)));
            Assert.Equal("sln", File.ReadAllText(m_Host.SrcFile("Solution/" + path + ".lesktop")));
            Assert.Equal("", File.ReadAllText(m_Host.SrcFile("Solution/" + path + ".lesktop.bk")));
            Assert.True(File.Exists(m_Host.SrcFile("System/" + path + ".js")));
            Assert.True(File.Exists(m_Host.SrcFile("Themes/Default/" + path + ".css")));

            // Repeating the same Create must fail, and the message must name the existing .lesktop
            // path.
            JsonElement again = m_Host.Post(request);
            Assert.Equal("FAIL", Result(again));
            Assert.Equal(string.Format("'Solution/{0}.lesktop' 已存在！", path), Message(again));
        }

        [Fact]
        public void OpenReturnsEscapedSolution()
        {
            string path = m_Host.Prefix + "open";
            // The attribute uses entities (&quot; gives ", &lt; gives <, &#10; gives a newline)
            // plus non-ASCII text, so Open must return the decoded string.
            m_Host.Post(string.Format("<Request Command=\"Create\" Path=\"{0}\" Solution=\"a &quot;b&quot; &lt;c&#10;中文\"/>", path));

            JsonElement reply = m_Host.Post(string.Format("<Request Command=\"Open\" Path=\"{0}\"/>", path));
            Assert.Equal("OK", Result(reply));
            Assert.Equal("a \"b\" <c\n中文", reply.GetProperty("Data").GetProperty("Solution").GetString());
            // The raw JSON must hold no literal '<', so the reply has to escape it inside the
            // string.
            Assert.DoesNotContain("<", reply.GetRawText());

            // The path ending in "none" was never created, so Open must report
            // FileNotFoundException by name.
            JsonElement missing = m_Host.Post(string.Format("<Request Command=\"Open\" Path=\"{0}none\"/>", m_Host.Prefix));
            Assert.Equal("FAIL", Result(missing));
            Assert.Equal("FileNotFoundException", missing.GetProperty("Exception").GetProperty("__Value").GetProperty("Name").GetString());
        }

        [Fact]
        public void SaveRewritesFilesAndAppendsHistory()
        {
            string path = m_Host.Prefix + "save";
            m_Host.Post(string.Format("<Request Command=\"Create\" Path=\"{0}\"/>", path));

            // Saves twice, "1" then "2": the files must end with the second values, while the
            // history keeps both.
            foreach (string n in new[] { "1", "2" })
            {
                string request = string.Format("<Request><Command>Save</Command><Path>{0}</Path><Solution>sln{1}</Solution>"
                    + "<Code>code{1}</Code><Css>css{1}</Css></Request>", path, n);
                Assert.Equal("OK", Result(m_Host.Post(request)));
            }

            Assert.Equal("sln2", File.ReadAllText(m_Host.SrcFile("Solution/" + path + ".lesktop")));
            Assert.Equal("code2", File.ReadAllText(m_Host.SrcFile("System/" + path + ".js")));
            Assert.Equal("css2", File.ReadAllText(m_Host.SrcFile("Themes/Default/" + path + ".css")));

            string history = File.ReadAllText(m_Host.SrcFile("Solution/" + path + ".lesktop.bk"));
            // The history is read as JSON objects separated by commas with a trailing comma;
            // trimming whitespace and that comma and wrapping in brackets makes an array, e.g.
            // "{a},{b}," becomes "[{a},{b}]".
            JsonElement[] records = JsonDocument.Parse("[" + history.TrimEnd().TrimEnd(',') + "]").RootElement.EnumerateArray().ToArray();
            Assert.Equal(new[] { "sln1", "sln2" }, records.Select(r => r.GetProperty("Solution").GetString()));
            // Each record's CreatedTime is an object tagged with __DataType "Date".
            Assert.All(records, r => Assert.Equal("Date", r.GetProperty("CreatedTime").GetProperty("__DataType").GetString()));
        }

        [Fact]
        public void PathOutsideFoldersIsRefused()
        {
            // A leading "../" reaches above the target folders, and both Create and Save must
            // refuse it with the range message.
            string path = "../" + m_Host.Prefix + "out";
            foreach (string command in new[] { "Create", "Save" })
            {
                JsonElement reply = m_Host.Post(string.Format("<Request Command=\"{0}\" Path=\"{1}\"/>", command, path));
                Assert.Equal("FAIL", Result(reply));
                Assert.Equal("路径超出了允许的目录范围！", Message(reply));
            }
            // A recursive search of src confirms neither refused command left a file behind.
            Assert.Empty(Directory.GetFiles(m_Host.SrcFile(""), m_Host.Prefix + "out*", SearchOption.AllDirectories));
        }
    }
}
