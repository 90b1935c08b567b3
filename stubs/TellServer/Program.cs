// Stand-in for the Tell server, which can't be had here: it relays between clients such as
// TellApiConnection and one Tell device's serial line, here whatever connects to the device
// port. Messages are framed 0x1A, ASCII text, CRC-8 (src/Crc8.cs) as two hex digits, 0x1B.
// Usage: TellServer.exe <client port> <device port> <device ID>, on 127.0.0.1. A line on
// standard input ends every session with SRSTATUS=2.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using VirtualSerialForTellDevices;

class Session
{
    public readonly NetworkStream Stream;
    public bool Authenticated;
    public bool ChannelOpen;
    public string Finger, Seed;

    public Session(TcpClient client) { Stream = client.GetStream(); }

    public void Send(string text)
    {
        var crc = new Crc8();
        byte[] data = Encoding.ASCII.GetBytes(text);
        crc.update(data);
        var frame = new List<byte> { 0x1A };
        frame.AddRange(data);
        frame.AddRange(Encoding.ASCII.GetBytes(crc.getValStr()));
        frame.Add(0x1B);
        lock (this) {
            try {
                Stream.Write(frame.ToArray(), 0, frame.Count);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) {
            }
        }
    }

    // Gives the text of the next frame whose CRC is right, or null when the client has gone.
    public string Receive()
    {
        var frame = new List<byte>();
        int b;
        try {
            while ((b = Stream.ReadByte()) != -1) {
                if (b == 0x1A)
                    frame.Clear();
                else if (b != 0x1B)
                    frame.Add((byte)b);
                else if (frame.Count >= 2) {
                    byte[] bytes = frame.ToArray();
                    var crc = new Crc8();
                    crc.update(bytes, 0, bytes.Length - 2);
                    if (crc.getValStr() == Encoding.ASCII.GetString(bytes, bytes.Length - 2, 2))
                        return Encoding.ASCII.GetString(bytes, 0, bytes.Length - 2);
                }
            }
        }
        // A client that resets the connection has gone too.
        catch (IOException) {
        }
        return null;
    }
}

class Program
{
    static readonly List<Session> sessions = new List<Session>();
    static readonly Random random = new Random();
    static string deviceId;
    static NetworkStream device;

    static void Main(string[] args)
    {
        deviceId = args[2];
        var clients = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        var devices = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
        clients.Start();
        devices.Start();
        Console.WriteLine("Tell server stand-in: clients on " + args[0] + ", device on " + args[1] + ", device ID " + deviceId);
        Start(() => { while (true) { var client = clients.AcceptTcpClient(); Start(() => Serve(new Session(client))); } });
        Start(() => { while (true) { var client = devices.AcceptTcpClient(); Start(() => RelayDevice(client)); } });
        while (true) {
            if (Console.ReadLine() == null) {
                Thread.Sleep(Timeout.Infinite);
            }
            Console.WriteLine("ending every session");
            foreach (var session in Snapshot()) {
                session.Authenticated = session.ChannelOpen = false;
                session.Send("SRSTATUS=2");
            }
        }
    }

    static void Start(ThreadStart work)
    {
        new Thread(work) { IsBackground = true }.Start();
    }

    static List<Session> Snapshot()
    {
        lock (sessions)
            return new List<Session>(sessions);
    }

    static string RandomHex(int bytes)
    {
        var data = new byte[bytes];
        lock (random)
            random.NextBytes(data);
        return BitConverter.ToString(data).Replace("-", "");
    }

    static string MD5Hex(string text)
    {
        using (var md5 = MD5.Create())
            return BitConverter.ToString(md5.ComputeHash(Encoding.ASCII.GetBytes(text))).Replace("-", "");
    }

    static void Serve(Session session)
    {
        lock (sessions)
            sessions.Add(session);
        string msg;
        while ((msg = session.Receive()) != null && msg != "SRDisconnect") {
            Console.WriteLine("client: " + msg);
            string value = msg.Substring(msg.IndexOf('=') + 1);
            if (msg.StartsWith("SRID=")) {
                session.Send("SRSID=" + RandomHex(4));
            } else if (msg.StartsWith("SRDEVID=")) {
                session.Finger = null;
                if (value != deviceId) {
                    session.Send("SRSTATUS=404");
                    continue;
                }
                session.Finger = RandomHex(8);
                session.Seed = RandomHex(8);
                session.Send("SRDEVSEED=" + session.Finger + "," + session.Seed);
            } else if (msg.StartsWith("SRCAUTH=")) {
                session.Authenticated = session.Finger != null
                    && value == MD5Hex(MD5Hex("FP0:" + session.Finger) + ":" + session.Seed);
                session.Send(session.Authenticated ? "SRSTATUS=0" : "SRSTATUS=401");
            } else if (!session.Authenticated) {
                session.Send("SRSTATUS=401");
            } else if (msg == "SROPEN=RS") {
                bool wasOpen = session.ChannelOpen;
                session.ChannelOpen = device != null;
                session.Send(wasOpen ? "SRSTATUS=301" : session.ChannelOpen ? "SRSTATUS=0" : "SRSTATUS=304");
            } else if (msg.StartsWith("RS")) {
                var target = device;
                if (session.ChannelOpen && target != null) {
                    byte[] data = Convert.FromBase64String(msg.Substring(2));
                    try {
                        target.Write(data, 0, data.Length);
                    }
                    catch (IOException) {
                    }
                }
            } else if (msg.StartsWith("SRPING=")) {
                session.Send("SRSTATUS=0");
            } else if (msg == "SRCLOSE=RS") {
                session.ChannelOpen = false;
                session.Send("SRSTATUS=0");
            }
        }
        Console.WriteLine("client: " + (msg ?? "gone"));
        lock (sessions)
            sessions.Remove(session);
        session.Stream.Close();
    }

    static void RelayDevice(TcpClient client)
    {
        var stream = client.GetStream();
        device = stream;
        Console.WriteLine("device connected");
        var buffer = new byte[4096];
        int n;
        try {
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) {
                string msg = "RS" + Convert.ToBase64String(buffer, 0, n);
                foreach (var session in Snapshot())
                    if (session.ChannelOpen)
                        session.Send(msg);
            }
        }
        catch (IOException) {
        }
        client.Close();
        if (Interlocked.CompareExchange(ref device, null, stream) != stream)
            return;
        Console.WriteLine("device gone");
        foreach (var session in Snapshot()) {
            if (session.ChannelOpen) {
                session.ChannelOpen = false;
                session.Send("SRSTATUS=304");
            }
        }
    }
}
