/*
 * Handles an HTTP request whose body is an XML document naming a Command and its parameters, and
 * creates, reads or saves a group of files under the handler's own directory. The group shares one
 * Path value: a .lesktop solution file and its .lesktop.bk history file in Solution, a .js file in
 * System and a .css file in Themes\Default. GetParam pulls each parameter from the XML, and
 * GetPathInside resolves every target and throws if it leaves its folder. The file helpers read
 * and write UTF-8. The outcome, including any exception thrown on the way, goes back as JSON built
 * by RenderHashJson and RenderJson, which recurse over nested values and escape strings with
 * TransferCharJavascript.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace ZalneRix
{
    /// <summary>
    /// 支持虚拟桌面的后台Ajax方法。
    /// 建议应用程序对可以访问这里所有功能的用户做一些必要的权限控制。否则访问者可以随意的修改和删除文件列表中的项目。
    /// </summary>
    public class Lesktop : IHttpHandler
    {
        #region 构建所需要的帮助方法。

        /// <summary>
        /// 从节点的属性或者元素文本中获取一个参数值。
        /// </summary>
        /// <param name="elem">一个完整参数的节点。</param>
        /// <param name="name">参数名称，也可能是子节点的名称。</param>
        /// <returns>返回参数值。</returns>
        private static string GetParam(XmlElement elem, string name)
        {
            // An attribute wins over a child element of the same name, so <Request
            // Path="a"><Path>b</Path></Request> yields "a".
            if (elem.HasAttribute(name))
                return elem.GetAttribute(name);

            // GetElementsByTagName searches all descendants, so the first match in document order
            // is used even if it is nested deeper; a parameter found nowhere becomes an empty
            // string rather than null.
            XmlNodeList nl = elem.GetElementsByTagName(name);
            return nl.Count > 0 ? nl[0].InnerText : string.Empty;
        }

        /// <summary>
        /// 取得文件的完整路径，并确认它位于指定的目录之内。
        /// </summary>
        /// <param name="baseDir">文件所在的目录。</param>
        /// <param name="file">文件名。</param>
        /// <returns>返回文件的完整路径。</returns>
        private static string GetPathInside(string baseDir, string file)
        {
            // The trailing separator is added so that a sibling folder sharing the prefix, such as
            // "SolutionOld", does not pass the StartsWith test below.
            string root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            // GetFullPath collapses ".." segments before the check, so "Solution\..\x" resolves
            // outside root and throws; the comparison ignores case.
            string full = Path.GetFullPath(file);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new Exception("路径超出了允许的目录范围！");
            return full;
        }

        /// <summary>
        /// 写文件。
        /// </summary>
        /// <param name="file">文件名。</param>
        /// <param name="content">文件内容。</param>
        private static void WriteFile(string file, string content)
        {
            // FileMode.Create truncates an existing file, so every call replaces the whole
            // content.
            using (Stream fp = File.Open(file, FileMode.Create, FileAccess.Write))
            {
                try
                {
                    Byte[] data = Encoding.UTF8.GetBytes(content);
                    fp.Write(data, 0, data.Length);
                }
                finally { fp.Close(); }
            }
        }

        /// <summary>
        /// 追加内容到文件。
        /// </summary>
        /// <param name="file">文件名。</param>
        /// <param name="contents">文件内容。</param>
        private static void AppendFile(string file, params string[] contents)
        {
            // FileMode.Append creates the file if it is missing and writes each string in order
            // after the existing bytes.
            using (Stream fp = File.Open(file, FileMode.Append, FileAccess.Write))
            {
                try
                {
                    foreach (string content in contents)
                    {
                        Byte[] data = Encoding.UTF8.GetBytes(content);
                        fp.Write(data, 0, data.Length);
                    }
                }
                finally { fp.Close(); }
            }
        }

        /// <summary>
        /// 读文件。
        /// </summary>
        /// <param name="file">文件名。</param>
        /// <returns>返回读到的文件内容。</returns>
        private static string ReadFile(string file)
        {
            // The whole file is read into one buffer sized from the stream length and decoded as
            // UTF-8, matching what WriteFile and AppendFile produce.
            using (Stream fp = File.OpenRead(file))
            {
                try
                {
                    Byte[] bytes = new Byte[fp.Length];
                    fp.Read(bytes, 0, bytes.Length);
                    return Encoding.UTF8.GetString(bytes);
                }
                finally { fp.Close(); }
            }
        }

        /// <summary>
        /// 1970年1月1日。
        /// </summary>
        static DateTime BaseDateTime = new DateTime(1970, 1, 1, 0, 0, 0);

        /// <summary>
        /// 输出JSON数据。
        /// </summary>
        /// <param name="builder">输出字符串缓冲区。</param>
        /// <param name="obj">输出的数据。</param>
        public static void RenderJson(StringBuilder builder, object obj)
        {
            // The order of these tests matters: IRenderJson comes first so a JsonText is emitted
            // raw instead of quoted as a string, and IDictionary comes before IList and
            // ICollection because a Hashtable is also an ICollection and would otherwise lose its
            // keys.
            if (obj is IRenderJson)           //输出实现了固定格式接口的类。
            {
                (obj as IRenderJson).RenderJson(builder);
            }
            else if (obj is Exception)       //输出异常。
            {
                // An exception becomes a tagged object holding only the type name and the escaped
                // message; the stack trace is not sent.
                builder.AppendFormat("{{\"__DataType\":\"Exception\",\"__Value\":{{\"Name\":\"{0}\",\"Message\":\"{1}\"}}}}",
                    obj.GetType().Name, TransferCharJavascript((obj as Exception).Message));
            }
            else if (obj.GetType() == typeof(DateTime))        //输出时间日期类型。
            {
                DateTime now = (DateTime)obj;
                // A date becomes {"__DataType":"Date","__Value":ms}, where ms is milliseconds
                // since BaseDateTime; 1970-01-02 00:00:00 gives 86400000. The DateTime's Kind is
                // not consulted, so callers pass UTC values.
                RenderHashJson(builder, "__DataType", "Date", "__Value", (now - BaseDateTime).TotalMilliseconds);
            }
            else if (obj is IDictionary)      //输出带键值的列表。
            {
                int index = 0;
                builder.Append("{");
                // Keys are written with ToString and escaped; values recurse, so nested
                // dictionaries and lists come out as nested JSON.
                foreach (DictionaryEntry de in obj as IDictionary)
                {
                    if (index > 0) builder.Append(",");
                    builder.AppendFormat("\"{0}\":", TransferCharJavascript(de.Key.ToString()));
                    RenderJson(builder, de.Value);
                    index++;
                }
                builder.Append("}");
            }
            else if (obj is IList)         //输出具有简单排序下标的列表。
            {
                IList list = obj as IList;
                builder.Append("[");
                for (int index = 0; index < list.Count; index++)
                {
                    if (index > 0) builder.Append(",");
                    RenderJson(builder, list[index]);
                }
                builder.Append("]");
            }
            else if (obj is ICollection)      //输出集合数据。
            {
                // Reached only by collections that are neither dictionaries nor lists; they are
                // enumerated in their own order.
                ICollection collect = obj as ICollection;
                builder.Append("[");
                int index = 0;
                foreach (object item in collect)
                {
                    if (index > 0) builder.Append(",");
                    RenderJson(builder, item);
                    index++;
                }
                builder.Append("]");
            }
            else if (obj is UInt16 || obj is UInt32 || obj is UInt64 || obj is Int16 || obj is Int32
                || obj is Int64 || obj is Double || obj is Decimal)            //输出数值。
            {
                // Only these numeric types are written bare; others such as Single or Byte fall
                // through to the quoted-string branch.
                builder.Append(obj.ToString());
            }
            else if (obj is Boolean)       //输出布尔类。
            {
                builder.Append((bool)obj ? "true" : "false");
            }
            else         //其它情况都作为一个字符串输出。
            {
                // Any other value, including enums and strings, is written as its escaped ToString
                // text in double quotes.
                builder.Append("\"");
                builder.Append(TransferCharJavascript(obj.ToString()));
                builder.Append("\"");
            }
        } 

        /// <summary>
        /// 输出某种格式的 Json 文本数据。
        /// 格式：
        /// {attribute:value,name:value,...}
        /// </summary>
        /// <param name="ps">属性对数据。</param>
        public static string RenderHashJson(params object[] ps)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("{");
            // ps holds alternating keys and values, so it needs an even count; a trailing key
            // without a value makes ps[i + 1] out of range.
            for (int i = 0; i < ps.Length; i += 2)
            {
                if (i > 0) builder.Append(",");
                // Keys are not escaped, unlike values, so callers pass plain identifiers.
                builder.AppendFormat("\"{0}\":", ps[i].ToString());
                RenderJson(builder, ps[i + 1]);
            }
            builder.Append("}");

            return builder.ToString();
        }

        /// <summary>
        /// 输出某种格式的 Json 文本数据。
        /// 格式：
        /// {attribute:value,name:value,...}
        /// </summary>
        /// <param name="builder">输出字符串缓冲区。</param>
        /// <param name="ps">属性对数据。</param>
        public static void RenderHashJson(StringBuilder builder, params object[] ps)
        {
            // Same as the string-returning overload, but appends to a caller's builder so the
            // handler can collect reply data in one place.
            builder.Append("{");
            for (int i = 0; i < ps.Length; i += 2)
            {
                if (i > 0) builder.Append(",");
                builder.AppendFormat("\"{0}\":", ps[i].ToString());
                RenderJson(builder, ps[i + 1]);
            }
            builder.Append("}");
        }

        /// <summary>
        /// 输出已经经过格式化的 JSON 数据。(此对象输出时，内容将不变)
        /// </summary>
        public class JsonText : IRenderJson
        {
            /// <summary>
            /// Shared instances; they hold no mutable state, so handing out the same object is
            /// harmless.
            /// </summary>
            static JsonText m_EmptyObject = new JsonText("{}");

            /// <summary>
            /// 空对象。
            /// </summary>
            public static JsonText EmptyObject { get { return m_EmptyObject; } }

            static JsonText m_EmptyArray = new JsonText("[]");

            /// <summary>
            /// 空数组。
            /// </summary>
            public static JsonText EmptyArray { get { return m_EmptyArray; } }

            /// <summary>
            /// Emitted exactly as given; the caller must supply well-formed JSON.
            /// </summary>
            string m_Value;

            /// <summary>
            /// 构造对象。
            /// </summary>
            /// <param name="value">一个 JSON 数据。</param>
            public JsonText(string value) { m_Value = value; }

            /// <summary>
            /// Explicit implementation, so this is reached only through the IRenderJson check in
            /// RenderJson.
            /// </summary>
            void IRenderJson.RenderJson(StringBuilder builder)
            {
                builder.Append(m_Value);
            }
        }

        /// <summary>
        /// 为了更灵活的输出JSON数据。
        /// </summary>
        public interface IRenderJson
        {
            /// <summary>
            /// 输出 json 格式字符串到输出缓冲区。
            /// </summary>
            /// <param name="builder">输出缓冲区。</param>
            void RenderJson(StringBuilder builder);
        }

        /// <summary>
        /// 转换字符串的某些特殊字符为unicode形式的javascript字符。
        /// </summary>
        /// <param name="s">需要转换的字符串。</param>
        /// <returns>返回转换后的字符串。</returns>
        public static string TransferCharJavascript(string s)
        {
            // Each character is copied or replaced on its own, so the output length grows by five
            // for every escaped character.
            StringBuilder builder = new StringBuilder();

            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '\r':
                    case '\n':
                    case '\t':
                    case '\'':
                    case '\"':
                    case '\\':
                    case '\0':
                    case '\f':
                    case '\v':
                    case '<':
                    case '>':
                        builder.AppendFormat("\\u{0:X4}", (int)ch);
                        break;

                    default:
                        builder.Append(ch); break;
                }
            }

            return builder.ToString();
        } 

        #endregion

        /// <summary>
        /// Returning false makes ASP.NET use a new handler instance for each request.
        /// </summary>
        bool IHttpHandler.IsReusable { get { return false; } }

        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            // Every target folder is resolved relative to the physical directory of the requested
            // handler file.
            string selfPath = Path.GetDirectoryName(context.Server.MapPath(context.Request.CurrentExecutionFilePath));
            Stream fp = context.Request.InputStream;
            // The whole request body is read in one call and decoded with the request's declared
            // content encoding.
            Byte[] bytes = new Byte[fp.Length];
            fp.Read(bytes, 0, (int)fp.Length);
            string xml = context.Request.ContentEncoding.GetString(bytes);
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while parsing.
            doc.XmlResolver = null;
            // Parsing happens before the try block, so malformed XML ends the request with an
            // exception instead of a FAIL reply.
            doc.LoadXml(xml);
            StringBuilder info = new StringBuilder();
            Exception exception = null;

            try
            {
                string command = GetParam(doc.DocumentElement, "Command");
                string path, file;
                string backFile;
                string codeFile;
                string cssFile;
                // An unknown or empty Command matches no case and produces a plain OK reply with
                // no data.
                switch (command)
                {
                    case "Create":
                        path = GetParam(doc.DocumentElement, "Path");
                        // Path is placed inside the folder and then checked, so a value like
                        // "..\..\x" throws before anything is touched.
                        file = GetPathInside(selfPath + "\\Solution", string.Format("{0}\\Solution\\{1}.lesktop", selfPath, path));
                        backFile = GetPathInside(selfPath + "\\Solution", string.Format("{0}\\Solution\\{1}.lesktop.bk", selfPath, path));
                        codeFile = GetPathInside(selfPath + "\\System", string.Format("{0}\\System\\{1}.js", selfPath, path));
                        cssFile = GetPathInside(selfPath + "\\Themes\\Default", string.Format("{0}\\Themes\\Default\\{1}.css", selfPath, path));

                        // All four targets are checked before any file is written, so an existing
                        // file aborts Create without creating the others.
                        if (File.Exists(file))
                            throw new Exception(string.Format("'Solution/{0}.lesktop' 已存在！", path));
                        if (File.Exists(backFile))
                            throw new Exception(string.Format("'Solution/{0}.lesktop.bk' 已存在！", path));
                        if (File.Exists(codeFile))
                            throw new Exception(string.Format("'System/{0}.js' 已存在！", path));
                        if (File.Exists(cssFile))
                            throw new Exception(string.Format("'Themes/Default/{0}.css' 已存在！", path));

                        // If writing the solution fails, the partial file is removed and the error
                        // is rethrown into the outer catch; the three empty companions are created
                        // only after it succeeds.
                        try
                        {
                            WriteFile(file, GetParam(doc.DocumentElement, "Solution"));
                        }
                        catch
                        {
                            File.Delete(file);
                            throw;
                        }
                        WriteFile(backFile, string.Empty);
                        WriteFile(codeFile, string.Empty);
                        WriteFile(cssFile, string.Empty);
                        break;

                    case "Open":
                        path = GetParam(doc.DocumentElement, "Path");
                        file = GetPathInside(selfPath + "\\Solution", string.Format("{0}\\Solution\\{1}.lesktop", selfPath, path));
                        backFile = GetPathInside(selfPath + "\\Solution", string.Format("{0}\\Solution\\{1}.lesktop.bk", selfPath, path));
                        codeFile = GetPathInside(selfPath + "\\System", string.Format("{0}\\System\\{1}.js", selfPath, path));
                        cssFile = GetPathInside(selfPath + "\\Themes\\Default", string.Format("{0}\\Themes\\Default\\{1}.css", selfPath, path));

                        // The file text is stored as a JSON string under "Solution"; info becomes
                        // non-empty, which selects the OK-with-Data reply.
                        RenderHashJson(info, "Solution", ReadFile(file));
                        break;

                    case "Save":
                        path = GetParam(doc.DocumentElement, "Path");
                        file = GetPathInside(selfPath + "\\Solution", string.Format("{0}\\Solution\\{1}.lesktop", selfPath, path));
                        backFile = GetPathInside(selfPath + "\\Solution", string.Format("{0}\\Solution\\{1}.lesktop.bk", selfPath, path));
                        codeFile = GetPathInside(selfPath + "\\System", string.Format("{0}\\System\\{1}.js", selfPath, path));
                        cssFile = GetPathInside(selfPath + "\\Themes\\Default", string.Format("{0}\\Themes\\Default\\{1}.css", selfPath, path));
                        WriteFile(file, GetParam(doc.DocumentElement, "Solution"));
                        // Each save produces one history record with the UTC save time and the
                        // solution text.
                        string hash = RenderHashJson("CreatedTime", DateTime.UtcNow, "Solution", GetParam(doc.DocumentElement, "Solution"));
                        // Records are appended with a trailing comma and line break, so the .bk
                        // file grows into a comma-separated sequence of JSON objects rather than a
                        // single JSON document.
                        AppendFile(backFile, hash, ",\r\n");
                        WriteFile(codeFile, GetParam(doc.DocumentElement, "Code"));
                        WriteFile(cssFile, GetParam(doc.DocumentElement, "Css"));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure in the command is kept and reported in the reply instead of escaping
                // to ASP.NET.
                exception = ex;
            }

            string str = null;
            // An error wins over any collected data; Data is wrapped in JsonText because info
            // already holds JSON and must not be quoted again.
            if (exception != null)
                str = RenderHashJson("Result", "FAIL", "Exception", exception);
            else if (info.Length > 0)
                str = RenderHashJson("Result", "OK", "Data", new JsonText(info.ToString()));
            else
                str = RenderHashJson("Result", "OK");

            // The reply is always written as a single JSON object with a Result field of OK or
            // FAIL.
            context.Response.Write(str);
        }
    }
}
