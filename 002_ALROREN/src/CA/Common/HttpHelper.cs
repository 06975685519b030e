/*
 * Wraps HttpWebRequest for file downloads, multipart uploads and simple GET and POST calls. The
 * instance methods report through events, while the static ones return the response text and let
 * exceptions propagate. DownFile and UpFile record their steps in a ContextRuntime; on failure
 * they log its JSON and raise ErrorMsg with its Id. Get and Post raise HttpRequestBefore and then
 * either HttpRequestCompleted or ErrorMsg. Every request first sets the process-wide
 * ServicePointManager certificate callback to RemoteCertificateValidate, and multipart bodies are
 * written by hand around a boundary built from the clock's ticks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using System.Net;
using System.Security.Cryptography.X509Certificates;
using CA.Common;
using CA.IPdfHandler;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace CA.Common
{


    public class HttpHelper
    {



        #region HTTP 下载
        #region 事件 - 取得下载的过程
        /// <summary>
        /// Raised with the bytes received so far and the response's ContentLength, which is -1 when
        /// the server sends none. The PDF conversion path instead reports fixed steps of 20 and 50
        /// out of 100.
        /// </summary>
        public event DownLoadProgressChangedEventHandler DownLoadProgressChanged;
        public delegate void DownLoadProgressChangedEventHandler(long value, long max, string contextId = "");
        #endregion

        #region 事件 - 取得下载完成后
        /// <summary>
        /// Raised once after either download path finishes, with the target path. It is not raised
        /// when an exception is caught.
        /// </summary>
        public event DownLoadCompletedEventHandler DownLoadCompleted;
        public delegate void DownLoadCompletedEventHandler(string downFilePath, string contextId = "");
        #endregion

        #region 事件 - 取得错误信息
        /// <summary>
        /// Shared by every instance method for failure text. A message containing "401" is replaced
        /// by a short unauthorized text.
        /// </summary>
        public event ErrorMsgEventHandler ErrorMsg;
        public delegate void ErrorMsgEventHandler(string content, string contextId = "");
        #endregion

        #region 执行 - 下载文件
        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="url">远方下载链接地址</param>
        /// <param name="downFilePath">下载文件保存路径</param>
        /// <param name="contextId">当前上下访问环境标识</param>
        public void DownFile(string url,  string downFilePath, string userAgent, string contextId = "")
        {
            // Two strategies. A URL whose lowercase form contains "/ufop/getpdfcontent" and ends
            // with "pdf" is first rendered locally by a loaded IPdfHandler. If that does not apply
            // or fails, an http or https URL is streamed to disk; any other URL is treated as a
            // local path that is copied and then deleted. The ContextRuntime is disposed at the
            // end, so its entries only ever reach the error log.
            using (ContextRuntime ctx = new ContextRuntime())
            {
                try
                {
                    // Using the caller's contextId as Id makes the LogId in the error text match
                    // the id passed to the events.
                    if (!string.IsNullOrEmpty(contextId))
                    {
                        ctx.Id = contextId;
                    }
                    // Each SetValue records a step, so the logged JSON shows how far the method
                    // got before failing.
                    ctx.SetValue("开始", "DownFile" + ctx.Id);
                    ctx.SetValue("DownUrl", url);

                     bool downSucess = false;
                    #region 尝试使用本机转换
                    if (//本机转换
                        url.ToLower().Contains("/ufop/getpdfcontent")
                        && url.ToLower().EndsWith("pdf")
                        )
                    {
                        ctx.SetValue("尝试本机转换", "");
                        // The response to the URL with "?html" appended is parsed as a JSON object
                        // with url, cookies and renderdelay fields. For example,
                        // ".../ufop/getpdfcontent/a.pdf" is requested as
                        // ".../ufop/getpdfcontent/a.pdf?html".
                        string reqUrl = url + "?html";

                        try
                        {
                            string content = HttpGet(reqUrl, userAgent);
                            DownLoadProgressChanged?.Invoke(20, 100, contextId);
                            // A response that is not a JSON object, or that lacks url, throws
                            // inside this try. The catch below turns that into the plain download
                            // fallback rather than an error.
                            JObject info =(JObject) Newtonsoft.Json.JsonConvert.DeserializeObject(content);
                            string requestPath = (info["url"] ?? "").ToString();

                            if (string.IsNullOrEmpty(requestPath))
                            {
                                throw new Exception("内容异常：" + content);
                            }
                            Dictionary<string, string> cookies = new Dictionary<string, string>();
                            if (info["cookies"] != null)
                            {
                                var LoginUser = (info["cookies"]["LoginUser"] ?? "").ToString();
                                var LoginToken = (info["cookies"]["LoginToken"] ?? "").ToString();
                                // The login cookies are passed only as a pair. If either one is
                                // empty, neither is added.
                                if (!string.IsNullOrEmpty(LoginUser) && !string.IsNullOrEmpty(LoginToken))
                                {
                                    cookies.Add("LoginUser", LoginUser);
                                    cookies.Add("LoginToken", LoginToken);
                                }
                                
                            }
                            var renderDelay = (info["renderdelay"] ?? "0").ToString();
                            // RenderDelay travels in the same dictionary as the cookies. It is
                            // always present and defaults to "0" when the JSON has none.
                            cookies.Add("RenderDelay", renderDelay);
                            DownLoadProgressChanged?.Invoke(50, 100, contextId);
                            //启用组件转换
                            string filename = "ALROREN.Html2PdfHandler.dll";
                            // The handler assembly is loaded from the application base directory
                            // on every call. A null result means no type in it implements
                            // IPdfHandler.
                            var conv = CAHandlerCommon.GetPdfHandlerInOneDLL(filename);
                            if(conv == null)
                            {
                                throw new Exception("组件异常：" + filename);
                            }
                            object convException = null;
                            // Convert reports failure both through its return value and through
                            // convException, which is logged before falling back.
                            if (conv.Convert(requestPath, downFilePath, cookies , ref convException))
                            {
                                downSucess = true;
                            }
                            else
                            {
                                downSucess = false;
                                ctx.SetValue("尝试本机转换异常", convException.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            downSucess = false;
                            ctx.SetValue("尝试本机转换异常", ex.ToString());
                        }
                        
                    }
                    #endregion
                    #region 尝试回溯传统模式
                    // Runs when conversion did not apply or did not succeed, so a failed
                    // conversion still gets a plain download of the same URL.
                    if (!downSucess)
                    {
                        if (//常规路径下载
                       (url.ToLower().StartsWith("http://")
                        || url.ToLower().StartsWith("https://")))
                        {
                            ctx.SetValue("尝试服务端下载", "");
                            // This assignment is global to the process and applies to every
                            // request made while it is set.
                            ServicePointManager.ServerCertificateValidationCallback =
                              new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertificateValidate);
                            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                            request.UserAgent = userAgent;
                            request.KeepAlive = false;
                            request.Proxy = WebRequest.DefaultWebProxy;
                            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                            using (Stream responseSteam = response.GetResponseStream())
                            using (Stream output = new FileStream(downFilePath, FileMode.Create))
                            {
                                // Reads go through a 1024-byte buffer. ttlen counts bytes written
                                // before each progress event; when every read fills the buffer, a
                                // 2500-byte body reports 1024, 2048 and 2500.
                                long contentLength = response.ContentLength;
                                long ttlen = 0;
                                byte[] blockBuffer = new byte[1024];
                                int readLength = responseSteam.Read(blockBuffer, 0, blockBuffer.Length);
                                while (readLength > 0)
                                {
                                    ttlen += readLength;
                                    output.Write(blockBuffer, 0, readLength);
                                    readLength = responseSteam.Read(blockBuffer, 0, blockBuffer.Length);
                                    //raise a event,to progress the process
                                    DownLoadProgressChanged?.Invoke(ttlen, contentLength, contextId);
                                }
                            }
                        }
                        else
                        {
                            // A URL without an http or https scheme reaches this branch and is
                            // handled as a file path.
                            ctx.SetValue("尝试本机文件复制", "");
                            // File.Copy throws when downFilePath already exists, because no
                            // overwrite flag is given. The source is deleted only after the copy
                            // succeeds, and a failed delete is ignored.
                            File.Copy(url, downFilePath);
                            try
                            {
                                File.Delete(url);
                            }
                            catch { }
                        }
                    }

                    #endregion
                    DownLoadCompleted?.Invoke(downFilePath, contextId);
                   


                }
                catch (Exception ex)
                {
                    ctx.SetValue("异常", ex.ToString());
                    // The log entry is the ContextRuntime JSON: every step recorded so far plus
                    // the full exception.
                    LogService.Error(ctx.ToString());
                    if (ErrorMsg != null)
                    {
                        // The unauthorized case is detected by "401" appearing anywhere in the
                        // message text. Other failures include the LogId so the user's message can
                        // be matched to the log entry.
                        if (ex.Message.IndexOf("401") != -1)
                        {
                            ErrorMsg("未授权的下载", contextId);
                        }
                        else
                        {
                            ErrorMsg("错误信息：" + ex.Message + "\n\rLogId：" + ctx.Id, contextId);
                        }
                    }


                }
            }
        }
        #endregion
        #endregion
        #region HTTP 上传文件
        #region 事件 - 取得上传的过程
        /// <summary>
        /// Raised with the cumulative bytes sent and the combined length of the files opened so
        /// far. The maximum grows as each new file starts.
        /// </summary>
        public event UpLoadProgressChangedEventHandler UpLoadProgressChanged;
        public delegate void UpLoadProgressChangedEventHandler(long value, long max, string contextId = "");
        #endregion

        #region 事件 - 取得上传完成后
        public event UpLoadCompletedEventHandler UpLoadCompleted;
        /// <summary>
        /// Receives the whole response body as text once the upload returns.
        /// </summary>
        public delegate void UpLoadCompletedEventHandler(string result, string contextId = "");
        #endregion

        #region Public - 上传文件
        public void UpFile(string url, string[] files, Dictionary<string, string> data,string userAgent, string contextId = "")
        {
            // Builds one multipart/form-data POST. Each data pair becomes a form field, each file
            // becomes a part named "file0", "file1" and so on, and the closing boundary follows.
            // The whole response body is handed to UpLoadCompleted.
            using (ContextRuntime ctx = new ContextRuntime())
            {
                try
                {
                    if (!string.IsNullOrEmpty(contextId))
                    {
                        ctx.Id = contextId;
                    }
                    ctx.SetValue("开始", "UpFile" + ctx.Id);
                    ctx.SetValue("UpUrl", url);
                    // Each part starts with CRLF, "--", the boundary and CRLF. The body ends with
                    // CRLF, "--", the boundary, "--" and CRLF, as multipart/form-data requires.
                    string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
                    byte[] beginBoundary = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
                    byte[] endBoundary = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

                    ServicePointManager.ServerCertificateValidationCallback =
                                                 new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertificateValidate);

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.ContentType = "multipart/form-data; boundary=" + boundary;
                    request.Method = "POST";
                    request.KeepAlive = false;
                    request.UserAgent = userAgent;
                    request.Credentials = CredentialCache.DefaultCredentials;
                    // Turning off Expect100Continue sends the body with the headers instead of
                    // waiting for a 100 Continue reply.
                    request.ServicePoint.Expect100Continue = false;
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                        if (data != null)
                        {
                            foreach (string key in data.Keys)
                            {
                                requestStream.Write(beginBoundary, 0, beginBoundary.Length);
                                // Names and values are written as raw UTF-8 with no escaping, so
                                // neither may contain the boundary text or a quote that would end
                                // the name.
                                string formitem = string.Format(formdataTemplate, key, data[key]);
                                byte[] formitembytes = Encoding.UTF8.GetBytes(formitem);
                                requestStream.Write(formitembytes, 0, formitembytes.Length);


                            }
                        }
                        string fileTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n"
                        + "Content-Type: application/octet-stream\r\n\r\n";
                        byte[] buffer = new byte[4096];
                        int bytesRead = 0;
                        long read = 0;
                        long total = 0;

                        for (int i = 0; i < files.Length; i++)
                        {

                            requestStream.Write(beginBoundary, 0, beginBoundary.Length);
                            // Only the file's name goes into filename, not its directory. For
                            // example, C:\tmp\a.pdf is sent as part "file0" with filename "a.pdf".
                            string file = string.Format(fileTemplate, "file" + i, Path.GetFileName(files[i]));
                            byte[] fileHead = Encoding.UTF8.GetBytes(file);
                            requestStream.Write(fileHead, 0, fileHead.Length);

                            // Each file is opened just before it is written. A missing file throws
                            // here, after earlier parts were already sent, and the upload ends in
                            // ErrorMsg.
                            using (FileStream fileStream = new FileStream(files[i], FileMode.Open, FileAccess.Read))
                            {
                                total += fileStream.Length;
                                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    read += bytesRead;
                                    requestStream.Write(buffer, 0, bytesRead);
                                    //raise a event,to progress the process
                                    UpLoadProgressChanged?.Invoke(read, total, contextId);
                                }
                            }
                        }
                        // The closing boundary is written even when files is empty, so fields
                        // alone still form a complete body.
                        requestStream.Write(endBoundary, 0, endBoundary.Length);

                    }

                    string rstData = "";
                    // GetResponse runs only after the request stream is closed, which completes
                    // the body.
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (StreamReader readStream = new StreamReader(response.GetResponseStream()))
                    {
                        rstData = readStream.ReadToEnd();

                    }
                    //raise a event,with the response content
                    UpLoadCompleted?.Invoke(rstData, contextId);

                }
                catch (Exception ex)
                {
                    ctx.SetValue("异常", ex.ToString());
                    LogService.Error(ctx.ToString());
                    if (ErrorMsg != null)
                    {
                        if (ex.Message.IndexOf("401") != -1)
                        {
                            ErrorMsg("未授权的提交", contextId);
                        }
                        else
                        {
                            ErrorMsg("错误信息：" + ex.Message + "\n\rLogId：" + ctx.Id, contextId);
                        }
                    }
                }
            }
        }
        #endregion

        #endregion
        #region 静态 - HTTP Get
        /// <summary>
        /// A blocking GET with a 30-second timeout that returns the body as text. Unlike Get, it
        /// lets exceptions reach the caller; DownFile relies on that, so a failure there triggers
        /// its fallback.
        /// </summary>
        public static string HttpGet(string url, string userAgent = "")
        {
            ServicePointManager.ServerCertificateValidationCallback =new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertificateValidate);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.KeepAlive = false;
            request.UserAgent = userAgent;
            request.Credentials = CredentialCache.DefaultCredentials;
            request.Timeout = 30000;
            request.Proxy = WebRequest.DefaultWebProxy;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
        #endregion

        #region 静态 - HTTP Post 多份数 multipart/form-data
        public static string HttpPost(string url, Dictionary<string,string> data, string userAgent = ""
            )
        {
            // The boundary is built the same way as in UpFile: a run of dashes plus the current
            // tick count in hex.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            byte[] beginBoundary = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] endBoundary = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

            ServicePointManager.ServerCertificateValidationCallback =
                                         new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertificateValidate);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Method = "POST";
            request.KeepAlive = false;
            request.UserAgent = userAgent;
            request.Credentials = CredentialCache.DefaultCredentials;
            // Uses a 60-second timeout, twice that of HttpGet.
            request.Timeout = 60000;
            request.Proxy = WebRequest.DefaultWebProxy;
            request.ServicePoint.Expect100Continue = false;
            using (Stream requestStream = request.GetRequestStream())
            {
                string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                if (data != null)
                {
                    foreach (string key in data.Keys)
                    {
                        requestStream.Write(beginBoundary, 0, beginBoundary.Length);
                        string formitem = string.Format(formdataTemplate, key, data[key]);
                        byte[] formitembytes = Encoding.UTF8.GetBytes(formitem);
                        requestStream.Write(formitembytes, 0, formitembytes.Length);


                    }
                }
                // With null or empty data, the body is only the closing boundary.
                requestStream.Write(endBoundary, 0, endBoundary.Length);

            }
            string rstData = "";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader readStream = new StreamReader(response.GetResponseStream()))
            {
                rstData = readStream.ReadToEnd();
                return rstData;
            }
           
        }
        #endregion

        #region 静态 - HTTP Post 全部的内容为JSON格式
        public static string HttpPostJson(string url, string json, string userAgent = ""
            )
        {
            ServicePointManager.ServerCertificateValidationCallback =
                                         new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertificateValidate);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // The json text is sent as UTF-8 exactly as given, with no validation.
            request.ContentType = "application/json;";
            request.Method = "POST";
            request.KeepAlive = false;
            request.UserAgent = userAgent;
            request.Credentials = CredentialCache.DefaultCredentials;
            request.Timeout = 60000;
            request.Proxy = WebRequest.DefaultWebProxy;
            using (Stream requestStream = request.GetRequestStream())
            {
                byte[] bs = Encoding.UTF8.GetBytes(json);
                requestStream.Write(bs, 0, bs.Length);
             
            }
            string rstData = "";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader readStream = new StreamReader(response.GetResponseStream()))
            {
                rstData = readStream.ReadToEnd();
                return rstData;
            }
            
        }
        #endregion

        #region 开关 - Http请求 处理
        /// <summary>
        /// Get and Post raise HttpRequestBefore before building the request and
        /// HttpRequestCompleted with the full response text afterwards. On failure, ErrorMsg is
        /// raised instead of HttpRequestCompleted.
        /// </summary>
        public event HttpRequestBeforeEventHandler HttpRequestBefore;
        public delegate void HttpRequestBeforeEventHandler(string contextId = "");

        public event HttpRequestCompletedEventHandler HttpRequestCompleted;
        public delegate void HttpRequestCompletedEventHandler(string result, string contextId = "");
        #endregion
        #region 动态 - Http Get
        /// <summary>
        /// Failures are reported only through ErrorMsg and never thrown, and no log entry is
        /// written. With no ErrorMsg handler attached, they are dropped.
        /// </summary>
        public void Get(string url, string userAgent = "", string contextId = "")
        {
            try
            {
                // This call sits inside the try, so an exception from a HttpRequestBefore or
                // HttpRequestCompleted handler is also reported through ErrorMsg.
                HttpRequestBefore?.Invoke(contextId);
                ServicePointManager.ServerCertificateValidationCallback =
                                    new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertificateValidate);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.KeepAlive = false;
                request.UserAgent = userAgent;
                request.Credentials = CredentialCache.DefaultCredentials;
                request.Timeout = 30000;
                request.Proxy = WebRequest.DefaultWebProxy;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    // The body is read completely before the event fires, so handlers receive the
                    // full text while the response is still open.
                    HttpRequestCompleted?.Invoke(reader.ReadToEnd(), contextId);
                }
            }
            catch (Exception ex)
            {
                if (ErrorMsg != null)
                {
                    if (ex.Message.IndexOf("401") != -1)
                    {
                        ErrorMsg("未授权的请求", contextId);
                    }
                    else
                    {
                        ErrorMsg("错误信息：" + ex.Message, contextId);
                    }
                }
            }
        }
        #endregion
        #region 动态 - Http Post
        /// <summary>
        /// Posts data with the same multipart layout as HttpPost, but delivers the result through
        /// events, with the same error handling as Get.
        /// </summary>
        public void Post(string url, Dictionary<string, string> data, string userAgent = "", string contextId = "")
        {
            try
            {
                HttpRequestBefore?.Invoke(contextId);

                string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
                byte[] beginBoundary = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
                byte[] endBoundary = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

                ServicePointManager.ServerCertificateValidationCallback =
                                             new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertificateValidate);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                request.Method = "POST";
                request.KeepAlive = false;
                request.UserAgent = userAgent;
                request.Credentials = CredentialCache.DefaultCredentials;
                request.Timeout = 60000;
                request.Proxy = WebRequest.DefaultWebProxy;
                request.ServicePoint.Expect100Continue = false;
                using (Stream requestStream = request.GetRequestStream())
                {
                    string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                    if (data != null)
                    {
                        foreach (string key in data.Keys)
                        {
                            requestStream.Write(beginBoundary, 0, beginBoundary.Length);
                            string formitem = string.Format(formdataTemplate, key, data[key]);
                            byte[] formitembytes = Encoding.UTF8.GetBytes(formitem);
                            requestStream.Write(formitembytes, 0, formitembytes.Length);


                        }
                    }
                    requestStream.Write(endBoundary, 0, endBoundary.Length);

                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader readStream = new StreamReader(response.GetResponseStream()))
                {
                    HttpRequestCompleted?.Invoke(readStream.ReadToEnd(), contextId);
                }
            }
            catch (Exception ex)
            {
                if (ErrorMsg != null)
                {
                    if (ex.Message.IndexOf("401") != -1)
                    {
                        ErrorMsg("未授权的请求", contextId);
                    }
                    else
                    {
                        ErrorMsg("错误信息：" + ex.Message, contextId);
                    }
                }
            }
        }
        #endregion

        #region Ssl
        /// <summary>
        /// Ssl
        /// </summary>
        private static bool RemoteCertificateValidate(
           object sender, X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors error)
        {
            // Accepts a server certificate only when the default checks found no policy error. An
            // untrusted or mismatched certificate therefore makes the request throw.
            return error == System.Net.Security.SslPolicyErrors.None;
        }
        #endregion
    }

}
