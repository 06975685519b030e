// 替身：网站、存储服务、更新服务器与日志服务器（均无法获得）合为一个 HttpListener 程序。
// 用法：mono StubServer.exe <端口> <目录>；客户端以 http_proxy=http://127.0.0.1:<端口> 访问代码里的各个域名。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using CA.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    /// <summary>
    /// 收到的一次提交（表单、multipart 或 JSON）
    /// </summary>
    public class Received
    {
        public string Path { get; set; }
        public string Body { get; set; }
        public Dictionary<string, string> Fields { get; } = new Dictionary<string, string>();
    }

    public class Server
    {
        private const string AccessKey = "stub-ak";
        private const string SecretKey = "stub-sk";

        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, byte[]> _blocks = new ConcurrentDictionary<string, byte[]>();
        private readonly ConcurrentDictionary<string, string> _bucketRegions = new ConcurrentDictionary<string, string>();

        public int Port { get; private set; }
        public string Folder { get; private set; }
        /// <summary>/ufop/getpdfcontent 答复里的渲染延迟（毫秒）</summary>
        public int RenderDelay { get; set; } = 200;
        public ConcurrentQueue<Received> Posts { get; } = new ConcurrentQueue<Received>();
        /// <summary>收到的每个请求："方法 路径 Cookie"</summary>
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public Server(int port, string folder)
        {
            Port = port;
            Folder = Path.GetFullPath(folder);
            _listener.Prefixes.Add(string.Format("http://*:{0}/", port));
        }

        static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("StubServer http://127.0.0.1:{0}/ -> {1}", server.Port, server.Folder);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext ctx = _listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string path = req.Url.AbsolutePath;
            Requests.Enqueue(string.Format("{0} {1} {2}", req.HttpMethod, path, req.Headers["Cookie"]));
            int code = 200;
            byte[] reply;
            try
            {
                if (req.HttpMethod == "GET" && path.StartsWith("/ufop/getpdfcontent/") && req.Url.Query == "?html")
                {
                    string name = System.IO.Path.GetFileNameWithoutExtension(path);
                    reply = Json(new
                    {
                        url = string.Format("http://127.0.0.1:{0}/{1}.html", Port, name),
                        cookies = new { LoginUser = name, LoginToken = Common.HMACSHA1(name, SecretKey) },
                        renderdelay = RenderDelay.ToString()
                    });
                }
                else if (req.HttpMethod == "GET" && path == "/token")
                {
                    // 上传令牌 AK:签名:策略，策略中带 scope
                    string bucket = req.QueryString["bucket"];
                    _bucketRegions[bucket] = req.QueryString["region"] ?? "z0";
                    string policy = Common.ToUrlSafeBase64String(JsonConvert.SerializeObject(new { scope = bucket, deadline = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() }));
                    reply = Json(AccessKey + ":" + Common.HMACSHA1(policy, SecretKey) + ":" + policy);
                }
                else if (req.HttpMethod == "GET" && path == "/v1/query")
                {
                    string region;
                    if (req.QueryString["ak"] != AccessKey || !_bucketRegions.TryGetValue(req.QueryString["bucket"], out region))
                    {
                        code = 404;
                        reply = Json(new { error = "no such bucket" });
                    }
                    else
                    {
                        reply = Json(new { region = region });
                    }
                }
                else if (req.HttpMethod == "POST" && (path.StartsWith("/mkblk/") || path.StartsWith("/mkfile/")))
                {
                    reply = Upload(req, path, ref code);
                }
                else if (req.HttpMethod == "POST")
                {
                    reply = Take(req, path);
                }
                else if (path.StartsWith("/private/") && req.Headers["Authorization"] == null)
                {
                    code = 401;
                    reply = Encoding.UTF8.GetBytes("401 Unauthorized");
                }
                else
                {
                    string file = System.IO.Path.Combine(Folder, Uri.UnescapeDataString(path).TrimStart('/'));
                    if (File.Exists(file))
                    {
                        reply = File.ReadAllBytes(file);
                        if (file.EndsWith(".html")) ctx.Response.ContentType = "text/html; charset=utf-8";
                    }
                    else
                    {
                        code = 404;
                        reply = Encoding.UTF8.GetBytes("404 Not Found");
                    }
                }
            }
            catch (Exception e)
            {
                code = 500;
                reply = Encoding.UTF8.GetBytes(e.Message);
            }
            ctx.Response.StatusCode = code;
            ctx.Response.ContentLength64 = reply.Length;
            ctx.Response.OutputStream.Write(reply, 0, reply.Length);
            ctx.Response.Close();
        }

        private static byte[] Json(object o)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o));
        }

        #region 分块上传：校验令牌，mkblk 收块，mkfile 合成文件
        private byte[] Upload(HttpListenerRequest req, string path, ref int code)
        {
            string auth = req.Headers["Authorization"] ?? "";
            string[] token = auth.Replace("UpToken ", "").Split(':');
            // Only the signature over the policy is checked; its deadline and scope are never
            // read, whereas the storage service rejects expired tokens.
            if (token.Length != 3 || token[0] != AccessKey || token[1] != Common.HMACSHA1(token[2], SecretKey))
            {
                code = 401;
                return Json(new { error = "bad token" });
            }
            byte[] body = ReadAll(req.InputStream);
            string[] parts = path.Split('/');
            if (parts[1] == "mkblk")
            {
                string blockCtx = Guid.NewGuid().ToString("N");
                _blocks[blockCtx] = body;
                // Answers with ctx alone and ignores the block size in the path; the storage
                // service's mkblk reply also carries checksum, crc32, offset and host.
                return Json(new { ctx = blockCtx });
            }
            string key = Common.FromUrlSafeBase64String(parts[4]);
            string file = System.IO.Path.Combine(Folder, "uploads", key);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            using (FileStream fs = new FileStream(file, FileMode.Create))
            {
                foreach (string c in Encoding.UTF8.GetString(body).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    byte[] block;
                    if (!_blocks.TryRemove(c, out block)) throw new Exception("unknown ctx " + c);
                    fs.Write(block, 0, block.Length);
                }
            }
            if (new FileInfo(file).Length != long.Parse(parts[2]))
            {
                code = 400;
                return Json(new { error = "size mismatch" });
            }
            return Json(new { key = key, hash = QETag.calcETag(file), url = string.Format("http://{0}/uploads/{1}", req.Url.Authority, key) });
        }
        #endregion

        #region 其它提交：记下字段与正文，答复由收到的内容组成
        private byte[] Take(HttpListenerRequest req, string path)
        {
            byte[] body = ReadAll(req.InputStream);
            Received r = new Received { Path = path, Body = Encoding.UTF8.GetString(body) };
            string type = req.ContentType ?? "";
            if (type.StartsWith("multipart/form-data"))
            {
                string boundary = "--" + type.Substring(type.IndexOf("boundary=") + 9);
                // 按 Latin1 拆分以保留文件的原始字节
                Encoding latin = Encoding.GetEncoding(28591);
                foreach (string part in latin.GetString(body).Split(new[] { boundary }, StringSplitOptions.None))
                {
                    int head = part.IndexOf("\r\n\r\n");
                    if (head < 0) continue;
                    string headers = part.Substring(0, head);
                    string value = part.Substring(head + 4);
                    if (value.EndsWith("\r\n")) value = value.Substring(0, value.Length - 2);
                    string name = Between(headers, "name=\"", "\"");
                    string fileName = Between(headers, "filename=\"", "\"");
                    if (fileName != null)
                    {
                        string dir = System.IO.Path.Combine(Folder, "uploads");
                        Directory.CreateDirectory(dir);
                        File.WriteAllBytes(System.IO.Path.Combine(dir, fileName), latin.GetBytes(value));
                        r.Fields[name] = fileName;
                    }
                    else
                    {
                        r.Fields[name] = Encoding.UTF8.GetString(latin.GetBytes(value));
                    }
                }
            }
            else if (type.StartsWith("application/x-www-form-urlencoded"))
            {
                foreach (string pair in r.Body.Split('&'))
                {
                    string[] kv = pair.Split(new[] { '=' }, 2);
                    r.Fields[Uri.UnescapeDataString(kv[0].Replace('+', ' '))] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
                }
            }
            Posts.Enqueue(r);
            return Encoding.UTF8.GetBytes(string.Format("已收到 {0}：{1}", path, r.Fields.Count > 0 ? string.Join(",", r.Fields.Keys) : r.Body.Length + " 字节"));
        }

        private static string Between(string s, string start, string end)
        {
            int i = s.IndexOf(start);
            if (i < 0) return null;
            i += start.Length;
            return s.Substring(i, s.IndexOf(end, i) - i);
        }
        #endregion

        private static byte[] ReadAll(Stream s)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
