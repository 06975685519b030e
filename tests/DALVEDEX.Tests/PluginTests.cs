/*
 * Loads the CA plugin assemblies copied into the Plugins folder beside the test assembly. It
 * checks which files count as components, then drives each plugin's document and login signing
 * members. Pdf.Signed is the fixed input whose seal count and saved copy are asserted.
 * LastVersionTests reads update versions through the shared stub server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DORTELOR;
using Xunit;

namespace DALVEDEX.Tests
{
    /// <summary>
    /// The text holds a single /Type /Sig object, so a correct count is 1, and Save must write the
    /// same text back.
    /// </summary>
    public static class Pdf
    {
        /// <summary>含一个签名字典的最小 PDF</summary>
        public const string Signed = "%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n2 0 obj << /Type /Pages /Kids [] /Count 0 >> endobj\n"
            + "3 0 obj << /Type /Sig /Filter /Adobe.PPKLite /Contents <00> >> endobj\ntrailer << /Root 1 0 R >>\n%%EOF\n";
    }

    public class PluginTests
    {
        private static readonly string Plugins;

        static PluginTests()
        {
            // Init must run before BaseDirectory is read so the path ends in '/', because
            // "Plugins" is appended with no separator.
            TestHostBase.Init();
            Plugins = AppDomain.CurrentDomain.BaseDirectory + "Plugins";
        }

        [Fact]
        public void ComponentFilesKeepsOnlyCAPlugins()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The copy holds the plugins plus DORTELOR.dll. The expected result shows that
            // GetComponentFiles leaves out the interface assembly itself, and sorting removes the
            // dependence on directory order.
            foreach (string f in Directory.GetFiles(Plugins)) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            File.Copy(AppDomain.CurrentDomain.BaseDirectory + "DORTELOR.dll", Path.Combine(dir, "DORTELOR.dll"));
            Assert.Equal(new[] { "QUATETIX.CA.dll", "SOFTCA.dll" }, Com.GetComponentFiles(dir).Select(Path.GetFileName).OrderBy(x => x));

            DORTELORInterface ca = Com.GetCAObjInOneDLL(Path.Combine(Plugins, "QUATETIX.CA.dll"));
            Assert.Equal("QUATETIX.CA", ca.GetType().FullName);
            Assert.Equal(200, ca.Icon.Width);
            Assert.False(ca.SupportLO);
        }

        [Fact]
        public void QUATETIXLoadsCountsAndSaves()
        {
            DORTELORInterface ca = Com.GetCAObjInOneDLL(Path.Combine(Plugins, "QUATETIX.CA.dll"));
            // Init must come before Panel is inspected, since the check expects a control named
            // "quatetix" on it.
            ca.Init();
            Assert.Contains(ca.Panel.Controls.Cast<System.Windows.Forms.Control>(), c => c.Name == "quatetix");
            string pdf = Path.GetTempFileName();
            File.WriteAllText(pdf, Pdf.Signed);
            Assert.True(ca.LoadDoc(pdf));
            Assert.Equal(1, ca.GetSealCount());
            string copy = pdf + ".sealed.pdf";
            Assert.True(ca.Save(copy));
            Assert.Equal(Pdf.Signed, File.ReadAllText(copy));

            // A missing path and a text file that is not a PDF both make LoadDoc return false
            // instead of throwing.
            Assert.False(ca.LoadDoc(pdf + ".missing"));
            string text = Path.GetTempFileName();
            File.WriteAllText(text, "not a pdf");
            Assert.False(ca.LoadDoc(text));
        }

        [Fact]
        public void KeyDevicePluginSignsAndItsKeyVerifies()
        {
            DORTELORInterface ca = Com.GetCAObjInOneDLL(Path.Combine(Plugins, "SOFTCA.dll"));
            Assert.True(ca.SupportLO);
            // LO_Init comes first. LO_GetCertData returns an RSA key in XML form, and the
            // signature is base64 of an SHA-256 signature over the UTF-8 bytes, so other data must
            // fail to verify.
            ca.LO_Init();
            string signature = ca.LO_Sign("登录数据");
            RSACryptoServiceProvider key = new RSACryptoServiceProvider();
            key.FromXmlString(ca.LO_GetCertData());
            Assert.True(key.VerifyData(Encoding.UTF8.GetBytes("登录数据"), "SHA256", Convert.FromBase64String(signature)));
            Assert.False(key.VerifyData(Encoding.UTF8.GetBytes("其它数据"), "SHA256", Convert.FromBase64String(signature)));
            Assert.Equal("2048", ca.LO_GetSignInfo()["KeySize"]);
        }
    }

    [Collection("server")]
    public class LastVersionTests
    {
        private readonly ServerFixture _f;
        public LastVersionTests(ServerFixture f) { _f = f; }

        [Fact]
        public void ReadsLastVersionFromUpdateServer()
        {
            // The JSON is served through the proxy. Its "QUATETIX" entry is read back under the
            // lower-case key "quatetix".
            _f.Write("LastVersion.json", "{\"version\":\"20210101\",\"QUATETIX\":\"20201204\"}");
            Assert.Equal("20210101", Com.GetLastVersionFromRemote());
            Assert.Equal("20201204", Com.GetLastVersionDictFromRemote()["quatetix"]);
            // 各窗体据此判断插件是否需要更新：1.10 比 1.9 新
            Assert.True(Com.CompareVersion("1.10", "1.9") > 0);
            // With the file gone, both lookups return null instead of throwing.
            File.Delete(Path.Combine(_f.Folder, "LastVersion.json"));
            Assert.Null(Com.GetLastVersionFromRemote());
            Assert.Null(Com.GetLastVersionDictFromRemote());
        }
    }
}
