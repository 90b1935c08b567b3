/*
 * Links a virtual serial port, run through a hosted ActiveX control, to a remote device reached
 * through TellApiConnection. Bytes read from the port in the OnRxChar handler go into SerialQueue,
 * and SendDataToDevice passes them to the device. ReadDataFromDevice writes the device's data back
 * into the port. Both loops run as thread-pool tasks that btnCreatePort_Click starts after a
 * successful Auth, and they stop when the static isTransmitting is cleared. InitializeComponent
 * loads the language, server address and port, device ID, port name and serial parameters from the
 * exe's appSettings, writes defaults for missing keys, and edits save them again.
 */
namespace VirtualSerialForTellDevices
{
    using System;
    using System.Collections.Concurrent;
    using System.ComponentModel;
    using System.Configuration;
    using System.Diagnostics;
    using System.Drawing;
    using System.Globalization;
    using System.Resources;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using AxVSPortLib;
    using Microsoft.Win32;
    using VSPortLib;
    using VirtualSerialForTellDevices.Resources;

    public partial class Form1 : Form, INotifyPropertyChanged
    {
        /// <summary>
        /// SendDataToDevice sets this from OpenChannel and ReadDataFromDevice clears it on status
        /// -2. btnCreatePort_Click resets it before the loops start. The send loop reconnects while
        /// it is false, and the receive loop reads only while it is true.
        /// </summary>
        private bool isDeviceOnline = false;
        private CultureInfo cultInfo;
        private ResourceManager resMan;

        /// <summary>
        /// SentBytes counts bytes ReadDataFromDevice writes into the virtual port, and RecvBytes
        /// counts bytes the OnRxChar handler reads from it. EnableControl(true) resets both to
        /// zero.
        /// </summary>
        private int SentBytes;
        private int RecvBytes;
        /// <summary>
        /// These hold the states of the four lines the user drives from the buttons. Each click
        /// flips one and pushes it to the port, and the button captions always offer the opposite
        /// state.
        /// </summary>
        private bool Cts;
        private bool Dsr;
        private bool Dcd;
        private bool Ri;
        private Button btnCreatePort;
        private Button btnResetBus;
        private GroupBox groupBoxSerial;
        private GroupBox groupBoxDevice;
        private TextBox editLog;
        private Button btnDsr;
        private Button btnCts;
        private Button btnDcd;
        private Button btnRi;
        private Label virtualSerialPortLabel;
        private TextBox strPort1;
        private OpenFileDialog openFileDialog1;
        private TextBox tbSettings;
        private Button btnSettings;
        private Label textRecv;
        private Label receivedLabel;
        private Label textSent;
        private Label sentLabel;
        private Label lbSettings;
        private Label logLabel;
        private AxVSPortAx axVSPortAx1;
        /// <summary>
        /// InitializeComponent creates this once, and the create/delete handler and both transfer
        /// loops share it.
        /// </summary>
        private TellApiConnection tellapi;

        /// <summary>
        /// Because it is static, one flag controls both loops. Each loop checks it only after its
        /// 100 ms delay, so clearing it stops them after at most one more pass.
        /// </summary>
        static public bool isTransmitting { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copying the handler to a local before the null check keeps a subscriber that is removed
        /// on another thread from causing a null reference between the check and the call.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null) {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// The OnRxChar handler fills this one byte at a time, and tellapi.writeSerialData drains
        /// it inside the send loop. A ConcurrentQueue lets the handler and the thread-pool loop use
        /// it at the same time. It is created at the end of InitializeComponent, so it exists
        /// before any handler runs.
        /// </summary>
        private ConcurrentQueue<byte> SerialQueue { get; set; }

        private System.ComponentModel.Container components = null;


        /// <summary>
        /// InitializeComponent sets MinimizeBox to false, so setting it to true afterwards is what
        /// gives the window a minimize button.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            MinimizeBox = true;
            MaximizeBox = false;
            ShowInTaskbar = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                if (components != null) {
                    components.Dispose();
                }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Searches the machine's Uninstall registry key for a subkey whose name contains the
        /// product text and whose Publisher contains the publisher text. If no subkey matches, it
        /// runs the installer named below silently with a hidden window. It then scans the key
        /// again for InstallLocation and registers the 32-bit and 64-bit DLLs with regsvr32. It
        /// runs from InitializeComponent before the ActiveX control is created.
        /// </summary>
        private void CheckEltimaInstalled()
        {
            bool pluginRegistered = false;
            const string RegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(RegistryKey)) {
                foreach (var skName in rk.GetSubKeyNames()) {
                    if (skName.Contains("Virtual Serial Port ActiveX")) {
                        using (RegistryKey sk = rk.OpenSubKey(skName)) {
                            var publisher = sk.GetValue("Publisher").ToString();
                            if (publisher.Contains("ELTIMA")) {
                                pluginRegistered = true;
                            }
                        }
                    }
                }
            }

            if (!pluginRegistered)
            {
                Process proc = new Process();
                proc.StartInfo.FileName = "vspax_oem_8.exe";
                proc.StartInfo.Arguments = "/silent";
                proc.StartInfo.ErrorDialog = true;
                proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                proc.Start();
                // The wait is capped at 120 seconds, after which the rescan runs whether or not
                // the installer has finished.
                proc.WaitForExit(120000);

                bool installDirFound = false;
                string VSPortDLLFolderPath = "";
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(RegistryKey))
                {
                    foreach (var skName in rk.GetSubKeyNames())
                    {
                        if (skName.Contains("Virtual Serial Port ActiveX"))
                        {
                            using (RegistryKey sk = rk.OpenSubKey(skName))
                            {
                                var publisher = sk.GetValue("Publisher").ToString();
                                if (publisher.Contains("ELTIMA"))
                                {
                                    installDirFound = true;
                                    // The DLL file names are appended directly to this value, so
                                    // it must end with a path separator.
                                    VSPortDLLFolderPath = sk.GetValue("InstallLocation").ToString();
                                }
                            }
                        }
                    }
                }

                if (installDirFound)
                {
                    Process proc32 = new Process();
                    proc32.StartInfo.FileName = "regsvr32.exe";
                    proc32.StartInfo.Arguments = "\"" + VSPortDLLFolderPath + "VSPort.dll\" /i:\"Example Company Ltd.#LICENSE-KEY-PLACEHOLDER\"";
                    proc32.StartInfo.ErrorDialog = true;
                    proc32.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    // The runas verb starts regsvr32 elevated. Each registration gets at most 5
                    // seconds before the code moves on to the next.
                    proc32.StartInfo.Verb = "runas";
                    proc32.Start();
                    proc32.WaitForExit(5000);

                    Process proc64 = new Process();
                    proc64.StartInfo.FileName = "regsvr32.exe";
                    proc64.StartInfo.Arguments = "\"" + VSPortDLLFolderPath + "VSPort64.dll\" /i:\"Example Company Ltd.#LICENSE-KEY-PLACEHOLDER\"";
                    proc64.StartInfo.ErrorDialog = true;
                    proc64.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    proc64.StartInfo.Verb = "runas";
                    proc64.Start();
                    proc64.WaitForExit(5000);
                }
            }
        }

