/*
 * Checks TellApiConnection against a TellServer that xUnit injects, covering Auth results and the
 * codes readSerialData leaves in receivedStatus. Reading needs Auth and OpenChannel first.
 * Form1.isTransmitting is static, so each test sets it and then clears it.
 */
using System.Text;
using Xunit;

namespace VirtualSerialForTellDevices.Tests
{
    [Collection("Form1")]
    public class TellApiConnectionTests
    {
        private readonly TellServer server;

        /// <summary>
        /// xUnit supplies the server instance, so both tests talk to the same server.
        /// </summary>
        public TellApiConnectionTests(TellServer server)
        {
            this.server = server;
        }

        [Fact]
        public void AuthResults()
        {
            // Messages are read only while transmitting, as Create Port sets it.
            Form1.isTransmitting = true;
            // Auth returns 1 for the known device id, 0 for an unknown id and -2 when aimed at
            // port 1 instead of the client port.
            Assert.Equal(1, new TellApiConnection().Auth("127.0.0.1", TellServer.ClientPort, TellServer.DeviceId));
            Assert.Equal(0, new TellApiConnection().Auth("127.0.0.1", TellServer.ClientPort, "unknown"));
            Assert.Equal(-2, new TellApiConnection().Auth("127.0.0.1", 1, TellServer.DeviceId));
            Form1.isTransmitting = false;
        }

        [Fact]
        public void ReadSerialDataStatuses()
        {
            Form1.isTransmitting = true;
            var device = server.ConnectDevice();
            var api = new TellApiConnection();
            Assert.Equal(1, api.Auth("127.0.0.1", TellServer.ClientPort, TellServer.DeviceId));
            Assert.True(api.OpenChannel());

            Driver.Write(device, "abc");
            Assert.Equal("abc", Encoding.ASCII.GetString(api.readSerialData()));
            // Its frame is longer than the first 1024 byte buffer.
            Driver.Write(device, new string('x', 1000));
            // All 1000 bytes must still come back in one call.
            Assert.Equal(1000, api.readSerialData().Length);

            // A reply is neither data nor nothing read.
            api.writeMsg("SRPING=90");
            Assert.Null(api.readSerialData());
            Assert.Equal(0, api.receivedStatus);

            // Each case returns null and leaves its own code: -2 after the device drops, -3 after
            // the server ends sessions and -1 once transmitting stops.
            server.Disconnect(device);
            Assert.Null(api.readSerialData());
            Assert.Equal(-2, api.receivedStatus);

            server.EndSessions();
            Assert.Null(api.readSerialData());
            Assert.Equal(-3, api.receivedStatus);

            Form1.isTransmitting = false;
            Assert.Null(api.readSerialData());
            Assert.Equal(-1, api.receivedStatus);
            api.Logout();
        }
    }
}
