using System;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using AxVSPortLib;
using Xunit;

namespace VirtualSerialForTellDevices.Tests
{
    // Form1 shares the static isTransmitting, so every test that uses it runs in this collection,
    // one at a time.
    [CollectionDefinition("Form1")]
    public class Form1Collection { }

    // Drives Form1 as a user does: built as Main builds it, on a fresh config, and shown.
    sealed class Driver : IDisposable
    {
        public readonly Form1 Form;

        public Driver()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Clear();
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form = new Form1();
            Form.Show();
        }

        public T Get<T>(string field) => (T)typeof(Form1).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        public AxVSPortAx Port => Get<AxVSPortAx>("axVSPortAx1");
        public string Log => Get<TextBox>("editLog").Text;
        public string Text(string control) => Get<Control>(control).Text;
        public void Type(string box, string text) => Get<TextBox>(box).Text = text;
        public void Click(string button) => Get<Button>(button).PerformClick();

        public int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;

        public static string Setting(string key) =>
            ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[key]?.Value;

        public static void WaitFor(Func<bool> done, int seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < seconds) {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }

        public void Dispose()
        {
            Form1.isTransmitting = false;
            Port.Delete();
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 300)
                Application.DoEvents();
            Form.Dispose();
        }
    }
}