        /// <summary>
        /// Maps the stored setting to a culture name: "hu" gives hu-HU, "cz" gives cs-CZ, and
        /// anything else, including "en", gives en-GB. The match is case-sensitive, so callers pass
        /// lower case.
        /// </summary>
        private string languageToCulture(string lang)
        {
            if (lang.Equals("hu"))
                return "hu-HU";
            else
                if (lang.Equals("cz"))
                return "cs-CZ";
            else
                return "en-GB";
        }

        /// <summary>
        /// Returns the appSettings value, the marker "Not Found" when the key is absent, or an
        /// empty string when the configuration cannot be read. InitializeComponent treats only the
        /// marker as missing and writes a default for it.
        /// </summary>
        private string ReadSetting(string key)
        {
            try {
                var appSettings = ConfigurationManager.AppSettings;
                return appSettings[key] ?? "Not Found";
            }
            catch (ConfigurationErrorsException) {
                return "";
            }
        }

        /// <summary>
        /// Opens the exe's own config file, then adds the key or overwrites its value. It saves
        /// only modified sections and refreshes appSettings so that the next ReadSetting sees the
        /// new value. Configuration errors are swallowed, which leaves the stored value unchanged.
        /// </summary>
        private void AddUpdateAppSettings(string key, string value)
        {
            try {
                var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = configFile.AppSettings.Settings;
                if (settings[key] == null) {
                    settings.Add(key, value);
                }
                else {
                    settings[key].Value = value;
                }
                configFile.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(configFile.AppSettings.SectionInformation.Name);
            }
            catch (ConfigurationErrorsException) {
            }
        }

