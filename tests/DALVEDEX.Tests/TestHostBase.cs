using System;
using System.Reflection;

namespace System.Runtime.CompilerServices
{
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace DALVEDEX.Tests
{
    /// <summary>
    /// Mono 下测试宿主建的程序域，BaseDirectory 末尾没有 "/"；程序本身运行时有。
    /// 补上它，代码按 BaseDirectory + 文件名 加载程序集、读配置才与运行时一致。
    /// </summary>
    static class TestHostBase
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            PropertyInfo p = typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance);
            AppDomainSetup setup = (AppDomainSetup)p.GetValue(AppDomain.CurrentDomain);
            if (!setup.ApplicationBase.EndsWith("/")) setup.ApplicationBase += "/";
        }
    }
}
