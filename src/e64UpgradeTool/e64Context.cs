/*
 * Holds the state shared by every upgrade step and by the window: file and folder paths, the
 * device address and password, the parsed firmware version and manufacturer, and the handshake
 * that lets a worker thread wait for a user's decision. The constructor copies the .zip resources
 * embedded in the executable into a temporary folder and lists them. Clear deletes that folder and
 * the upload folder. CheckVersion and VerifyVersion set a flag and block on one shared
 * AutoResetEvent until the UI thread calls VersionChecked or VersionVerified, which store the
 * answer and signal the event.
 */
using System;
using System.Reflection;
using System.IO;
using System.Threading;
using System.Globalization;

namespace e64UpgradeTool
{
    class e64Context : Bratazo.Tools.IExtractUpgradeFileContext, Bratazo.Tools.IUploadFilesContext, Bratazo.Tools.IHttpVerifyFirmwareVersionContext, Bratazo.Tools.IHttpCheckFirmwareContext, Bratazo.Tools.IHttpResetContext, Bratazo.Tools.IWaitRestartContext
    {
        public string[] upgradeFiles;
        public string upgradeFile;
        public string upgradePath;
        public string uploadPath;

        public string address = "192.168.10.134";
        public string password = "DEVICE_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// versionCheckEnabled defaults to true and manufacturerCheckEnabled to false; the window
        /// switches the latter on.
        /// </summary>
        public bool versionCheckEnabled = true;
        public bool versionValid = false;
        public byte[] version = new byte[4];

        public bool manufacturerCheckEnabled = false;
        public bool manufacturerValid = false;
        public byte[] manufacturer = new byte[2];

        /// <summary>
        /// One event serves both handshakes. This works because the steps run one at a time on one
        /// thread, so only one question is pending at once, and each answer sets the event once.
        /// </summary>
        private AutoResetEvent ev = new AutoResetEvent(false);
        public bool checkVersion = false;
        public bool checkVersionOk = false;

        public bool verifyVersion = false;
        public bool verifyVersionOk = false;

        /// <summary>
        /// Number of milliseconds the WaitRestart step sleeps.
        /// </summary>
        public int waitTime = 8000;

        public e64Context()
        {
            // Both folders sit under %TEMP%, named "ups" and "upl".
            upgradePath = Bratazo.Tools.Tools.GetTempPath() + "ups";
            uploadPath  = Bratazo.Tools.Tools.GetTempPath() + "upl";

            DirectoryInfo ups = new DirectoryInfo(upgradePath);
            if (!ups.Exists)
                ups.Create();

            // Extraction must come first, since CollectUpgradeFiles lists only what is already in
            // the ups folder.
            UpdateUpgradeFiles();
            CollectUpgradeFiles();
        }

        ~e64Context()
        {
            // Deletes any leftover folders at finalization; after an earlier Clear both paths are
            // null and nothing happens.
            Clear();
        }

        /// <summary>
        /// Each folder is deleted recursively and its path set to null. Repeated calls therefore do
        /// nothing, and later reads of UpgradePath or UploadPath return null.
        /// </summary>
        public void Clear()
        {
            if (upgradePath != null)
            {
                DirectoryInfo ups = new DirectoryInfo(upgradePath);
                if (ups.Exists)
                    ups.Delete(true);
                upgradePath = null;
            }

            if (uploadPath != null)
            {
                DirectoryInfo upl = new DirectoryInfo(uploadPath);
                if (upl.Exists)
                    upl.Delete(true);
                uploadPath = null;
            }
        }

        public void Log(string logMessage)
        {
        }

        public string[] Upgrades
        {
            get 
            {
                // Strips the extension from each listed file name, so "A_B.zip" becomes "A_B".
                // upgradeFiles must already be filled by CollectUpgradeFiles.
                string[] upgrades = new string[upgradeFiles.Length];

                for (int i = 0; i < upgradeFiles.Length; i++)
                {
                    int p = upgradeFiles[i].LastIndexOf('.');
                    upgrades[i] = upgradeFiles[i].Substring(0, p);
                }

                return upgrades; 
            }
        }

