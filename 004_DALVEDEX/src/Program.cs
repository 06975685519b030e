/*
 * Handles a single link passed on the command line, as a URL-protocol handler would. After log4net
 * is configured from the file beside the executable, a named mutex derived from the link lets only
 * one process handle the same link at a time. The link's scheme prefix picks the form that runs;
 * unknown schemes and links with nothing after the scheme are logged and reported.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using CA.Common;
using Newtonsoft.Json;

namespace DALVEDEX
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(AppDomain.CurrentDomain.BaseDirectory + "\\log4net.config"));

            // With no arguments or more than one, nothing happens beyond logging setup.
            if (args != null && args.Length == 1)
            {
                bool createdNew;
                // The mutex name is the hash code of the full link, so two identical links map to
                // the same mutex.
                var mutex = new Mutex(true, args[0].GetHashCode().ToString(), out createdNew);
                if (createdNew)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    var split = args[0].Split("://".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    if (split.Length >= 2)
                    {
                        if (args[0].StartsWith("dalvedex://"))
                        {
                            Application.Run(new FrmLauncher(args[0]));
                        }
                        else if (args[0].StartsWith("sxcalo://"))
                        {
                            Application.Run(new FrmCALO(args[0]));
                        }
                        else if (args[0].StartsWith("sxcass://"))
                        {
                            Application.Run(new FrmCASS(args[0]));
                        }
                        else
                        {
                            string msg = "不支持此协议:<" + split[0] + ">";
                            LogService.Error(msg);
                            LogService.Error(args[0]);
                            MessageBox.Show(msg, "错误",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    else
                    {
                        string msg = @"不支持当前链接";
                        LogService.Error(msg);
                        LogService.Error(args[0]);
                        MessageBox.Show(msg, "错误",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    // Released only after the chosen form's message loop ends, so the same link
                    // can be opened again later.
                    mutex.ReleaseMutex();
                    return;
                }

                // Reached when another process already owns the mutex for this link.
                MessageBox.Show("当前链接已经打开", "提示",
                                 MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }
    }
}
