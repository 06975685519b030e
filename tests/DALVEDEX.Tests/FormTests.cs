/*
 * Builds seal (dalvedex), login (sxcalo) and text-signing (sxcass) links and passes each to
 * Ui.Run. The tests then assert on three things: the form type names their callbacks see, the
 * returned message strings of the form "kind|text", and what StubServer recorded in Posts and
 * Requests. The class shares one ServerFixture with the other classes of the "server" collection,
 * which xUnit runs one test at a time, so files in the fixture folder and process-wide statics
 * carry into later tests; the constructor and the finally blocks reset what these tests change. A
 * callback returns true once it has acted on the form it was handed and false to pass it by.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CA.Common;
using Microsoft.CSharp;
using Xunit;

namespace DALVEDEX.Tests
{
    /// <summary>
    /// 以链接启动程序，在 Xvfb 下驱动真实窗体
    /// </summary>
    [Collection("server")]
    public class FormTests
    {
        private readonly ServerFixture _f;
        public FormTests(ServerFixture f)
        {
            _f = f;
            // xUnit creates a new instance for each test, so this rewrite resets LastVersion.json
            // before every test. All three versions equal the 20201204 the links carry, and tests
            // that need an outdated or disabled plugin overwrite the file after this.
            _f.Write("LastVersion.json", "{\"version\":\"20201204\",\"quatetix\":\"20201204\",\"softca\":\"20201204\"}");
        }

        /// <summary>
        /// URL-safe Base64 of s via Common, the form in which link fields and their values are
        /// carried.
        /// </summary>
        private static string B(string s) { return Common.ToUrlSafeBase64String(s); }

        private static string Link(string scheme, string fields, string tail)
        {
            return scheme + "://" + B(fields) + tail;
        }

        /// <summary>
        /// Seal links go through Arg.MakeArgStr instead of Link, then get "?20201204&amp;" plus
        /// caType. A fresh Guid in QNKey keeps each run's upload key apart. In these tests an empty
        /// caType leads to FrmLauncher and the default quatetix leads to FrmMain.
        /// </summary>
        private static string Seal(string url, string up, string tokenUrl, string caType = "quatetix")
        {
            Arg a = new Arg { Url = url, FileName = "合同.pdf", Up = up, Params = "p3", QNTokenUrl = tokenUrl, QNKey = "sealed/" + Guid.NewGuid().ToString("N") + ".pdf" };
            return "dalvedex://" + a.MakeArgStr() + "?20201204&" + caType;
        }

        private static string FormName(Form f)
        {
            return f.GetType().Name;
        }

        [Fact]
        public void StartDispatchesBySchemeAndRefusesOthers()
        {
            List<string> opened = new List<string>();
            // Records each form's type name, then queues f.Close with BeginInvoke so the form is
            // closed on its own thread after the callback returns.
            Func<Form, List<string>, bool> close = (f, m) => { opened.Add(FormName(f)); f.BeginInvoke(new Action(f.Close)); return true; };
            Ui.Run(Seal("http://docs.example/a.pdf", "http://site.example/up", null, ""), close);
            Ui.Run(Link("sxcalo", "U=" + B("http://site.example/login"), "?20201204"), close);
            Ui.Run(Link("sxcass", "U=" + B("http://site.example/sign.txt"), "?20201204"), close);
            // One name per link, in call order: the seal link with empty caType, then sxcalo, then
            // sxcass.
            Assert.Equal(new[] { "FrmLauncher", "FrmCALO", "FrmCASS" }, opened);

            // No callback here: an unknown scheme is refused with its name in the message, and the
            // bare word dalvedex is refused as a link.
            Assert.Equal(new[] { "错误|不支持此协议:<ftp>" }, Ui.Run("ftp://host/file"));
            Assert.Equal(new[] { "错误|不支持当前链接" }, Ui.Run("dalvedex"));
            string link = Link("sxcass", "U=" + B("x"), "");
            // Holds a mutex named with link.GetHashCode() as text for the whole using block; the
            // expected prompt shows the program treats a held mutex of that name as the link being
            // open already. It is released before disposal so it is not left abandoned.
            using (Mutex m = new Mutex(true, link.GetHashCode().ToString()))
            {
                Assert.Equal(new[] { "提示|当前链接已经打开" }, Ui.Run(link));
                m.ReleaseMutex();
            }
        }

        [Fact]
        public void PluginListMarksOutdatedAndDisabledAndMissingType()
        {
            // quatetix 20991231 is newer than the link's 20201204, and discas lists softca.
            _f.Write("LastVersion.json", "{\"version\":\"20201204\",\"quatetix\":\"20991231\",\"discas\":\"softca\"}");
            List<string> buttons = null;
            // The callback passes forms by until the first message exists, then collects the Text
            // of every Button in Ui.All(f).
            List<string> messages = Ui.Run(Seal("http://docs.example/a.pdf", "http://site.example/up", null, "gdca"), (f, m) =>
            {
                if (m.Count == 0) return false;
                buttons = Ui.Get(f, () => Ui.All(f).OfType<Button>().Select(b => b.Text).ToList());
                return true;
            });
            // Only the update button for the outdated quatetix is expected; softca, listed under
            // discas, and the missing gdca get none.
            Assert.Equal(new[] { "更新版本" }, buttons);
            // The message joins the update address with the requested caType gdca.
            Assert.Equal(new[] { "提示|未安装指定的签章软件，请到http://update.example/?gdca下载 广东CA签章软件。" }, messages);
        }

        [Fact]
        public void UpdateDownloadsRenamesAndStartsInstallerWithTheLink()
        {
            _f.Write("LastVersion.json", "{\"version\":\"20201204\",\"quatetix\":\"20991231\"}");
            string marker = Path.Combine(_f.Folder, "installer-args.txt");
            // The installer is compiled straight into the server folder as QUATETIX_20991231.exe,
            // the name the program is expected to fetch for quatetix 20991231.
            CompilerParameters cp = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(_f.Folder, "QUATETIX_20991231.exe") };
            // The compiled program only writes its arguments, joined by spaces, to marker, so
            // marker's existence and text show whether and how it was started.
            CompilerResults cr = new CSharpCodeProvider().CompileAssemblyFromSource(cp,
                "class Installer { static void Main(string[] a) { System.IO.File.WriteAllText(@\"" + marker + "\", string.Join(\" \", a)); } }");
            Assert.False(cr.Errors.HasErrors);
            // 安装程序下载到当前用户的目录
            string up = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dalvedex", "up");
            // Cleared so files left by an earlier run can't satisfy the existence checks below.
            if (Directory.Exists(up)) Directory.Delete(up, true);
            string link = Seal("http://docs.example/a.pdf", "http://site.example/up", null, "");
            // Clicks 更新版本 only on FrmLauncher; the && keeps Click from running for any other form.
            Ui.Run(link, (f, m) => FormName(f) == "FrmLauncher" && Ui.Click(f, "更新版本"));
            // The installer is a separate process, so marker is polled for up to 50 × 200 ms, 10
            // s.
            for (int i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(200);
            // The link contains no spaces, so equality means it reached the installer unchanged as
            // one argument.
            Assert.Equal(link, File.ReadAllText(marker));
            Assert.True(File.Exists(Path.Combine(up, "QUATETIX_20991231.exe")));
            // The finished download is expected under the .exe name, with no .sxdl file left.
            Assert.False(File.Exists(Path.Combine(up, "QUATETIX_20991231.exe.sxdl")));

            // 下载中关闭更新窗口：程序结束，之后下载完成也不启动安装程序
            File.Delete(marker);
            File.Delete(Path.Combine(up, "QUATETIX_20991231.exe"));
            // A loopback listener on a port the OS picks, which answers nothing until the test
            // does. Connections queue in its backlog before AcceptTcpClientAsync, so a request
            // sent through it as a proxy stalls, leaving time to close FrmUp mid-download.
            TcpListener hold = new TcpListener(IPAddress.Loopback, 0);
            hold.Start();
            // DefaultWebProxy is process-wide, so the previous one is put back in finally for the
            // tests that follow.
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            try
            {
                Ui.Run(Seal("http://docs.example/b.pdf", "http://site.example/up", null, ""), (f, m) =>
                {
                    if (FormName(f) == "FrmLauncher")
                    {
                        // Switched only once the launcher shows, just before the click, so
                        // requests made earlier still go through the previous proxy.
                        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)hold.LocalEndpoint).Port);
                        return Ui.Click(f, "更新版本");
                    }
                    if (FormName(f) != "FrmUp") return false;
                    // FrmUp is closed right away, while its download waits on the silent listener.
                    f.BeginInvoke(new Action(f.Close));
                    return true;
                });
                byte[] exe = File.ReadAllBytes(cp.OutputAssembly);
                System.Threading.Tasks.Task<TcpClient> accept = hold.AcceptTcpClientAsync();
                // Waits up to 10 s for the download connection.
                Assert.True(accept.Wait(10000), "未收到下载请求");
                using (TcpClient c = accept.Result)
                using (StreamReader request = new StreamReader(c.GetStream()))
                {
                    // Skips the request line and headers up to the blank line; a null at end of
                    // stream also ends the loop.
                    while (!string.IsNullOrEmpty(request.ReadLine())) { }
                    // HTTP/1.0 with Content-Length tells the client where the body ends; disposing
                    // the client afterwards closes the connection.
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + exe.Length + "\r\n\r\n");
                    c.GetStream().Write(head, 0, head.Length);
                    c.GetStream().Write(exe, 0, exe.Length);
                }
                FileInfo sxdl = new FileInfo(Path.Combine(up, "QUATETIX_20991231.exe.sxdl"));
                // Polls up to 50 × 100 ms until the .sxdl file has the full length; Refresh is
                // needed because FileInfo caches what it read.
                for (int i = 0; i < 50 && !(sxdl.Exists && sxdl.Length == exe.Length); i++) { Thread.Sleep(100); sxdl.Refresh(); }
                // One more second so that any rename or installer start would have happened before
                // the checks below.
                Thread.Sleep(1000);
                // 下载线程安静地下完，不再调用已关闭的窗口
                Assert.Equal(exe.Length, sxdl.Length);
                Assert.False(File.Exists(marker));
                Assert.False(File.Exists(Path.Combine(up, "QUATETIX_20991231.exe")));
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
                hold.Stop();
            }
        }

        [Fact]
        public void LoginSignsTheLinkDataWithTheKeyDevice()
        {
            List<string> messages = Ui.Run(Link("sxcalo", "U=" + B("http://site.example/login") + "&I=" + B("user1") + "&D=" + B("挑战123") + "&P=" + B("p1"), "?20201204&softca"));
            Dictionary<string, string> got = _f.Server.Posts.Last(p => p.Path == "/login").Fields;
            // The prompt is StubServer's reply from Take, "已收到 path：field names", shown as
            // received.
            Assert.Equal("提示|已收到 /login：" + string.Join(",", got.Keys), messages.Single());
            // I, P, caType and the link version come back as Id, p, caType and Version.
            Assert.Equal(new[] { "user1", "p1", "softca", "20201204" }, new[] { got["Id"], got["p"], got["caType"], got["Version"] });
            Assert.StartsWith("Version:201812", got["Other"]);
            // caExtra carries what the SOFTCA plugin's LO_GetSignInfo gives, where KeySize is 2048
            // from the key LO_Init creates.
            Assert.Contains("\"KeySize\":\"2048\"", got["caExtra"]);
            // CertData is the public-key XML from LO_GetCertData. LO_Sign signed the UTF-8 bytes
            // of D with SHA-256, so verifying those same bytes with this key must succeed.
            RSACryptoServiceProvider key = new RSACryptoServiceProvider();
            key.FromXmlString(got["CertData"]);
            Assert.True(key.VerifyData(Encoding.UTF8.GetBytes("挑战123"), "SHA256", Convert.FromBase64String(got["SignData"])));
        }

        [Fact]
        public void SignTextShowsTextPostsSignatureAndRejectsEmptyText()
        {
            _f.Write("sign.txt", "同意以下条款");
            _f.Write("empty.txt", "");
            string shown = null;
            // The callback returns false until FrmCASSMain shows non-empty text in txt_signText,
            // and only then clicks btn_up.
            List<string> messages = Ui.Run(Link("sxcass", "U=" + B("http://site.example/sign.txt") + "&I=" + B("doc9") + "&S=" + B("http://site.example/signed"), "?20201204&softca"), (f, m) =>
            {
                if (FormName(f) != "FrmCASSMain") return false;
                shown = Ui.Get(f, () => Ui.All(f).Single(c => c.Name == "txt_signText").Text);
                return shown != "" && Ui.Click(f, "btn_up");
            });
            Assert.Equal("同意以下条款", shown);
            Dictionary<string, string> got = _f.Server.Posts.Last(p => p.Path == "/signed").Fields;
            Assert.Equal("提示|已收到 /signed：" + string.Join(",", got.Keys), messages.Single());
            RSACryptoServiceProvider key = new RSACryptoServiceProvider();
            key.FromXmlString(got["CertData"]);
            // Same check as in the login test, here over the text the page served.
            Assert.True(key.VerifyData(Encoding.UTF8.GetBytes("同意以下条款"), "SHA256", Convert.FromBase64String(got["SignData"])));

            // An empty text file ends the run with an error prompt, and no callback is needed.
            Assert.Equal(new[] { "错误提示|签名内容为空" }, Ui.Run(Link("sxcass", "U=" + B("http://site.example/empty.txt") + "&I=" + B("doc9") + "&S=" + B("http://site.example/signed"), "?20201204&softca")));
        }

        /// <summary>文档加载后点击提交签章；提示先签章时取消</summary>
        private static bool Submit(Form f, List<string> messages)
        {
            if (FormName(f) != "FrmMain") return false;
            // Once any message mentions 请先签章, the form is cancelled instead of submitted.
            if (messages.Any(m => m.Contains("请先签章"))) return Ui.Click(f, "btn_cancel");
            // Submits only while no message has arrived and labelTip reads 请签章后提交.
            return messages.Count == 0 && Ui.Get(f, () => Ui.All(f).Single(c => c.Name == "labelTip").Text) == "请签章后提交" && Ui.Click(f, "btn_up");
        }

        [Fact]
        public void SealDownloadsLoadsSavesAndUploads()
        {
            // Written as text with _f.Write and compared as text after each upload.
            _f.Write("signed.pdf", Pdf.Signed);
            try
            {
                // With a token URL, the final post carries QNResult instead of a file field.
                List<string> messages = Ui.Run(Seal("http://docs.example/signed.pdf", "http://site.example/sealed", "http://site.example/token?bucket=docs"), Submit);
                StubServer.Received got = _f.Server.Posts.Last(p => p.Path == "/sealed");
                Assert.Equal("提示|已收到 /sealed：p,caType,Version,Other,SealCount,SignList,SignInfo,QNResult", messages.Single());
                Assert.Equal(new[] { "p3", "quatetix", "1", "[{}]" }, new[] { got.Fields["p"], got.Fields["caType"], got.Fields["SealCount"], got.Fields["SignInfo"] });
                // QNResult holds the reply of StubServer's mkfile, whose key names the file Upload
                // assembled under uploads.
                string key = Newtonsoft.Json.Linq.JObject.Parse(got.Fields["QNResult"])["key"].ToString();
                Assert.Equal(Pdf.Signed, File.ReadAllText(Path.Combine(_f.Folder, "uploads", key)));

                // Without a token URL, the file goes up as the multipart field file0, which Take
                // saves under uploads by its file name.
                messages = Ui.Run(Seal("http://docs.example/signed.pdf", "http://site.example/sealed2", null), Submit);
                got = _f.Server.Posts.Last(p => p.Path == "/sealed2");
                Assert.Equal("提示|已收到 /sealed2：p,caType,Version,Other,SealCount,SignList,SignInfo,file0", messages.Single());
                Assert.Equal(Pdf.Signed, File.ReadAllText(Path.Combine(_f.Folder, "uploads", got.Fields["file0"])));

                // page.html is the page that StubServer's ?html answer for
                // /ufop/getpdfcontent/page.pdf points to.
                _f.Write("page.html", "<html><body>" + string.Concat(Enumerable.Repeat("<p>合同正文 text</p>", 40)) + "</body></html>");
                // The document built from page.html leads to the 请先签章 prompt, so Submit cancels;
                // the Requests entry shows the page was fetched.
                Assert.Equal(new[] { "提示|请先签章，再提交" }, Ui.Run(Seal("http://docs.example/ufop/getpdfcontent/page.pdf", "http://site.example/sealed3", null), Submit));
                Assert.Contains(_f.Server.Requests, r => r.StartsWith("GET /page.html"));
            }
            finally
            {
                // 签章窗体订阅了 QNHelper 的静态事件，程序退出时随进程结束；测试进程里要清掉
                foreach (string e in new[] { "ErrorMsg", "UpLoadProgressChanged", "UpLoadCompleted" })
                {
                    // A static field-like event is stored in a private static field of the same
                    // name, so writing null there drops every handler the forms left behind.
                    typeof(QNHelper).GetField(e, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                }
            }
        }
    }
}
