/*
 * Signing window for one chosen plugin. Load loads the DLL, creates '{AssemblyName}.CA',
 * initialises it and starts a background GET of the text to sign from Arg.Url. HttpHelper raises
 * its events on worker threads, so each handler re-invokes itself on the UI thread before touching
 * controls. The fetched text is shown read-only and enables submit, which signs it, gathers
 * certificate and sign-info fields and posts them to Arg.Up on another thread. A completed post,
 * an error, empty text or cancel each end the process.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using System.Reflection;
using System.IO;
using Newtonsoft.Json;
using CA.Common;

namespace DALVEDEX
{
    public partial class FrmCASSMain : Form
    {
        public FrmCASSMain(String plugin, SSArg arg)
        {
            InitializeComponent();
            this.Plugin = plugin;
            this.Arg = arg;

            // The resolver serves assemblies only after Load sets Ass; until then it returns null.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (Ass == null) return null;
            // Embedded dependencies are read from '{plugin}.Libs.{simple name}.dll', e.g.
            // 'szca.Libs.Foo.dll' for a request for 'Foo, Version=…'.
            using (Stream stream = Ass.GetManifestResourceStream(string.Format("{0}.Libs.{1}.dll", Ass.GetName().Name, args.Name.Split(',')[0])))
            {
                if (stream == null) return null;
                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, (int)stream.Length);
                return Assembly.Load(buffer);
            }
        }

        private String Plugin;
        private Assembly Ass;
        private DORTELOR.DORTELORInterface CA;

        private SSArg Arg;
        /// <summary>
        /// UnSignText is set only by hrg_completed, and btn_up_Click requires it to be non-empty.
        /// </summary>
        private String UnSignText;

        private void FrmCASSMain_Load(object sender, EventArgs e)
        {
            try
            {
                Ass = Assembly.LoadFrom(Plugin);
                // If the fixed type name is absent, CA is null and LO_Init throws into the catch,
                // which exits.
                CA = Ass.CreateInstance(String.Format("{0}.CA", Ass.GetName().Name)) as DORTELOR.DORTELORInterface;
                CA.LO_Init();
                this.Text = String.Format("{0}  (版本:{1})", CA.Name, CA.Version);
                // Submit stays disabled until hrg_completed receives non-empty text.
                btn_up.Enabled = false;
                System.Threading.Thread t = new System.Threading.Thread(() =>
                    {
                        HttpHelper hh = new HttpHelper();
                        hh.HttpRequestBefore += new HttpHelper.HttpRequestBeforeEventHandler(hrg_before);
                        hh.HttpRequestCompleted += new HttpHelper.HttpRequestCompletedEventHandler(hrg_completed);
                        hh.ErrorMsg += new HttpHelper.ErrorMsgEventHandler(ErrorMsg);
                        // The second argument is the plugin's '{Id}_{Version}' and the third is a
                        // fresh GUID for each request.
                        hh.Get(Arg.Url, String.Format("{0}_{1}", CA.Id, CA.Version), Guid.NewGuid().ToString());
                    });
                t.Start();
            }
            catch (Exception ee)
            {
                MessageBox.Show(ee.Message, "错误提示", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
        }

        private void btn_up_Click(object sender, EventArgs e)
        {
            try
            {
                // The else branch is the only path here for empty text, since hrg_completed exits
                // on empty text before it would enable the button.
                if (!String.IsNullOrEmpty(UnSignText))
                {
                    btn_up.Enabled = false;
                    labelTip.Text = "正在签名";
                    String signData = CA.LO_Sign(UnSignText);
                    String certData = CA.LO_GetCertData();
                    Dictionary<String, String> dict = CA.LO_GetSignInfo();

                    // This is a Dictionary, unlike the login form's collection, so a sign-info key
                    // equal to a fixed one such as 'Id' makes Add throw. The catch then re-enables
                    // submit and reports the failure.
                    Dictionary<String, String> nv = new Dictionary<string, string>();
                    nv.Add("Id", Arg.Id);
                    nv.Add("SignData", signData);
                    nv.Add("CertData", certData);
                    nv.Add("p", Arg.Params);
                    nv.Add("caType", CA.Id.ToLower());
                    nv.Add("Version", CA.Version);
                    nv.Add("Other", Common.GetClientInfo());
                    foreach (KeyValuePair<String, String> kv in dict)
                    {
                        nv.Add(kv.Key, kv.Value);
                    }
                    nv.Add("caExtra", JsonConvert.SerializeObject(dict));

                    System.Threading.Thread t = new System.Threading.Thread(() =>
                    {
                        HttpHelper hh = new HttpHelper();
                        hh.HttpRequestBefore += new HttpHelper.HttpRequestBeforeEventHandler(hrp_before);
                        hh.HttpRequestCompleted += new HttpHelper.HttpRequestCompletedEventHandler(hrp_completed);
                        hh.ErrorMsg += new HttpHelper.ErrorMsgEventHandler(ErrorMsg);
                        // The post runs off the UI thread, and its outcome arrives through
                        // hrp_before, hrp_completed or ErrorMsg.
                        hh.Post(Arg.Up, nv, String.Format("{0}_{1}", CA.Id, CA.Version), Guid.NewGuid().ToString());
                    });
                    t.Start();
                }
                else
                {
                    labelTip.Text = "签名内容为空";
                    MessageBox.Show("签名内容为空", "错误提示", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();
                }
            }
            catch (Exception ee)
            {
                btn_up.Enabled = true;
                MessageBox.Show("提交签名失败：" + ee.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                labelTip.Text = "提交签名失败";
            }
        }

        /// <summary>
        /// Invoke blocks the worker thread until the label has been updated on the UI thread.
        /// </summary>
        private void hrg_before(String contextId = "")
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new HttpHelper.HttpRequestBeforeEventHandler(hrg_before), contextId);
            }
            else
            {
                labelTip.Text = "正在获取签名内容";
            }
        }

        private void hrg_completed(String result, String contextId = "")
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new HttpHelper.HttpRequestCompletedEventHandler(hrg_completed), result, contextId);
            }
            else
            {
                // Null or empty text is treated as fatal: the user sees a message and the app
                // exits.
                UnSignText = result;
                if (!String.IsNullOrEmpty(UnSignText))
                {
                    labelTip.Text = "";
                    btn_up.Enabled = true;
                    txt_signText.Text = UnSignText;
                }
                else
                {
                    labelTip.Text = "签名内容为空";
                    MessageBox.Show("签名内容为空", "错误提示", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();
                }
            }

        }

        private void hrp_before(String contextId = "")
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new HttpHelper.HttpRequestBeforeEventHandler(hrp_before), contextId);
            }
            else
            {
                labelTip.Text = "正在提交签名";
            }
        }

        /// <summary>
        /// The server's reply, whatever it is, is shown and the process ends.
        /// </summary>
        private void hrp_completed(String result, String contextId = "")
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new HttpHelper.HttpRequestCompletedEventHandler(hrp_completed), result, contextId);
            }
            else
            {
                labelTip.Text = "提交返回：" + result;
                MessageBox.Show(result, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Application.Exit();
            }
        }

        /// <summary>
        /// Both the GET and the POST route failures here; the window hides, shows the message and
        /// exits.
        /// </summary>
        private void ErrorMsg(String content, String contextId = "")
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new HttpHelper.ErrorMsgEventHandler(ErrorMsg), content, contextId);
            }
            else
            {
                base.Hide();
                MessageBox.Show(content, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
        }

        private void btn_cancel_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }
    }
}
