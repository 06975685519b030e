/*
 * Calls HttpHelper, QNHelper and the log4net appender against the StubServer held by the shared
 * ServerFixture. Files written with _f.Write are served from its folder, and URLs on the example
 * hosts are expected to reach that server. Results are read from the helpers' events or return
 * values and from what the server recorded in Posts and Requests. QNHelper's events are static, so
 * its tests subscribe around each call and unsubscribe in finally, and one test checks that a
 * second, concurrent submission doesn't disturb the first one's outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CA.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DALVEDEX.Tests
{
    [Collection("server")]
    public class HttpHelperTests
    {
        private readonly ServerFixture _f;
        public HttpHelperTests(ServerFixture f) { _f = f; }

        /// <summary>
        /// DownFile reports only through events, and result keeps whichever arrives last: "完成:"
        /// plus the target path, or the ErrorMsg text. It is read right after DownFile returns, so
        /// the test relies on the events being raised before that.
        /// </summary>
        private string Down(string url, string to, List<long> progress = null)
        {
            string result = null;
            HttpHelper hh = new HttpHelper();
            hh.DownLoadProgressChanged += (v, m, c) => progress?.Add(v);
            hh.DownLoadCompleted += (p, c) => result = "完成:" + p;
            hh.ErrorMsg += (m, c) => result = m;
            hh.DownFile(url, to, "ua", "ctx1");
            return result;
        }

        [Fact]
        public void DownFilePlainWithProgress()
        {
            _f.Write("files/a.bin", new string('x', 3000));
            string to = Path.GetTempFileName();
            List<long> progress = new List<long>();
            Assert.Equal("完成:" + to, Down("http://download.example/files/a.bin", to, progress));
            Assert.Equal(3000, new FileInfo(to).Length);
            // The last progress value must equal the full 3000 bytes.
            Assert.Equal(3000, progress.Last());
        }

        [Fact]
        public void DownFileConvertsUfopLinkWithServerCookies()
        {
            _f.Write("doc1.html", "<html><body>" + string.Concat(Enumerable.Repeat("<p>合同正文 text</p>", 40)) + "</body></html>");
            string to = Path.GetTempFileName();
            // For the ?html query, Handle answers with the URL of doc1.html and the cookies
            // LoginUser=doc1 and LoginToken. A file starting with %PDF shows the page was
            // converted, and the Requests entry shows both cookies reached the page fetch.
            Assert.Equal("完成:" + to, Down("http://docs.example/ufop/getpdfcontent/doc1.pdf", to));
            Assert.StartsWith("%PDF", File.ReadAllText(to));
            Assert.Contains(_f.Server.Requests, r => r.StartsWith("GET /doc1.html") && r.Contains("LoginUser=doc1") && r.Contains("LoginToken="));
        }

        [Fact]
        public void DownFileCopiesLocalFileAndUnauthorizedIsReported()
        {
            string from = Path.GetTempFileName();
            File.WriteAllText(from, "local");
            string to = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            Assert.Equal("完成:" + to, Down(from, to));
            Assert.Equal("local", File.ReadAllText(to));
            // A local path is copied to the target, and the source is expected to be gone
            // afterwards.
            Assert.False(File.Exists(from));

            // A /private/ path without an Authorization header gets 401 from Handle, reported as
            // 未授权的下载.
            Assert.Equal("未授权的下载", Down("http://docs.example/private/a.pdf", Path.GetTempFileName()));
        }

        [Fact]
        public void UpFileSendsFieldsAndFile()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            File.WriteAllText(file, "%PDF-签章");
            string result = null;
            long max = 0;
            HttpHelper hh = new HttpHelper();
            // Only the maximum is kept, and it must equal the file's length.
            hh.UpLoadProgressChanged += (v, m, c) => max = m;
            hh.UpLoadCompleted += (r, c) => result = r;
            hh.UpFile("http://site.example/upfile", new[] { file }, new Dictionary<string, string> { { "p", "参数" } }, "ua");
            StubServer.Received got = _f.Server.Posts.Last(p => p.Path == "/upfile");
            Assert.Equal("参数", got.Fields["p"]);
            Assert.Equal(Path.GetFileName(file), got.Fields["file0"]);
            // Take saved the file part under uploads by its file name, and its reply lists the
            // parsed field names p and file0.
            Assert.Equal("%PDF-签章", File.ReadAllText(Path.Combine(_f.Folder, "uploads", got.Fields["file0"])));
            Assert.Equal(new FileInfo(file).Length, max);
            Assert.Equal("已收到 /upfile：p,file0", result);
        }

        [Fact]
        public void StaticGetPostAndJson()
        {
            _f.Write("text.txt", "待签名内容");
            Assert.Equal("待签名内容", HttpHelper.HttpGet("http://site.example/text.txt"));
            // Take decodes the urlencoded body as UTF-8, so getting 二 back shows the non-ASCII
            // value survived both ends.
            Assert.Equal("已收到 /form：a,b", HttpHelper.HttpPost("http://site.example/form", new Dictionary<string, string> { { "a", "1" }, { "b", "二" } }));
            Assert.Equal("二", _f.Server.Posts.Last(p => p.Path == "/form").Fields["b"]);
            // A JSON body fills no Fields, so Take keeps it verbatim as Body, and its reply ends
            // with the byte count instead: 7 字节 for {"x":1}.
            Assert.StartsWith("已收到 /json：", HttpHelper.HttpPostJson("http://site.example/json", "{\"x\":1}"));
            Assert.Equal("{\"x\":1}", _f.Server.Posts.Last(p => p.Path == "/json").Body);
            // 每次请求都设置证书回调，但只留一个
            Assert.Single(System.Net.ServicePointManager.ServerCertificateValidationCallback.GetInvocationList());
        }

        [Fact]
        public void EventedGetPostAndErrors()
        {
            _f.Write("text2.txt", "内容");
            List<string> seen = new List<string>();
            HttpHelper hh = new HttpHelper();
            // Each call is expected to raise HttpRequestBefore first, then either
            // HttpRequestCompleted with the reply text or ErrorMsg.
            hh.HttpRequestBefore += c => seen.Add("before");
            hh.HttpRequestCompleted += (r, c) => seen.Add(r);
            hh.ErrorMsg += (m, c) => seen.Add(m);
            hh.Get("http://site.example/text2.txt");
            hh.Post("http://site.example/post", new Dictionary<string, string> { { "Id", "1" } });
            // No Authorization header, so StubServer answers 401, which is expected as the fixed
            // text 未授权的请求.
            hh.Get("http://site.example/private/x");
            hh.Get("http://site.example/none.txt");
            Assert.Equal(new[] { "before", "内容", "before", "已收到 /post：Id", "before", "未授权的请求", "before" }, seen.Take(7));
            // The 404 for the missing file only has to mention its code.
            Assert.Contains("404", seen[7]);
        }
    }

    [Collection("server")]
    public class QNHelperTests
    {
        private readonly ServerFixture _f;
        public QNHelperTests(ServerFixture f) { _f = f; }

        /// <summary>
        /// Handlers are added to QNHelper's static events for this call only and removed in
        /// finally. seen gets 错误: and 完成: lines and progress lines as "text:value/max".
        /// </summary>
        private List<string> Submit(string tokenUrl, string file, bool sxdes = false)
        {
            List<string> seen = new List<string>();
            QNHelper.ErrorMsgEventHandler err = (m, c) => seen.Add("错误:" + m);
            QNHelper.UpLoadCompletedEventHandler done = (r, c) => seen.Add("完成:" + r);
            QNHelper.UpLoadProgressChangedEventHandler prog = (v, m, t, c) => seen.Add(t + ":" + v + "/" + m);
            QNHelper.ErrorMsg += err;
            QNHelper.UpLoadCompleted += done;
            QNHelper.UpLoadProgressChanged += prog;
            try
            {
                Dictionary<string, string> dict = new Dictionary<string, string> { { "p", "1" } };
                if (sxdes) QNHelper.SXDES_Submit(tokenUrl, file, "sealed/" + Path.GetFileName(file), "http://site.example/qnup", dict, "ua", Guid.NewGuid().ToString());
                else QNHelper.Submit(tokenUrl, file, "sealed/" + Path.GetFileName(file), "http://site.example/qnup", dict, "ua", Guid.NewGuid().ToString());
            }
            finally
            {
                QNHelper.ErrorMsg -= err;
                QNHelper.UpLoadCompleted -= done;
                QNHelper.UpLoadProgressChanged -= prog;
            }
            return seen;
        }

        private static string BigFile()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            // 5 MiB whose bytes repeat with period 253. Since 253 is odd, no power-of-two offset
            // is a multiple of it, so any power-of-two-sized piece put in the wrong place changes
            // the bytes compared at the end.
            File.WriteAllBytes(file, Enumerable.Range(0, 5 * 1024 * 1024).Select(i => (byte)(i % 253)).ToArray());
            return file;
        }

        [Fact]
        public void SubmitUploadsInChunksThenPostsResult()
        {
            string file = BigFile();
            // /token records region z1 for bucket b1, which /v1/query later gives back, and
            // returns AK:signature:policy.
            List<string> seen = Submit("http://site.example/token?bucket=b1&region=z1", file);
            Assert.StartsWith("完成:已收到 /qnup：p,QNResult", seen.Last());
            // 80/100 is 4 of the 5 MiB.
            Assert.Contains("正在上传签章文件:80/100", seen);
            Assert.Contains("正在上传签章文件:100/100", seen);
            JObject qn = JObject.Parse(_f.Server.Posts.Last(p => p.Path == "/qnup").Fields["QNResult"]);
            // StubServer's mkfile computes hash with QETag.calcETag over the assembled file, so
            // equal hashes, and then equal bytes, show the upload arrived intact.
            Assert.Equal(QETag.calcETag(file), qn["hash"].ToString());
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(_f.Folder, "uploads", "sealed", Path.GetFileName(file))));
        }

        [Fact]
        public void SubmitReportsBadAndRefusedTokens()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "pdf");
            // The path isn't /token, so this is served as a static file: a JSON string with two
            // parts instead of AK:signature:policy.
            _f.Write("badtoken", "\"ak:only\"");
            Assert.StartsWith("错误:错误信息：请求令牌错误，格式错误", Submit("http://site.example/badtoken", file).Last());

            string token = HttpHelper.HttpGet("http://site.example/token?bucket=b2").Replace("\"", "");
            string[] parts = token.Split(':');
            // Keeps the access key and policy of an issued token and swaps the signature, so
            // Upload's HMAC check fails with 401, expected as 未获得授权.
            _f.Write("forged", "\"" + parts[0] + ":forged:" + parts[2] + "\"");
            Assert.StartsWith("错误:错误信息：未获得授权", Submit("http://site.example/forged", file).Last());
        }

        [Fact]
        public void ConcurrentSubmitKeepsItsOwnResult()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "pdf");
            string[] parts = HttpHelper.HttpGet("http://site.example/token?bucket=b4").Replace("\"", "").Split(':');
            _f.Write("forged4", "\"" + parts[0] + ":forged:" + parts[2] + "\"");
            // 第一次上传完成、检查结果之前，另一线程上的提交被拒
            List<string> refused = null;
            QNHelper.UpLoadProgressChangedEventHandler between = (v, m, t, c) =>
            {
                // Acts once, when the first run reports 正在检测上传完整性. refused is set before the
                // thread starts, so the nested Submit's own progress events, which also reach this
                // handler, return at once.
                if (t != "正在检测上传完整性" || refused != null) return;
                refused = new List<string>();
                // Join blocks the first run inside its event until the forged submission ends. The
                // first run's handlers stay subscribed meanwhile, so its seen may also collect the
                // refused run's lines; only Last() of each list is asserted.
                Thread other = new Thread(() => refused = Submit("http://site.example/forged4", file));
                other.Start();
                other.Join();
            };
            QNHelper.UpLoadProgressChanged += between;
            List<string> seen;
            try { seen = Submit("http://site.example/token?bucket=b4", file); }
            finally { QNHelper.UpLoadProgressChanged -= between; }
            Assert.StartsWith("错误:错误信息：未获得授权", refused.Last());
            // The first run still ends with its own success after the other was refused.
            Assert.StartsWith("完成:已收到 /qnup：p,QNResult", seen.Last());
        }

        [Fact]
        public void SXDESSubmitPostsQNResultAndContent()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "text");
            // SXDES_Submit adds a Content field beside QNResult in the final post.
            Assert.StartsWith("完成:已收到 /qnup：p,QNResult,Content", Submit("http://site.example/token?bucket=b3", file, true).Last());
        }
    }

    [Collection("server")]
    public class LogTests
    {
        private readonly ServerFixture _f;
        public LogTests(ServerFixture f) { _f = f; }

        [Fact]
        public void AppenderPostsEntriesToLogServer()
        {
            Log4SendToSXAppender appender = new Log4SendToSXAppender { Url = "http://log.example", AppId = "DALVEDEX" };
            // Attaches the appender to the log4net repository of LogService's assembly, so the
            // LogService calls below are expected to reach it.
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(LogService).Assembly), appender);
            LogService.Error("普通错误");
            LogService.Debug("{\"Id\":\"L1\",\"Resource\":{\"k\":\"v\"}}");
            // Read straight after logging, so posting is expected to have finished by then; Last
            // picks the newest match, since the shared server keeps entries from earlier runs.
            JObject[] logs = _f.Server.Posts.Where(p => p.Path == "/api/logs").Select(p => JObject.Parse(p.Body)).ToArray();
            // ?. turns a missing Content, as in the L1 entry, into null instead of throwing.
            JObject plain = logs.Last(l => l["Resource"]["Content"]?.ToString() == "普通错误");
            Assert.Equal("DALVEDEX", plain["AppId"].ToString());
            Assert.Equal("ERROR", plain["Level"].ToString());
            Assert.Matches("^[0-9]{17}$", plain["Id"].ToString());
            // A message that is itself JSON with Id and Resource is posted with those as the
            // entry's own Id and Resource.
            JObject own = logs.Last(l => l["Id"].ToString() == "L1");
            Assert.Equal("DEBUG", own["Level"].ToString());
            Assert.Equal("v", own["Resource"]["k"].ToString());
        }
    }
}