        /// <summary>
        /// Before building any control it checks the ActiveX install, creates tellapi and loads
        /// every setting, because captions and texts need cultInfo and the stored values. Positions
        /// are offset by bp and sizes follow windowWidth. With a width of 524, the reset button (x
        /// 357, width 160), the language box (x 467, width 50) and the 511-wide group boxes at x 6
        /// all end at 517. The language handler is attached only after SelectedIndex is set, so the
        /// first selection neither saves nor relabels. A stored language other than CZ, EN or HU
        /// leaves nothing selected.
        /// </summary>
        private void InitializeComponent()
        {
            int bp = 40;        //base position
            int windowWidth = 524;
            isTransmitting = false;

            CheckEltimaInstalled();
            tellapi = new TellApiConnection();

            this.headerPictureBox = new PictureBox();

            ComponentResourceManager resources = new ComponentResourceManager(typeof(Form1));
            resMan = new ResourceManager("VirtualSerialForTellDevices.Resources.language", typeof(VirtualSerialForTellDevices.Resources.language).Assembly);

            /// Language setting part
            this.languageComboBox = new ComboBox();
            string language = ReadSetting("language");
            if (language.Equals("Not Found")) {
                language = "en";
                AddUpdateAppSettings("language", language);
            }
            cultInfo = CultureInfo.CreateSpecificCulture(languageToCulture(language));

            string serverIp = ReadSetting("serverIp");
            if (serverIp.Equals("Not Found")) {
                serverIp = "203.0.113.10";
                AddUpdateAppSettings("serverIp", serverIp);
            }
            string serverPort = ReadSetting("serverPort");
            if (serverPort.Equals("Not Found"))
            {
                serverPort = "2020";
                AddUpdateAppSettings("serverPort", serverPort);
            }
            string deviceId = ReadSetting("deviceId");
            if (deviceId.Equals("Not Found")) {
                deviceId = "";
                AddUpdateAppSettings("deviceId", deviceId);
            }
            string comPort = ReadSetting("comPort");
            if (comPort.Equals("Not Found")) {
                comPort = "COM6";
                AddUpdateAppSettings("comPort", comPort);
            }
            string serialSettings = ReadSetting("serialSettings");
            if (serialSettings.Equals("Not Found")) {
                serialSettings = "9600,N,8,1";
                AddUpdateAppSettings("serialSettings", serialSettings);
            }

            this.ipLabel = new Label();
            this.ipTextBox = new TextBox();
            this.portLabel = new System.Windows.Forms.Label();
            this.portTextBox = new TextBox();
            this.deviceIdLabel = new Label();
            this.deviceIdTextBox = new TextBox();
            this.virtualSerialPortLabel = new Label();
            this.btnCreatePort = new Button();
            this.strPort1 = new TextBox();
            this.btnResetBus = new Button();
            this.groupBoxSerial = new GroupBox();
            this.groupBoxDevice = new GroupBox();
            this.lbSettings = new Label();
            this.textRecv = new Label();
            this.receivedLabel = new Label();
            this.textSent = new Label();
            this.sentLabel = new Label();
            this.btnSettings = new Button();
            this.tbSettings = new TextBox();
            this.btnRi = new Button();
            this.btnDcd = new Button();
            this.btnDsr = new Button();
            this.btnCts = new Button();
            this.editLog = new TextBox();
            this.openFileDialog1 = new OpenFileDialog();
            this.logLabel = new Label();
            this.axVSPortAx1 = new AxVSPortAx();
            this.groupBoxSerial.SuspendLayout();
            this.groupBoxDevice.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.axVSPortAx1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.headerPictureBox)).BeginInit();
            this.SuspendLayout();

            //
            // headerPictureBox
            //
            this.headerPictureBox.Image = Properties.Resources.HeaderImage;
            this.headerPictureBox.Location = new Point(0, 0);
            this.headerPictureBox.Name = "headerPictureBox";
            this.headerPictureBox.Size = new Size(windowWidth, 30);
            this.headerPictureBox.TabIndex = 1;
            this.headerPictureBox.TabStop = false;

            //
            // languageComboBox
            //
            this.languageComboBox.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));               
            this.languageComboBox.FormattingEnabled = true;
            this.languageComboBox.Location = new Point(windowWidth-57, 5);
            this.languageComboBox.Name = "languageComboBox";
            this.languageComboBox.Size = new Size(50, 21);
            this.languageComboBox.Items.Add("CZ");
            this.languageComboBox.Items.Add("EN");
            this.languageComboBox.Items.Add("HU");
            this.languageComboBox.SelectedIndex = this.languageComboBox.Items.IndexOf(language.ToUpper());
            this.languageComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.languageComboBox.TabStop = false;
            this.languageComboBox.SelectedValueChanged += new System.EventHandler(this.languageComboBox_selectedValueChanged);
            this.Controls.Add(languageComboBox);
            this.Controls.Add(this.logLabel);
            this.Controls.Add(this.editLog);
            this.Controls.Add(this.strPort1);
            this.Controls.Add(this.groupBoxSerial);
            this.Controls.Add(this.groupBoxDevice);
            this.Controls.Add(this.btnResetBus);
            this.Controls.Add(this.btnCreatePort);
            this.Controls.Add(this.virtualSerialPortLabel);

            // 
            // groupBoxDevice 
            // 
            this.groupBoxDevice.Controls.Add(this.ipLabel);
            this.groupBoxDevice.Controls.Add(this.ipTextBox);
            this.groupBoxDevice.Controls.Add(this.portLabel);
            this.groupBoxDevice.Controls.Add(this.portTextBox);
            this.groupBoxDevice.Controls.Add(this.deviceIdLabel);
            this.groupBoxDevice.Controls.Add(this.deviceIdTextBox);
            this.groupBoxDevice.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.groupBoxDevice.Location = new Point(6, bp + 131);
            this.groupBoxDevice.Name = "groupBoxDevice";
            this.groupBoxDevice.Size = new Size(windowWidth - 13, 50);
            this.groupBoxDevice.TabIndex = 15;
            this.groupBoxDevice.TabStop = false;
            this.groupBoxDevice.Text = resMan.GetString("deviceSettings", cultInfo);

            //
            // ipLabel
            //
            this.ipLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
            this.ipLabel.AutoSize = true;
            this.ipLabel.Location = new Point(6, 20);
            this.ipLabel.Name = "ipLabel";
            this.ipLabel.Size = new Size(65, 13);
            this.ipLabel.TabIndex = 1;
            this.ipLabel.Text = resMan.GetString("serverip", cultInfo);

            //
            // ipTextBox
            //
            this.ipTextBox.Location = new Point(70,20);
            this.ipTextBox.Name = "ipTextBox";
            this.ipTextBox.Size = new Size(90, 20);
            this.ipTextBox.Text = serverIp;
            this.ipTextBox.TabIndex = 1;
            this.ipTextBox.TextChanged += new System.EventHandler(this.ipTextBox_TextChanged);

            //
            // portLabel
            //
            this.portLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
            this.portLabel.AutoSize = true;
            this.portLabel.Location = new Point(165, 20);
            this.portLabel.Name = "portLabel";
            this.portLabel.Size = new Size(65, 13);
            this.portLabel.TabIndex = 1;
            this.portLabel.Text = resMan.GetString("serverport", cultInfo);

            //
            // portTextBox
            //
            this.portTextBox.Location = new Point(240, 20);
            this.portTextBox.Name = "portTextBox";
            this.portTextBox.Size = new System.Drawing.Size(50, 20);
            this.portTextBox.Text = serverPort;
            this.portTextBox.TabIndex = 1;
            this.portTextBox.TextChanged += new System.EventHandler(this.portTextBox_TextChanged);

            //
            // deviceIdLabel
            //
            this.deviceIdLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
            this.deviceIdLabel.AutoSize = true;
            this.deviceIdLabel.Location = new Point(295, 20);
            this.deviceIdLabel.Name = "deviceIdLabel";
            this.deviceIdLabel.Size = new Size(35, 13);
            this.deviceIdLabel.TabIndex = 1;
            this.deviceIdLabel.Text = resMan.GetString("deviceId", cultInfo);

            //
            // deviceIdTextBox
            //
            this.deviceIdTextBox.Location = new Point((cultInfo.Name.Equals("hu-HU")) ? 390 : 360, 20);
            this.deviceIdTextBox.Name = "deviceIdTextBox";
            this.deviceIdTextBox.Size = ((cultInfo.Name.Equals("hu-HU")) ? new System.Drawing.Size(115, 20) : new System.Drawing.Size(145, 20));
            this.deviceIdTextBox.Text = deviceId;
            this.deviceIdTextBox.TabIndex = 1;
            this.deviceIdTextBox.TextChanged += new System.EventHandler(this.deviceIdTextBox_TextChanged);

            /// Left part of comm ports
            //
            // virtualSerialPortLabel
            // 
            this.virtualSerialPortLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
            this.virtualSerialPortLabel.Location = new Point(6, bp);
            this.virtualSerialPortLabel.Name = "virtualSerialPortLabel";
            this.virtualSerialPortLabel.Size = new Size(114, 16);
            this.virtualSerialPortLabel.TabIndex = 2;
            this.virtualSerialPortLabel.Text = resMan.GetString("virtualSerialPort", cultInfo);

            //
            // strPort1
            // 
            this.strPort1.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.strPort1.Location = new Point(124, bp);
            this.strPort1.Name = "strPort1";
            this.strPort1.Size = new Size(52, 20);
            this.strPort1.TabIndex = 6;
            this.strPort1.Text = comPort;
            this.strPort1.TextChanged += new System.EventHandler(this.strPort1_TextChanged);

            //
            // btnCreatePort
            // 
            this.btnCreatePort.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.btnCreatePort.Location = new Point(180, bp);
            this.btnCreatePort.Name = "btnCreatePort";
            this.btnCreatePort.Size = new Size(100, 20);
            this.btnCreatePort.TabIndex = 5;
            this.btnCreatePort.Text = resMan.GetString("createPort", cultInfo);
            this.btnCreatePort.Click += new System.EventHandler(this.btnCreatePort_Click);

            //
            // btnResetBus
            // 
            this.btnResetBus.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.btnResetBus.Location = new Point(windowWidth-167, bp);
            this.btnResetBus.Name = "btnResetBus";
            this.btnResetBus.Size = new Size(160, 20);
            this.btnResetBus.TabIndex = 9;
            this.btnResetBus.Text = resMan.GetString("resetBus", cultInfo);
            this.btnResetBus.Click += new System.EventHandler(this.btnResetBus_Click);

            // 
            // groupBoxSerial
            // 
            this.groupBoxSerial.Controls.Add(this.lbSettings);
            this.groupBoxSerial.Controls.Add(this.textRecv);
            this.groupBoxSerial.Controls.Add(this.receivedLabel);
            this.groupBoxSerial.Controls.Add(this.textSent);
            this.groupBoxSerial.Controls.Add(this.sentLabel);
            this.groupBoxSerial.Controls.Add(this.btnSettings);
            this.groupBoxSerial.Controls.Add(this.tbSettings);
            this.groupBoxSerial.Controls.Add(this.btnRi);
            this.groupBoxSerial.Controls.Add(this.btnDcd);
            this.groupBoxSerial.Controls.Add(this.btnDsr);
            this.groupBoxSerial.Controls.Add(this.btnCts);
            this.groupBoxSerial.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.groupBoxSerial.Location = new Point(6, bp + 31);
            this.groupBoxSerial.Name = "groupBoxSerial";
            this.groupBoxSerial.Size = new Size(windowWidth-13, 96);
            this.groupBoxSerial.TabIndex = 15;
            this.groupBoxSerial.TabStop = false;
            this.groupBoxSerial.Text = resMan.GetString("serialPortSetting", cultInfo);

            // 
            // lbSettings
            // 
            this.lbSettings.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lbSettings.Enabled = false;
            this.lbSettings.ImageAlign = ContentAlignment.MiddleRight;
            this.lbSettings.Location = new Point(10, 20);
            this.lbSettings.Name = "lbSettings";
            this.lbSettings.Size = new Size(204, 20);
            this.lbSettings.TabIndex = 35;
            this.lbSettings.Text = resMan.GetString("actualPortSettings", cultInfo) + resMan.GetString("closed", cultInfo);

            // 
            // sentLabel
            // 
            this.sentLabel.Enabled = false;
            this.sentLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
            this.sentLabel.ImageAlign = ContentAlignment.MiddleRight;
            this.sentLabel.Location = new Point(248, 20);
            this.sentLabel.Name = "sentLabel";
            this.sentLabel.Size = new Size(58, 17);
            this.sentLabel.TabIndex = 31;
            this.sentLabel.Text = resMan.GetString("sent", cultInfo);
            this.sentLabel.TextAlign = ContentAlignment.MiddleRight;

            // 
            // textSent
            // 
            this.textSent.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.textSent.Enabled = false;
            this.textSent.ImageAlign = ContentAlignment.MiddleRight;
            this.textSent.Location = new Point(310, 20);
            this.textSent.Name = "textSent";
            this.textSent.Size = new Size(46, 17);
            this.textSent.TabIndex = 32;
            this.textSent.Text = "0";
            this.textSent.TextAlign = ContentAlignment.MiddleLeft;

            // 
            // receivedLabel
            // 
            this.receivedLabel.Enabled = false;
            this.receivedLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
            this.receivedLabel.ImageAlign = ContentAlignment.MiddleRight;
            this.receivedLabel.Location = new Point(350, 20);
            this.receivedLabel.Name = "receivedLabel";
            this.receivedLabel.Size = new Size(84, 18);
            this.receivedLabel.TabIndex = 33;
            this.receivedLabel.Text = resMan.GetString("received", cultInfo);
            this.receivedLabel.TextAlign = ContentAlignment.MiddleRight;

            // 
            // textRecv
            // 
            this.textRecv.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.textRecv.Enabled = false;
            this.textRecv.ImageAlign = ContentAlignment.MiddleRight;
            this.textRecv.Location = new Point(438, 20);
            this.textRecv.Name = "textRecv";
            this.textRecv.Size = new Size(52, 18);
            this.textRecv.TabIndex = 34;
            this.textRecv.Text = "0";
            this.textRecv.TextAlign = ContentAlignment.MiddleLeft;

            //
            // btnSettings
            // 
            this.btnSettings.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.btnSettings.Enabled = false;
            this.btnSettings.Location = new Point(382, 43);
            this.btnSettings.Name = "btnSettings";
            this.btnSettings.Size = new Size(118, 20);
            this.btnSettings.TabIndex = 5;
            this.btnSettings.Text = resMan.GetString("setSettings", cultInfo);
            this.btnSettings.Click += new System.EventHandler(this.btnSettings_Click);

            // 
            // tbSettings
            // 
            this.tbSettings.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.tbSettings.Enabled = false;
            this.tbSettings.Location = new Point(10, 43);
            this.tbSettings.Name = "tbSettings";
            this.tbSettings.Size = new Size(365, 20);
            this.tbSettings.TabIndex = 4;
            this.tbSettings.Text = serialSettings;

            //
            // btnCts
            // 
            this.btnCts.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.btnCts.Enabled = false;
            this.btnCts.Location = new Point(10, 69);
            this.btnCts.Name = "btnCts";
            this.btnCts.Size = new Size(118, 20);
            this.btnCts.TabIndex = 0;
            this.btnCts.Text = resMan.GetString("setCtsOff", cultInfo);
            this.btnCts.Click += new System.EventHandler(this.btnCts_Click);

            //
            // btnDsr
            // 
            this.btnDsr.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.btnDsr.Enabled = false;
            this.btnDsr.Location = new Point(134, 69);
            this.btnDsr.Name = "btnDsr";
            this.btnDsr.Size = new Size(118, 20);
            this.btnDsr.TabIndex = 1;
            this.btnDsr.Text = resMan.GetString("setDsrOff", cultInfo);                  
            this.btnDsr.Click += new System.EventHandler(this.btnDsr_Click);
            
            //
            // btnDcd
            // 
            this.btnDcd.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.btnDcd.Enabled = false;
            this.btnDcd.Location = new Point(258, 69);
            this.btnDcd.Name = "btnDcd";
            this.btnDcd.Size = new Size(118, 20);
            this.btnDcd.TabIndex = 2;
            this.btnDcd.Text = resMan.GetString("setDcdOff", cultInfo);                    
            this.btnDcd.Click += new System.EventHandler(this.btnDcd_Click);

            // btnRi
            // 
            this.btnRi.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.btnRi.Enabled = false;
            this.btnRi.Location = new Point(382, 69);
            this.btnRi.Name = "btnRi";
            this.btnRi.Size = new Size(118, 20);
            this.btnRi.TabIndex = 3;
            this.btnRi.Text = resMan.GetString("setRingOn", cultInfo);
            this.btnRi.Click += new System.EventHandler(this.btnRi_Click);

            //
            // logLabel
            //
            this.logLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
            this.logLabel.Location = new Point(6, bp + 191);
            this.logLabel.Name = "logLabel";
            this.logLabel.Size = new Size(100, 16);
            this.logLabel.TabIndex = 25;
            this.logLabel.Text = resMan.GetString("logData", cultInfo);
            this.logLabel.TextAlign = ContentAlignment.MiddleLeft;

            // 
            // editLog
            // 
            this.editLog.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.editLog.Location = new Point(6, bp + 207);
            this.editLog.Multiline = true;
            this.editLog.Name = "editLog";
            this.editLog.ReadOnly = true;
            this.editLog.ScrollBars = ScrollBars.Vertical;
            this.editLog.Size = new Size(windowWidth - 17, 156);
            this.editLog.TabIndex = 17;

            // 
            // axVSPortAx1
            // 
            ((System.Windows.Forms.AxHost)(this.axVSPortAx1)).Enabled = true;
            this.axVSPortAx1.Location = new Point(90, bp + 303);
            this.axVSPortAx1.Name = "axVSPortAx1";
            this.axVSPortAx1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axVSPortAx1.OcxState")));
            this.axVSPortAx1.Size = new Size(32, 32);
            this.axVSPortAx1.TabIndex = 27;
            this.axVSPortAx1.OnSpecialChars += new _IVSPortAxEvents_OnSpecialCharsEventHandler(this.axVSPortAx1_OnSpecialChars);
            this.axVSPortAx1.OnRTS += new _IVSPortAxEvents_OnRTSEventHandler(this.axVSPortAx1_OnRTS);
            this.axVSPortAx1.OnLineControl += new _IVSPortAxEvents_OnLineControlEventHandler(this.axVSPortAx1_OnLineControl);
            this.axVSPortAx1.OnDTR += new _IVSPortAxEvents_OnDTREventHandler(this.axVSPortAx1_OnDTR);
            this.axVSPortAx1.OnHandflow += new _IVSPortAxEvents_OnHandflowEventHandler(this.axVSPortAx1_OnHandflow);
            this.axVSPortAx1.OnBaudRate += new _IVSPortAxEvents_OnBaudRateEventHandler(this.axVSPortAx1_OnBaudRate);
            this.axVSPortAx1.OnBreak += new _IVSPortAxEvents_OnBreakEventHandler(this.axVSPortAx1_OnBreak);
            this.axVSPortAx1.OnRxChar += new _IVSPortAxEvents_OnRxCharEventHandler(this.axVSPortAx1_OnRxChar);
            this.axVSPortAx1.OnRING += new _IVSPortAxEvents_OnRINGEventHandler(this.axVSPortAx1_OnRING);
            this.axVSPortAx1.OnOpenClose += new _IVSPortAxEvents_OnOpenCloseEventHandler(this.axVSPortAx1_OnOpenClose);
            this.axVSPortAx1.OnEvent += new _IVSPortAxEvents_OnEventEventHandler(this.axVSPortAx1_OnEvent);
            this.axVSPortAx1.OnTimeouts += new _IVSPortAxEvents_OnTimeoutsEventHandler(this.axVSPortAx1_OnTimeouts);

            // 
            // Form1
            // 
            this.Controls.Add(this.headerPictureBox);
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(windowWidth, 419);
            this.Controls.Add(this.axVSPortAx1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.Text = resMan.GetString("formText", cultInfo);

            this.Load += new System.EventHandler(this.Form1_Load);
            this.Closing += new  System.ComponentModel.CancelEventHandler(this.Form1_Closing);
            this.groupBoxSerial.ResumeLayout(false);
            this.groupBoxSerial.PerformLayout();
            this.groupBoxDevice.ResumeLayout(false);
            this.groupBoxDevice.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.axVSPortAx1).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.headerPictureBox)).EndInit();

            SerialQueue = new ConcurrentQueue<byte>();
        }

        /// <summary>
        /// While the device is offline, each pass discards queued port bytes and may call
        /// OpenChannel. The counter starts at 200, so the first pass connects at once. After that
        /// every 200th pass retries, which is about 20 seconds of 100 ms delays. While the device
        /// is online, a non-empty queue goes to writeSerialData. The do-while runs at least one
        /// pass even when isTransmitting is already false.
        /// </summary>
        private async Task SendDataToDevice()
        {
            int cntr = 200;
            do {
                if (!isDeviceOnline) {
                    // Bytes that arrive while the device is offline are dropped, not held for
                    // later.
                    while (!SerialQueue.IsEmpty) {         
                        SerialQueue.TryDequeue(out _);
                    };
                    if (++cntr >= 200) {
                        isDeviceOnline = tellapi.OpenChannel();
                        AddLog(isDeviceOnline ? resMan.GetString("deviceIsOnline", cultInfo) : resMan.GetString("deviceIsOffline", cultInfo));
                        cntr = 0;
                    }
                }
                if (isDeviceOnline && !SerialQueue.IsEmpty) {
                    tellapi.writeSerialData(SerialQueue);
                }
                await Task.Delay(100);
            } while (Form1.isTransmitting);
        }

        /// <summary>
        /// Reads from the device only while it is online, and pauses 100 ms after each pass. Data
        /// goes straight into the virtual port and is counted as sent. When there is no data,
        /// receivedStatus picks the case. -1 sends the message below on every second such pass. -2
        /// marks the device offline so the send loop reconnects. -3 logs out and clears
        /// isTransmitting, which ends both loops.
        /// </summary>
        private async Task ReadDataFromDevice()
        {
            int cntr = 0;
            do {
                if (isDeviceOnline) {
                    byte[] deviceData = tellapi.readSerialData();
                    if (null != deviceData) {      
                        axVSPortAx1.WriteArray(deviceData);
                        SentBytes += deviceData.Length;
                        SetTransmitBytes(Convert.ToString(SentBytes));
                    }
                    else {
                        if (-1 == tellapi.receivedStatus) {
                            // Data and other statuses leave cntr as it is, so the two -1 passes
                            // need not come one after the other.
                            if (++cntr >= 2) {
                                tellapi.writeMsg("SRPING=90");
                                cntr = 0;
                            }
                        }
                        else {
                            if (-2 == tellapi.receivedStatus) {
                                isDeviceOnline = false;
                            }                                
                            else if (-3 == tellapi.receivedStatus) {
                                tellapi.Logout();
                                isTransmitting = false;
                                AddLog(resMan.GetString("connectionClosed", cultInfo));
                            }
                        }
                    }
                }
                await Task.Delay(100);
            } while (Form1.isTransmitting == true);
        }

        /// <summary>
        /// Windows Forms and hosted ActiveX controls need a single-threaded apartment, and
        /// STAThread gives the main thread one.
        /// </summary>
        [STAThread]
        static void Main() 
        {
            Application.Run(new Form1());
        }

        /// <summary>
        /// The receive loop calls this from a thread-pool thread, so it invokes itself again on the
        /// UI thread before it sets the label.
        /// </summary>
        private void SetTransmitBytes(string Str)
        {
            if (InvokeRequired) {
                Invoke(new Action<string>(SetTransmitBytes), new object[] { Str });
                return;
            }

            textSent.Text = Str;
        }

        /// <summary>
        /// Uses the same UI-thread invoke as SetTransmitBytes, since both loops log. Each entry
        /// starts with the time in the current thread's long time pattern ("T"), not in cultInfo.
        /// After the text is appended, the caret moves to the end.
        /// </summary>
        private void AddLog(string Str)
        {
            if (InvokeRequired) {
                Invoke(new Action<string>(AddLog), new object[] { Str });
                return;
            }

            editLog.AppendText(DateTime.Now.ToString("T") + " - " + Str + "\r\n");
            editLog.Select(editLog.TextLength, 0);
        }

        /// <summary>
        /// true gives the no-port state: the port name can be edited, every serial control is
        /// disabled and the counters return to zero. false gives the port-in-use state: the port
        /// name is locked, the serial controls are enabled and the line buttons get fresh captions.
        /// Each caption offers the opposite of the line's state, so while Cts is true the button
        /// offers to set CTS off.
        /// </summary>
        private void EnableControl(bool Enable)
        {

            strPort1.Enabled = Enable;

            btnCts.Enabled = !Enable;
            btnDcd.Enabled = !Enable;
            btnDsr.Enabled = !Enable;
            btnRi.Enabled = !Enable;

            lbSettings.Enabled = !Enable;
            sentLabel.Enabled = !Enable;
            textSent.Enabled = !Enable;
            receivedLabel.Enabled = !Enable;
            textRecv.Enabled = !Enable;

            tbSettings.Enabled = !Enable;
            btnSettings.Enabled = !Enable;
            btnSettings.Enabled = !Enable;

            if (!Enable) {
                btnCts.Text = resMan.GetString("set", cultInfo) + "CTS " + (Cts ? resMan.GetString("off", cultInfo) : resMan.GetString("on", cultInfo));
                btnDsr.Text = resMan.GetString("set", cultInfo) + "DSR " + (Dsr ? resMan.GetString("off", cultInfo) : resMan.GetString("on", cultInfo));
                btnDcd.Text = resMan.GetString("set", cultInfo) + "DCD " + (Dcd ? resMan.GetString("off", cultInfo) : resMan.GetString("on", cultInfo));
                btnRi.Text = resMan.GetString("set", cultInfo) + "RING " + (Ri ? resMan.GetString("off", cultInfo) : resMan.GetString("on", cultInfo));
            } else {
                SentBytes = 0;
                RecvBytes = 0;
                textSent.Text = "0";
                textRecv.Text = "0";
            }
        }

        /// <summary>
        /// These starting values match the captions InitializeComponent gives the four buttons:
        /// CTS, DSR and DCD offer off, and RING offers on.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            Cts = true;
            Dsr = true;
            Dcd = true;
            Ri = false;

            SentBytes = 0;
            RecvBytes = 0;

            AddLog(resMan.GetString("programStarted", cultInfo));
        } 

        /// <summary>
        /// This handler and the three below run on every keystroke, and each one saves the config
        /// file, so the stored value follows the box as it is typed.
        /// </summary>
        private void ipTextBox_TextChanged(object sender, EventArgs e)
        {
            AddUpdateAppSettings("serverIp", this.ipTextBox.Text);
        }

        private void portTextBox_TextChanged(object sender, EventArgs e)
        {
            AddUpdateAppSettings("serverPort", this.portTextBox.Text);
        }

        private void deviceIdTextBox_TextChanged(object sender, EventArgs e)
        {
            AddUpdateAppSettings("deviceId", this.deviceIdTextBox.Text);
        }

        private void strPort1_TextChanged(object sender, EventArgs e)
        {
            AddUpdateAppSettings("comPort", this.strPort1.Text);
        }

        /// <summary>
        /// Saves the chosen language in lower case, rebuilds cultInfo and rewrites every localized
        /// caption. The create button caption follows IsCreated, and BuildPortSettings rewrites the
        /// settings label in the new language.
        /// </summary>
        private void languageComboBox_selectedValueChanged(object sender, EventArgs e)
        {
            if (languageComboBox.SelectedIndex >= 0) {
                string selectedLanguage = languageComboBox.Items[languageComboBox.SelectedIndex].ToString().ToLower();
                AddUpdateAppSettings("language", selectedLanguage);

                cultInfo = CultureInfo.CreateSpecificCulture(languageToCulture(selectedLanguage));
                // Hungarian labels are wider, so the device ID box is moved right and narrowed.
                bool needBigTextbox = selectedLanguage.Equals("hu");
                groupBoxDevice.Text = resMan.GetString("deviceSettings", cultInfo);
                deviceIdLabel.Text = resMan.GetString("deviceId", cultInfo);
                virtualSerialPortLabel.Text = resMan.GetString("virtualSerialPort", cultInfo);
                btnCreatePort.Text = resMan.GetString(axVSPortAx1.IsCreated ? "deletePort" : "createPort", cultInfo);
                btnResetBus.Text = resMan.GetString("resetBus", cultInfo);
                groupBoxSerial.Text = resMan.GetString("serialPortSetting", cultInfo);
                BuildPortSettings();
                receivedLabel.Text = resMan.GetString("received", cultInfo);
                sentLabel.Text = resMan.GetString("sent", cultInfo);
                btnSettings.Text = resMan.GetString("setSettings", cultInfo);
                // Like EnableControl, each line button offers the opposite of the line's state.
                btnRi.Text = resMan.GetString("set", cultInfo) + "RING " + (Ri ? resMan.GetString("off", cultInfo) : resMan.GetString("on", cultInfo));
                btnDcd.Text = resMan.GetString("set", cultInfo) + "DCD " + (Dcd ? resMan.GetString("off", cultInfo) : resMan.GetString("on", cultInfo));
                btnDsr.Text = resMan.GetString("set", cultInfo) + "DSR " + (Dsr ? resMan.GetString("off", cultInfo) : resMan.GetString("on", cultInfo));
                btnCts.Text = resMan.GetString("set", cultInfo) + "CTS " + (Cts ? resMan.GetString("off", cultInfo) : resMan.GetString("on", cultInfo));
                logLabel.Text = resMan.GetString("logData", cultInfo);
                this.Text = resMan.GetString("formText", cultInfo);

                ipLabel.Text = resMan.GetString("serverip", cultInfo);
                portLabel.Text = resMan.GetString("serverport", cultInfo);
                // Both layouts end the box at x 505: 390 + 115 for Hungarian, and 360 + 145
                // otherwise.
                deviceIdTextBox.Location = new Point((needBigTextbox) ? 390 : 360, 20);
                deviceIdTextBox.Size = (needBigTextbox) ? new System.Drawing.Size(115, 20) : new System.Drawing.Size(145, 20);
            }
        }

        /// <summary>
        /// Switches between creating and deleting the virtual port. Unless the IP and device ID are
        /// non-empty and the port text parses as an int, it only adds a log line.
        /// </summary>
        private void btnCreatePort_Click(object sender, EventArgs e)
        {
            string ip = ipTextBox.Text;
            string port = portTextBox.Text;
            string devid = deviceIdTextBox.Text;
            if (ip.Equals(String.Empty) || !int.TryParse(port, out int portNumber) || devid.Equals(String.Empty)) {
                AddLog(resMan.GetString("ipPortDevid", cultInfo));
                return;
            }

            // Bytes left over from an earlier session are discarded before either branch runs.
            while (!SerialQueue.IsEmpty) {         
                SerialQueue.TryDequeue(out _);
            };

            if (axVSPortAx1.IsCreated) {
                // A port that an application still holds open is not deleted; the warning box
                // appears instead. Clearing isTransmitting ends both loops after their current
                // pass.
                if (!axVSPortAx1.IsOpened && axVSPortAx1.Delete()) {
                    isTransmitting = false;
                    btnResetBus.Enabled = true;
                    btnCreatePort.Text = resMan.GetString("createPort", cultInfo);

                    EnableControl(true);
                    tellapi.Logout();

                    AddLog(resMan.GetString("deletePort", cultInfo) + ": " + strPort1.Text);
                } else {
                    MessageBox.Show(resMan.GetString("portCannotDeleted", cultInfo), resMan.GetString("warning", cultInfo), MessageBoxButtons.OK);
                }
            } else {
                // If CreatePort fails, Attach is tried with the same name, and success from either
                // counts as having a port.
                if (axVSPortAx1.CreatePort(strPort1.Text) || axVSPortAx1.Attach(strPort1.Text)) {
                    btnResetBus.Enabled = false;
                    btnCreatePort.Text = resMan.GetString("deletePort", cultInfo);
                    EnableControl(false);
                    AddLog(resMan.GetString("createPort", cultInfo) + ": " + strPort1.Text);

                    // After create and before open
                    axVSPortAx1.SetWiring(32, 16, 0, 0);
                    // Shows the port's current settings in the label, or the closed text when no
                    // application has it open.
                    BuildPortSettings();
                    // The flag is set before Auth so that the loops started below keep running; a
                    // failed Auth clears it again.
                    isTransmitting = true;
                    // Only a result of 1 counts as success. Any other value is appended to the
                    // failure log line.
                    int res = tellapi.Auth(ipTextBox.Text, portNumber, deviceIdTextBox.Text);
                    if (1 == res) {
                        AddLog(resMan.GetString("successAuth", cultInfo));
                        // Reset before both loops start: the receive loop reads while it finds the
                        // device online.
                        isDeviceOnline = false;
                        // Both loops run as fire-and-forget thread-pool tasks, and their Task
                        // objects are not kept. The only way to stop them is isTransmitting.
                        Task.Run(async () => { await SendDataToDevice(); });
                        Task.Run(async () => { await ReadDataFromDevice(); });
                    }
                    else {
                        AddLog(resMan.GetString("failedAuth", cultInfo) + res);
                        // After a failed Auth, the port just made is removed under the same rule
                        // as a manual delete, which returns the form to its no-port state. This
                        // path does not call tellapi.Logout.
                        if (axVSPortAx1.IsCreated) {
                            isTransmitting = false;
                            if (!axVSPortAx1.IsOpened && axVSPortAx1.Delete()) {
                                btnResetBus.Enabled = true;
                                btnCreatePort.Text = resMan.GetString("createPort", cultInfo);

                                EnableControl(true);
                                AddLog(resMan.GetString("deletePort", cultInfo) + ": " + strPort1.Text);
                            }
                            else {
                                MessageBox.Show(resMan.GetString("portCannotDeleted", cultInfo), resMan.GetString("warning", cultInfo), MessageBoxButtons.OK);
                            }
                        }
                    }
                } else {
                    MessageBox.Show(resMan.GetString("cannotCreatePort", cultInfo), resMan.GetString("warning", cultInfo), MessageBoxButtons.OK);
                }
            }
        }

        /// <summary>
        /// This button is enabled only while no port exists. The result of ResetBus decides which
        /// line is logged.
        /// </summary>
        private void btnResetBus_Click(object sender, EventArgs e)
        {
            if (!axVSPortAx1.ResetBus()) {
                AddLog(resMan.GetString("cannotResetBus", cultInfo));
            } else {
                AddLog(resMan.GetString("resetBus", cultInfo));
            }
        }

        /// <summary>
        /// Flips the CTS state, sends it to the port and refreshes the captions. The DSR, DCD and
        /// RING handlers below do the same for their own lines.
        /// </summary>
        private void btnCts_Click(object sender, EventArgs e)
        {
            Cts = !Cts;
            axVSPortAx1.SetCTS(Cts);
            EnableControl(false);
        }

        private void btnDsr_Click(object sender, EventArgs e)
        {
            Dsr = !Dsr;
            axVSPortAx1.SetDSR(Dsr);
            EnableControl(false);
        }

        private void btnDcd_Click(object sender, EventArgs e)
        {
            Dcd = !Dcd;
            axVSPortAx1.SetDCD(Dcd);
            EnableControl(false);
        }

        private void btnRi_Click(object sender, EventArgs e)
        {
            Ri = !Ri;
            axVSPortAx1.SetRING(Ri);
            EnableControl(false);
        }

        /// <summary>
        /// Baud rate, handflow and line-control events all rebuild the settings label, so it
        /// follows changes made by the application that uses the port.
        /// </summary>
        private void axVSPortAx1_OnBaudRate(object sender, AxVSPortLib._IVSPortAxEvents_OnBaudRateEvent e)
        {
            BuildPortSettings();
        }

        private void axVSPortAx1_OnDTR(object sender, AxVSPortLib._IVSPortAxEvents_OnDTREvent e)
        {
        }

        private void axVSPortAx1_OnEvent(object sender, AxVSPortLib._IVSPortAxEvents_OnEventEvent e)
        {      
        }

        private void axVSPortAx1_OnHandflow(object sender, AxVSPortLib._IVSPortAxEvents_OnHandflowEvent e)
        {
            BuildPortSettings();
        }

        private void axVSPortAx1_OnLineControl(object sender, AxVSPortLib._IVSPortAxEvents_OnLineControlEvent e)
        {
            BuildPortSettings();
        }

        /// <summary>
        /// Logs each open or close of the port between dashed lines. On open, it also logs the path
        /// the control reports for the opening application, when that path is not empty.
        /// </summary>
        private void axVSPortAx1_OnOpenClose(object sender, AxVSPortLib._IVSPortAxEvents_OnOpenCloseEvent e)
        {
            AddLog("---------------------------------------");
            AddLog(resMan.GetString("virtualSerialPort", cultInfo) + strPort1.Text + " " + (e.opened ? resMan.GetString("opened", cultInfo) : resMan.GetString("closed", cultInfo)));
            AddLog("---------------------------------------");

            if (e.opened && axVSPortAx1.PortOpenAppPath.Length != 0) {
                AddLog(resMan.GetString("application", cultInfo) + axVSPortAx1.PortOpenAppPath);
            }
        }

        private void axVSPortAx1_OnRTS(object sender, AxVSPortLib._IVSPortAxEvents_OnRTSEvent e)
        {
        }

        /// <summary>
        /// Reads the number of bytes the event reports and queues each one for SendDataToDevice. It
        /// adds the count to the received total. An empty read changes nothing.
        /// </summary>
        private void axVSPortAx1_OnRxChar(object sender, AxVSPortLib._IVSPortAxEvents_OnRxCharEvent e)
        {
            byte[] ch = axVSPortAx1.ReadArray(e.count) as byte[];
            int len = ch.Length;
            if (0 != len) {
                for (int i=0; i<len;i++) {
                    SerialQueue.Enqueue(ch[i]);
                }
                RecvBytes += len;
                textRecv.Text = Convert.ToString(RecvBytes);
            }
        }

        private void axVSPortAx1_OnSpecialChars(object sender, AxVSPortLib._IVSPortAxEvents_OnSpecialCharsEvent e)
        {
        }

        private void axVSPortAx1_OnTimeouts(object sender, AxVSPortLib._IVSPortAxEvents_OnTimeoutsEvent e)
        {
        }

        /// <summary>
        /// While an application holds the port open, the user is asked before the window closes,
        /// and No cancels the close. Otherwise Delete is called whether or not a port was created.
        /// </summary>
        private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (axVSPortAx1.IsOpened) {
                if (MessageBox.Show(resMan.GetString("openQuestion", cultInfo), resMan.GetString("warning", cultInfo), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No) {
                    e.Cancel = true;
                    return;
                }
            }
            axVSPortAx1.Delete();
        }

        private void axVSPortAx1_OnBreak(object sender, AxVSPortLib._IVSPortAxEvents_OnBreakEvent e) { }

        private void axVSPortAx1_OnRING(object sender, AxVSPortLib._IVSPortAxEvents_OnRINGEvent e) { }

        /// <summary>
        /// Builds baud, parity letter, data bits, stop bits and an optional flow letter after the
        /// localized prefix. For example, 9600 with NOPARITY, 8 and ONESTOPBIT gives 9600,N,8,1. A
        /// parity value outside the five cases adds no letter. The method only reads the control,
        /// so any change event can call it.
        /// </summary>
        private void BuildPortSettings()
        {
            string str;
            if (axVSPortAx1.IsOpened) {

                //Build baud rate
                str = resMan.GetString("actualPortSettings", cultInfo) + Convert.ToString(axVSPortAx1.Baudrate);

                //Build parity
                switch (axVSPortAx1.Parity) {
                    case EVSPortParity.NOPARITY:
                        str += ",N";
                        break;
                    case EVSPortParity.ODDPARITY:
                        str += ",O";
                        break;
                    case EVSPortParity.EVENPARITY:
                        str += ",E";
                        break;
                    case EVSPortParity.MARKPARITY:
                        str += ",M";
                        break;
                    case EVSPortParity.SPACEPARITY:
                        str += ",S";
                        break;
                }

                //Build data size
                str += ",";
                str += Convert.ToString(axVSPortAx1.Databits);

                //Build stop bits
                str += ",";
                // Only ONESTOPBIT shows as one stop bit; any other value shows as 2.
                str += axVSPortAx1.StopBits == EVSPortStopBits.ONESTOPBIT ? "1" : "2";

                //Build flow control
                long controlHandShake = axVSPortAx1.ControlHandShake;
                long flowReplace = axVSPortAx1.FlowReplace;
                // The masks match what btnSettings_Click writes. 'X' stores 1 and 67, which passes
                // this test. 'P' stores 26 and 128, and since 128 & 3 is 0, the second test adds
                // ,P. The default of 1 and 64 fails both tests, because 64 & 67 is 64 and 1 & 26
                // is 0, so no flow letter is added.
                if ((controlHandShake & 1) == 1 && ((flowReplace & 67) == 67))
                    str += ",X";
                else if ((controlHandShake & 26) == 26 && (flowReplace & 128) == 128 && (flowReplace & 3) != 3)
                    str += ",P";

                lbSettings.Text = str;
            } else {
                lbSettings.Text = resMan.GetString("actualPortSettings", cultInfo) + resMan.GetString("closed", cultInfo);
            }
        }

        /// <summary>
        /// Reads the text as baud,parity,databits,stopbits with an optional fifth flow field,
        /// cutting at comma positions and using only the first character of the parity, stop and
        /// flow fields. For example, 19200,e,7,2,X gives baud 19200, EVENPARITY, 7 data bits, two
        /// stop bits, handshake 1 and flow 67.
        /// </summary>
        private void btnSettings_Click(object sender, EventArgs e)
        {
            int pos;
            int lastPos;
            string sub;

            // Fewer than four fields, an empty one or a baud rate or data size that is no number
            // is refused before it is saved.
            string[] fields = tbSettings.Text.Split(',');
            if (fields.Length < 4 || Array.IndexOf(fields, String.Empty) >= 0 || !int.TryParse(fields[0], out _) || !int.TryParse(fields[2], out _)) {
                return;
            }

            // The raw text is saved before it is upper-cased, so the config keeps the user's
            // casing while parsing sees upper case.
            AddUpdateAppSettings("serialSettings", tbSettings.Text);

            // SettingsData to upper
            tbSettings.Text = tbSettings.Text.ToUpper();

            // Baudrate settings
            pos = tbSettings.Text.IndexOf(",", 0);
            sub = tbSettings.Text.Substring(0, pos);             // Set Baudrate
            axVSPortAx1.Baudrate = Convert.ToInt32(sub);

            // Parity settings
            lastPos = pos + 1;
            pos = tbSettings.Text.IndexOf(",", lastPos);
            sub = tbSettings.Text.Substring(lastPos, pos - lastPos);     // Set Parity
            switch (sub[0]) {
                case 'N':
                    axVSPortAx1.Parity = EVSPortParity.NOPARITY;
                    break;
                case 'O':
                    axVSPortAx1.Parity = EVSPortParity.ODDPARITY;
                    break;
                case 'E':
                    axVSPortAx1.Parity = EVSPortParity.EVENPARITY;
                    break;
                case 'M':
                    axVSPortAx1.Parity = EVSPortParity.MARKPARITY;
                    break;
                case 'S':
                    axVSPortAx1.Parity = EVSPortParity.SPACEPARITY;
                    break;
                // P, Q and R are accepted but leave the parity unchanged.
                case 'P':
                    break;
                case 'Q':
                    break;
                case 'R':
                    break;
            }

            // Data size
            lastPos = pos + 1;
            pos = tbSettings.Text.IndexOf(",", lastPos);
            sub = tbSettings.Text.Substring(lastPos, pos - lastPos);      // set Data size
            axVSPortAx1.Databits = Convert.ToInt32(sub);

            // Stopbits settings
            lastPos = pos + 1;
            pos = tbSettings.Text.IndexOf(",", lastPos);
            if (pos != -1) {
                sub = tbSettings.Text.Substring(lastPos, pos - lastPos);      // Set Stopbits
                // Any field that does not start with '1' gives two stop bits, so 1.5 counts as one
                // and 0 counts as two.
                axVSPortAx1.StopBits = (sub[0] == '1') ? EVSPortStopBits.ONESTOPBIT : EVSPortStopBits.TWOSTOPBITS;

                // Handsheke settings
                lastPos = pos + 1;
                // Everything after the fourth comma is the flow field, and any letter other than P
                // or X takes the default.
                sub = tbSettings.Text.Substring(lastPos);      // Set Handshake
                switch (sub[0]) {
                    case 'P':
                        axVSPortAx1.ControlHandShake = 26;
                        axVSPortAx1.FlowReplace = 128;
                        break;
                    case 'X':
                        axVSPortAx1.ControlHandShake = 1;
                        axVSPortAx1.FlowReplace = 67;
                        break;
                    default:
                        axVSPortAx1.ControlHandShake = 1;
                        axVSPortAx1.FlowReplace = 64;
                        break;
                }
            } else {
                // With no fifth field, the text after the third comma is the stop field, and the
                // handshake takes the default values.
                sub = tbSettings.Text.Substring(lastPos);      // Set Stopbits
                axVSPortAx1.StopBits = (sub[0] == '1') ? EVSPortStopBits.ONESTOPBIT : EVSPortStopBits.TWOSTOPBITS;
                axVSPortAx1.ControlHandShake = 1;
                axVSPortAx1.FlowReplace = 64;
            }
            // Rereads the control into the label, which shows the values just set, or the closed
            // text when the port is not open.
            BuildPortSettings();
        }
    }
}
