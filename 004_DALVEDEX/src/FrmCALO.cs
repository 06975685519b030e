using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using DORTELOR;
using System.Reflection;
using System.IO;
using CA.Common;

namespace DALVEDEX
{
    /// <summary>
    /// 整体登录
    /// </summary>
    public partial class FrmCALO : Form
    {
        public FrmCALO(String arg)
        {
            InitializeComponent();
            this.sArg = arg;
            String[] args1 = arg.Replace("sxcalo://", "").Replace("/", "").Split(new char[] { '?' }, StringSplitOptions.RemoveEmptyEntries);
            Arg = args1[0];
            if (args1.Length > 1)
            {
                String[] args2 = args1[1].Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
                if (args2.Length > 0) Version = args2[0];
                if (args2.Length > 1) CaType = args2[1];
            }

            // The manifest is also published through Com.VersionDict so that Load can read
            // 'discas'. It is null when the fetch fails, and then every lookup below falls back to
            // the URL's values.
            Com.VersionDict = VersionDict = Com.GetLastVersionDictFromRemote();
            String lastVersion = (VersionDict != null && VersionDict.ContainsKey("version")) ? VersionDict["version"] : Version;
            // Version becomes the newer of the manifest's 'version' and the URL's: a URL version
            // of 1.2 with a manifest version of 1.3 gives 1.3. It is the required version for any
            // plugin the manifest does not list by id.
            Version = Com.CompareVersion(lastVersion, Version) >= 0 ? lastVersion : Version;

            // The handler is registered now but returns null until btn_Click sets Ass.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        /// <summary>
        /// 指定的签章类型
        /// 当此值有效时会强制直接使用指定的签章软件
        /// 如无匹配的签章软件则提示用户安装并停止服务
        /// </summary>
        private String CaType;

        private String sArg;
        private String Arg;
        private String Version;

        /// <summary>
        /// 某种签章类型的当前版本
        /// </summary>
        private Dictionary<String, String> VersionDict;

        private List<String> ComponentFiles;

        /// <summary>
        /// Ass holds the plugin assembly loaded by btn_Click, and its embedded resources back the
        /// resolver below.
        /// </summary>
        private Assembly Ass;
        private DORTELOR.DORTELORInterface CA;

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (Ass == null) return null;
            // A dependency's simple name maps to the embedded resource '{plugin}.Libs.{name}.dll'.
            // For example, plugin 'szca' asking for 'Foo, Version=…' reads 'szca.Libs.Foo.dll'.
            // Returning null leaves normal resolution to fail as it would.
            using (Stream stream = Ass.GetManifestResourceStream(string.Format("{0}.Libs.{1}.dll", Ass.GetName().Name, args.Name.Split(',')[0])))
            {
                if (stream == null) return null;
                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, (int)stream.Length);
                return Assembly.Load(buffer);
            }
        }

