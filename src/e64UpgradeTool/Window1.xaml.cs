/*
 * Main window that lists the embedded upgrades, runs the install sequence and shows its progress.
 * Window_Loaded builds one six-step Sequence that shares a single e64Context. The button starts
 * the sequence on a background thread and starts a DispatcherTimer. Each tick reads progress,
 * action and error from the sequence. While the sequence runs, each tick also answers the worker's
 * questions: the worker raises checkVersion or verifyVersion and blocks, and the tick shows
 * message boxes on the UI thread and releases the worker through VersionChecked or
 * VersionVerified.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO.Packaging;
using System.Reflection;

namespace e64UpgradeTool
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        e64Context context;
        Bratazo.Tools.Sequence sequence;

        /// <summary>
        /// DispatcherTimer ticks run on the UI thread, so the tick handler can update controls
        /// directly.
        /// </summary>
        System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer();

        public Window1()
        {
            InitializeComponent();

            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // The TimeSpan(long) constructor takes 100-nanosecond ticks, so 5000 gives an interval
            // of 0.5 ms.
            dispatcherTimer.Interval = new TimeSpan(5000);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = "Bacnet Upgrade Tool";

            context = new e64Context();

            string[] upgrades = context.Upgrades;
            // Turns on the context's manufacturerCheckEnabled flag, which is false by default.
            context.manufacturerCheckEnabled = true;

            foreach (string upgrade in upgrades)
            {
                // Only upgrade names containing both marker words are listed. Underscores are
                // shown as spaces, so "A_B" appears as "A B".
                if (!upgrade.Contains("Bacnet") || !upgrade.Contains("Siemens"))
                    continue;

                comboBox1.Items.Add(upgrade.Replace('_', ' '));
            }

            if (comboBox1.Items.Count > 0)
                comboBox1.SelectedItem = comboBox1.Items[0];

            textBox1.Text = context.Address;

            // install sequence
            
            sequence = new Bratazo.Tools.Sequence();
            // The steps run in this order and share the context, so the archive path set on button
            // click and the address edited in Window2 reach every step.
            sequence.Add(new Bratazo.Tools.HttpCheckFirmware(context));
            sequence.Add(new Bratazo.Tools.ExtractUpgradeFile(context));
            sequence.Add(new Bratazo.Tools.UploadFiles(context));
            sequence.Add(new Bratazo.Tools.HttpReset(context));
            sequence.Add(new Bratazo.Tools.WaitRestart(context));
            sequence.Add(new Bratazo.Tools.HttpVerifyFirmwareVersion(context));
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // Deletes the temporary folders. Clear nulls the paths, so the finalizer's later call
            // does nothing.
            context.Clear();
        }

        private void textBox1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Window2 window = new Window2();

            // The current address is passed in as both the editable and the default value.
            // Whatever the dialog leaves in deviceAddress is taken back after it closes.
            window.deviceAddress = context.address;
            window.defaultDeviceAddress = context.address;

            window.ShowDialog();

            context.address = window.deviceAddress;
            textBox1.Text = context.address;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            if (comboBox1.SelectedItem == null)
                return;

            // Reverses the display replace, turning "A B" back into "A_B" to rebuild the extracted
            // file name A_B.zip.
            string upgrade = comboBox1.SelectedItem.ToString().Replace(' ', '_');

            try
            {
                progressBar1.Value = 0;
                label1.Content = "";

                context.upgradeFile = context.upgradePath + "\\" + upgrade + ".zip";

                // Disabling the button after Start stops a second run from being started while
                // this one is active; Start itself also ignores a call while its thread exists.
                sequence.Start();

                dispatcherTimer.Start();

                button1.IsEnabled = false;
            }
            catch
            {
            }
        }

        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            string error = null;
            bool ok = true;

            progressBar1.Value = sequence.GetProgress();

            // An error from the failed step replaces the action text and resets the bar to zero.
            if (sequence.GetCurrentError(ref error))
            {
                label1.Content = error;
                progressBar1.Value = 0;
                ok = false;
            }
            else
                label1.Content = sequence.GetCurrentAction();

            // Once the worker thread has ended, polling stops and the button is enabled again; on
            // success the bar and label are also cleared.
            if (!sequence.IsActive())
            {
                dispatcherTimer.Stop();

                BitmapImage bitmap = new BitmapImage();
                if (ok)
                {
                    bitmap.StreamSource = Assembly.GetExecutingAssembly().GetManifestResourceStream(".e64UpgradeTools.Bitmap1.bmp");
                    progressBar1.Value = 0;
                    label1.Content = "";
                }
                else
                {
                    image1.UpdateLayout();
                }

                button1.IsEnabled = true;
            }
            else
            {
                // Each path below must call VersionChecked exactly once; otherwise the worker
                // stays blocked in CheckVersion. The flag is taken first, as ticks still arrive
                // while a message box is open and would ask again.
                if (context.checkVersion)
                {
                    context.checkVersion = false;
                    if (!context.versionValid)
                    {
                        MessageBoxResult result = MessageBox.Show("Version not available\nUpgrade Anyway?", "Current Firmware Version", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        context.VersionChecked((result == MessageBoxResult.Yes) ? true : false);
                        return;
                    }
                    // Version returns null when the version is invalid, so it is read only after
                    // the validity check above.
                    byte[] v = context.Version;

                    if (!context.manufacturerValid)
                    {
                        MessageBoxResult result = MessageBox.Show("Manufacturer not available\nUpgrade Anyway?", "Current Firmware Version", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        context.VersionChecked((result == MessageBoxResult.Yes) ? true : false);
                        return;
                    }
                    byte[] m = context.Manufacturer;

                    // Builds a big-endian manufacturer id: m = {0x00, 0xef} gives 0x00ef.
                    int mid = (m[0] << 8) | m[1];

                    if (v[0] != 9) // bacnet gateway device
                    {
                        MessageBox.Show("No BACNET Gateway\nUpgrade not applicable", "Current Firmware Version", MessageBoxButton.OK, MessageBoxImage.Warning);
                        context.VersionChecked(false);
                        return;
                    }

                    // Only the two listed ids pass; any other id ends the check with false.
                    switch (mid)
                    {
                        case 0x00ef: break; // BRATAZO
                        case 0x0001: break;
                        default:
                            MessageBox.Show("Manufacturer not supported\nUpgrade not applicable", "Current Firmware Version", MessageBoxButton.OK, MessageBoxImage.Warning);
                            context.VersionChecked(false);
                            return;
                    }

                    string s;
                    switch (mid)
                    {
                        // v[2] and v[3] form the version text, so v = {9, 0, 2, 5} gives "Bacnet V
                        // 2.5".
                        case 0x00ef: s = "BRATAZO Bacnet V " + v[2] + '.' + v[3]; break; // BRATAZO
                        default: s = "Bacnet V " + v[2] + '.' + v[3]; break;
                    }
                    MessageBoxResult result2 = MessageBox.Show("Found " + s + "\nUpgrade Device?", "Current Firmware", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    context.VersionChecked((result2 == MessageBoxResult.Yes) ? true : false);
                }

                if (context.verifyVersion)
                {
                    context.verifyVersion = false;
                    // This value may be null here; it is used only after versionValid is
                    // confirmed.
                    byte[] v = context.Version;

                    if (!context.versionValid)
                    {
                        MessageBoxResult result2 = MessageBox.Show("Version not available\nPlease check device", "Verify Firmware Version", MessageBoxButton.OK, MessageBoxImage.Warning);
                        context.VersionVerified(false);
                        return;
                    }
                    if (v[0] != 9) // bacnet gateway device
                    {
                        MessageBox.Show("No Bacnet Gateway\nPlease check device", "Verify Firmware Version", MessageBoxButton.OK, MessageBoxImage.Warning);
                        context.VersionVerified(false);
                        return;
                    }

                    string s = v[2] + "." + v[3];
                    MessageBoxResult result = MessageBox.Show("Found Bacnet V " + s, "Verify Firmware Version", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // An OK-only box returns OK when closed, so once this message is reached the
                    // verify step is reported as passed.
                    context.VersionVerified((result == MessageBoxResult.OK) ? true : false);
                }
            }
        }
    }
}
