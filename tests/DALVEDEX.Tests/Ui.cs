/*
 * Runs the program's Main with one link argument on an STA thread and polls its open forms every
 * 200 ms for up to 60 seconds. On each poll it records and closes message boxes and offers every
 * other form to act. When time runs out it asks the program to exit and fails the test. Get, Click
 * and All read and operate controls by marshalling onto the form's thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace DALVEDEX.Tests
{
    /// <summary>
    /// 像用户那样启动程序：在 STA 线程上运行 Program.Main(链接)，
    /// 关掉弹出的消息框并记下 "标题|内容"，其余窗体交给 act（返回 true 表示该窗体已处理完）
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// The nested non-public dialog type of this Windows Forms implementation; its msgbox_text
        /// field is read below.
        /// </summary>
        private static readonly Type MessageBoxForm = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic);

        public static List<string> Run(string link, Func<Form, List<string>, bool> act = null)
        {
            MethodInfo main = typeof(Com).Assembly.GetType("DALVEDEX.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            List<string> messages = new List<string>();
            Exception error = null;
            Thread t = new Thread(() =>
            {
                try { main.Invoke(null, new object[] { new[] { link } }); }
                catch (Exception e) { error = e; }
            });
            // Windows Forms needs a single-threaded apartment for the program's UI thread.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            HashSet<Form> done = new HashSet<Form>();
            DateTime end = DateTime.Now.AddSeconds(60);
            while (t.IsAlive && DateTime.Now < end)
            {
                Thread.Sleep(200);
                Form[] forms;
                // OpenForms can change on the UI thread during enumeration and throw; that poll is
                // skipped and retried 200 ms later.
                try { forms = Application.OpenForms.Cast<Form>().ToArray(); }
                catch (InvalidOperationException) { continue; }
                // Forms in done are skipped, so act sees a form on every poll until it returns
                // true. Forms without a handle cannot take BeginInvoke yet.
                forms = forms.Where(x => !done.Contains(x) && x.IsHandleCreated).ToArray();
                Form[] boxes = forms.Where(MessageBoxForm.IsInstanceOfType).ToArray();
                // 先记下消息框内容，再让 act 处理其它窗体，最后关掉消息框
                messages.AddRange(boxes.Select(f => f.Text + "|" + MessageBoxForm.GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f)));
                foreach (Form f in forms.Except(boxes))
                {
                    if (act != null && act(f, messages)) done.Add(f);
                }
                foreach (Form f in boxes)
                {
                    done.Add(f);
                    // Close is queued onto the form's own thread, because calling it from this
                    // thread would be a cross-thread call.
                    f.BeginInvoke(new Action(f.Close));
                }
            }
            bool timedOut = t.IsAlive;
            if (timedOut)
            {
                // Application.Exit runs on the UI thread. The join then waits up to 5 s before the
                // assertion fails and lists the messages seen.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.BeginInvoke(new Action(Application.Exit));
                t.Join(5000);
            }
            Xunit.Assert.False(timedOut, "程序未结束：" + string.Join("；", messages));
            // Invoke wraps the exception from Main in a TargetInvocationException, and that
            // wrapper is what gets rethrown.
            if (error != null) throw error;
            return messages;
        }

        /// <summary>在窗体线程上读取控件（窗体线程已结束时不等待）</summary>
        public static T Get<T>(Form f, Func<T> read)
        {
            IAsyncResult r = f.BeginInvoke(read);
            // If the form thread does not answer within 5 s, the result is default(T), for example
            // false from Click.
            return r.AsyncWaitHandle.WaitOne(5000) ? (T)f.EndInvoke(r) : default(T);
        }

        /// <summary>按名称或文字找到可用的按钮并点击</summary>
        public static bool Click(Form f, string nameOrText)
        {
            return Get(f, () =>
            {
                // Takes the first enabled button whose Name or Text equals the argument.
                // PerformClick runs on the form thread inside Get.
                Button b = All(f).OfType<Button>().FirstOrDefault(x => (x.Name == nameOrText || x.Text == nameOrText) && x.Enabled);
                b?.PerformClick();
                return b != null;
            });
        }

        public static IEnumerable<Control> All(Control c)
        {
            // Yields every descendant depth-first, each parent before its children, and does not
            // include c itself.
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }
    }
}
