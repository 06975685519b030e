/*
 * Loads an assembly from the application base directory and returns an instance of a type in it
 * that implements IPdfHandler, or null if none is found. If reading a module's types fails, the
 * file is renamed with an ".old" suffix, replacing any earlier one, and the exception is rethrown.
 */
using System;
using System.IO;
using System.Reflection;

namespace CA.IPdfHandler
{
    public class CAHandlerCommon
    {
        /// <summary>
        /// 加载Html2PdfHandler生成模块
        /// </summary>
        /// <param name="filename">Html2PdfHandler程序集文件名</param>
        public static IPdfHandler GetPdfHandlerInOneDLL(string filename = "ALROREN.Html2PdfHandler.dll")
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // filename is appended directly to BaseDirectory, so it must be a bare file name or a
            // path relative to that directory.
            string filePath = baseDir + filename;


            Assembly Html2PdfHandlerAssembly = Assembly.LoadFrom(filePath);
            Module[] modules = Html2PdfHandlerAssembly.GetModules();
            object obj = null;
            foreach (Module module in modules)
            {
                try
                {
                    foreach (Type type in module.GetTypes())
                    {
                        //查找是否有接口
                        if (typeof(IPdfHandler).IsAssignableFrom(type))
                        {
                            //使用Assembly类动态创建Handler对象
                            obj = Html2PdfHandlerAssembly.CreateInstance(type.FullName);
                            // The break leaves only the inner loop, so a later module with its own
                            // match replaces obj.
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    //加载失败：移开该文件（替换上次留下的），并把原因交给调用方
                    File.Delete(filePath + ".old");
                    // File.Delete does nothing when the ".old" file is absent, so the move gets a
                    // free name. Once the move succeeds, later calls fail in Assembly.LoadFrom
                    // because the file is gone.
                    File.Move(filePath, filePath + ".old");
                    throw;
                }
            }
            if (obj != null)
            {
                //返回动态创建对象
                return obj as IPdfHandler;
            }
            // Callers must check for null; DownFile turns it into an exception that leads to its
            // fallback.
            return null;
        }
    }
}
