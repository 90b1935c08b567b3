/*
 * Declares the server address, server port and device ID fields with their labels, the header
 * picture and the language selector; InitializeComponent creates, places and wires them.
 */
namespace VirtualSerialForTellDevices
{
    using System.ComponentModel;
    using System.Resources;
    using System.Windows.Forms;

    public partial class Form1 : Form, INotifyPropertyChanged
    {
        private Label ipLabel;
        private TextBox ipTextBox;
        private Label portLabel;
        private TextBox portTextBox;
        private Label deviceIdLabel;
        private TextBox deviceIdTextBox;
        private PictureBox headerPictureBox;
        private ComboBox languageComboBox;
    }
}
