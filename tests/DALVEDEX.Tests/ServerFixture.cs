/*
 * Starts a stub HTTP server on a free loopback port that serves files from a fresh temp folder. It
 * makes that server the process-wide default proxy, so URLs on any host name reach it. Tests add
 * pages with Write, and Dispose stops the server when the collection ends.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DALVEDEX.Tests
{
    /// <summary>
    /// 进程内启动替身服务器；代码里的域名经代理到达它（不用环境变量 http_proxy）
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public StubServer.Server Server { get; }
        public string Folder { get; }
        public string Local { get; }

        public ServerFixture()
        {
            TestHostBase.Init();
            // Binding to port 0 lets the OS pick a free port. The probe stops before the stub
            // server binds the same number.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Folder = Path.Combine(Path.GetTempPath(), "stubserver-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Server = new StubServer.Server(port, Folder);
            Server.Start();
            Local = "http://127.0.0.1:" + port;
            // DefaultWebProxy applies to every WebRequest in the process that sets no proxy of its
            // own, including those made inside the library.
            WebRequest.DefaultWebProxy = new WebProxy(Local);
        }

        public string Write(string name, string content)
        {
            string file = Path.Combine(Folder, name);
            // Creating the parent folder lets the name contain subdirectories.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            return file;
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
