/*
 * Static helpers for text encoding, hashing and machine inventory. The plain and URL-safe Base64
 * pairs each round-trip UTF-8 text; the URL-safe form swaps '+' and '/' for '-' and '_' and keeps
 * '=' padding. HMACSHA1 returns its digest in that same URL-safe alphabet. GetMD5HashFromFile
 * streams a file into an MD5 digest, and GetClientInfo queries several WMI classes into one
 * '#'-joined string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Management;

namespace CA.Common
{
    public class Common
    {

        #region 内容处理
        /// <summary>
        /// 转成Base-64string
        /// </summary>
        public static string ToBase64String(string input)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(input));
        }

        /// <summary>
        /// 解码Base-64string
        /// </summary>
        public static string FromBase64String(string input)
        {
            byte[] parts = Convert.FromBase64String(input);
            return Encoding.UTF8.GetString(parts);
        }

        /// <summary> 
        /// 转成UrlSafeBase64string
        /// </summary> 
        public static string ToUrlSafeBase64String(string input)
        {
            // Padding is kept, so the output can go straight back into FromUrlSafeBase64String.
            // For example, "???" encodes to "Pz8/", which becomes "Pz8_".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(input)).Replace('+', '-').Replace('/', '_');
        }

        /// <summary> 
        ///  解码UrlSafeSafeBase64string
        /// </summary> 
        public static string FromUrlSafeBase64String(string input)
        {
            // Only the character swap is undone. The input must still have its '=' padding and a
            // length that is a multiple of four, or Convert.FromBase64String throws
            // FormatException.
            input = input.Replace('-', '+').Replace('_', '/');
            byte[] parts = Convert.FromBase64String(input);
            return Encoding.UTF8.GetString(parts);
        }
        #endregion

        #region HMAC-SHA1
        /// <summary> 
        /// HMAC-SHA1加密 
        /// </summary> 
        /// <param name="input">原始字符串</param> 
        /// <param name="key">密钥</param> 
        public static string HMACSHA1(string input, string key)
        {
            byte[] bPut = System.Text.Encoding.UTF8.GetBytes(input);
            // Both key and input are UTF-8 encoded. The 20-byte digest becomes 28 characters in
            // the URL-safe alphabet.
            HMACSHA1 hmac = new HMACSHA1(System.Text.Encoding.UTF8.GetBytes(key));
            byte[] bRet = hmac.ComputeHash(bPut);
            return Convert.ToBase64String(bRet).Replace('+', '-').Replace('/', '_');
        }
        #endregion

        #region 获取文件的 Md5
        /// <summary> 
        ///  获取文件的 Md5
        /// </summary> 
        /// <param name="fileName">文件名称</param> 
        /// <returns> 文件的 MD5 值</returns> 
        public static string GetMD5HashFromFile(string fileName)
        {
            try
            {
                // FileShare.Read lets other readers keep the file open while it is hashed.
                using (FileStream file = new FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                {
                    MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                    byte[] retVal = md5.ComputeHash(file);

                    // BitConverter produces dash-separated byte pairs. Removing the dashes leaves
                    // 32 uppercase hex characters for the 16-byte digest.
                    return BitConverter.ToString(retVal).Replace("-", "");
                }
            }
            catch (Exception ex)
            {
                // Callers receive a plain Exception carrying the original message text, not the
                // original exception type.
                throw new Exception("错误信息：" + ex.Message);
            }
        }
        #endregion



        #region 获取客户端机器信息

        /// <summary>
        /// 获取客户端机器信息
        /// </summary>
        public static string GetClientInfo()
        {

            // Entries are collected in query order and joined with '#' at the end, so the output
            // always begins with the Version entry.
            List<string> l = new List<string>();
            l.Add(string.Format("Version:{0}", "201812"));
            try
            {
                // Each WMI class sits in its own try with an empty catch. A class or property that
                // fails, for example a null property whose ToString throws, drops only its own
                // remaining entries, and the later queries still run.
                try
                {
                    ManagementClass mc = new ManagementClass("Win32_Processor");
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        l.Add(string.Format("cpu:{0}", mo["ProcessorId"].ToString()));
                    }
                }
                catch { }
                try
                {
                    ManagementClass mc = new ManagementClass("Win32_BaseBoard");
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        l.Add(string.Format("主板:{0}", mo["SerialNumber"].ToString()));
                    }
                }
                catch { }

                try
                {
                    ManagementClass mc = new ManagementClass("Win32_DiskDrive");
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        l.Add(string.Format("硬盘:{0}", mo["Model"].ToString()));
                    }
                }
                catch { }
                try
                {
                    ManagementClass mc = new ManagementClass("Win32_PhysicalMedia");
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        l.Add(string.Format("硬盘Id:{0}", mo["SerialNumber"].ToString()));
                    }
                }
                catch { }

                try
                {
                    ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        // Only adapters with IP enabled add a MAC line. The inner try covers just
                        // the address lookup, whose entries are joined with '|'.
                        if ((bool)mo["IPEnabled"])
                        {
                            l.Add(string.Format("MAC:{0}", mo["MacAddress"].ToString()));
                            try
                            {
                                if (mo["IpAddress"] == null || !(mo["IpAddress"] is string[]))
                                {
                                    l.Add(string.Format("IP:{0}", "无"));
                                }
                                string[] ra = (string[])(mo["IpAddress"]);
                                l.Add(string.Format("IP:{0}", string.Join("|", ra)));
                            }
                            catch { }

                        }

                    }
                }
                catch { }

                try
                {
                    ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
                    foreach (ManagementObject mo in mc.GetInstances())
                    {
                        // The four values are added one at a time. If a later one throws, the
                        // lines already added for that instance stay in the list.
                        l.Add(string.Format("计算机名称:{0}", mo["name"].ToString()));
                        l.Add(string.Format("用户名:{0}", mo["UserName"].ToString()));
                        l.Add(string.Format("系统:{0}", mo["SystemType"].ToString()));
                        l.Add(string.Format("物理内存:{0}", mo["TotalPhysicalMemory"].ToString()));
                    }
                }
                catch { }


            }
            catch (Exception e)
            {
                // Anything escaping the inner blocks becomes an Error entry, so the method returns
                // a string instead of throwing.
                l.Add(string.Format("Error:{0}", e.ToString()));
            }
            return string.Join("#", l.ToArray());
        }

        #endregion
    }
}
