/*
 * Adds a trailing '/' to the current domain's application base through a non-public AppDomain
 * property and copies the built plugins beside the host executable. A lock and a flag ensure only
 * the first caller does this work.
 */
using System;
using System.Reflection;

namespace DALVEDEX.Tests
{
    /// <summary>
    /// Mono 下测试宿主建的程序域，BaseDirectory 末尾没有 "/"；程序本身运行时有。
    /// 补上它，代码按 BaseDirectory + 文件名 加载程序集、读配置才与运行时一致。
    /// 窗体按 Application.StartupPath（测试宿主 exe 所在目录）找 Plugins，把构建出的插件复制过去。
    /// 由 ServerFixture 与 PluginTests 调用，只做一次（Mono 不一定运行模块初始化器）。
    /// </summary>
    static class TestHostBase
    {
        private static bool _done;

        internal static void Init()
        {
            // The lock keeps test classes that construct in parallel from running this twice.
            // _done is set before the work, so a first call that throws is not retried.
            lock (typeof(TestHostBase))
            {
                if (_done) return;
                _done = true;
                // The tests depend on the edit to this setup object's ApplicationBase showing up
                // in AppDomain.BaseDirectory.
                PropertyInfo p = typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance);
                AppDomainSetup setup = (AppDomainSetup)p.GetValue(AppDomain.CurrentDomain);
                if (!setup.ApplicationBase.EndsWith("/")) setup.ApplicationBase += "/";
                string plugins = System.Windows.Forms.Application.StartupPath + "/Plugins";
                System.IO.Directory.CreateDirectory(plugins);
                foreach (string f in System.IO.Directory.GetFiles(setup.ApplicationBase + "Plugins"))
                {
                    // Overwrite is on so copies left by an earlier run are replaced.
                    System.IO.File.Copy(f, System.IO.Path.Combine(plugins, System.IO.Path.GetFileName(f)), true);
                }
            }
        }
    }
}
