/*
 * Shared helpers for the plugin picker forms. They find candidate plugin DLLs in a folder, load
 * one and create its first type that implements DORTELORInterface, fetch a JSON version manifest
 * from the update server, compare dotted version strings, and map a lowercase type key to a
 * display name. The form constructors call GetLastVersionDictFromRemote and store the result in
 * the static VersionDict. During Load the forms call GetComponentFiles, then GetCAObjInOneDLL for
 * each file, then CompareVersion against that plugin's manifest entry. VersionDict is process-wide
 * state, so the form constructed last decides what it holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DORTELOR;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CA.Common;

namespace DALVEDEX
{
    public class Com
    {
        /// <summary>
        /// 版本字典，key是ca类型，value是表示版本的一个字符串
        /// </summary>
        public static Dictionary<String, String> VersionDict = new Dictionary<string, string>();

        /// <summary>
        /// 获取Plugins目录中所有符合组件命名规则的文件名
        /// </summary>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public static List<String> GetComponentFiles(String folderName)
        {
            // Creating a missing folder lets the scan below return an empty list instead of
            // throwing.
            if (!Directory.Exists(folderName))
            {
                Directory.CreateDirectory(folderName);
            }
            DirectoryInfo root = new DirectoryInfo(folderName);
            FileInfo[] paths = root.GetFiles();
            List<string> rst = new List<string>();
            foreach (FileInfo file in paths)
            {
                // Both tests ignore case because of ToUpper. 'szca.dll' qualifies, 'Dortelor.dll'
                // is excluded by the exact-name test, and any name containing 'ca' anywhere passes
                // the name test.
                if (file.Extension.ToUpper().EndsWith("DLL") && file.Name.ToUpper().Contains("CA")
                    && file.Name.ToUpper() != "DORTELOR.DLL")
                {
                    rst.Add(file.FullName);
                }
            }
            return rst;
        }

        /// <summary>
        /// 一个dll中找到ICA类型接口，并赋值给ICAInterface
        /// </summary>
        /// <param name="assemblyFileName"></param>
        /// <returns></returns>
        public static DORTELORInterface GetCAObjInOneDLL(String assemblyFileName)
        {
            // LoadFrom throws for a missing or non-assembly file, and that exception is not caught
            // here, so it reaches the caller.
            Assembly assembly = Assembly.LoadFrom(assemblyFileName);
            Module[] ml = assembly.GetModules();
            Object o = null;
            foreach (Module m in ml)
            {
                try
                {
                    // Only the first matching type per module is instantiated. Because break
                    // leaves only the inner loop, a match in a later module overwrites o, so the
                    // last module with a match wins.
                    foreach (Type t in m.GetTypes())
                    {
                        if (typeof(DORTELORInterface).IsAssignableFrom(t))
                        {
                            o = assembly.CreateInstance(t.FullName);
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // If enumerating types throws, any earlier '.old' copy is deleted and this DLL
                    // is renamed to '<name>.old'. Its extension is then '.old', so
                    // GetComponentFiles no longer picks it up.
                    File.Delete(assemblyFileName + ".old");
                    File.Move(assemblyFileName, assemblyFileName + ".old");
                }
            }
            // Null means no module produced an instance, and the forms skip such a file.
            if (o != null)
                return o as DORTELORInterface;
            else
                return null;
        }

        /// <summary>
        /// 从远程仓库获取最新版本号
        /// </summary>
        /// <returns></returns>
        public static String GetLastVersionFromRemote()
        {
            try
            {
                // Every failure is reported as null: network errors, malformed JSON, a non-object
                // root, or a missing 'version' key (which throws on ToString).
                return ((JObject)JsonConvert.DeserializeObject(HttpHelper.HttpGet("http://update.example/LastVersion.json", "")))["version"].ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 从远程仓库获取最新版本号（多个，包括CA组件的和本软件的）
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> GetLastVersionDictFromRemote()
        {
            try
            {
                string rst = HttpHelper.HttpGet("http://update.example/LastVersion.json", "");
                Dictionary<string, string> dict = new Dictionary<string, string>();
                // Keys are lowercased so callers can look up plugin ids with ToLower(). Two keys
                // that differ only in case make Add throw, and the whole call then returns null.
                // Non-string values are stored as their JSON text.
                foreach (KeyValuePair<string, JToken> kv in (JObject)JsonConvert.DeserializeObject(rst))
                {
                    dict.Add(kv.Key.ToLower(), kv.Value.ToString());
                }
                return dict;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 比较两个版本号：按“.”分段，数字段按数值比较（1.10 比 1.9 新），其余按文字比较
        /// </summary>
        /// <returns>小于0：v1较旧；0：相同；大于0：v1较新</returns>
        public static int CompareVersion(String v1, String v2)
        {
            // With a null side, String.Compare orders null first: null against '1.0' is negative,
            // and null against null is 0.
            if (v1 == null || v2 == null) return String.Compare(v1, v2);
            String[] a = v1.Split('.'), b = v2.Split('.');
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                // A missing trailing segment counts as '0', so '1.2' compares equal to '1.2.0'.
                String x = i < a.Length ? a[i] : "0", y = i < b.Length ? b[i] : "0";
                long m, n;
                // When both segments parse as numbers they compare by value, so '10' beats '9'.
                // Otherwise they compare as culture-sensitive text, e.g. '2a' against '10' is
                // positive.
                int rst = long.TryParse(x, out m) && long.TryParse(y, out n) ? m.CompareTo(n) : String.Compare(x, y);
                if (rst != 0) return rst;
            }
            return 0;
        }

        /// <summary>
        /// Returns the display name, or an empty string for an unknown key. The lookup is
        /// case-sensitive, so only lowercase keys like those below match.
        /// </summary>
        public static String GetCaNameByType(String caType)
        {
            String rst = "";
            if (CaNameDict.ContainsKey(caType))
            {
                rst = CaNameDict[caType];
            }
            return rst;
        }

        private static Dictionary<String, String> CaNameDict = new Dictionary<string, string>()
        {
            {"szca", "深圳CA签章软件"}, {"fjca", "福建CA签章软件"}, {"hnca", "湖南CA签章软件"},
            {"hbca", "河北CA签章软件"}, {"ktca", "凯特CA签章软件"}, {"lnca", "辽宁CA签章软件"},
            {"rsca", "瑞术CA签章软件"}, {"sdca", "山东CA签章软件"}, {"xmca", "厦门CA签章软件"},
            {"gdca", "广东CA签章软件"}, {"xbca", "西北CA签章软件"}, {"nmca", "内蒙CA签章软件"}
        };

    }
}
