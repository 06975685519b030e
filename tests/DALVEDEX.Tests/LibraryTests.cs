/*
 * Exercises the shared library helpers. It checks the round trip and required fields of the link
 * argument classes, the base64 and hash helpers, ContextRuntime's JSON form, the QETag values, the
 * registry lookup in Install.Has, and the HTML-to-PDF handler. The handler test fetches its page
 * from the in-process stub server that ServerFixture sets up as the default proxy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CA.Common;
using CA.IPdfHandler;
using DORTELOR;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DALVEDEX.Tests
{
    public class ArgTests
    {
        [Fact]
        public void MakeArgStrThenGetArgGivesBackEveryField()
        {
            // The non-ASCII file name and the URLs full of ':' and '/' check that the argument
            // string carries every field byte for byte.
            Arg a = new Arg { Url = "http://docs.example/a.pdf", FileName = "合同.pdf", Up = "http://site.example/up", Params = "p=1", QNTokenUrl = "http://site.example/token", QNKey = "k/1.pdf" };
            Arg b = new Arg();
            b.GetArg(a.MakeArgStr());
            // Comparing two six-element arrays checks all fields in one assertion, and a failure
            // shows which position differs.
            Assert.Equal(new[] { a.Url, a.FileName, a.Up, a.Params, a.QNTokenUrl, a.QNKey }, new[] { b.Url, b.FileName, b.Up, b.Params, b.QNTokenUrl, b.QNKey });
        }

        [Fact]
        public void MissingRequiredFieldThrows()
        {
            Func<string, string> b = Common.ToUrlSafeBase64String;
            Assert.Throws<ArgumentNullException>(() => new Arg().GetArg(b("U=" + b("http://x") + "&S=" + b("http://up"))));
            Assert.Throws<ArgumentNullException>(() => new LOArg().GetArg(b("U=" + b("http://x") + "&I=" + b("1"))));
            Assert.Throws<ArgumentNullException>(() => new SSArg().GetArg(b("U=" + b("http://x") + "&I=" + b("1"))));
            SSArg ss = new SSArg();
            ss.GetArg(b("U=" + b("http://x") + "&I=" + b("1") + "&S=" + b("http://up")));
            Assert.Equal("http://up", ss.Up);
        }
    }

    public class CommonTests
    {
        [Fact]
        public void EncodingsHashesAndContext()
        {
            // Mixing multibyte characters with ASCII punctuation tests the standard encoding for
            // round trip and the URL-safe one for leaving out '+' and '/'.
            string text = "签章?>>~测试";
            Assert.Equal(text, Common.FromBase64String(Common.ToBase64String(text)));
            string safe = Common.ToUrlSafeBase64String(text);
            Assert.DoesNotContain("+", safe);
            Assert.DoesNotContain("/", safe);
            Assert.Equal(text, Common.FromUrlSafeBase64String(safe));
            Assert.Equal("3nybhbi3iqa8ino29wqQcBydtNk=", Common.HMACSHA1("The quick brown fox jumps over the lazy dog", "key"));
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "hello");
            Assert.Equal("5D41402ABC4B2A76B9719D911017C592", Common.GetMD5HashFromFile(file));
            // Assert.Throws matches the exact type, so a missing file must surface as a plain
            // Exception and not a subclass such as FileNotFoundException.
            Assert.Throws<Exception>(() => Common.GetMD5HashFromFile(file + ".missing"));

            // The indexer and SetValue write the same key, so the later value "2" wins. ToString
            // gives JSON with Id and Data, and an unknown key reads as null.
            ContextRuntime ctx = new ContextRuntime { Id = "log1" };
            ctx["a"] = "1";
            ctx.SetValue("a", "2");
            Assert.Equal("{\"Id\":\"log1\",\"Data\":{\"a\":\"2\"}}", ctx.ToString());
            Assert.Null(ctx.GetValue("b"));
        }

        [Fact]
        public void QETagOfSmallAndChunkedFile()
        {
            string small = Path.GetTempFileName();
            File.WriteAllText(small, "hello");
            Assert.Equal("Fqr0xh3cxeii2r7eDztILNmuqUNN", QETag.calcETag(small));
            string big = Path.GetTempFileName();
            // The file is 5 * 1024 * 1024 = 5,242,880 bytes, filled with i % 251. Because 251 is
            // prime, the pattern does not line up with power-of-two boundaries.
            File.WriteAllBytes(big, Enumerable.Range(0, 5 * 1024 * 1024).Select(i => (byte)(i % 251)).ToArray());
            Assert.Equal("llX2_rzqGGyo7GdgLDDXorE6URvp", QETag.calcETag(big));
        }
    }

    public class InstallTests
    {
        [Fact]
        public void HasReadsTheUninstallRecord()
        {
            string uid = "{" + Guid.NewGuid() + "}";
            string path = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
            // Writing under HKLM needs write access to that hive. The fresh GUID keeps the test
            // keys apart from real uninstall entries, and the "x" key is created with no
            // DisplayVersion.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(path + uid)) k.SetValue("DisplayVersion", "1.2");
            using (Registry.LocalMachine.CreateSubKey(path + uid + "x")) { }
            try
            {
                // Has matches when any listed version equals DisplayVersion, and an empty list
                // gives false. "*" accepts any existing key even without a version, while an
                // absent key gives false.
                Assert.True(Install.Has(uid, "1.2"));
                Assert.False(Install.Has(uid, "1.3"));
                Assert.True(Install.Has(uid, "1.0", "1.2"));
                Assert.False(Install.Has(uid, new string[0]));
                Assert.True(Install.Has(uid + "x", "*"));
                Assert.False(Install.Has(uid + "y", "*"));
            }
            finally
            {
                // This runs in finally so both keys are removed even when an assertion fails.
                Registry.LocalMachine.DeleteSubKeyTree(path + uid);
                Registry.LocalMachine.DeleteSubKeyTree(path + uid + "x");
            }
        }
    }

    /// <summary>
    /// Classes in the "server" collection share one ServerFixture, and xUnit does not run them in
    /// parallel with each other.
    /// </summary>
    [Collection("server")]
    public class Html2PdfTests
    {
        private readonly ServerFixture _f;
        public Html2PdfTests(ServerFixture f) { _f = f; }

        [Fact]
        public void ConvertsServedPageWithCookieAndDelay()
        {
            _f.Write("conv.html", "<html><body><h1>签章文件</h1>" + string.Concat(Enumerable.Repeat("<p>内容 content</p>", 40)) + "</body></html>");
            IPdfHandler conv = CAHandlerCommon.GetPdfHandlerInOneDLL("ALROREN.Html2PdfHandler.dll");
            string to = Path.GetTempFileName();
            object ex = null;
            Stopwatch sw = Stopwatch.StartNew();
            // The handler gets a 1500 ms RenderDelay and a LoginUser value. The test then checks
            // that at least 1500 ms passed and that the request logged by the stub server carries
            // LoginUser=u1.
            bool ok = conv.Convert(_f.Local + "/conv.html", to, new Dictionary<string, string> { { "LoginUser", "u1" }, { "RenderDelay", "1500" } }, ref ex);
            Assert.True(ok, ex?.ToString());
            Assert.True(sw.ElapsedMilliseconds >= 1500);
            Assert.StartsWith("%PDF", File.ReadAllText(to));
            Assert.Contains(_f.Server.Requests, r => r.StartsWith("GET /conv.html") && r.Contains("LoginUser=u1"));

            // A page the server does not have makes Convert return false and fill ex, and null
            // options are accepted.
            Assert.False(conv.Convert(_f.Local + "/missing.html", to, null, ref ex));
            Assert.NotNull(ex);
        }
    }
}
