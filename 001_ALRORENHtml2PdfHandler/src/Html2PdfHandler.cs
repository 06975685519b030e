using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using TuesPechkin;
using CA.IPdfHandler;

namespace ALROREN.Html2PdfHandler
{
    /// <summary>
    /// Implements IPdfHandler by rendering the web page at a URL into an A4 PDF with TuesPechkin
    /// and writing the bytes to a file.
    /// </summary>
    public class Html2PdfHandler : IPdfHandler
    {
        /// <summary>
        /// 转换引擎标识
        /// </summary>
        public string Id
        {
            get { return "Html2Pdf"; }
        }

        /// <summary>
        /// 转换引擎名称
        /// </summary>
        public string Name
        {
            get { return "Html2PdfHandler"; }
        }

        /// <summary>
        /// 转换引擎版本
        /// </summary>
        public string Version
        {
            get
            {
                return "20190820";
            }
        }

        /// <summary>
        /// 转换函数
        /// </summary>
        /// <param name="from">输入文件的标识，这里是URL</param>
        /// <param name="to">转换后文件的标识，这里是文件名</param>
        /// <param name="data">附加数据</param>
        /// <param name="ex">exception</param>
        /// <returns></returns>
        public bool Convert(string from, string to, object data, ref object ex)
        {
            // Errors are never thrown to the caller: Convert returns false and hands the exception
            // back through ex, or returns true and sets ex to null.
            try
            {
                LoadSettings ls = new LoadSettings();
                int RenderDelay = 0;
                // The data argument is optional, and anything other than a Dictionary<string,
                // string> is ignored. Every entry becomes a cookie except the "RenderDelay" key,
                // whose value sets the render delay.
                if (data is Dictionary<string, string>)
                {
                    var D = data as Dictionary<string, string>;
                    if (D != null && D.Count > 0)
                    {
                        foreach (var i in D)
                        {
                            if (i.Key != "RenderDelay")
                            {
                                ls.Cookies.Add(i.Key, i.Value);
                            }
                            else
                            {
                                // If the value does not parse, TryParse leaves RenderDelay at 0,
                                // so no delay is applied.
                                int.TryParse(i.Value, out RenderDelay);
                            }
                        }
                    }
                }
                // Only a positive delay replaces the LoadSettings default, so zero or negative
                // values are ignored.
                if (RenderDelay > 0)
                {
                    ls.RenderDelay = RenderDelay;
                }

                var doc = new HtmlToPdfDocument
                {
                    GlobalSettings =
                    {
                        PaperSize = (PechkinPaperSize)PaperKind.A4, 
                        Margins =
                        {
                            Unit = Unit.Centimeters
                        }
                    },
                    Objects =
                    {
                        new ObjectSettings
                        {
                            // The from argument is used as the page URL.
                            PageUrl =from,
                            LoadSettings = ls,
                            WebSettings = new WebSettings
                            {
                                LoadImages = true
                            }
                        }
                    }
                };
                // A new converter and deployment chain is built on every call, and the embedded
                // Win32 toolkit is deployed into a temporary folder.
                var result = new StandardConverter(
                    new PdfToolset(
                        new Win32EmbeddedDeployment(
                            new TempFolderDeployment()
                        )
                    )
                ).Convert(doc);
                // A null result, or one shorter than 2 bytes, counts as empty output.
                if (result == null || result.Length < 2)
                {
                    throw new FileNotFoundException("转换失败：零字节文件");
                }
                // Output under 2048 bytes is treated as a blank page, so a 1500-byte result
                // throws. Both size checks throw FileNotFoundException, which the catch below
                // returns through ex.
                if (result.Length < 2048)
                {
                    throw new FileNotFoundException("转换失败：空白文件");
                }
                // FileMode.Create overwrites any existing file at to. Nothing is written unless
                // both size checks pass.
                using (FileStream FS = new FileStream(to, FileMode.Create))
                {
                    FS.Write(result, 0, result.Length);
                }
                ex = null;
                return true;
            }
            catch (Exception e)
            {
                // This catch handles exceptions from conversion, the size checks and the file
                // write alike.
                ex = e;
                return false;
            }
        }
    }
}
