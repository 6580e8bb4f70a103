using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace Program.Tests.DemoApp
{
    /// <summary>Runs WinForms code on its own STA thread, pumps messages, and answers modal dialogs from a timer.</summary>
    static class Ui
    {
        static readonly System.Collections.Concurrent.BlockingCollection<Action> s_work = new System.Collections.Concurrent.BlockingCollection<Action>();

        /// <summary>
        /// All WinForms work runs on one long-lived STA thread: Mono's WinForms synchronization context posts to a
        /// control of the first thread that used it.
        /// </summary>
        static Ui()
        {
            Thread thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action work in s_work.GetConsumingEnumerable()) work();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        public static void Run(Action body, int timeoutMs = 30000)
        {
            Exception error = null;
            ManualResetEvent done = new ManualResetEvent(false);
            s_work.Add(() =>
            {
                ThreadExceptionEventHandler onError = (s, e) => error = error ?? e.Exception;
                Application.ThreadException += onError;
                try { body(); }
                catch (Exception e) { error = error ?? e; }
                finally
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                    Application.ThreadException -= onError;
                    done.Set();
                }
            });
            if (!done.WaitOne(timeoutMs)) throw new TimeoutException("UI thread did not finish");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static bool Pump(Func<bool> done, int timeoutMs = 5000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < timeoutMs) { Application.DoEvents(); Thread.Sleep(10); }
            return done();
        }

        public static T Open<T>() where T : Form => Application.OpenForms.OfType<T>().LastOrDefault();

        public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        public static T Find<T>(Control root) where T : Control => All(root).OfType<T>().First();

        /// <summary>Mono's PerformClick does not raise the tool strip's ItemClicked, as a mouse click does.</summary>
        public static void Click(ToolStrip strip, ToolStripItem item) =>
            typeof(ToolStrip).GetMethod("OnItemClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(strip, new object[] { new ToolStripItemClickedEventArgs(item) });

        public static ToolStripItem Item(ContextMenuStrip menu, params string[] path)
        {
            ToolStripItemCollection items = menu.Items;
            ToolStripItem item = null;
            foreach (string text in path)
            {
                item = items.Cast<ToolStripItem>().First(i => i.Text == text);
                items = (item as ToolStripMenuItem)?.DropDownItems;
            }
            return item;
        }

        /// <summary>
        /// While the returned timer runs, each message box is closed and its text recorded, and each visible
        /// form of type T is passed to answer until answer returns true.
        /// </summary>
        public static System.Windows.Forms.Timer Answer<T>(List<string> messages, Func<T, bool> answer = null) where T : Form
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 30 };
            Stopwatch sw = Stopwatch.StartNew();
            timer.Tick += (s, e) =>
            {
                // A dialog that is never answered is closed, so no test waits on it.
                if (sw.ElapsedMilliseconds > 10000 && answer != null)
                    answer = f => { f.Close(); return true; };
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (f.GetType().Name == "MessageBoxForm" && f.Visible)
                    {
                        var field = f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        messages.Add(field?.GetValue(f) as string ?? f.Text);
                        f.Close();
                    }
                    else if (f is T t && f.Visible && answer != null && answer(t))
                        answer = null;
                }
            };
            timer.Start();
            return timer;
        }
    }
}
