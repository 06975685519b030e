// 替身：用密钥设备签名的 CA 插件（设备无法获得）。LO_Init 生成 RSA 密钥，LO_Sign 用它签名（Base64），
// LO_GetCertData 给出公钥，LO_GetSignInfo 给出由它们算出的几项；文档成员保持最简（不签章）。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using DORTELOR;

namespace SOFTCA
{
    public class CA : DORTELORInterface
    {
        private RSACryptoServiceProvider _key;
        private string _filePath;
        private Panel _panel;

        public string Id { get { return "SOFTCA"; } }
        public string Name { get { return "软证书CA"; } }
        public string Version { get { return "20201204"; } }
        public Image Icon { get { return new Bitmap(200, 65); } }
        public string Extension { get { return ".pdf"; } }

        public void Init()
        {
            _panel = new Panel();
        }

        public Panel Panel { get { return _panel; } }

        public bool LoadDoc(string filePath)
        {
            _filePath = filePath;
            return File.Exists(filePath);
        }

        public int GetSealCount()
        {
            return 0;
        }

        public bool Save(string nFilePath)
        {
            File.Copy(_filePath, nFilePath, true);
            return true;
        }

        public Dictionary<string, string> GetSignInfo(int index)
        {
            return new Dictionary<string, string>();
        }

        public string GetSignList()
        {
            return "";
        }

        public bool SupportLO { get { return true; } }

        public void LO_Init()
        {
            _key = new RSACryptoServiceProvider(2048);
        }

        public string LO_Sign(string data)
        {
            return Convert.ToBase64String(_key.SignData(Encoding.UTF8.GetBytes(data), "SHA256"));
        }

        public string LO_GetCertData()
        {
            return _key.ToXmlString(false);
        }

        public Dictionary<string, string> LO_GetSignInfo()
        {
            byte[] publicKey = _key.ExportCspBlob(false);
            return new Dictionary<string, string>
            {
                { "KeyId", BitConverter.ToString(SHA1.Create().ComputeHash(publicKey)).Replace("-", "") },
                { "KeySize", _key.KeySize.ToString() },
                { "Algorithm", "SHA256withRSA" }
            };
        }
    }
}
