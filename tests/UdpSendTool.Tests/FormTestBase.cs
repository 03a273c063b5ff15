using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Every form binds UDP port 9000, so only one test may run at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UdpSendTool.Tests
{
    /// <summary>
    /// Builds the main form as Program.Main does, shows it, and removes config.json, presets.json
    /// and presets/ beside the test assembly before and after each test.
    /// </summary>
    public abstract class FormTestBase : IDisposable
    {
        protected static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        protected UdpSendForm Form;

        protected FormTestBase()
        {
            Clean();
            ThemeManager.CurrentTheme = AppTheme.Light;
        }

        public void Dispose()
        {
            if (Form != null) CloseForm();
            Clean();
        }

        private static void Clean()
        {
            File.Delete(Path.Combine(BaseDir, "config.json"));
            File.Delete(Path.Combine(BaseDir, "presets.json"));
            if (Directory.Exists(Path.Combine(BaseDir, "presets")))
                Directory.Delete(Path.Combine(BaseDir, "presets"), true);
        }

        protected void Open()
        {
            Form = new UdpSendForm();
            Form.Show();
            Pump(100);
        }

        /// <summary>Closing runs OnFormClosing, which saves config.json and frees port 9000.</summary>
        protected void CloseForm()
        {
            Form.Close();
            Form.Dispose();
            Form = null;
            Pump(50);
        }

        protected static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        protected static object Call(object target, string name, params object[] args) =>
            target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);

        protected List<CommandRow> Rows => Field<List<CommandRow>>(Form, "commandRows");

        protected string Log => Field<RichTextBox>(Form, "txtLog").Text;

        protected static string Number(CommandRow row) => Field<Label>(row, "lblIndex").Text;

        protected static Button ButtonOf(Control parent, string text) =>
            parent.Controls.OfType<Button>().Single(b => b.Text == text);

        protected static void Pump(int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            WaitFor(() => watch.ElapsedMilliseconds >= milliseconds);
        }

        /// <summary>Pumps the message loop until the condition holds or five seconds pass.</summary>
        protected static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 5000) return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            }
            return true;
        }
    }
}
