/*
 * Uploads a local file to Qiniu cloud storage, then posts the upload's response to an application
 * endpoint, reporting progress and errors through static events. QETag computes Qiniu's content
 * hash for a file. QNHelper's static constructor sets a default zone and installs the
 * Newtonsoft-based JSON hooks. Submit and SXDES_Submit each fetch an upload token and call UpFile
 * for a resumable upload. They then check the response for a non-empty url and an accept flag, add
 * it to the caller's form fields and post them. UpFile returns its status through thread-static
 * fields, which the submit methods read right after the call.
 */
using System;
using System.Collections.Generic;
using Qiniu.IO.Model;
using Qiniu.Util;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace CA.Common
{
    /// <summary>
    /// Produces a 28-character etag: one prefix byte plus a 20-byte SHA-1, giving 21 bytes that
    /// encode to Base64 without padding.
    /// </summary>
    public class QETag
    {
        /// <summary>
        /// 4 MiB (4,194,304 bytes); a file of exactly this size still takes the single-block
        /// branch.
        /// </summary>
        private static int CHUNK_SIZE = 1024 * 4 * 1024;

        private static byte[] sha1(byte[] data)
        {
            return SHA1.Create().ComputeHash(data);
        }

        private static string urlSafeBase64Encode(byte[] data)
        {
            string encodedString = Convert.ToBase64String(data);
            // URL-safe Base64 swaps + and / for - and _; padding is left untouched but never
            // occurs for the 21-byte input used here.
            return encodedString.Replace('+', '-').Replace('/', '_');
        }

        public static string calcETag(string path)
        {
            string hash = "";
            using (FileStream fs = File.OpenRead(path))
            {
                long fLen = fs.Length;
                // fLen fits in an int in this branch because it is at most CHUNK_SIZE; an empty
                // file hashes zero bytes.
                if (fLen <= CHUNK_SIZE)
                {
                    byte[] fileBytes = new byte[fLen];
                    fs.Read(fileBytes, 0, (int)fLen);
                    byte[] sha1Bytes = sha1(fileBytes);
                    int len = sha1Bytes.Length + 1;
                    byte[] finalBytes = new byte[len];
                    System.Array.Copy(sha1Bytes, 0, finalBytes, 1, len - 1);
                    // Prefix 0x16 marks the single-block form, where the digest covers the file
                    // bytes directly.
                    finalBytes[0] = 0x16;
                    hash = urlSafeBase64Encode(finalBytes);
                }
                else
                {
                    // Rounds up. For example, a 10 MiB file is 2 full blocks plus a 2 MiB
                    // remainder, so 3 blocks.
                    int blockCount = (int)(fLen / CHUNK_SIZE);
                    if ((fLen % CHUNK_SIZE) != 0)
                        blockCount++;

                    byte[] allSha1s = new byte[0];
                    for (int i = 0; i < blockCount; i++)
                    {
                        byte[] buf = new byte[CHUNK_SIZE];
                        // The last block usually returns fewer bytes, and copying only rLen bytes
                        // keeps buf's unused zeros out of that block's hash.
                        int rLen = fs.Read(buf, 0, CHUNK_SIZE);
                        byte[] fileBytes = new byte[rLen];
                        System.Array.Copy(buf, 0, fileBytes, 0, rLen);
                        byte[] sha1Bytes = sha1(fileBytes);

                        // Appends this block's 20-byte digest, so after n blocks allSha1s holds
                        // 20*n bytes in file order.
                        byte[] tempBytes = new byte[sha1Bytes.Length + allSha1s.Length];
                        System.Array.Copy(allSha1s, 0, tempBytes, 0, allSha1s.Length);
                        System.Array.Copy(sha1Bytes, 0, tempBytes, allSha1s.Length, sha1Bytes.Length);
                        allSha1s = tempBytes;
                    }

                    byte[] sha1AllSha1Bytes = sha1(allSha1s);
                    int len = sha1AllSha1Bytes.Length + 1;
                    byte[] finalBytes = new byte[len];
                    Array.Copy(sha1AllSha1Bytes, 0, finalBytes, 1, sha1AllSha1Bytes.Length);
                    // Prefix 0x96 marks the multi-block form: a SHA-1 over the concatenated block
                    // digests rather than over the file.
                    finalBytes[0] = 0x96;
                    hash = urlSafeBase64Encode(finalBytes);
                }
            }
            return hash;
        } 
    }

    public class QNHelper
    {
        public delegate void ErrorMsgEventHandler(string content, string contextId = "");

        /// <summary>
        /// During upload, value and max are a percentage pair such as 25 of 100. At step boundaries
        /// the submit methods send 1/1, or 1/0 just before the upload starts, with tips holding the
        /// step text.
        /// </summary>
        public delegate void UpLoadProgressChangedEventHandler(long value, long max, string tips, string contextId = "");

        public delegate void UpLoadCompletedEventHandler(string result, string contextId = "");

        /// <summary>
        /// These events are static and shared by every caller; handlers receive the contextId given
        /// to the submit call so they can tell concurrent uploads apart.
        /// </summary>
        public static event ErrorMsgEventHandler ErrorMsg;
        public static event UpLoadProgressChangedEventHandler UpLoadProgressChanged;
        public static event UpLoadCompletedEventHandler UpLoadCompleted;

        /// <summary>
        /// These fields carry one upload's outcome from UpFile back to the caller on the same
        /// thread, so two submits running at once on separate threads keep their own result.
        /// </summary>
        [ThreadStatic]
        private static string _respJson;
        [ThreadStatic]
        private static bool _isOk;
        /// <summary>
        /// _code keeps the raw HTTP status for the failure message even after the response check
        /// clears _isOk.
        /// </summary>
        [ThreadStatic]
        private static int _code;

        /// <summary>
        /// Runs once before first use. Submit later replaces this zone with the one looked up from
        /// each token, but SXDES_Submit uploads to whichever zone was set last.
        /// </summary>
        static QNHelper()
        {
            Qiniu.Common.Config.SetZone(Qiniu.Common.ZoneID.CN_East, false);
            // Routes the SDK's own JSON reading and writing through the Newtonsoft adapters
            // defined in AnotherJsonSerializer.cs.
            Qiniu.JSON.JsonHelper.JsonSerializer = new AnotherJsonSerializer();
            Qiniu.JSON.JsonHelper.JsonDeserializer = new AnotherJsonDeserializer();
        }

        private static string UpFile(string filePath, string key, string token, string contextId = "")
        {
            // Cleared first, so that if the uploader throws, this thread's fields do not still
            // show an earlier upload's success.
            _isOk = false;
            _respJson = null;

            // The resume record is named after contextId, so the same id resumes an interrupted
            // transfer; an empty id gets a record of its own and never resumes another upload.
            string recordPath = Path.GetFullPath(@"c:\dalvedex\Qiniu\");
            string resumeFileName = recordPath + (string.IsNullOrEmpty(contextId) ? Guid.NewGuid().ToString() : contextId) + ".qnp";
            if (!Directory.Exists(recordPath)) Directory.CreateDirectory(recordPath);

            // Chunks of 4096 KB, the same size as QETag's blocks.
            Qiniu.IO.ResumableUploader up = new Qiniu.IO.ResumableUploader(false, ChunkUnit.U4096K);
            // The lambda captures contextId so every progress event is tagged with the upload it
            // belongs to.
            Qiniu.IO.Model.UploadProgressHandler ph = new Qiniu.IO.Model.UploadProgressHandler((uploadedBytes, totalBytes) => DALVEDEXOnUploadProgressChanged(uploadedBytes, totalBytes, contextId));

            Qiniu.Http.HttpResult hr = up.UploadFile(filePath, key, token, resumeFileName, 3, ph);
            // Only HTTP 200 counts as success. hr.Text, the body, is what callers parse and
            // forward, while hr.ToString() is kept only for the trace log.
            _isOk = hr.Code == 200;
            _code = hr.Code;
            _respJson = hr.ToString();
            return hr.Text;
        }

        private static void DALVEDEXOnUploadProgressChanged(long uploadedBytes, long totalBytes, string contextId)
        {
            if (UpLoadProgressChanged != null)
            {
                // The percentage is computed in long before narrowing; for example, 3,000,000 of
                // 12,000,000 bytes gives 25, reported as 25 of 100.
                UpLoadProgressChanged(Convert.ToInt32(uploadedBytes * 100 / totalBytes), 100, "正在上传签章文件", contextId);
            }
        }

        /// <summary>
        /// Runs the whole flow inside a ContextRuntime whose key/value entries trace each step. Any
        /// exception is logged with that trace and turned into an ErrorMsg event rather than
        /// rethrown, so callers learn of failure only through the events.
        /// </summary>
        public static void Submit(string QNTokenUrlEx, string SaveFilePath, string QNKeyEx, string Up, Dictionary<string, string> Dict, string userAgent, string contextId = "")
        {
            using (ContextRuntime rt = new ContextRuntime())
            {
                try
                {
                    if (!string.IsNullOrEmpty(contextId))
                    {
                        // A supplied contextId becomes the trace id shown to the user as LogId;
                        // otherwise rt keeps its own id.
                        rt.Id = contextId;
                    }

                    rt.SetValue("开始", "Submit" + rt.Id);

                    if (UpLoadProgressChanged != null)
                    {
                        UpLoadProgressChanged(1, 1, "正在请求令牌", contextId);
                    }

                    rt.SetValue("第一步", "正在请求令牌");

                    // The token endpoint may return the token as a JSON string literal, so quotes
                    // are stripped before it is used.
                    string upToken = HttpHelper.HttpGet(QNTokenUrlEx, userAgent).Replace("\"", "");

                    // A Qiniu upload token has three colon-separated parts. The third is the
                    // URL-safe Base64 put policy, whose scope, together with the first part, is
                    // used to look up the bucket's zone.
                    var tokenParts = upToken.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    if (tokenParts.Length != 3)
                    {
                        throw new Exception("请求令牌错误，格式错误");
                    }

                    try
                    {
                        var policyJson = Common.FromUrlSafeBase64String(tokenParts[2]);
                        JObject policy = (JObject)JsonConvert.DeserializeObject(policyJson);

                        string scope = (policy["scope"] ?? "").ToString();

                        if (string.IsNullOrEmpty(scope))
                        {
                            throw new Exception("请求令牌错误，区域错误");
                        }

                        // The zone setting is global to the SDK, so it applies to every upload in
                        // the process from this point on.
                        Qiniu.Common.Config.SetZone(Qiniu.Common.ZoneHelper.QueryZone(tokenParts[0], scope), false);
                    }
                    catch (Exception ez)
                    {
                        rt.SetValue("第一步1", ez.ToString());

                        throw ez;
                    }

                    if (UpLoadProgressChanged != null)
                    {
                        UpLoadProgressChanged(1, 0, "正在上传签章文件", contextId);
                    }

                    rt.SetValue("第二步", "正在上传签章文件");

                    // The body comes back as the result, but status and success are read from the
                    // thread-static fields this call sets, so those reads must follow it on the
                    // same thread.
                    string resp = UpFile(SaveFilePath, QNKeyEx, upToken, contextId);

                    rt.SetValue("上传结果", _respJson == null ? "null" : _respJson);

                    if (UpLoadProgressChanged != null)
                    {
                        UpLoadProgressChanged(1, 1, "正在检测上传完整性", contextId);
                    }

                    rt.SetValue("第三步", "正在检测上传完整性");

                    bool isRespOk = true;

                    try
                    {
                        if (_isOk)
                        {
                            // A body that is not a JSON object throws here and is reported by the
                            // catch below as a submit failure.
                            var aobj = (JObject)JsonConvert.DeserializeObject(resp);
                            // A missing accept member counts as true; a value that is not a
                            // boolean string throws into the catch below.
                            isRespOk = Convert.ToBoolean(aobj["accept"] ?? "true");

                            // A 200 response without a non-empty url is treated as a failed
                            // upload.
                            if (aobj["url"] == null || string.IsNullOrEmpty(aobj["url"].ToString()))
                            {
                                _isOk = false; 
                            }
                        }
                    }
                    catch (Exception e3)
                    {
                        rt.SetValue("第三步1", e3.ToString());
                        rt.SetValue("第三步2", _respJson == null ? "" : _respJson);
                        LogService.Error(rt.ToString());

                        throw new Exception("签章文件提交失败：" + e3.Message); 
                    }

                    // When the status or url check failed, the message carries the HTTP code and
                    // body; otherwise the response's accept flag was false.
                    if (!isRespOk || !_isOk)
                    {
                        rt.SetValue("第三步3", _respJson == null ? "" : _respJson);
                        LogService.Error(rt.ToString());

                        if (!_isOk)
                        {
                            throw new Exception("签章文件提交失败:[" + _code + "]" + resp);
                        }
                        else
                        {
                            throw new Exception("签章文件提交不完整，检测未通过");
                        }
                    }

                    if (UpLoadProgressChanged != null)
                    {
                        UpLoadProgressChanged(1, 1, "正在提交数据", contextId);
                    }

                    rt.SetValue("第四步", "正在提交数据");

                    // This modifies the caller's dictionary in place; Dictionary.Add throws if
                    // QNResult is already present, which ends in the catch below.
                    Dict.Add("QNResult", resp);

                    // The endpoint's reply is passed unchanged to UpLoadCompleted.
                    var xmlResult = HttpHelper.HttpPost(Up, Dict, userAgent);

                    if (UpLoadCompleted != null)
                    {
                        UpLoadCompleted(xmlResult, contextId);
                    }
                }
                catch (Exception e)
                {
                    rt.SetValue("异常", e.ToString());
                    LogService.Error(rt.ToString());

                    if (ErrorMsg != null)
                    {
                        // Errors are sorted by message text. Any message containing 401 or 403,
                        // including a code echoed from a response body, is shown as an
                        // authorization failure, and "Make Block Error" gets network
                        // troubleshooting hints.
                        if (e.Message.IndexOf("401") != -1 || e.Message.IndexOf("403") != -1)
                        {
                            ErrorMsg(string.Format("错误信息：{0}\n\r详细信息：{1}\n\r\n\r{2}", "未获得授权", e.Message, "请联系客服解决"), contextId);
                        }
                        else if (e.Message.IndexOf("Make Block Error") != -1)
                        {
                            ErrorMsg(string.Format("错误信息：{0}\n\r\n\r尝试解决：\n\r{1}", "提交数据时发生意外错误（" + e.Message + "），请稍后重新提交",
                                 "   1、请检查当前网络环境，确保已经关闭其它可能大量占用网络资源的软件，如迅雷、视频等\n\r   2、如果您与其他人共享网络，确保自己的网络通畅\n\r   3、签章提交数据时建议上行速度128k/s或更佳\n\r   4、若您重复看到当前提示，请更换网络重新尝试\n\r   5、若您无法解决，请联系客服"), contextId);
                        }
                        else
                        {
                            // Other errors show rt.Id so the user can quote the id of the logged
                            // trace.
                            ErrorMsg(string.Format("错误信息：{0}\n\r\n\r{1}\n\rLogId：{2}", e.Message, "请联系客服解决", rt.Id), contextId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as Submit, but it skips token parsing and zone lookup and posts the upload
        /// response under both QNResult and Content.
        /// </summary>
        public static void SXDES_Submit(string QNTokenUrlEx, string SaveFilePath, string QNKeyEx, string Up, Dictionary<string, string> Dict, string userAgent, string contextId = "")
        {
            using (ContextRuntime rt = new ContextRuntime())
            {
                try
                {
                    if (!string.IsNullOrEmpty(contextId))
                    {
                        rt.Id = contextId;
                    }

                    rt.SetValue("开始", "Submit" + rt.Id);

                    if (UpLoadProgressChanged != null)
                    {
                        UpLoadProgressChanged(1, 1, "正在请求令牌", contextId);
                    }

                    rt.SetValue("第一步", "正在请求令牌");

                    string upToken = HttpHelper.HttpGet(QNTokenUrlEx, userAgent);

                    if (UpLoadProgressChanged != null)
                    {
                        UpLoadProgressChanged(1, 0, "正在上传签章文件", contextId);
                    }

                    rt.SetValue("第二步", "正在上传文件");

                    // Quotes are stripped only here; the token is not checked for its three parts
                    // before uploading.
                    string resp = UpFile(SaveFilePath, QNKeyEx, upToken.Replace("\"", ""), contextId);

                    rt.SetValue("上传结果", _respJson == null ? "null" : _respJson);

                    if (UpLoadProgressChanged != null)
                    {
                        UpLoadProgressChanged(1, 1, "正在检测上传完整性", contextId);
                    }

                    rt.SetValue("第三步", "正在检测上传完整性");

                    bool isRespOk = true;

                    try
                    {
                        if (_isOk)
                        {
                            var aobj = (JObject)JsonConvert.DeserializeObject(resp);
                            isRespOk = Convert.ToBoolean(aobj["accept"] ?? "true");

                            if (aobj["url"] == null || string.IsNullOrEmpty(aobj["url"].ToString()))
                            {
                                _isOk = false;
                            }
                        }
                    }
                    catch (Exception e3)
                    {
                        rt.SetValue("第三步1", e3.ToString());
                        rt.SetValue("第三步2", _respJson == null ? "" : _respJson);
                        LogService.Error(rt.ToString());

                        throw new Exception("文件提交失败：" + e3.Message);
                    }

                    if (!isRespOk || !_isOk)
                    {
                        rt.SetValue("第三步3", _respJson == null ? "" : _respJson);
                        LogService.Error(rt.ToString());

                        if (!_isOk)
                        {
                            throw new Exception("文件提交失败:[" + _code + "]" + resp);
                        }
                        else
                        {
                            throw new Exception("文件提交不完整，检测未通过");
                        }
                    }

                    if (UpLoadProgressChanged != null)
                    {
                        UpLoadProgressChanged(1, 1, "正在提交数据", contextId);
                    }

                    rt.SetValue("第四步", "正在提交数据");

                    Dict.Add("QNResult", resp);
                    // Content carries the same response body as QNResult; a duplicate key in Dict
                    // throws into the catch below.
                    Dict.Add("Content", resp);

                    var xmlResult = HttpHelper.HttpPost(Up, Dict, userAgent);

                    if (UpLoadCompleted != null)
                    {
                        UpLoadCompleted(xmlResult, contextId);
                    }
                }
                catch (Exception e)
                {
                    rt.SetValue("异常", e.ToString());

                    LogService.Error(rt.ToString());

                    if (ErrorMsg != null)
                    {
                        if (e.Message.IndexOf("401") != -1 || e.Message.IndexOf("403") != -1)
                        {
                            ErrorMsg(string.Format("错误信息：{0}\n\r详细信息：{1}\n\r\n\r{2}", "未获得授权", e.Message, "请联系客服解决"), contextId);
                        }
                        else if (e.Message.IndexOf("Make Block Error") != -1)
                        {
                            ErrorMsg(string.Format("错误信息：{0}\n\r\n\r尝试解决：\n\r{1}", "提交数据时发生意外错误（" + e.Message + "），请稍后重新提交",
                                 "   1、请检查当前网络环境，确保已经关闭其它可能大量占用网络资源的软件，如迅雷、视频等\n\r   2、如果您与其他人共享网络，确保自己的网络通畅\n\r   3、签章提交数据时建议上行速度128k/s或更佳\n\r   4、若您重复看到当前提示，请更换网络重新尝试\n\r   5、若您无法解决，请联系客服"), contextId);
                        }
                        else
                        {
                            ErrorMsg(string.Format("错误信息：{0}\n\r\n\r{1}\n\rLogId：{2}", e.Message, "请联系客服解决", rt.Id), contextId);
                        }
                    }
                }
            }
        }
    }
}
