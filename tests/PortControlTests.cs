/*
 * Tests of Form1's own port controls, each building its own Driver and, where it needs a port,
 * creating its own COM port (41 to 45). The effects are checked through AxVSPortAx's properties,
 * through its private line fields read by reflection, through Form1's log and through the settings
 * saved in the config file.
 */
using System.Reflection;
using AxVSPortLib;
using VSPortLib;
using Xunit;

namespace VirtualSerialForTellDevices.Tests
{
    // The port's own controls; a port stays created once the Tell server stand-in logs it in.
    [Collection("Form1")]
    public class PortControlTests
    {
        private static void SetSettings(Driver driver, string settings)
        {
            driver.Type("tbSettings", settings);
            driver.Click("btnSettings");
        }

        [Fact]
        public void SetSettingsSetsThePortAndSavesThem()
        {
            using (var driver = new Driver()) {
                driver.CreatePort(41);
                var port = driver.Port;

                SetSettings(driver, "");
                Assert.Equal("9600,N,8,1", Driver.Setting("serialSettings"));

                // The fifth field sets the handshake pair. With "X" the port gets ControlHandShake
                // 1 and FlowReplace 67. With no fifth field it gets 1 and 64, the values
                // AxVSPortAx starts with. With "P" it gets 26 and 128.
                SetSettings(driver, "19200,E,7,2,X");
                Assert.Equal(19200, port.Baudrate);
                Assert.Equal(EVSPortParity.EVENPARITY, port.Parity);
                Assert.Equal(7, port.Databits);
                Assert.Equal(EVSPortStopBits.TWOSTOPBITS, port.StopBits);
                Assert.Equal((1, 67), (port.ControlHandShake, port.FlowReplace));
                Assert.Equal("19200,E,7,2,X", Driver.Setting("serialSettings"));

                SetSettings(driver, "9600,N,8,1");
                Assert.Equal(EVSPortStopBits.ONESTOPBIT, port.StopBits);
                Assert.Equal((1, 64), (port.ControlHandShake, port.FlowReplace));

                SetSettings(driver, "9600,N,8,1,P");
                Assert.Equal((26, 128), (port.ControlHandShake, port.FlowReplace));

                // A text of only three fields is turned down: the baud rate stays 9600 and the
                // saved setting stays the last one accepted.
                SetSettings(driver, "4800,O,8");
                Assert.Equal(9600, port.Baudrate);
                Assert.Equal("9600,N,8,1,P", Driver.Setting("serialSettings"));
            }
        }

        [Fact]
        public void ActualSettingsShowWhileAnApplicationHasThePortOpen()
        {
            using (var driver = new Driver()) {
                driver.CreatePort(42);
                Assert.Equal("Actual Port Settings: Closed", driver.Text("lbSettings"));
                using (driver.OpenPort(42)) {
                    // The label follows the events that AxVSPortAx posts when an application
                    // connects. Those run only while WaitFor pumps, so IsOpened being true doesn't
                    // yet mean the label has changed.
                    Driver.WaitFor(() => driver.Text("lbSettings") == "Actual Port Settings: 9600,N,8,1");
                    SetSettings(driver, "19200,E,7,2,X");
                    Assert.Equal("Actual Port Settings: 19200,E,7,2,X", driver.Text("lbSettings"));
                }
            }
        }

        [Fact]
        public void ModemLinesFlipOnThePortAndOnTheirButtons()
        {
            using (var driver = new Driver()) {
                driver.CreatePort(43);
                // RING starts off and the other three lines start on, and each button offers the
                // opposite state. Two clicks bring every line back to where it started, and the
                // line's field in AxVSPortAx is read by reflection after each click.
                foreach (var (button, line, name, startsOn) in new[] {
                        ("btnCts", "cts", "CTS", true), ("btnDsr", "dsr", "DSR", true),
                        ("btnDcd", "dcd", "DCD", true), ("btnRi", "ring", "RING", false) }) {
                    bool on = startsOn;
                    Assert.Equal("Set " + name + (on ? " OFF" : " ON"), driver.Text(button));
                    for (int click = 0; click < 2; click++) {
                        driver.Click(button);
                        on = !on;
                        Assert.Equal(on, typeof(AxVSPortAx).GetField(line, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(driver.Port));
                        Assert.Equal("Set " + name + (on ? " OFF" : " ON"), driver.Text(button));
                    }
                }
            }
        }

        [Fact]
        public void OpeningAndClosingThePortIsLogged()
        {
            using (var driver = new Driver()) {
                driver.CreatePort(44);
                using (var application = driver.OpenPort(44)) {
                    Driver.WaitFor(() => driver.Log.Contains("Virtual Serial Port COM44 Opened"));
                    // The client's local endpoint is the remote endpoint that AxVSPortAx reports
                    // as PortOpenAppPath. Leaving the using closes the client, which ends
                    // AxVSPortAx's receive loop and posts the close event.
                    Assert.Contains("Application: " + application.Client.LocalEndPoint, driver.Log);
                }
                Driver.WaitFor(() => driver.Log.Contains("Virtual Serial Port COM44 Closed"));
            }
        }

        [Fact]
        public void ResetBusIsLoggedUntilThePortRefuses()
        {
            using (var driver = new Driver()) {
                // No port is created first. AxVSPortAx's ResetBus counts its calls and returns
                // true only for the first 10, so the eleventh click gets the limit message.
                for (int i = 0; i < 10; i++)
                    driver.Click("btnResetBus");
                Assert.Equal(10, driver.Count("Reset Bus"));
                driver.Click("btnResetBus");
                Assert.Contains("Maximum Bus Reset is 10 times", driver.Log);
            }
        }

        [Fact]
        public void ClosingWithoutAnApplicationDeletesThePortWithoutAsking()
        {
            using (var driver = new Driver()) {
                driver.CreatePort(45);
                Assert.True(driver.Port.IsCreated);
                driver.Form.Close();
                // Close returns with the form already disposed and the port deleted, so nothing
                // stopped to ask the user.
                Assert.True(driver.Form.IsDisposed);
                Assert.False(driver.Port.IsCreated);
            }
        }
    }
}
