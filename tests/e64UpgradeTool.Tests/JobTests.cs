using System;
using System.IO;
using System.IO.Packaging;
using System.Threading;
using Bratazo.Tools;
using Stubs;
using Xunit;

// The tests share %TEMP% and the stand-in's port pair, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace e64UpgradeTool.Tests
{
    public class JobTests : IDisposable
    {
        /// <summary>
        /// A GUID keeps each test's folder apart, because xUnit builds a new JobTests instance for
        /// every test.
        /// </summary>
        string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public JobTests()
        {
            // Tools.GetTempPath reads %TEMP%.
            Directory.CreateDirectory(temp);
            // This must happen before the first new e64Context in a test. It changes the whole
            // process's environment, so it relies on the parallelization setting above.
            Environment.SetEnvironmentVariable("TEMP", temp);
        }

        public void Dispose()
        {
            // The recursive delete also removes the ups, upl and device folders that a test leaves
            // behind.
            Directory.Delete(temp, true);
        }

        [Fact]
        public void StartUnpacksAndListsTheShippedPackage()
        {
            e64Context context = new e64Context();

            // Only the constructor has run at this point, so unpacking the shipped package happens
            // during construction.
            Assert.True(File.Exists(Path.Combine(temp, "ups", "Bacnet_Siemens.zip")));
            Assert.Equal(new[] { "Bacnet_Siemens" }, context.Upgrades);
        }

        [Fact]
        public void ClearDeletesBothTempFolders()
        {
            e64Context context = new e64Context();
            // Creates the upload folder, so that Clear has to remove a folder that exists, not
            // just skip a missing one.
            Directory.CreateDirectory(context.uploadPath);

            context.Clear();

            Assert.False(Directory.Exists(Path.Combine(temp, "ups")));
            Assert.False(Directory.Exists(Path.Combine(temp, "upl")));
        }

        [Fact]
        public void UpgradeUploadsThePackageAndResetsTheDevice()
        {
            Sequence sequence;
            e64Context context = NewUpgrade(out sequence);
            string folder = Directory.CreateDirectory(Path.Combine(temp, "device")).FullName;

            using (Device device = new Device("127.0.0.1", "09010312", "00ef", context.password, folder))
            {
                Assert.Null(Run(sequence, context, () => true));
                Assert.Equal(100, sequence.GetProgress());
                // Exactly one reset request must reach the device during a successful run.
                Assert.Equal(1, device.resets);
            }

            // Reads the fw.bin part straight from the package with System.IO.Packaging. The
            // uploaded file must match it byte for byte.
            MemoryStream firmware = new MemoryStream();
            using (Package package = Package.Open(Path.Combine(temp, "ups", "Bacnet_Siemens.zip"), FileMode.Open, FileAccess.Read))
                package.GetPart(new Uri("/fw.bin", UriKind.Relative)).GetStream().CopyTo(firmware);
            Assert.Equal(firmware.ToArray(), File.ReadAllBytes(Path.Combine(folder, "fw.bin")));
        }

        [Fact]
        public void UpgradeStopsAtTheFailingStep()
        {
            Sequence sequence;
            e64Context context = NewUpgrade(out sequence);
            string folder = Directory.CreateDirectory(Path.Combine(temp, "device")).FullName;

            using (new Device("127.0.0.1", "09010312", "00ef", context.password, folder))
            {
                // Declining the version check ends the run before any upload, so the device folder
                // stays empty.
                Assert.Equal("failed to check version/manufacturer", Run(sequence, context, () => false));
                Assert.Empty(Directory.GetFiles(folder));

                context.password = "wrong";
                Assert.Equal("failed to upload files", Run(sequence, context, () => true));
            }

            // With no device answering, the user is still asked, with the version marked invalid.
            bool versionValid = true;
            // The device is disposed here. The lambda records versionValid at the moment the
            // question is asked, then declines.
            Assert.Equal("failed to check version/manufacturer", Run(sequence, context, () => { versionValid = context.versionValid; return false; }));
            Assert.False(versionValid);
        }

        [Fact]
        public void VersionAndManufacturerTakeOnlyHexDigitsOfTheirLength()
        {
            e64Context context = new e64Context();

            // The trailing newline is ignored and each digit pair becomes one byte: "09010312"
            // gives 9, 1, 3, 0x12. Seven digits or a non-hex digit gives null.
            context.VersionFromString("09010312\n");
            Assert.Equal(new byte[] { 9, 1, 3, 0x12 }, context.Version);
            context.VersionFromString("010203");
            Assert.Equal(new byte[] { 8, 1, 2, 3 }, context.Version);
            context.VersionFromString("0901031");
            Assert.Null(context.Version);
            context.VersionFromString("0901031g");
            Assert.Null(context.Version);

            // Four hex digits give two bytes, so "00ef" becomes 0, 0xef. Three digits or a non-hex
            // digit gives null.
            context.ManufacturerFromString("00ef\n");
            Assert.Equal(new byte[] { 0, 0xef }, context.Manufacturer);
            context.ManufacturerFromString("00e");
            Assert.Null(context.Manufacturer);
            context.ManufacturerFromString("00eg");
            Assert.Null(context.Manufacturer);
        }

        /// <summary>
        /// Joins the context and the steps as Window1's Loaded handler and Upgrade button do; the
        /// device's reboot is not waited for.
        /// </summary>
        e64Context NewUpgrade(out Sequence sequence)
        {
            e64Context context = new e64Context();
            context.address = "127.0.0.1";
            context.manufacturerCheckEnabled = true;
            // A waitTime of zero keeps WaitRestart from pausing the test for a device reboot.
            context.waitTime = 0;
            context.upgradeFile = context.upgradePath + "\\" + "Bacnet_Siemens" + ".zip";

            sequence = new Sequence();
            // The steps are added in run order: check the firmware, extract the package, upload,
            // reset, wait, then verify.
            sequence.Add(new HttpCheckFirmware(context));
            sequence.Add(new ExtractUpgradeFile(context));
            sequence.Add(new UploadFiles(context));
            sequence.Add(new HttpReset(context));
            sequence.Add(new WaitRestart(context));
            sequence.Add(new HttpVerifyFirmwareVersion(context));
            return context;
        }

        /// <summary>
        /// Answers the questions as Window1's timer does, the check with checkAnswer, and gives the
        /// run's error.
        /// </summary>
        static string Run(Sequence sequence, e64Context context, Func<bool> checkAnswer)
        {
            sequence.Start();
            // Polls every 10 ms. A pending version check is answered by checkAnswer, and a pending
            // verification is always confirmed.
            while (sequence.IsActive())
            {
                if (context.checkVersion)
                    context.VersionChecked(checkAnswer());
                if (context.verifyVersion)
                    context.VersionVerified(true);
                Thread.Sleep(10);
            }

            string error = null;
            // GetCurrentError fills error by reference. The success test expects it to stay null.
            sequence.GetCurrentError(ref error);
            return error;
        }
    }
}
