using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Main = global::DalviMex.DalviMex;

namespace Program.Tests.DalviMex
{
    /// <summary>
    /// Runs the DalviMex form on its own STA thread: the Login dialog is answered from a timer, the body runs once the
    /// form is shown, and the form is then closed through its "Logout?" prompt.
    /// </summary>
    internal static class Ui
    {
        public static Main Run(Action<Main> body, string arcId = "arc-id")
        {
            Exception error = null;
            Main result = null;
            // On the one WinForms thread that the DemoApp tests use too: Mono posts to the first thread that used WinForms.
            DemoApp.Ui.Run(() =>
            {
                ThreadExceptionEventHandler onError = (s, e) => error = error ?? e.Exception;
                Application.ThreadException += onError;
                try
                {
                    var form = result = new Main();
                    Answer(f => f is global::DalviMex.Login, f =>
                    {
                        if (arcId == null) { AnswerLogout(DialogResult.Yes); Click(f, "btnCancel"); return; }
                        Find<TextBox>(f, "textARCID").Text = arcId;
                        Find<TextBox>(f, "textARCKey").Text = "arc-key";
                        Click(f, "btnLogin");
                    });
                    form.Shown += (s, e) =>
                    {
                        try { body(form); }
                        catch (Exception ex) { error = error ?? ex; }
                        if (!form.IsDisposed) { AnswerLogout(DialogResult.Yes); form.Close(); }
                    };
                    Application.Run(form);
                }
                catch (Exception ex) { error = error ?? ex; }
                finally { Application.ThreadException -= onError; }
            }, 40000);
            if (error != null) throw new Exception("UI thread failed", error);
            return result;
        }

        /// <summary>Acts on the first open form that matches, from a timer, so that a modal dialog can be answered.</summary>
        public static void Answer(Func<Form, bool> match, Action<Form> act)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            var sw = Stopwatch.StartNew();
            timer.Tick += (s, e) =>
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && match(x));
                if (f == null && sw.ElapsedMilliseconds < 10000) return;
                timer.Stop();
                timer.Dispose();
                if (f != null) act(f);
            };
            timer.Start();
        }

        public static void AnswerLogout(DialogResult answer) =>
            Answer(f => f.Text == "Prompt", f => Click(f, answer == DialogResult.Yes ? "Yes" : "No"));

        /// <summary>Breadth first, so a control of the root is found before a same-named one deeper down.</summary>
        public static T Find<T>(Control root, string name) where T : Control
        {
            var queue = new Queue<Control>(root.Controls.Cast<Control>());
            while (queue.Count > 0)
            {
                Control c = queue.Dequeue();
                if (c is T t && (c.Name == name || (c is Button && c.Text.Replace("&", "") == name))) return t;
                foreach (Control child in c.Controls) queue.Enqueue(child);
            }
            throw new InvalidOperationException("no control " + name + " in " + root.Name);
        }

        public static void Click(Control root, string name) => Find<Button>(root, name).PerformClick();

        /// <summary>Pumps messages until the condition holds or the time is up.</summary>
        public static bool Wait(Func<bool> done, int timeoutMs = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < timeoutMs) { Application.DoEvents(); Thread.Sleep(10); }
            return done();
        }

        public static string Log(Form form) =>
            string.Join("\n", Find<ListView>(form, "listViewLogInfo").Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text));

        /// <summary>Sets the SDK's log (level DEBUG, folder dir) through the Local Config view.</summary>
        public static void SetSdkLog(Main form, string dir)
        {
            Click(form, "local_config_button");
            Find<ComboBox>(form.localconfigWin, "cmbLogLevel").SelectedItem = "DEBUG";
            Find<TextBox>(form.localconfigWin, "textLogPath").Text = dir;
            Click(form.localconfigWin, "btnLogConfig");
        }

        public static ListView List(Control root, string name) => Find<ListView>(root, name);
    }
}
