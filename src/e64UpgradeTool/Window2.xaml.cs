/*
 * Dialog for editing a device address. The caller sets deviceAddress and defaultDeviceAddress
 * before showing it, then reads deviceAddress after it closes.
 */
using System.Windows;
using System.IO.Ports;

namespace e64UpgradeTool
{
    /// <summary>
    /// Interaction logic for Window2.xaml
    /// </summary>
    public partial class Window2 : Window
    {
        public string deviceAddress;
        public string defaultDeviceAddress;

        public Window2()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            textBox1.Text = deviceAddress;
        }

        /// <summary>
        /// Only this button commits the text box. button2 closes and leaves deviceAddress as it
        /// was.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            deviceAddress = textBox1.Text;
			Close();
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
			Close();
		}

        /// <summary>
        /// Restores the default into both the field and the text box without closing the window.
        /// </summary>
        private void button3_Click(object sender, RoutedEventArgs e)
        {
            deviceAddress = defaultDeviceAddress;
            textBox1.Text = deviceAddress;
        }
    }
}
