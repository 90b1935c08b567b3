/*
 * Starts the application window through the Driver helper and checks the first-run defaults it
 * saves, a settings box that persists its value, and a language switch that relabels controls. It
 * also checks the CRC-8 result for a fixed input. Each test disposes its driver. The Form1
 * collection keeps these tests from running in parallel with other tests in that collection.
 */
using System.Text;
using Xunit;

namespace VirtualSerialForTellDevices.Tests
{
    [Collection("Form1")]
    public class StartTests
    {
        [Fact]
        public void StartBuildsWindowLogsAndWritesDefaults()
        {
            using (var driver = new Driver()) {
                Assert.Equal("Virtual Serial For Telldevice", driver.Form.Text);
                Assert.Contains("Program Started", driver.Log);
                Assert.Equal("Actual Port Settings: Closed", driver.Text("lbSettings"));
                // Defaults are read back from saved settings rather than from controls, so they
                // show what start-up wrote.
                Assert.Equal("en", Driver.Setting("language"));
                Assert.Equal("2020", Driver.Setting("serverPort"));
                Assert.Equal("COM6", Driver.Setting("comPort"));
                Assert.Equal("9600,N,8,1", Driver.Setting("serialSettings"));
            }
        }

        [Fact]
        public void SettingsBoxSavesItsValue()
        {
            using (var driver = new Driver()) {
                driver.Type("deviceIdTextBox", "ABC123");
                Assert.Equal("ABC123", Driver.Setting("deviceId"));
            }
        }

        [Fact]
        public void ChoosingHungarianRelabelsAndSaves()
        {
            using (var driver = new Driver()) {
                // Selecting the item "HU" is expected to save the lowercase code "hu" and to
                // retranslate the labels checked below.
                driver.Get<System.Windows.Forms.ComboBox>("languageComboBox").SelectedItem = "HU";
                Assert.Equal("hu", Driver.Setting("language"));
                Assert.Equal("Port létrehozása", driver.Text("btnCreatePort"));
                Assert.Equal("Beállít: CTS KI", driver.Text("btnCts"));
                Assert.Equal("Aktuális portbeállítások: Zárva", driver.Text("lbSettings"));
            }
        }

        [Fact]
        public void Crc8GivesCheckValue()
        {
            var crc = new Crc8();
            // "123456789" is the customary CRC check input, and the result is checked both as a
            // number and as two uppercase hex digits.
            crc.update(Encoding.ASCII.GetBytes("123456789"));
            Assert.Equal(0xBC, crc.getValue());
            Assert.Equal("BC", crc.getValStr());
        }
    }
}
