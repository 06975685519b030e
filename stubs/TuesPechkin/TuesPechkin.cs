// 替身：HTML 转 PDF 库（原库无法获得）。只含 Html2PdfHandler 用到的类型与成员，
// 转换交给 Debian 的 wkhtmltopdf 完成：A4、页边距单位、Cookie、渲染延迟、图片开关。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Text;

namespace TuesPechkin
{
    public enum Unit { Inches, Millimeters, Centimeters }

    public class PechkinPaperSize
    {
        public string Name { get; private set; }

        public static explicit operator PechkinPaperSize(PaperKind kind)
        {
            return new PechkinPaperSize { Name = kind.ToString() };
        }
    }

    /// <summary>
    /// Only Unit is kept, and Run never passes it on, so no margins are set; TuesPechkin's
    /// MarginSettings also has Top, Bottom, Left and Right and applies them.
    /// </summary>
    public class MarginSettings
    {
        public Unit Unit { get; set; }
    }

    public class GlobalSettings
    {
        public PechkinPaperSize PaperSize { get; set; }
        public MarginSettings Margins { get; } = new MarginSettings();
    }

    public class LoadSettings
    {
        public Dictionary<string, string> Cookies { get; } = new Dictionary<string, string>();
        public int? RenderDelay { get; set; }
    }

    public class WebSettings
    {
        public bool? LoadImages { get; set; }
    }

    public class ObjectSettings
    {
        public string PageUrl { get; set; }
        public LoadSettings LoadSettings { get; set; }
        public WebSettings WebSettings { get; set; }
    }

    public interface IDocument { }

    public class HtmlToPdfDocument : IDocument
    {
        public GlobalSettings GlobalSettings { get; } = new GlobalSettings();
        public List<ObjectSettings> Objects { get; } = new List<ObjectSettings>();
    }

    #region 部署：转换时的工作目录
    public interface IDeployment
    {
        string Path { get; }
    }

    public class TempFolderDeployment : IDeployment
    {
        public string Path { get { return System.IO.Path.GetTempPath(); } }
    }

    /// <summary>
    /// Windows 下会把内嵌的转换库释放到内层部署的目录；这里转换工具由系统提供，只沿用该目录。
    /// </summary>
    public class Win32EmbeddedDeployment : IDeployment
    {
        private readonly IDeployment _inner;

        public Win32EmbeddedDeployment(IDeployment inner)
        {
            _inner = inner;
        }

        public string Path { get { return _inner.Path; } }
    }
    #endregion

    public interface IToolset
    {
        byte[] Run(HtmlToPdfDocument document);
    }

    public class PdfToolset : IToolset
    {
        private readonly IDeployment _deployment;

        public PdfToolset(IDeployment deployment)
        {
            _deployment = deployment;
        }

        /// <summary>
        /// Runs the wkhtmltopdf program as a separate process for each call and reads the PDF back
        /// from a temp file, whereas TuesPechkin's PdfToolset loads the wkhtmltox library into the
        /// process.
        /// </summary>
        public byte[] Run(HtmlToPdfDocument document)
        {
            string output = Path.Combine(_deployment.Path, Guid.NewGuid().ToString("N") + ".pdf");
            StringBuilder args = new StringBuilder("--quiet");
            if (document.GlobalSettings.PaperSize != null)
            {
                args.AppendFormat(" --page-size {0}", document.GlobalSettings.PaperSize.Name);
            }
            foreach (ObjectSettings o in document.Objects)
            {
                LoadSettings ls = o.LoadSettings ?? new LoadSettings();
                foreach (var c in ls.Cookies)
                {
                    args.AppendFormat(" --cookie \"{0}\" \"{1}\"", c.Key, Uri.EscapeDataString(c.Value));
                }
                if (ls.RenderDelay.HasValue)
                {
                    args.AppendFormat(" --javascript-delay {0}", ls.RenderDelay.Value);
                }
                if (o.WebSettings != null && o.WebSettings.LoadImages.HasValue)
                {
                    args.Append(o.WebSettings.LoadImages.Value ? " --images" : " --no-images");
                }
                args.AppendFormat(" \"{0}\"", o.PageUrl);
            }
            args.AppendFormat(" \"{0}\"", output);

            ProcessStartInfo psi = new ProcessStartInfo("wkhtmltopdf", args.ToString());
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                psi.EnvironmentVariables["QT_QPA_PLATFORM"] = "offscreen";
            }
            try
            {
                using (Process p = Process.Start(psi))
                {
                    string error = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                    {
                        throw new InvalidOperationException("wkhtmltopdf 退出码 " + p.ExitCode + "：" + error);
                    }
                }
                return File.ReadAllBytes(output);
            }
            finally
            {
                if (File.Exists(output)) File.Delete(output);
            }
        }
    }

    public class StandardConverter
    {
        private readonly IToolset _toolset;

        public StandardConverter(IToolset toolset)
        {
            _toolset = toolset;
        }

        public byte[] Convert(IDocument document)
        {
            return _toolset.Run((HtmlToPdfDocument)document);
        }
    }
}
