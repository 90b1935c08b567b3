/*
 * Helpers that drive Form1 through its private controls and play both outside ends of the relay:
 * an application on a virtual COM port, and the device behind TellServer.exe. Driver resets the
 * saved appSettings and makes a WindowsFormsSynchronizationContext current before it builds Form1;
 * callbacks posted to that context run only while the helpers pump messages. TellServer runs
 * TellServer.exe once for the Form1 collection and judges what reached it by counting lines of its
 * output.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using AxVSPortLib;
using Xunit;

namespace VirtualSerialForTellDevices.Tests
{
    // Form1 shares the static isTransmitting, so every test that uses it runs in this collection,
    // one at a time, beside one Tell server stand-in.
    [CollectionDefinition("Form1")]
    public class Form1Collection : ICollectionFixture<TellServer> { }

    // Drives Form1 as a user does: built as Main builds it, on a fresh config, and shown.
    sealed class Driver : IDisposable
    {
        public readonly Form1 Form;

        public Driver()
        {
            // Empties the executable's appSettings and saves them. RefreshSection drops the cached
            // section, so later reads through ConfigurationManager.AppSettings don't give what an
            // earlier test saved.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Clear();
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            // Made current before Form1 is built, so AxVSPortAx, which captures
            // SynchronizationContext.Current when it is constructed, posts its events to this
            // thread.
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

        // Fills in the stand-in server and the port, and creates the port.
        public void CreatePort(int com, string deviceId = TellServer.DeviceId, int serverPort = TellServer.ClientPort)
        {
            Type("ipTextBox", "127.0.0.1");
            Type("portTextBox", serverPort.ToString());
            Type("deviceIdTextBox", deviceId);
            Type("strPort1", "COM" + com);
            Click("btnCreatePort");
        }

        // An application opening the port: it connects to the port's listener.
        public TcpClient OpenPort(int com)
        {
            // 20000 + com is the port that AxVSPortAx.CreatePort listens on, so COM32 gives 20032.
            // The connect returns before the accept thread records the client, hence the wait on
            // IsOpened.
            var application = new TcpClient("127.0.0.1", 20000 + com);
            WaitFor(() => Port.IsOpened);
            return application;
        }

        public int Count(string text) => Occurrences(Log, text);

        public static int Occurrences(string within, string text) => Regex.Matches(within, Regex.Escape(text)).Count;

        public static string Setting(string key) =>
            ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[key]?.Value;

        public static void WaitFor(Func<bool> done, int seconds = 10)
        {
            Assert.True(PumpUntil(done, seconds * 1000));
        }

        public static void Pump(int milliseconds)
        {
            PumpUntil(() => false, milliseconds);
        }

        /// <summary>
        /// Runs Application.DoEvents every 20 ms so that posted callbacks are handled. done is
        /// checked once more after the deadline, so a condition met at the last moment still
        /// counts.
        /// </summary>
        private static bool PumpUntil(Func<bool> done, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < milliseconds) {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        public static void Write(TcpClient client, string text)
        {
            client.GetStream().Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
        }

        public static string Read(TcpClient client, int count)
        {
            var data = new byte[count];
            // Read may return fewer bytes than asked for, hence the loop. The ten-second timeout
            // makes a read that gets nothing throw instead of hanging the test.
            client.ReceiveTimeout = 10000;
            for (int n = 0; n < count; )
                n += client.GetStream().Read(data, n, count - n);
            return Encoding.ASCII.GetString(data);
        }

        public void Dispose()
        {
            // isTransmitting is static and would otherwise carry into the next test's Form1. Pump
            // lets callbacks posted during Delete run before the form is disposed.
            Form1.isTransmitting = false;
            Port.Delete();
            Pump(300);
            Form.Dispose();
        }
    }

    // The Tell server stand-in on loopback, started from the test folder; its standard output
    // tells what reached it.
    public sealed class TellServer : IDisposable
    {
        public const int ClientPort = 12020, DevicePort = 12021;
        public const string DeviceId = "12345678";
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public TellServer()
        {
            process = Process.Start(new ProcessStartInfo("mono", $"TellServer.exe {ClientPort} {DevicePort} {DeviceId}") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            // TellServer.exe prints this line only after both of its listeners have started, so no
            // test connects too early.
            Driver.WaitFor(() => Output.Contains("Tell server stand-in"));
        }

        public string Output { get { lock (output) return output.ToString(); } }
        public int Count(string text) => Driver.Occurrences(Output, text);

        public void EndSessions() => process.StandardInput.WriteLine();

        public TcpClient ConnectDevice()
        {
            // Counted before connecting, so a line left by an earlier device can't end the wait.
            int seen = Count("device connected");
            var device = new TcpClient("127.0.0.1", DevicePort);
            Driver.WaitFor(() => Count("device connected") > seen);
            return device;
        }

        public void Disconnect(TcpClient device)
        {
            // TellServer.exe logs "device gone" only when the closed connection is still its
            // current device. Disconnecting a device that a later one has replaced therefore makes
            // this wait fail.
            int seen = Count("device gone");
            device.Close();
            Driver.WaitFor(() => Count("device gone") > seen);
        }

        public void Dispose() => process.Kill();
    }
}
