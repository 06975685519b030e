// 替身：厂商的 PDF 签章 ActiveX 控件（无法获得）。只含 QUATETIX.CA 调用的成员：
// 打开 PDF 并显示文件名、统计文件中已有的签名字典、另存。授权永远不被接受，所以它从不添加签章。
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PdfSignControl
{
    public class PdfSignViewer : UserControl
    {
        private readonly Label _label = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        private byte[] _document;
        private string _fileName = "";

        public PdfSignViewer()
        {
            Controls.Add(_label);
            ShowState();
        }

        /// <summary>文档模式，只记录</summary>
        private int DocumentMode { get; set; }

        /// <summary>没有任何授权码有效：授权被拒绝，控件保持未授权</summary>
        public void FX_SignPDF_AddAboutLicense(string licenseKey)
        {
            ShowState();
        }

        public void SetDocumentMode(int mode)
        {
            DocumentMode = mode;
        }

        public bool OpenFile(string filePath, string password)
        {
            if (!File.Exists(filePath)) return false;
            byte[] data = File.ReadAllBytes(filePath);
            if (data.Length < 5 || Encoding.ASCII.GetString(data, 0, 5) != "%PDF-") return false;
            _document = data;
            _fileName = Path.GetFileName(filePath);
            ShowState();
            return true;
        }

        /// <summary>统计文档中的签名字典（/Type /Sig）</summary>
        public int GetCurrentSignatureCount()
        {
            if (_document == null) return 0;
            return Regex.Matches(Encoding.GetEncoding(28591).GetString(_document), @"/Type\s*/Sig\b").Count;
        }

        public void SaveAs(string filePath)
        {
            File.WriteAllBytes(filePath, _document);
        }

        private void ShowState()
        {
            _label.Text = _fileName + "\r\n签章控件未授权，不能添加签章";
        }
    }
}
