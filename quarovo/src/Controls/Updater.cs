/*
 * Checks a server for newer device firmware and then newer application software, and lets the user
 * install the firmware or save the software installer. AutoUpdate or ManualUpdate starts
 * threadHttp for the firmware check, and its completion handler asks the user and starts
 * threadFirmware. That worker's completion handler reuses threadHttp with software set, which
 * leads through SoftwareUpdate to threadSoftware. Each stage hands one FirmwareArgs object to the
 * next, so results and flags carry along the chain. Dialogs appear only in the completion handlers
 * and never in the DoWork methods, and isUpdating stays true until the last handler clears it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using PELNENIX.DGT.Control;
using PELNENIX.DGT.Interfaces;
using Microsoft.Win32;
using quarovo;

namespace Controls
{
    public class Updater
    {
        private const string SOFTWARE_URL_BASE = "https://www.device-vendor.example";
        private const string SOFTWARE_URL1 = "/driver/query?device=CC-QUAROVO";
        /// <summary>
        /// The {0} placeholder takes the UID parsed from the query response, through String.Format
        /// in threadHttp_DoWork.
        /// </summary>
        private const string SOFTWARE_URL2 = "/driver/download?uid={0}";

        /// <summary>
        /// Registry.SetValue creates this key if it does not exist yet, so the setters below need
        /// no setup step.
        /// </summary>
        private const string REGKEY_AUTOUPDATE = @"HKEY_CURRENT_USER\Software\Pelnenix GmbH\quarovo";
        private const string REGNAME_AUTOUPDATE = "AutoUpdate";
        private const string REGNAME_FIRSTRUN = "FirstRun";

        /// <summary>
        /// FIRMWARE is reported to UpdateCompleted after the firmware stage and ALL after the
        /// software stage.
        /// </summary>
        public enum State { FIRMWARE, SOFTWARE, ALL };

        private IUpdate iupdate;
        private Dictionary<String, String> Dict;

        /// <summary>
        /// Set to true when a check starts and cleared only in threadSoftware_RunWorkerCompleted,
        /// so it stays true across all stages of one run.
        /// </summary>
        private bool isUpdating;

        /// <summary>
        /// software selects which server and parse path threadHttp_DoWork uses; autoUpdate
        /// suppresses the dialogs for a run started automatically.
        /// </summary>
        private class WorkerArgs
        {
            public bool software;
            public bool autoUpdate;
            public PELNENIX.DGT.Interfaces.Device device;
        };

        /// <summary>
        /// Results of one stage, passed unchanged as the argument of the next worker. bin holds the
        /// raw download, then the image to flash or the installer bytes; noUpdate marks "nothing
        /// newer" apart from an error.
        /// </summary>
        private class FirmwareArgs : WorkerArgs
        {
            public bool success;
            public string version;
            public string md5;
            public byte[] bin;
            public Exception ex;
            public uint majorInt;
            public uint minorInt;
            public uint revisionInt;
            public bool noUpdate;
            public string url;
        };

        /// <summary>
        /// threadHttp runs twice per update, once for firmware and once for software. Its second
        /// start comes from threadFirmware's completion handler, after the first run has finished.
        /// </summary>
        private BackgroundWorker threadHttp = null;
        private BackgroundWorker threadFirmware = null;
        private BackgroundWorker threadSoftware = null;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
            uint dwFlags,
            IntPtr hToken,
            out string pszPath);

        /// <summary>
        /// Wires the three workers once. Each later run only calls RunWorkerAsync with a new
        /// argument.
        /// </summary>
        public Updater(IUpdate iupdate)
        {
            this.iupdate = iupdate;

            Dict = ResourceStrings.Dict;

            this.threadHttp = new BackgroundWorker();
            this.threadHttp.DoWork += new DoWorkEventHandler(threadHttp_DoWork);
            this.threadHttp.RunWorkerCompleted += new RunWorkerCompletedEventHandler(threadHttp_RunWorkerCompleted);
            this.threadFirmware = new BackgroundWorker();
            this.threadFirmware.DoWork += new DoWorkEventHandler(threadFirmware_DoWork);
            this.threadFirmware.RunWorkerCompleted += new RunWorkerCompletedEventHandler(threadFirmware_RunWorkerCompleted);
            this.threadSoftware = new BackgroundWorker();
            this.threadSoftware.DoWork += new DoWorkEventHandler(threadSoftware_DoWork);
            this.threadSoftware.RunWorkerCompleted += new RunWorkerCompletedEventHandler(threadSoftware_RunWorkerCompleted);
        }

        /// <summary>
        /// Lets callers avoid starting another run while the chain's workers are busy, since a busy
        /// BackgroundWorker refuses a second RunWorkerAsync.
        /// </summary>
        public bool IsUpdating
        {
            get { return this.isUpdating; }
        }

        public void AutoUpdate()
        {
            // At first run the software always tries to update
            if (GetRegFirstrun())
                SetRegAutoUpdate(true);

            // GetRegFirstrun must run first: on the first start it forces the setting on, so the
            // check below passes.
            if (!GetRegAutoUpdate())
                return;

            WorkerArgs args = new WorkerArgs();
            args.software = false;
            args.autoUpdate = true;
            args.device = iupdate.GetDevice();
            // Without a device nothing starts and isUpdating stays false, so the chain and
            // UpdateCompleted are skipped entirely.
            if (args.device != null)
            {
                this.isUpdating = true;
                this.threadHttp.RunWorkerAsync(args);
            }
        }

        /// <summary>
        /// Same as AutoUpdate but ignores the registry setting. With autoUpdate false, failures and
        /// "nothing newer" results lead to dialogs and the manual file fallback.
        /// </summary>
        public void ManualUpdate()
        {
            WorkerArgs args = new WorkerArgs();
            args.software = false;
            args.autoUpdate = false;
            args.device = iupdate.GetDevice();
            if (args.device != null)
            {
                this.isUpdating = true;
                this.threadHttp.RunWorkerAsync(args);
            }
        }

        public static void SetRegAutoUpdate(bool autoUpdate)
        {
            int val = autoUpdate ? 1 : 0;
            Registry.SetValue(REGKEY_AUTOUPDATE, REGNAME_AUTOUPDATE, val);
        }

        /// <summary>
        /// Registry.GetValue returns null when the key is missing, and returns the default when
        /// only the value is missing. A value of any type other than int is ignored, so it reads as
        /// off.
        /// </summary>
        public static bool GetRegAutoUpdate()
        {
            object obj;
            int val = 0;
            obj = Registry.GetValue(REGKEY_AUTOUPDATE, REGNAME_AUTOUPDATE, val);
            if (obj != null)
                if (obj.GetType() == typeof(int))
                    val = (int)obj;
            if (val == 0)
                return false;
            return true;
        }

        /// <summary>
        /// Returns true exactly once. Example: with no key, GetValue gives null, val stays 1,
        /// FirstRun is written as 0 and true is returned. The next call reads 0 and returns false.
        /// </summary>
        public static bool GetRegFirstrun()
        {
            object obj;
            // By default at first run the software always tries to update
            int val = 1;
            obj = Registry.GetValue(REGKEY_AUTOUPDATE, REGNAME_FIRSTRUN, val);
            if (obj != null)
                if (obj.GetType() == typeof(int))
                    val = (int)obj;
            if (val == 1)
                Registry.SetValue(REGKEY_AUTOUPDATE, REGNAME_FIRSTRUN, 0);
            if (val != 1)
                return false;
            return true;
        }

        /// <summary>
        /// Compares the offered version with the entry assembly version, major first, then minor,
        /// then revision. The revision is checked against Version.Build. Example: offered 2.1.0
        /// against 2.0.5 has equal majors and 1 &gt; 0, so it returns true; 2.0.5 against 2.0.5
        /// returns false.
        /// </summary>
        private bool IsSoftwareNewer(uint major, uint minor, uint revision)
        {
            uint maj, min, rev;

            Assembly assembly = Assembly.GetEntryAssembly();
            maj = (uint)assembly.GetName().Version.Major;
            min = (uint)assembly.GetName().Version.Minor;
            rev = (uint)assembly.GetName().Version.Build;

            if (major > maj)
                return true;
            if (major == maj)
            {
                if (minor > min)
                    return true;
                if (minor == min)
                {
                    if (revision > rev)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs on the worker thread with no UI. Each step runs only while result.success is still
        /// true, so the first failed step skips all later ones.
        /// </summary>
        private void threadHttp_DoWork(object sender, DoWorkEventArgs e)
        {
            WorkerArgs args = (WorkerArgs)e.Argument;
            FirmwareArgs result = new FirmwareArgs();

            string url, urlConfig, urlBin;
            string binUrl = "";
            string response = "";
            string uid = "";

            // Software uses the fixed constants, and firmware uses the URL parts supplied by the
            // device. url is kept as the base for resolving the final download link.
            if (args.software)
            {
                url = SOFTWARE_URL_BASE;
                urlConfig = SOFTWARE_URL_BASE + SOFTWARE_URL1;
                urlBin = SOFTWARE_URL_BASE + SOFTWARE_URL2;
            }
            else
            {
                url = args.device.FW_URL_BASE;
                urlConfig = args.device.FW_URL_BASE + args.device.FW_URL1;
                urlBin = args.device.FW_URL_BASE + args.device.FW_URL2;
            }

            // The routing flags are copied into the result because the completion handler receives
            // only e.Result, not the original argument.
            result.success = true;
            result.version = "";
            result.md5 = "";
            result.bin = null;
            result.ex = null;
            result.noUpdate = false;
            result.software = args.software;
            result.autoUpdate = args.autoUpdate;
            result.device = args.device;

            // Query the firmware UID
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(urlConfig);
                request.Method = "GET";

                var httpResponse = (HttpWebResponse)request.GetResponse();

                var streamReader = new StreamReader(httpResponse.GetResponseStream());
                response = streamReader.ReadToEnd();

                httpResponse.Close();
            }
            catch (Exception)
            {
                result.success = false;
            }

            // The version numbers are copied even when no UID was parsed, but the success flag
            // already blocks the later steps.
            if (result.success)
            {
                Utilities.firmwareId id;

                // Parse the firmware UID
                id = Utilities.GetFirmwareId(response);
                if (id.id != null)
                    uid = id.id;
                else
                    result.success = false;

                result.majorInt = id.majorInt;
                result.minorInt = id.minorInt;
                result.revisionInt = id.revisionInt;

                // When nothing is newer, noUpdate is set along with the failure, so handlers can
                // show "not new" rather than a download error.
                if (args.software)
                {
                    if (!IsSoftwareNewer(id.majorInt, id.minorInt, id.revisionInt))
                    {
                        result.success = false;
                        result.noUpdate = true;
                    }
                }
                else
                {
                    if (!args.device.IsFirmwareNewer(id.majorInt, id.minorInt, id.revisionInt))
                    {
                        result.success = false;
                        result.noUpdate = true;
                    }
                }
            }

            // The second request asks for the binary's location and overwrites response with that
            // reply.
            if (result.success)
            {
                // Query the URL for the firmware
                binUrl = String.Format(urlBin, uid);
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(binUrl);
                    request.Method = "GET";

                    var httpResponse = (HttpWebResponse)request.GetResponse();

                    var streamReader = new StreamReader(httpResponse.GetResponseStream());
                    response = streamReader.ReadToEnd();

                    httpResponse.Close();
                }
                catch (Exception)
                {
                    result.success = false;
                }
            }

            if (result.success)
            {
                // Parse the URL for the firmware
                binUrl = Utilities.GetFirmwareUrl(url, response);
                // An empty link from GetFirmwareUrl counts as failure. Otherwise the link is kept
                // in result.url, which threadSoftware_DoWork later downloads.
                if (binUrl.Length == 0)
                    result.success = false;
                else
                    result.url = binUrl;
            }

            // Only hardware - get the firmware
            if (result.success && !result.software)
            {
                // Query the firmware
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(binUrl);
                    request.Method = "GET";

                    var httpResponse = (HttpWebResponse)request.GetResponse();

                    var reader = new BinaryReader(httpResponse.GetResponseStream());
                    // ReadBytes returns at most the requested count. A result of exactly that
                    // length may be cut off, so it is treated as a failure rather than flashed.
                    result.bin = reader.ReadBytes(10000000);
                    if (result.bin == null || result.bin.GetLength(0) == 10000000)
                        result.success = false;

                    httpResponse.Close();
                }
                catch (Exception)
                {
                    result.success = false;
                }
            }

            e.Result = result;
        }

        /// <summary>
        /// Software results leave at once for SoftwareUpdate. For firmware, the image and the
        /// user's answers decide whether args.bin is set before threadFirmware starts, and that
        /// worker is started in every case.
        /// </summary>
        private void threadHttp_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            FirmwareArgs args = (FirmwareArgs)e.Result;

            Utilities.firmwareData data = new Utilities.firmwareData();
            bool update = false;
            bool manual = false;
            bool answer = true;

            if (args.software)
            {
                SoftwareUpdate(args);
                return;
            }

            // PID and VID are compared in lower case, so an image whose IDs differ only by letter
            // case is still accepted.
            string pid = args.device.PID.ToLower();
            string vid = args.device.VID.ToLower();

            if (args.success)
            {
                data = Utilities.GetFirmware(args.bin);

                if (data.bin != null && data.pid.ToLower() == pid && data.vid.ToLower() == vid)
                {
                    string fileVersion = Utilities.GetFirmwareVersion(data);
                    string deviceVersion = args.device.GetFirmwareVersion();

                    // The parsed image reports a version that differs from the one the server
                    // advertised. Answering No clears answer, which also skips the manual file
                    // fallback below.
                    if (data.majorInt != args.majorInt || data.minorInt != args.minorInt || data.revisionInt != args.revisionInt)
                    {
                        if (MessageBoxEx.Show(Dict["FirmwareUpdate_NotNew"], Dict["Dialog_Question"], MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                            answer = false;
                    }
                    else
                    {
                        if (MessageBoxEx.Show(String.Format(Dict["FirmwareUpdate_Confirm"], fileVersion, deviceVersion), Dict["Dialog_Question"], MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            update = true;
                        else
                            manual = true;
                    }
                }
            }
            else
            {
                // A failed download or a "nothing newer" result leads only to the manual path, and
                // only for a manual check.
                manual = true;
            }

            // Automatic checks never reach the file dialog. Example: an automatic run where the
            // user declines the confirm dialog gives update false, so args.bin becomes null and
            // nothing is flashed.
            if (((!update && !args.autoUpdate)) && answer)
            {
                // noUpdate takes precedence: the user is asked whether to pick a file although the
                // server had nothing newer.
                if (args.noUpdate)
                {
                    answer = (MessageBoxEx.Show(Dict["FirmwareUpdate_NotNew"], Dict["Dialog_Question"], MessageBoxButton.YesNo, MessageBoxImage.Question)) == MessageBoxResult.Yes;
                }
                else if (manual)
                {
                    answer = (MessageBoxEx.Show(Dict["FirmwareUpdate_New"], Dict["Dialog_Question"], MessageBoxButton.YesNo, MessageBoxImage.Question)) == MessageBoxResult.Yes;
                }
                if (answer)
                {
                    string filename = null;
                    OpenFileDialog dlg = new OpenFileDialog();
                    dlg.Filter = Dict["FirmwareUpdate_Filter"];
                    bool? result = dlg.ShowDialog();
                    if (result == true)
                        filename = dlg.FileName;

                    if (filename != null && filename.Length > 0)
                    {
                        byte[] bin = new byte[0];
                        try
                        {
                            bin = File.ReadAllBytes(filename);
                            data = Utilities.GetFirmware(bin);
                            if (data.bin != null && data.pid.ToLower() == pid && data.vid.ToLower() == vid)
                            {
                                string fileVersion = Utilities.GetFirmwareVersion(data);
                                string deviceVersion = args.device.GetFirmwareVersion();
                                // Versions are compared as strings. An equal version only shows an
                                // info message and leaves update false.
                                if (fileVersion == deviceVersion)
                                {
                                    MessageBoxEx.Show(String.Format(Dict["FirmwareUpdate_NotNew1"], fileVersion), Dict["Dialog_Info"], MessageBoxButton.OK, MessageBoxImage.Information);
                                }
                                else if (MessageBoxEx.Show(String.Format(Dict["FirmwareUpdate_Confirm"], fileVersion, deviceVersion), Dict["Dialog_Question"], MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                {
                                    update = true;
                                }
                            }
                            else
                            {
                                MessageBoxEx.Show(Dict["FirmwareUpdate_Invalid"], Dict["Dialog_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                        catch
                        {
                            MessageBoxEx.Show(Dict["FirmwareUpdate_Invalid"], Dict["Dialog_Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }

            // The parsed payload data.bin is flashed, not the raw download or the raw file bytes.
            if (update)
                args.bin = data.bin;
            else
                args.bin = null;

            // BeginFirmwareUpdate and BeginUpdate are matched by EndUpdate and EndFirmwareUpdate
            // in threadFirmware_RunWorkerCompleted under the same args.bin check. The device is
            // closed here, before flashing.
            if (args.bin != null)
            {
                if (args.device != null)
                    args.device.Close();

                iupdate.BeginFirmwareUpdate();
                iupdate.GetDevices().BeginUpdate();
            }

            this.threadFirmware.RunWorkerAsync(args);
        }

        /// <summary>
        /// Flashes only when an image was chosen. success stays false when args.bin is null or the
        /// download throws, and the exception is kept for the completion handler to log.
        /// </summary>
        private void threadFirmware_DoWork(object sender, DoWorkEventArgs e)
        {
            FirmwareArgs args = (FirmwareArgs)e.Argument;

            args.success = false;

            if (args.bin != null)
            {
                if (args.device != null)
                {
                    try
                    {
                        PELNENIX.DGT.Interfaces.Device device;

                        // The target is fetched again from iupdate rather than taken from
                        // args.device, which was closed before the worker started.
                        device = iupdate.GetDevice();

                        device.DownloadFirmware(args.bin);

                        args.success = true;

                        // Give the device time to restart
                        System.Threading.Thread.Sleep(2000);
                    }
                    catch (Exception ex)
                    {
                        args.ex = ex;
                    }
                }
            }

            e.Result = args;
        }

        /// <summary>
        /// Reopens devices, reports the result, and then always starts the software check, whether
        /// flashing succeeded, failed or was skipped.
        /// </summary>
        private void threadFirmware_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            FirmwareArgs args = (FirmwareArgs)e.Result;

            // This value is shown in the success message if the device cannot be reopened.
            String version = "0.0.0";

            Devices devs = iupdate.GetDevices();

            if (args.bin != null)
            {
                if (args.device != null)
                {
                    try
                    {
                        // If reopening fails, args.device becomes null, so the version stays at
                        // its default and the Success1 text is used.
                        args.device.Open(true, false);
                        args.device.IsActive = true;
                    }
                    catch
                    {
                        args.device.IsActive = false;
                        args.device = null;
                    }
                }

                // Errors while reopening the other inactive devices are ignored, so one failing
                // device does not stop the rest.
                foreach (PELNENIX.DGT.Interfaces.Device dev in devs)
                {
                    if (!dev.IsActive) // Try to open all devices not active
                    {
                        try
                        {
                            dev.Close();
                            dev.Open(true, false);
                        }
                        catch
                        {
                        }
                    }
                }

                devs.EndUpdate();

                iupdate.EndFirmwareUpdate();
            }

            // Only a device that reopened reports a version. Otherwise "0.0.0" is kept.
            if (args.device != null)
            {
                version = args.device.GetFirmwareVersion();
            }

            // Remove Blue frame
            iupdate.UpdateCompleted(State.FIRMWARE, args.success);

            if (args.ex != null)
            {
                Logger.GetInstance().Err(string.Format("Firmware update failed: {0}\n", args.ex));
                Logger.GetInstance().ErrorMessageBox();
            }
            else if (args.success)
            {
                if (args.device != null)
                {

                    MessageBoxEx.Show(String.Format(Dict["FirmwareUpdate_Success"], version), Dict["Dialog_Info"],
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBoxEx.Show(String.Format(Dict["FirmwareUpdate_Success1"], version), Dict["Dialog_Info"],
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }

            // Start software update

            WorkerArgs worker_args = new WorkerArgs();
            // The device is passed on, but the software stage uses the fixed server constants and
            // does not use the device.
            worker_args.software = true;
            worker_args.autoUpdate = args.autoUpdate;
            worker_args.device = args.device;

            this.threadHttp.RunWorkerAsync(worker_args);
        }

        /// <summary>
        /// Asks the user on the UI side before the installer download. A declined prompt sets
        /// noUpdate, so the final handler shows no failure message. threadSoftware is always
        /// started so the chain can finish.
        /// </summary>
        private void SoftwareUpdate(FirmwareArgs args)
        {

            // For an automatic run a failure stays silent here, and the final handler still runs.
            if (!args.success && !args.autoUpdate)
            {
                MessageBoxEx.Show(Dict["SoftwareUpdate_NotNew"], Dict["Dialog_Info"],
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                if (args.success)
                {
                    uint maj, min, rev;

                    Assembly assembly = Assembly.GetEntryAssembly();
                    maj = (uint)assembly.GetName().Version.Major;
                    min = (uint)assembly.GetName().Version.Minor;
                    rev = (uint)assembly.GetName().Version.Build;

                    // The format text gets six numbers: first the offered major, minor and
                    // revision, then the running assembly's.
                    if (MessageBoxEx.Show(String.Format(Dict["SoftwareUpdate_Confirm"], args.majorInt, args.minorInt,
                        args.revisionInt, maj, min, rev), Dict["Dialog_Question"],
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        args.success = false;
                        args.noUpdate = true;
                    }
                }
            }

            this.threadSoftware.RunWorkerAsync(args);
        }

        /// <summary>
        /// Downloads the installer from args.url only when the user agreed. A read of exactly the
        /// requested length counts as failure, like the firmware cap.
        /// </summary>
        private void threadSoftware_DoWork(object sender, DoWorkEventArgs e)
        {
            FirmwareArgs args = (FirmwareArgs)e.Argument;

            if (args.success)
            {
                // Query the software
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(args.url);
                    request.Method = "GET";

                    var httpResponse = (HttpWebResponse)request.GetResponse();

                    var reader = new BinaryReader(httpResponse.GetResponseStream());
                    args.bin = reader.ReadBytes(20000000);
                    if (args.bin == null || args.bin.GetLength(0) == 20000000)
                        args.success = false;

                    httpResponse.Close();
                }
                catch (Exception)
                {
                    args.success = false;
                }
            }

            e.Result = args;
        }

        /// <summary>
        /// The installer is only saved where the user chooses, never run. This handler ends the
        /// chain by reporting ALL and clearing isUpdating.
        /// </summary>
        private void threadSoftware_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // 374DE290-123F-4565-9164-39C4925E467B  Downloads
            Guid DownloadsID = new Guid("374DE290-123F-4565-9164-39C4925E467B");

            FirmwareArgs args = (FirmwareArgs)e.Result;

            string filename = null;
            string downloadsFolder = null;

            if (args.success)
            {
                SaveFileDialog dlg = new SaveFileDialog();
                // The last URL segment is offered as the file name. Example: a link ending in
                // "/files/setup.zip" suggests "setup.zip".
                String[] urlparts = args.url.Split('/');
                if (urlparts.Length > 0)
                    dlg.FileName = urlparts[urlparts.Length - 1];
                dlg.Filter = Dict["SoftwareUpdate_Filter"];
                // The return code is not checked. Only a non-null path changes the dialog's
                // starting folder.
                SHGetKnownFolderPath(DownloadsID, 0, IntPtr.Zero, out downloadsFolder);
                if (downloadsFolder != null)
                    dlg.InitialDirectory = downloadsFolder;
                bool? result = dlg.ShowDialog();
                if (result == true)
                    filename = dlg.FileName;

                if (filename != null && filename.Length > 0)
                {
                    try
                    {
                        File.WriteAllBytes(filename, args.bin);
                    }
                    catch
                    {
                        MessageBoxEx.Show(Dict["SoftwareUpdate_StoreFailed"], Dict["Dialog_Info"], MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            else
            {
                // No message appears for a declined prompt, a "nothing newer" result or an
                // automatic run. Only a manual run that failed otherwise reports a download
                // failure.
                if (!args.noUpdate && !args.autoUpdate)
                {
                    MessageBoxEx.Show(Dict["SoftwareUpdate_DownloadFailed"], Dict["Dialog_Info"], MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }

            // Remove Blue frame
            iupdate.UpdateCompleted(State.ALL, args.success);
            // Cleared only here, so IsUpdating stays true through all four worker stages.
            this.isUpdating = false;
        }
    }
}