        // IExtractUpgradeFile interface

        public string UpgradeFile
        {
            get { return upgradeFile; }
        }

        public string UpgradePath
        {
            get { return upgradePath; }
        }

        public string UploadPath
        {
            get { return uploadPath; }
        }

        public string Address
        {
            get { return address; }
        }

        public string Password
        {
            get { return password; }
        }

        public bool VersionCheckEnabled
        {
            get { return versionCheckEnabled; }
        }

        /// <summary>
        /// Parses hex text from the device into version. Any text from the last newline onward is
        /// cut off, so "09010203\n" becomes "09010203" and yields {9, 1, 2, 3}. Six characters fill
        /// bytes 1 to 3 and set byte 0 to 8. A null string, any other length or bad hex leaves
        /// versionValid false.
        /// </summary>
        public void VersionFromString(string versionString)
        {
            if (versionString == null)
                versionValid = false;
            else
            {
                int pos = versionString.LastIndexOf('\n');
                // The test pos > 0 skips the cut when the only newline is the first character.
                if (pos > 0)
                    versionString = versionString.Substring(0, pos);
                try
                {
                    if (versionString.Length == 8)
                    {
                        string token = versionString.Substring(0, 2);
                        version[0] = byte.Parse(token, NumberStyles.AllowHexSpecifier);
                        token = versionString.Substring(2, 2);
                        version[1] = byte.Parse(token, NumberStyles.AllowHexSpecifier);
                        token = versionString.Substring(4, 2);
                        version[2] = byte.Parse(token, NumberStyles.AllowHexSpecifier);
                        token = versionString.Substring(6, 2);
                        version[3] = byte.Parse(token, NumberStyles.AllowHexSpecifier);
                    }
                    else
                        if (versionString.Length == 6)
                        {
                            version[0] = 8;
                            string token = versionString.Substring(0, 2);
                            version[1] = byte.Parse(token, NumberStyles.AllowHexSpecifier);
                            token = versionString.Substring(2, 2);
                            version[2] = byte.Parse(token, NumberStyles.AllowHexSpecifier);
                            token = versionString.Substring(4, 2);
                            version[3] = byte.Parse(token, NumberStyles.AllowHexSpecifier);
                        }
                        else
                        {
                            versionValid = false;
                            return;
                        }
                }
                catch
                {
                    // A parse error part way through can leave some bytes overwritten, but with
                    // versionValid false they stay hidden, since Version then returns null.
                    versionValid = false;
                    return;
                }
                versionValid = true;
            }
        }

        public byte[] Version
        {
            get
            {
                // Returns the field's array itself, so callers see the result of any later parse.
                if (!versionValid) return null;
                return version;
            }
        }

        public bool ManufacturerCheckEnabled
        {
            get { return manufacturerCheckEnabled; }
        }

        /// <summary>
        /// Uses the same scheme as VersionFromString for a four-hex-digit id: "00ef\n" gives {0x00,
        /// 0xef}, and any other length or bad hex leaves manufacturerValid false.
        /// </summary>
        public void ManufacturerFromString(string manufacturerString)
        {
            if (manufacturerString == null)
                manufacturerValid = false;
            else
            {
                int pos = manufacturerString.LastIndexOf('\n');
                if (pos > 0)
                    manufacturerString = manufacturerString.Substring(0, pos);
                try
                {
                    if (manufacturerString.Length == 4)
                    {
                        string token = manufacturerString.Substring(0, 2);
                        manufacturer[0] = byte.Parse(token, NumberStyles.AllowHexSpecifier);
                        token = manufacturerString.Substring(2, 2);
                        manufacturer[1] = byte.Parse(token, NumberStyles.AllowHexSpecifier);
                    }
                    else
                    {
                        manufacturerValid = false;
                        return;
                    }
                }
                catch
                {
                    manufacturerValid = false;
                    return;
                }
                manufacturerValid = true;
            }
        }

        public byte[] Manufacturer
        {
            get
            {
                if (!manufacturerValid) return null;
                return manufacturer;
            }
        }

