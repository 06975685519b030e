// 替身：七牛存储 SDK（原包无法获得）。只含 QNHelper 与 AnotherJsonSerializer 用到的成员：
// 按区域选上传域名、向服务端查询空间所在区域、带断点记录的分块上传；JSON 经 JsonHelper 收发。
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Qiniu.Common;
using Qiniu.Http;
using Qiniu.IO.Model;
using Qiniu.JSON;
using Qiniu.Util;

namespace Qiniu.Util
{
    public class Base64
    {
        public static string UrlSafeBase64Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).Replace('+', '-').Replace('/', '_');
        }
    }
}

namespace Qiniu.JSON
{
    public interface IJsonSerializer
    {
        string Serialize<T>(T obj) where T : new();
    }

    public interface IJsonDeserializer
    {
        bool Deserialize<T>(string str, out T obj) where T : new();
    }

    public class JsonHelper
    {
        public static IJsonSerializer JsonSerializer { get; set; }
        public static IJsonDeserializer JsonDeserializer { get; set; }
    }
}

namespace Qiniu.Http
{
    public class HttpResult
    {
        public int Code { get; set; }
        public string Text { get; set; }

        public override string ToString()
        {
            return string.Format("code:{0}, text:{1}", Code, Text);
        }

        #region 发送请求，状态码与正文原样带回
        internal static HttpResult Send(string method, string url, byte[] body, string token)
        {
            HttpResult result = new HttpResult();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                request.KeepAlive = false;
                if (token != null) request.Headers["Authorization"] = "UpToken " + token;
                if (body != null)
                {
                    request.ContentType = "application/octet-stream";
                    using (Stream s = request.GetRequestStream()) s.Write(body, 0, body.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    result.Code = (int)response.StatusCode;
                    result.Text = new StreamReader(response.GetResponseStream()).ReadToEnd();
                }
            }
            catch (WebException e)
            {
                HttpWebResponse response = e.Response as HttpWebResponse;
                result.Code = response == null ? -1 : (int)response.StatusCode;
                result.Text = response == null ? e.Message : new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            return result;
        }
        #endregion
    }
}

namespace Qiniu.Common
{
    public enum ZoneID { CN_East, CN_North, CN_South, US_North }

    public class Config
    {
        private static readonly Dictionary<ZoneID, string> Regions = new Dictionary<ZoneID, string>
        {
            { ZoneID.CN_East, "z0" }, { ZoneID.CN_North, "z1" }, { ZoneID.CN_South, "z2" }, { ZoneID.US_North, "na0" }
        };

        /// <summary>当前区域的上传地址</summary>
        public static string UpHost { get; private set; }

        public static void SetZone(ZoneID zoneId, bool useHttps)
        {
            UpHost = string.Format("{0}://up-{1}.example", useHttps ? "https" : "http", Regions[zoneId]);
        }

        internal static ZoneID FromRegion(string region)
        {
            foreach (var kv in Regions)
            {
                if (kv.Value == region) return kv.Key;
            }
            throw new Exception("未知区域：" + region);
        }
    }

    public class ZoneHelper
    {
        private class ZoneInfo
        {
            public string Region { get; set; }
        }

        public static ZoneID QueryZone(string accessKey, string bucket)
        {
            HttpResult hr = HttpResult.Send("GET", string.Format("http://uc.example/v1/query?ak={0}&bucket={1}",
                Uri.EscapeDataString(accessKey), Uri.EscapeDataString(bucket)), null, null);
            ZoneInfo info;
            if (hr.Code != 200 || !JsonHelper.JsonDeserializer.Deserialize(hr.Text, out info) || info == null)
            {
                throw new Exception("区域查询失败:[" + hr.Code + "]" + hr.Text);
            }
            return Config.FromRegion(info.Region);
        }
    }
}

namespace Qiniu.IO.Model
{
    public enum ChunkUnit { U4096K = 32 }

    public delegate void UploadProgressHandler(long uploadedBytes, long totalBytes);
}

namespace Qiniu.IO
{
    public class ResumableUploader
    {
        /// <summary>断点记录：同一文件已上传的各块标识</summary>
        private class ResumeRecord
        {
            public long Size { get; set; }
            public List<string> Contexts { get; set; }
        }

        private class BlockReply
        {
            public string Ctx { get; set; }
        }

        private readonly int _chunkSize;

        /// <summary>
        /// uploadFromCdn is ignored in this stub; the real ResumableUploader uses it to choose
        /// between its CDN and source upload hosts.
        /// </summary>
        public ResumableUploader(bool uploadFromCdn, ChunkUnit chunkUnit)
        {
            _chunkSize = (int)chunkUnit * 128 * 1024;
        }

        public HttpResult UploadFile(string localFile, string saveKey, string token, string recordFile, int maxTry, UploadProgressHandler uploadProgressHandler)
        {
            long size = new FileInfo(localFile).Length;
            ResumeRecord record = null;
            if (File.Exists(recordFile))
            {
                JsonHelper.JsonDeserializer.Deserialize(File.ReadAllText(recordFile), out record);
            }
            if (record == null || record.Size != size || record.Contexts == null)
            {
                record = new ResumeRecord { Size = size, Contexts = new List<string>() };
            }

            using (FileStream fs = File.OpenRead(localFile))
            {
                for (long offset = (long)record.Contexts.Count * _chunkSize; offset < size; offset += _chunkSize)
                {
                    byte[] chunk = new byte[Math.Min(_chunkSize, size - offset)];
                    fs.Seek(offset, SeekOrigin.Begin);
                    int read = 0;
                    while (read < chunk.Length) read += fs.Read(chunk, read, chunk.Length - read);

                    HttpResult hr = null;
                    for (int i = 0; i < Math.Max(1, maxTry) && (hr == null || hr.Code != 200); i++)
                    {
                        hr = HttpResult.Send("POST", Config.UpHost + "/mkblk/" + chunk.Length, chunk, token);
                    }
                    BlockReply reply;
                    if (hr.Code != 200 || !JsonHelper.JsonDeserializer.Deserialize(hr.Text, out reply) || reply == null)
                    {
                        hr.Text = "Make Block Error: " + hr.Text;
                        return hr;
                    }
                    record.Contexts.Add(reply.Ctx);
                    File.WriteAllText(recordFile, JsonHelper.JsonSerializer.Serialize(record));
                    uploadProgressHandler?.Invoke(offset + chunk.Length, size);
                }
            }

            HttpResult result = HttpResult.Send("POST", string.Format("{0}/mkfile/{1}/key/{2}", Config.UpHost, size, Base64.UrlSafeBase64Encode(saveKey)),
                Encoding.UTF8.GetBytes(string.Join(",", record.Contexts)), token);
            if (result.Code == 200 && File.Exists(recordFile))
            {
                File.Delete(recordFile);
            }
            return result;
        }
    }
}
