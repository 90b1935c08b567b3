// Stand-in for the Virtual Serial Port ActiveX control (AxVSPortLib/VSPortLib), a device driver
// with a COM control that can't be had here. CreatePort("COMn") listens on 127.0.0.1 port
// 20000+n; whatever connects there is the application that has the port open, and the bytes
// it sends are what it writes into the port. Only the members that Form1 uses are here.
namespace VSPortLib
{
    public enum EVSPortParity
    {
        NOPARITY = 0,
        ODDPARITY = 1,
        EVENPARITY = 2,
        MARKPARITY = 3,
        SPACEPARITY = 4,
    }

    public enum EVSPortStopBits
    {
        ONESTOPBIT = 0,
        TWOSTOPBITS = 2,
    }
}

namespace AxVSPortLib
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Windows.Forms;
    using VSPortLib;

    public class _IVSPortAxEvents_OnOpenCloseEvent
    {
        public bool opened;
        public _IVSPortAxEvents_OnOpenCloseEvent(bool opened) { this.opened = opened; }
    }

    public class _IVSPortAxEvents_OnRxCharEvent
    {
        public int count;
        public _IVSPortAxEvents_OnRxCharEvent(int count) { this.count = count; }
    }

    public class _IVSPortAxEvents_OnBaudRateEvent { }
    public class _IVSPortAxEvents_OnLineControlEvent { }
    public class _IVSPortAxEvents_OnHandflowEvent { }
    public class _IVSPortAxEvents_OnDTREvent { }
    public class _IVSPortAxEvents_OnRTSEvent { }
    public class _IVSPortAxEvents_OnEventEvent { }
    public class _IVSPortAxEvents_OnSpecialCharsEvent { }
    public class _IVSPortAxEvents_OnTimeoutsEvent { }
    public class _IVSPortAxEvents_OnBreakEvent { }
    public class _IVSPortAxEvents_OnRINGEvent { }

    public delegate void _IVSPortAxEvents_OnOpenCloseEventHandler(object sender, _IVSPortAxEvents_OnOpenCloseEvent e);
    public delegate void _IVSPortAxEvents_OnRxCharEventHandler(object sender, _IVSPortAxEvents_OnRxCharEvent e);
    public delegate void _IVSPortAxEvents_OnBaudRateEventHandler(object sender, _IVSPortAxEvents_OnBaudRateEvent e);
    public delegate void _IVSPortAxEvents_OnLineControlEventHandler(object sender, _IVSPortAxEvents_OnLineControlEvent e);
    public delegate void _IVSPortAxEvents_OnHandflowEventHandler(object sender, _IVSPortAxEvents_OnHandflowEvent e);
    public delegate void _IVSPortAxEvents_OnDTREventHandler(object sender, _IVSPortAxEvents_OnDTREvent e);
    public delegate void _IVSPortAxEvents_OnRTSEventHandler(object sender, _IVSPortAxEvents_OnRTSEvent e);
    public delegate void _IVSPortAxEvents_OnEventEventHandler(object sender, _IVSPortAxEvents_OnEventEvent e);
    public delegate void _IVSPortAxEvents_OnSpecialCharsEventHandler(object sender, _IVSPortAxEvents_OnSpecialCharsEvent e);
    public delegate void _IVSPortAxEvents_OnTimeoutsEventHandler(object sender, _IVSPortAxEvents_OnTimeoutsEvent e);
    public delegate void _IVSPortAxEvents_OnBreakEventHandler(object sender, _IVSPortAxEvents_OnBreakEvent e);
    public delegate void _IVSPortAxEvents_OnRINGEventHandler(object sender, _IVSPortAxEvents_OnRINGEvent e);

    public class AxVSPortAx : AxHost
    {
        private readonly SynchronizationContext ui;
        private readonly ConcurrentQueue<byte> received = new ConcurrentQueue<byte>();
        private TcpListener listener;
        private TcpClient application;
        private int resets;
        private bool cts, dsr, dcd, ring;
        private int[] wiring;

        public event _IVSPortAxEvents_OnOpenCloseEventHandler OnOpenClose;
        public event _IVSPortAxEvents_OnRxCharEventHandler OnRxChar;
        public event _IVSPortAxEvents_OnBaudRateEventHandler OnBaudRate;
        public event _IVSPortAxEvents_OnLineControlEventHandler OnLineControl;
        public event _IVSPortAxEvents_OnHandflowEventHandler OnHandflow;
        // Declared for Form1's handlers; this stand-in never raises them.
#pragma warning disable CS0067
        public event _IVSPortAxEvents_OnDTREventHandler OnDTR;
        public event _IVSPortAxEvents_OnRTSEventHandler OnRTS;
        public event _IVSPortAxEvents_OnEventEventHandler OnEvent;
        public event _IVSPortAxEvents_OnSpecialCharsEventHandler OnSpecialChars;
        public event _IVSPortAxEvents_OnTimeoutsEventHandler OnTimeouts;
        public event _IVSPortAxEvents_OnBreakEventHandler OnBreak;
        public event _IVSPortAxEvents_OnRINGEventHandler OnRING;
#pragma warning restore CS0067

        public AxVSPortAx() : base("00000000-0000-0000-0000-000000000000")
        {
            ui = SynchronizationContext.Current;
        }

        public int Baudrate { get; set; } = 9600;
        public EVSPortParity Parity { get; set; } = EVSPortParity.NOPARITY;
        public int Databits { get; set; } = 8;
        public EVSPortStopBits StopBits { get; set; } = EVSPortStopBits.ONESTOPBIT;
        public int ControlHandShake { get; set; } = 1;
        public int FlowReplace { get; set; } = 64;

        public bool IsCreated => listener != null;
        public bool IsOpened => application != null;
        /// <summary>
        /// Gives the connected client's remote endpoint as address:port, where the real control
        /// gives the path of the application that has the port open. It is empty while no
        /// application is connected.
        /// </summary>
        public string PortOpenAppPath => application?.Client.RemoteEndPoint.ToString() ?? "";

        // Mono's AxHost can't host a COM control and throws in these; this control has no window
        // and no mnemonic.
        protected override void CreateHandle() { }
        protected override bool ProcessMnemonic(char charCode) => false;

        public bool CreatePort(string name)
        {
            if (IsCreated || !name.StartsWith("COM") || !int.TryParse(name.Substring(3), out int n) || n < 1)
                return false;
            try {
                listener = new TcpListener(IPAddress.Loopback, 20000 + n);
                listener.Start();
            }
            catch (SocketException) {
                listener = null;
                return false;
            }
            var accepting = listener;
            new Thread(() => Accept(accepting)) { IsBackground = true }.Start();
            return true;
        }

        public bool Attach(string name) => false;

        public bool Delete()
        {
            if (!IsCreated)
                return false;
            listener.Stop();
            listener = null;
            var app = Interlocked.Exchange(ref application, null);
            app?.Close();
            return true;
        }

        public bool ResetBus() => ++resets <= 10;

        public void SetWiring(int a, int b, int c, int d) { wiring = new[] { a, b, c, d }; }
        public void SetCTS(bool on) { cts = on; }
        public void SetDSR(bool on) { dsr = on; }
        public void SetDCD(bool on) { dcd = on; }
        public void SetRING(bool on) { ring = on; }

        public object ReadArray(int count)
        {
            var data = new byte[Math.Min(count, received.Count)];
            for (int i = 0; i < data.Length; i++)
                received.TryDequeue(out data[i]);
            return data;
        }

        public void WriteArray(byte[] data)
        {
            try {
                application?.GetStream().Write(data, 0, data.Length);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) {
            }
        }

        private void Accept(TcpListener accepting)
        {
            while (true) {
                TcpClient client;
                try {
                    client = accepting.AcceptTcpClient();
                }
                catch (SocketException) {
                    return;
                }
                // A serial port is opened by one application at a time.
                if (Interlocked.CompareExchange(ref application, client, null) != null) {
                    client.Close();
                    continue;
                }
                Raise(() => {
                    OnOpenClose?.Invoke(this, new _IVSPortAxEvents_OnOpenCloseEvent(true));
                    OnBaudRate?.Invoke(this, new _IVSPortAxEvents_OnBaudRateEvent());
                    OnLineControl?.Invoke(this, new _IVSPortAxEvents_OnLineControlEvent());
                    OnHandflow?.Invoke(this, new _IVSPortAxEvents_OnHandflowEvent());
                });
                new Thread(() => Receive(client)) { IsBackground = true }.Start();
            }
        }

        private void Receive(TcpClient client)
        {
            var buffer = new byte[4096];
            int n;
            try {
                var stream = client.GetStream();
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    for (int i = 0; i < n; i++)
                        received.Enqueue(buffer[i]);
                    int count = n;
                    Raise(() => OnRxChar?.Invoke(this, new _IVSPortAxEvents_OnRxCharEvent(count)));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) {
            }
            // Delete has already let go of the application when it closed the connection itself.
            bool left = Interlocked.CompareExchange(ref application, null, client) == client;
            client.Close();
            if (left)
                Raise(() => OnOpenClose?.Invoke(this, new _IVSPortAxEvents_OnOpenCloseEvent(false)));
        }

        private void Raise(Action raise)
        {
            ui.Post(_ => raise(), null);
        }
    }
}