        /// <summary>
        /// Maps a fixed set of two-byte ids to display names. It returns null when no valid id is
        /// stored and "Unknown" for any unlisted id.
        /// </summary>
        public string ManufacturerName
        {
            get
            {
                if (!manufacturerValid) return null;
                if (manufacturer[0] == 0x00 && manufacturer[1] == 0x64)
                    return "Schneider";
                if (manufacturer[0] == 0x00 && manufacturer[1] == 0xef)
                    return "BRATAZO";
                if (manufacturer[0] == 0x00 && manufacturer[1] == 0x0c)
                    return "Briritor";
                if (manufacturer[0] == 0x00 && manufacturer[1] == 0x83)
                    return "MDT";
                if (manufacturer[0] == 0x00 && manufacturer[1] == 0xc8)
                    return "BEG";
                if (manufacturer[0] == 0x00 && manufacturer[1] == 0x19)
                    return "Gewiss";
                if (manufacturer[0] == 0x01 && manufacturer[1] == 0x3e)
                    return "Meanwell";
                if (manufacturer[0] == 0x00 && manufacturer[1] == 0xe8)
                    return "ThebenHTS";
                return "Unknown";

            }
        }

        public int WaitTime
        {
            get { return waitTime; }
        }

        /// <summary>
        /// Copies every embedded resource whose name ends in .zip into upgradePath, in 4 KB chunks.
        /// </summary>
        private void UpdateUpgradeFiles()
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            string[] names = thisAssembly.GetManifestResourceNames();

            byte[] buffer = new byte[4096];
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i].EndsWith(".zip")) // upgrade file ?
                {
                    try
                    {
                        using (Stream instream = thisAssembly.GetManifestResourceStream(names[i]))
                        {
                            // Keeps the text after the second-to-last dot, so a resource named
                            // "Ns.Sub.A_B.zip" is written as "A_B.zip".
                            int p = names[i].LastIndexOf('.');
                            p = names[i].LastIndexOf('.', p - 1);
                            string outfile = upgradePath + "\\" + names[i].Substring(p + 1);

                            // CreateNew throws if the file already exists; the empty catch then
                            // skips that resource and moves on.
                            using (FileStream outstream = File.Open(outfile, FileMode.CreateNew))
                            {
                                int n;
                                while ((n = instream.Read(buffer, 0, 4096)) > 0)
                                    outstream.Write(buffer, 0, n);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Makes two passes over the folder: the first counts the .zip files to size the array, and
        /// the second fills it with bare file names.
        /// </summary>
        private void CollectUpgradeFiles()
        {
            DirectoryInfo folder = new DirectoryInfo(upgradePath);

            int n = 0;
            foreach (FileInfo file in folder.GetFiles())
                if (file.Name.EndsWith(".zip"))
                    n++;

            upgradeFiles = new string[n];

            n = 0;
            foreach (FileInfo file in folder.GetFiles())
                if (file.Name.EndsWith(".zip"))
                    upgradeFiles[n++] = file.Name;
        }

        /// <summary>
        /// Called on the worker thread. The UI timer watches for checkVersion being raised, and
        /// WaitOne blocks until VersionChecked signals.
        /// </summary>
        public bool CheckVersion()
        {
            checkVersion = true;
            ev.WaitOne();
            return checkVersionOk;
        }

        /// <summary>
        /// Called on the UI thread. The result is stored before Set, so the woken worker reads this
        /// answer and not the old value.
        /// </summary>
        public void VersionChecked(bool ok)
        {
            checkVersionOk = ok;
            checkVersion = false;
            ev.Set();
        }

        /// <summary>
        /// Uses the same handshake as CheckVersion, driven by the verifyVersion flag and answered
        /// by VersionVerified.
        /// </summary>
        public bool VerifyVersion()
        {
            verifyVersion = true;
            ev.WaitOne();
            return verifyVersionOk;
        }

        public void VersionVerified(bool ok)
        {
            verifyVersionOk = ok;
            verifyVersion = false;
            ev.Set();
        }

    }
}
