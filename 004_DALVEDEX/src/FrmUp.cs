/*
 * Downloads a named installer into a per-user local folder under a temporary ".sxdl" name on a
 * background thread, shows its progress, and when it finishes renames the file, starts it with the
 * stored argument and exits the application. Load builds the paths, removes any leftover partial
 * file and starts a thread that hooks HttpHelper's progress, completion and error callbacks to
 * this form. Each callback stops once the form is disposed; otherwise it re-invokes itself on the
 * UI thread before touching controls. An error is shown in a message box and then ends the
 * application, as does closing the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CA.Common;

namespace DALVEDEX
{
    public partial class FrmUp : Form
    {
        private string InstallerName;
       private  string SArg;
        /// <summary>
        /// installerName is used in the label, the local file name, the download URL and the
        /// download key; sArg is passed unchanged as the launched installer's arguments.
        /// </summary>
        public FrmUp(string installerName,string sArg)
        {
            InitializeComponent();
            InstallerName = installerName;
            SArg = sArg;
        }

        private void FrmUp_Load(object sender, EventArgs e)
        {
            label_tips.Text = $"正在下载更新：{InstallerName}";
            // 安装程序下载到当前用户自己的目录，其他用户无法替换它
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dalvedex", "up");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            var downFilePath = $"{path}\\{InstallerName}.exe.sxdl";
            var downFileUrl = $"http://download.example/{InstallerName}.exe";
            // A partial file from an earlier attempt is removed so the new download starts from an
            // empty path.
            if (File.Exists(downFilePath))
            {
                File.Delete(downFilePath);
            }

            var t = new Thread(() =>
            {
                var httpHelper = new HttpHelper();
                httpHelper.DownLoadCompleted += dn_completed;
                httpHelper.DownLoadProgressChanged += dn_prc;
                httpHelper.ErrorMsg += ErrorMsg;
                httpHelper.DownFile(downFileUrl, downFilePath, $"DALVEDEX_UP_{InstallerName}", Guid.NewGuid().ToString());
            });
            // 后台线程：窗口关闭、程序退出时不等下载结束
            t.IsBackground = true;
            t.Start();
        }
        void dn_prc(long value, long max, string contextId = "")
        {
            // 窗口已关闭（更新已取消）时不再处理下载的进度、结果与错误
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // Re-enters dn_prc on the UI thread, where InvokeRequired is false and the else
                // branch runs.
                Invoke(new HttpHelper.DownLoadProgressChangedEventHandler(dn_prc), new object[] { value,max,contextId });
            }
            else
            {
                // Maximum is set before Value so the new value is not checked against the
                // previous, possibly smaller, maximum.
                progressBar.Maximum = (int)max;
                progressBar.Value = (int)value;
            }
        }

        void dn_completed(string downFilePath, string contextId = "")
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                Invoke(new HttpHelper.DownLoadCompletedEventHandler(dn_completed), new object[] { downFilePath,contextId });
            }
            else
            {
                label_tips.Text = $"下载完成：{InstallerName}";
                // Removes every ".sxdl" in the path, e.g. setup.exe.sxdl becomes setup.exe.
                var replace = downFilePath.Replace(".sxdl", "");
                // File.Move fails if the destination exists, so an older installer of the same
                // name is deleted first.
                if (File.Exists(replace))
                {
                    File.Delete(replace);
                }

                File.Move(downFilePath, replace);

                // The installer is started before Application.Exit so it keeps running after this
                // process ends.
                Process.Start(replace, SArg);
                Application.Exit();
            }
        }

        void ErrorMsg(string content, string contextId = "")
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                Invoke(new HttpHelper.ErrorMsgEventHandler(ErrorMsg), new object[] { content, contextId });
            }
            else
            {
                MessageBox.Show(content, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
        }
        private void FrmUp_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        private void FrmUp_FormClosed(object sender, FormClosedEventArgs e)
        {
            // 用户关闭更新窗口即取消更新，隐藏的选择窗体随之退出
            if (e.CloseReason == CloseReason.UserClosing) Application.Exit();
        }
    }
}
