/*
 * Starts the project's start.sh under bash on two freshly picked loopback ports, then polls the
 * service URL until it answers 200. It gives up after three minutes, or sooner if the script
 * exits. One instance is shared by the tests: Post sends XML and parses the JSON reply, SrcFile
 * maps names under src, and Prefix tags the files a run writes. Dispose first stops the process
 * tree, then deletes the tagged files in three src subfolders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace ZalneRix
{
    /// <summary>
    /// 用 start.sh 在自己的端口上启动 nginx 和 fastcgi-mono-server4，测试结束后停止整个进程树。
    /// </summary>
    public class HostFixture : IDisposable
    {
        Process m_Process;
        HttpClient m_Client = new HttpClient();
        string m_Url;

        /// <summary>
        /// 项目根目录。
        /// </summary>
        public string Root { get; }

        /// <summary>
        /// 本次运行的路径前缀，测试用它区分各自的文件。
        /// </summary>
        public string Prefix { get; } = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// 启动宿主，等待它应答。
        /// </summary>
        public HostFixture()
        {
            // Walks upward from the test binary folder until it reaches a folder that holds
            // start.sh, and that folder becomes Root.
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "start.sh")))
                dir = Path.GetDirectoryName(dir)!;
            Root = dir;

            // PORT is the HTTP port that m_Url uses, while FASTCGI_PORT is only passed to the
            // script through its environment.
            int port = FreePort(), fastcgiPort = FreePort();
            ProcessStartInfo info = new ProcessStartInfo("bash", Path.Combine(Root, "start.sh"));
            info.Environment["PORT"] = port.ToString();
            info.Environment["FASTCGI_PORT"] = fastcgiPort.ToString();
            m_Process = Process.Start(info)!;
            m_Url = string.Format("http://127.0.0.1:{0}/VirtualDestop.asmx", port);

            // Each failed attempt sleeps 500 ms before retrying, and the deadline is fixed three
            // minutes after the first try.
            for (DateTime end = DateTime.Now.AddMinutes(3); ; Thread.Sleep(500))
            {
                try
                {
                    // Any 200 reply to a minimal body counts as ready; a refused connection
                    // surfaces from .Result as AggregateException and is ignored so polling goes
                    // on.
                    HttpResponseMessage res = m_Client.PostAsync(m_Url, new StringContent("<Request/>")).Result;
                    if (res.StatusCode == HttpStatusCode.OK)
                        break;
                }
                catch (AggregateException) { }
                // Stop runs before throwing so that a script which is still running is not left
                // behind.
                if (m_Process.HasExited || DateTime.Now > end)
                {
                    Stop();
                    throw new Exception("宿主没有启动。");
                }
            }
        }

        /// <summary>
        /// 取得一个空闲的端口。
        /// </summary>
        static int FreePort()
        {
            // Binding port 0 makes the OS pick an unused port, and the listener is stopped at once
            // so the script can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// 向处理程序发送一个 XML 请求。
        /// </summary>
        /// <param name="xml">请求内容。</param>
        /// <returns>返回解析后的 JSON 应答。</returns>
        public JsonElement Post(string xml)
        {
            StringContent content = new StringContent(xml, Encoding.UTF8, "text/xml");
            string text = m_Client.PostAsync(m_Url, content).Result.Content.ReadAsStringAsync().Result;
            // The body must be JSON, otherwise JsonDocument.Parse throws and the calling test
            // fails.
            return JsonDocument.Parse(text).RootElement;
        }

        /// <summary>
        /// 取得处理程序所在目录下的文件路径。
        /// </summary>
        /// <param name="name">相对于 src 的文件名。</param>
        public string SrcFile(string name)
        {
            return Path.Combine(Root, "src", name);
        }

        /// <summary>
        /// 停止 start.sh 和它启动的整个进程树。
        /// </summary>
        void Stop()
        {
            // First sends the default signal to the bash process with kill, waiting only for kill
            // itself; if bash hasn't exited within 20 s, Kill(true) ends it together with its
            // descendants.
            Process.Start("kill", m_Process.Id.ToString())!.WaitForExit();
            if (!m_Process.WaitForExit(20000))
                m_Process.Kill(true);
        }

        /// <summary>
        /// 停止宿主，删除本次运行写下的文件。
        /// </summary>
        public void Dispose()
        {
            Stop();
            // Only names starting with Prefix are deleted, so project files and files of other
            // runs stay in place.
            foreach (string dir in new[] { "Solution", "System", "Themes/Default" })
                foreach (string file in Directory.GetFiles(SrcFile(dir), Prefix + "*"))
                    File.Delete(file);
        }
    }
}
