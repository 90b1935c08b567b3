/*
 * End-to-end tests of the relay between an application on a virtual COM port and a device, through
 * TellServer.exe, which the Form1 collection shares and passes in as server. Each test uses its
 * own COM number (31 to 36). A test connects a device first where it needs the channel open at
 * once, and TellServer.exe relays only to its latest device.
 */
using Xunit;

namespace VirtualSerialForTellDevices.Tests
{
    [Collection("Form1")]
    public class RelayTests
    {
        private readonly TellServer server;

        public RelayTests(TellServer server)
        {
            this.server = server;
        }

        [Fact]
        public void CreatePortAuthenticatesAndTriesAgainUntilDeviceIsOnline()
        {
            using (var driver = new Driver()) {
                driver.CreatePort(31);
                // With no device connected, TellServer.exe answers SROPEN=RS with SRSTATUS=304,
                // the log reads "Device is offline", and the port stays created. After a device
                // connects, a later try reaches "Device is online", hence the 30-second wait.
                Driver.WaitFor(() => driver.Log.Contains("Device is offline"));
                Assert.True(driver.Port.IsCreated);
                Assert.Contains("Authentication success", driver.Log);
                using (server.ConnectDevice())
                    Driver.WaitFor(() => driver.Log.Contains("Device is online"), 30);
            }
        }

        [Fact]
        public void PortToDevice()
        {
            using (var device = server.ConnectDevice())
            using (var driver = new Driver()) {
                driver.CreatePort(32);
                Driver.WaitFor(() => driver.Log.Contains("Device is online"));
                using (var application = driver.OpenPort(32)) {
                    // The bytes go from the application to AxVSPortAx and on to Form1.
                    // TellServer.exe then decodes the base64 of the RS message and writes it to
                    // the device. textRecv counts the 9 bytes of "to device".
                    Driver.Write(application, "to device");
                    Driver.WaitFor(() => driver.Text("textRecv") == "9");
                    Assert.Equal("to device", Driver.Read(device, 9));
                }
            }
        }

        [Fact]
        public void DeviceToPortAndOnlineAgainOnceDeviceIsBack()
        {
            var device = server.ConnectDevice();
            using (var driver = new Driver()) {
                driver.CreatePort(33);
                Driver.WaitFor(() => driver.Log.Contains("Device is online"));
                using (var application = driver.OpenPort(33)) {
                    // On the reverse path, TellServer.exe sends the device's bytes to every
                    // session whose channel is open, and textSent counts the 7 bytes of "to port".
                    Driver.Write(device, "to port");
                    Driver.WaitFor(() => driver.Text("textSent") == "7");
                    Assert.Equal("to port", Driver.Read(application, 7));
                }
                // Losing the device makes TellServer.exe close every open channel with
                // SRSTATUS=304. A second "Device is online" shows that Form1 opened the channel
                // again once a new device came. This device isn't in a using because Disconnect
                // closes it.
                server.Disconnect(device);
                using (server.ConnectDevice())
                    Driver.WaitFor(() => driver.Count("Device is online") == 2, 30);
            }
        }

        [Fact]
        public void ServerEndingTheSessionStopsBothLoops()
        {
            using (server.ConnectDevice())
            using (var driver = new Driver()) {
                driver.CreatePort(34);
                Driver.WaitFor(() => driver.Log.Contains("Device is online"));
                // TellServer.exe sends SRSTATUS=2 to every session and clears their login and open
                // channel.
                server.EndSessions();
                Driver.WaitFor(() => driver.Log.Contains("Connection closed"));
                Assert.False(Form1.isTransmitting);
            }
        }

        [Fact]
        public void CreatePortErrors()
        {
            using (var driver = new Driver()) {
                // An empty device ID, and then a port text containing letters, are each turned
                // down before any port is created, and each adds one more of the same log line.
                driver.CreatePort(35, deviceId: "");
                Assert.Contains("Server IP chosen in a list", driver.Log);
                Assert.False(driver.Port.IsCreated);

                driver.Type("deviceIdTextBox", TellServer.DeviceId);
                driver.Type("portTextBox", "2O2O");
                driver.Click("btnCreatePort");
                Assert.Equal(2, driver.Count("Server IP chosen in a list"));
                Assert.False(driver.Port.IsCreated);

                driver.CreatePort(35, deviceId: "unknown");
                // TellServer.exe answers an unknown ID with SRSTATUS=404 and sends no seed, so the
                // login fails and the port just created is deleted again.
                Assert.Contains("Authentication failed: 0", driver.Log);
                Assert.Contains("Delete Port: COM35", driver.Log);
                Assert.False(driver.Port.IsCreated);

                // Nothing listens on port 1.
                driver.CreatePort(35, serverPort: 1);
                Assert.Contains("Authentication failed: -2", driver.Log);
                Assert.False(driver.Port.IsCreated);
            }
        }

        [Fact]
        public void DeletePortLogsOutAndCreatePortWorksAgain()
        {
            using (server.ConnectDevice())
            using (var driver = new Driver()) {
                driver.CreatePort(36);
                Driver.WaitFor(() => driver.Log.Contains("Device is online"));
                using (var application = driver.OpenPort(36)) {
                    Driver.Write(application, "x");
                    Driver.WaitFor(() => driver.Text("textRecv") == "1");
                }
                Driver.WaitFor(() => !driver.Port.IsOpened);
                // These counts are taken after the port was opened and closed, so only lines sent
                // by the delete below can satisfy the wait. Clicking btnCreatePort on a created
                // port deletes it.
                int closes = server.Count("SRCLOSE=RS"), disconnects = server.Count("SRDisconnect");

                driver.Click("btnCreatePort");
                Assert.False(driver.Port.IsCreated);
                Assert.Equal("0", driver.Text("textRecv"));
                Driver.WaitFor(() => server.Count("SRCLOSE=RS") > closes && server.Count("SRDisconnect") > disconnects);

                // A user's pause: the deleted port's loops end within about 200 ms.
                Driver.Pump(500);
                driver.Click("btnCreatePort");
                Driver.WaitFor(() => driver.Count("Device is online") == 2);
            }
        }
    }
}