        private void FrmCALO_Load(object sender, EventArgs e)
        {
            String disca = (Com.VersionDict != null && Com.VersionDict.ContainsKey("discas")) ? Com.VersionDict["discas"] : "";
            ComponentFiles = Com.GetComponentFiles(System.Windows.Forms.Application.StartupPath + "\\Plugins");
            DORTELORInterface oTemp;

            int compLen = ComponentFiles.Count;
            // Height starts at 80 px per candidate plus 50 and drops by 80 for each skipped file.
            // Three files with one skipped give 80*3+50-80 = 210.
            this.Height = 80 * compLen + 50;
            List<String> idList = new List<string>();
            int i = -1;
            for (int j = 0; j < compLen; j++)
            {
                oTemp = Com.GetCAObjInOneDLL(ComponentFiles[j]);
                // The id is lowercased but the 'discas' text is not, and the regex is
                // case-sensitive. Entries therefore must be lowercase, and they match as whole
                // words: 'szca,hnca' disables szca, while 'szcax' does not.
                if (oTemp == null || !oTemp.SupportLO || Regex.IsMatch(disca, @"\b" + Regex.Escape(oTemp.Id.ToLower()) + @"\b"))//不使用登录插件或被禁用的插件
                {
                    this.Height -= 80;
                    continue;
                }

                // i counts only the rows shown, so skipped files leave no gap in the layout.
                i++;
                PictureBox pb = new PictureBox();
                pb.Image = oTemp.Icon;
                pb.Width = 200;
                pb.Height = 65;
                pb.Left = 15;
                // Rows are 80 px apart (a 15 px gap plus the 65 px picture): row 0 is at 15 and
                // row 1 at 95. The button sits 7 px lower so its 50 px height lines up with the
                // picture.
                pb.Top = 15 * (i + 1) + i * 65;

                Button btn = new Button();
                btn.Width = 130;
                btn.Height = 50;
                btn.Left = 235;
                btn.Top = 15 * (i + 1) + i * 65 + 7;
                btn.Cursor = Cursors.Hand;

                //判断是否需要更新
                String lastVersion = Version;
                if (VersionDict != null && VersionDict.ContainsKey(oTemp.Id.ToLower()))
                {
                    lastVersion = VersionDict[oTemp.Id.ToLower()];
                }
                // A plugin at or above its required version gets a login button tagged with the
                // DLL path. Otherwise it gets an update button tagged '{Id}_{required}'; for
                // example, Id 'SZCA' at 1.0 against a manifest value of 1.1 gives 'SZCA_1.1'.
                if (Com.CompareVersion(oTemp.Version, lastVersion) >= 0)
                {
                    //无须更新
                    btn.Tag = ComponentFiles[j];
                    btn.Text = oTemp.Name;
                    btn.Click += new EventHandler(btn_Click);
                }
                else
                {
                    //需要更新,检查到有新版组件
                    btn.Tag = String.Format("{0}_{1}", oTemp.Id, lastVersion);
                    btn.Text = "更新版本";
                    btn.ForeColor = Color.Red;
                    btn.Click += new EventHandler(btn_update_Click);
                }

                this.Controls.Add(pb);
                this.Controls.Add(btn);
                // Lowercased ids are kept for the forced-type check after the loop.
                idList.Add(oTemp.Id.ToLower());

                if (Com.CompareVersion(oTemp.Version, lastVersion) >= 0
                    && !String.IsNullOrEmpty(CaType))
                {
                    // The matching button is clicked from another thread through Invoke, which
                    // runs the click on the UI thread once Load returns. The break stops loading
                    // any further plugins. Up-to-date buttons that do not match are disabled,
                    // while outdated ones stay enabled.
                    if (CaType.ToLower().Equals(oTemp.Id.ToLower()))
                    {
                        System.Threading.Thread t = new System.Threading.Thread(() =>
                        {
                            if (btn.InvokeRequired)
                            {
                                Do d = new Do(btn.PerformClick);
                                btn.Invoke(d);
                            }
                            else
                            {
                                btn.PerformClick();
                            }
                        });
                        t.Start();
                        break;
                    }
                    else
                    {
                        btn.Enabled = false;
                    }
                }
            }

            // This runs when no shown row has the forced id, including when that plugin was
            // skipped as unsupported or disabled. The prompt names the plugin through
            // GetCaNameByType, and the app then exits.
            if (!String.IsNullOrEmpty(CaType) && !idList.Exists(t => t == CaType.ToLower()))
            {
                String caName = Com.GetCaNameByType(CaType);
                MessageBox.Show("未安装指定的签章软件，请到http://update.example/?" + CaType + "下载 " + caName + "。",
                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Application.Exit();
            }
        }

        /// <summary>
        /// Do wraps Button.PerformClick so it can be passed to Control.Invoke.
        /// </summary>
        public delegate void Do();

        /// <summary>
        /// 跳转到下载页面
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_update_Click(object sender, EventArgs e)
        {
            foreach (Object o in this.Controls)
            {
                if (o is Button)
                {
                    (o as Button).Enabled = false;
                }
            }

            // FrmUp receives the '{Id}_{version}' tag and the original unparsed argument.
            FrmUp fu = new FrmUp((sender as Button).Tag.ToString(), sArg);
            fu.Show();
            base.Hide();
        }

        private void btn_Click(object sender, EventArgs e)
        {
            try
            {
                // Every button is disabled first so the rows cannot start a second login or
                // update.
                foreach (Object o in this.Controls)
                {
                    if (o is Button)
                    {
                        (o as Button).Enabled = false;
                    }
                }

                String dllPath = (sender as Button).Tag.ToString();
                LOArg arg = new LOArg();
                arg.GetArg(Arg);

                this.Hide();
                // Ass is set before any plugin call so that the AssemblyResolve handler can serve
                // the plugin's embedded libraries.
                Ass = Assembly.LoadFrom(dllPath);
                // Unlike GetCAObjInOneDLL, this creates the plugin by the fixed type name
                // '{AssemblyName}.CA'. If that type is missing or is not a DORTELORInterface, CA
                // is null and LO_Init throws into the catch.
                CA = Ass.CreateInstance(String.Format("{0}.CA", Ass.GetName().Name)) as DORTELOR.DORTELORInterface;
                CA.LO_Init();
                String signData = CA.LO_Sign(arg.Data);
                String certData = CA.LO_GetCertData();
                Dictionary<String, String> dict = CA.LO_GetSignInfo();

                System.Net.WebClient webClient = new System.Net.WebClient();
                System.Collections.Specialized.NameValueCollection nv = new System.Collections.Specialized.NameValueCollection();
                nv.Add("Id", arg.Id);
                nv.Add("SignData", signData);
                nv.Add("CertData", certData);
                nv.Add("p", arg.Params);
                nv.Add("caType", CA.Id.ToLower());
                nv.Add("Version", CA.Version);
                nv.Add("Other", Common.GetClientInfo());
                // Sign-info entries are added after the fixed fields. NameValueCollection.Add with
                // an existing key such as 'Id' adds a second value instead of replacing the first.
                // The same entries are also sent as one JSON string in 'caExtra'.
                foreach (KeyValuePair<String, String> kv in dict)
                {
                    nv.Add(kv.Key, kv.Value);
                }
                nv.Add("caExtra", Newtonsoft.Json.JsonConvert.SerializeObject(dict));
                Byte[] reb = webClient.UploadValues(arg.Url, "POST", nv);
                // The server reply is shown as UTF-8 text, and the process ends whatever it says.
                MessageBox.Show(Encoding.UTF8.GetString(reb), "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Application.Exit();
            }
            catch (Exception ee)
            {
                // Any failure, such as a null plugin instance or an HTTP error, shows its message
                // and ends the app.
                MessageBox.Show(ee.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
        }
    }
}
