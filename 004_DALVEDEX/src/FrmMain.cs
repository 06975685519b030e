/*
 * Hosts one signing plugin: it loads the plugin DLL, embeds the plugin's panel, downloads the
 * document, lets the user seal it and uploads the sealed file with the seal details. Loading and
 * the download start in the Load handler; the download runs on its own thread and reports back
 * through prc, dn_completed and ErrorMsg, which marshal to the UI thread with Invoke. Submit stays
 * disabled until dn_completed has loaded the document into the plugin. The upload also runs on a
 * thread, through QNHelper or HttpHelper, and its completion or any reported error ends the
 * application.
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
    /// <summary>
    /// 文档签章：下载文档、由插件加载签章、提交签章文件
    /// </summary>
    public partial class FrmMain : Form
    {
        /// <summary>
        /// plugin is the DLL path chosen in the launcher; arg carries the URLs, file name and
        /// parameters used for the download and the upload.
        /// </summary>
        public FrmMain(String plugin, Arg arg)
        {
            InitializeComponent();
            this.Plugin = plugin;
            this.Arg = arg;

            // Registered before the plugin loads so that its dependencies can be found inside the
            // plugin's own resources.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (Ass == null) return null;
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
        /// <summary>
        /// Plugin instance used by every handler below, so it must be set by the Load handler
        /// first.
        /// </summary>
        private DORTELOR.DORTELORInterface CA;

        private Arg Arg;
        private String DownFilePath;
        private String SaveFilePath;

        /// <summary>
        /// Sent with both the download and the upload as "id_version".
        /// </summary>
        private String UserAgent
        {
            get { return String.Format("{0}_{1}", CA.Id, CA.Version); }
        }

        private void FrmMain_Load(object sender, EventArgs e)
        {
            try
            {
                Ass = Assembly.LoadFrom(Plugin);
                // The plugin must expose a type named "<assembly name>.CA" implementing
                // DORTELORInterface; otherwise CA is null and the next call throws into the catch
                // below.
                CA = Ass.CreateInstance(String.Format("{0}.CA", Ass.GetName().Name)) as DORTELOR.DORTELORInterface;
                CA.Init();
                CA.Panel.Dock = DockStyle.Fill;
                panelDoc.Controls.Add(CA.Panel);
                this.Text = String.Format("{0}  (版本:{1})", CA.Name, CA.Version);
                // Submit stays off until dn_completed has loaded the document.
                btn_up.Enabled = false;

                String path = Path.GetFullPath("c:\\dalvedex\\doc");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // One GUID prefix keeps the downloaded and sealed copies paired and distinct
                // across runs: for FileName "a.pdf" they are "<guid>_a.pdf" and
                // "<guid>_sealed_a.pdf".
                String name = Guid.NewGuid().ToString("N");
                DownFilePath = String.Format("{0}\\{1}_{2}", path, name, Arg.FileName);
                SaveFilePath = String.Format("{0}\\{1}_sealed_{2}", path, name, Arg.FileName);

                labelTip.Text = "正在下载文档";
                System.Threading.Thread t = new System.Threading.Thread(() =>
                    {
                        HttpHelper hh = new HttpHelper();
                        hh.DownLoadProgressChanged += new HttpHelper.DownLoadProgressChangedEventHandler(prc);
                        hh.DownLoadCompleted += new HttpHelper.DownLoadCompletedEventHandler(dn_completed);
                        hh.ErrorMsg += new HttpHelper.ErrorMsgEventHandler(ErrorMsg);
                        // Each transfer gets a fresh GUID as context id; the handlers in this form
                        // do not use it.
                        hh.DownFile(Arg.Url, DownFilePath, UserAgent, Guid.NewGuid().ToString());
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
                // Refuses to submit until the plugin reports at least one seal.
                int count = CA.GetSealCount();
                if (count == 0)
                {
                    MessageBox.Show("请先签章，再提交", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                btn_up.Enabled = false;
                labelTip.Text = "正在保存签章文件";
                // The sealed file is written before the seal details are read and before the
                // upload thread reads SaveFilePath.
                CA.Save(SaveFilePath);

                List<Dictionary<String, String>> signInfo = new List<Dictionary<String, String>>();
                // Seal indices run from 0 to count - 1; the collected list is sent as JSON under
                // "SignInfo".
                for (int i = 0; i < count; i++)
                {
                    signInfo.Add(CA.GetSignInfo(i));
                }
                Dictionary<String, String> nv = new Dictionary<string, string>();
                nv.Add("p", Arg.Params);
                nv.Add("caType", CA.Id.ToLower());
                nv.Add("Version", CA.Version);
                nv.Add("Other", Common.GetClientInfo());
                nv.Add("SealCount", count.ToString());
                nv.Add("SignList", CA.GetSignList());
                nv.Add("SignInfo", JsonConvert.SerializeObject(signInfo));

                System.Threading.Thread t = new System.Threading.Thread(() =>
                {
                    // A token URL selects the QNHelper upload with Arg.Up and the form fields;
                    // without one, the file and fields are posted to Arg.Up through HttpHelper.
                    if (!String.IsNullOrEmpty(Arg.QNTokenUrl))
                    {
                        QNHelper.UpLoadProgressChanged += new QNHelper.UpLoadProgressChangedEventHandler(qn_prc);
                        QNHelper.UpLoadCompleted += new QNHelper.UpLoadCompletedEventHandler(up_completed);
                        QNHelper.ErrorMsg += new QNHelper.ErrorMsgEventHandler(ErrorMsg);
                        QNHelper.Submit(Arg.QNTokenUrl, SaveFilePath, Arg.QNKey, Arg.Up, nv, UserAgent, Guid.NewGuid().ToString());
                    }
                    else
                    {
                        HttpHelper hh = new HttpHelper();
                        hh.UpLoadProgressChanged += new HttpHelper.UpLoadProgressChangedEventHandler(prc);
                        hh.UpLoadCompleted += new HttpHelper.UpLoadCompletedEventHandler(up_completed);
                        hh.ErrorMsg += new HttpHelper.ErrorMsgEventHandler(ErrorMsg);
                        hh.UpFile(Arg.Up, new String[] { SaveFilePath }, nv, UserAgent, Guid.NewGuid().ToString());
                    }
                });
                t.Start();
            }
            catch (Exception ee)
            {
                // Only exceptions raised before the thread starts reach this handler; the button
                // is re-enabled so the user can try again.
                btn_up.Enabled = true;
                MessageBox.Show("提交签章失败：" + ee.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                labelTip.Text = "提交签章失败";
            }
        }

        private void dn_completed(String downFilePath, String contextId = "")
        {
            // Download callbacks arrive on the worker thread, so the handler re-enters itself on
            // the UI thread before touching the plugin or any control.
            if (this.InvokeRequired)
            {
                this.Invoke(new HttpHelper.DownLoadCompletedEventHandler(dn_completed), downFilePath, contextId);
            }
            else
            {
                // A document the plugin cannot load ends the application.
                if (!CA.LoadDoc(downFilePath))
                {
                    base.Hide();
                    MessageBox.Show("加载文档失败：" + Arg.FileName, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();
                    return;
                }
                labelTip.Text = "请签章后提交";
                btn_up.Enabled = true;
            }
        }

        private void prc(long value, long max, String contextId = "")
        {
            // HttpHelper progress carries no tip text, so null keeps the current label.
            qn_prc(value, max, null, contextId);
        }

        private void qn_prc(long value, long max, String tips, String contextId = "")
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new QNHelper.UpLoadProgressChangedEventHandler(qn_prc), value, max, tips, contextId);
            }
            else
            {
                if (tips != null) labelTip.Text = tips;
                if (max > 0)
                {
                    // Maximum is set before Value, and Value is clamped to it, because a Value
                    // above Maximum throws; a max of 0 leaves the bar unchanged.
                    progressBar.Maximum = (int)max;
                    progressBar.Value = (int)Math.Min(value, max);
                }
            }
        }

        private void up_completed(String result, String contextId = "")
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new HttpHelper.UpLoadCompletedEventHandler(up_completed), result, contextId);
            }
            else
            {
                // Any completed upload, whatever its result text, ends the application after the
                // result is shown.
                labelTip.Text = "提交返回：" + result;
                MessageBox.Show(result, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Application.Exit();
            }
        }

        private void ErrorMsg(String content, String contextId = "")
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new HttpHelper.ErrorMsgEventHandler(ErrorMsg), content, contextId);
            }
            else
            {
                // Any reported download or upload error ends the application.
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
