/*
 * Runs the main window. It opens the device list, makes the first device active, loads that
 * device's saved PresetData and effect chains, and sends them to the hardware together with the
 * mixer of the device's model. The mixer and ducker panels are built in code from PresetData, and
 * its per-input flags are reached by field name through reflection, so those names must match
 * PresetData's fields. Device writes go through Safe, which logs failures instead of throwing.
 * SetupDevice must run again whenever the device changes or is reopened, and SaveSettings must run
 * before a device is lost or the program hides.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Controls;
using PELNENIX.DGT.Control;
using PELNENIX.DGT.Interfaces;

namespace quarovo
{
    /// <summary>
    /// The main window: opens the devices, keeps the live settings of the active one (PresetData,
    /// the effect chains, the LEDs) and joins the panels, the mixer and the device.
    /// </summary>
    public partial class MainFrame : Window, IGetDeviceInfo, ISetMixer, ISetFx, ISetDucker, ISetLeds, IUpdate,
        ILinkSettings, IPreampCtrlButtonPressed, IFxParent, IApplyPreset, MeteringSource
    {
        /// <summary>
        /// Registry key under the current user that holds window positions as prefix + "Left" and
        /// prefix + "Top" DWORD values.
        /// </summary>
        private const string RegPath = @"SOFTWARE\Pelnenix GmbH\quarovo";
        private const string PresetFile = "PresetData.xml";
        /// <summary>
        /// Sizes fxData and compressorWnd. Click_Fx maps the two Fx buttons to instances 0 and 1.
        /// </summary>
        private const int FxCount = 2;

        // PresetData's names of the mixer inputs, in the link order of SettingsCtrl.
        private static readonly string[] inIds = { "00", "01", "02", "1", "2", "3" };

        /// <summary>
        /// Set by the constructor and returned by GetInstance.
        /// </summary>
        private static MainFrame instance;

        private Devices devices;
        private Device device;
        private Mixer mixer;
        private PresetData presetData = new PresetData();
        /// <summary>
        /// Created once in the constructor. SetupDevice copies loaded data into these same objects
        /// instead of replacing them, and ApplyFxSettings finds an instance by comparing references
        /// with them.
        /// </summary>
        private PresetFxData[] fxData = new PresetFxData[FxCount];
        /// <summary>
        /// Created on first use by the LedData property.
        /// </summary>
        private PresetLedSettingsData ledData;
        private DuckerResponse duckerResponse;
        private Updater updater;
        private CompressorWnd[] compressorWnd = new CompressorWnd[FxCount];
        private DispatcherTimer meterTimer;

        /// <summary>
        /// Sends the device library's errors and messages to the Logger; an exception is logged
        /// with its full text.
        /// </summary>
        private class ExceptionHandler : IExceptionHandler
        {
            public void HandleException(Exception ex) { Logger.GetInstance().Err(ex.ToString() + "\n"); }
            public void Log(string msg) { Logger.GetInstance().Err(msg); }
            public void Info(string msg) { Logger.GetInstance().Info(msg); }
        }

        #region start, stop
        public MainFrame(bool restart)
        {
            instance = this;
            InitializeComponent();
            // Restores the last saved position, but ignores one that lies outside every screen.
            RestorePos("Main_", this, true);
            Preamp.setIPreampCtrlButtonPressed(this);
            PreampMic.setIPreampCtrlButtonPressed(this);
            // These objects must exist before SelectDevice, because SetupDevice copies into them.
            for (int i = 0; i < FxCount; i++) fxData[i] = new PresetFxData(this);

            devices = new Devices(ResourceStrings.Dict, restart, new ExceptionHandler());
            // The list is filled before the handler is attached, so the first selection comes from
            // the direct SelectDevice call, not from the event.
            devices.Refresh();
            devices.ListChanged += OnDevicesChanged;
            SelectDevice();

            meterTimer = new DispatcherTimer();
            meterTimer.Tick += OnMeterTimer;
            // Meters are polled every 50 ms, but the timer is started only in Resume,
            // EndFirmwareUpdate and on power resume.
            meterTimer.Interval = TimeSpan.FromMilliseconds(50);

            updater = new Updater(this);
            // From the message loop, so the update's completion comes back to this thread.
            Dispatcher.BeginInvoke(new Action(updater.AutoUpdate));
        }

        public static MainFrame GetInstance() { return instance; }

        // The first device becomes the active one; Open has already brought its last settings into it.
        private void SelectDevice()
        {
            // The outgoing device's settings are saved before device is replaced. On the first
            // call device is null, so SaveSettings returns at once.
            SaveSettings();
            // Closes the docked panels and the compressor windows that belong to the previous
            // device.
            CloseDockedFxCtrl(true, true);
            // Only devices[0] is ever made active. With no devices, device stays null and
            // SetupDevice leaves mixer null.
            device = devices.Count > 0 ? devices[0] : null;
            if (device != null) device.IsActive = true;
            SetupDevice();
        }

        private void OnDevicesChanged(object sender, ListChangedEventArgs e)
        {
            // Reselects when a device appears while none is active, or when the active device is
            // gone; other list changes keep the current device.
            if (device == null ? devices.Count > 0 : !devices.Contains(device)) SelectDevice();
        }

        /// <summary>
        /// The saved preset files are kept per device type through this value.
        /// </summary>
        private XmlHelper.EnumDeviceType FileType() { return (XmlHelper.EnumDeviceType)device.DeviceType; }

        /// <summary>
        /// Instance 1 gives "PresetFx1.xml".
        /// </summary>
        private static string FxFile(int i) { return "PresetFx" + i + ".xml"; }

        // Loads the device's saved presets and sends them, with the mixer of its model, to it.
        private void SetupDevice()
        {
            // Cleared first, so that BuildMixer and SetupDucker, which run even without a device,
            // build empty or disabled panels.
            mixer = null;
            if (device != null)
            {
                XmlHelper.EnumDeviceType type = FileType();
                // A null result from Load gives fresh defaults.
                presetData = XmlHelper.Load<PresetData>(type, PresetFile) ?? new PresetData();
                // The mode is taken from the device, not from the file.
                presetData.deviceMode = device.MixerModeUi;
                for (int i = 0; i < FxCount; i++)
                {
                    PresetFxData d = XmlHelper.Load<PresetFxData>(type, FxFile(i)) ?? new PresetFxData();
                    // Copy keeps the same PresetFxData object; name is assigned on its own line as
                    // well.
                    fxData[i].Copy(d);
                    fxData[i].name = d.name;
                }
                duckerResponse = new DuckerResponse(type);
            }

            Preamp.SetupDevice(this);
            Preamp.ApplyPreset(this);
            PreampMic.SetupDevice(this);
            PreampMic.ApplyPreset(this);

            if (device != null)
            {
                // STREAM4x5 gets the 8x6 mixer and every other model gets the 6x2 mixer. IsDGT and
                // HwPairs rely on the same split.
                mixer = device.DeviceType == EnumDeviceType.STREAM4x5 ? (Mixer)new Mixer8x6(this) : new Mixer6x2(this);
                // The first input pair follows the preamp link, which SyncLink keeps true later
                // on.
                presetData.input0Link = presetData.preampLink;
                mixer.SetupDevice(presetData, presetData.input0Link);
                // Sends both effect chains to the device.
                for (int i = 0; i < FxCount; i++) SetFxData(i);
            }
            BuildMixer();
            SetupDucker();
            SettingsButton.IsEnabled = Fx1Button.IsEnabled = Fx2Button.IsEnabled = device != null;
            LedsButton.Visibility = device != null && device.HasLeds() ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SaveSettings()
        {
            // Without a device there is nothing to save.
            if (device == null) return;
            try
            {
                // The preamp panels first write their state into presetData, so the file includes
                // it.
                Preamp.SavePreset(this);
                PreampMic.SavePreset(this);
                XmlHelper.EnumDeviceType type = FileType();
                XmlHelper.Save(type, PresetFile, presetData);
                for (int i = 0; i < FxCount; i++) XmlHelper.Save(type, FxFile(i), fxData[i]);
                // After the files are written, the device is asked to store its own settings.
                device.SaveSettingsToStorage(false);
            }
            catch (Exception ex)
            {
                // A failure stops the save at that step and is only logged; files written before
                // it stay written.
                Logger.GetInstance().Err(string.Format("SaveSettings(): {0}\n", ex.Message));
            }
        }

        public void Resume()
        {
            Show();
            meterTimer.Start();
            foreach (CompressorWnd w in compressorWnd) if (w != null) w.Resume();
        }

        // exit: the program ends, the effect windows are closed; otherwise all is hidden.
        public void Suspend(bool exit)
        {
            // The position and settings are saved in every case, whether the program hides or
            // exits.
            SavePos();
            SaveSettings();
            meterTimer.Stop();
            for (int i = 0; i < FxCount; i++)
            {
                if (compressorWnd[i] == null) continue;
                // On exit, FxCloseChild closes the window and clears its slot. On hide the window
                // is only suspended, so Resume can bring it back.
                if (exit) FxCloseChild(compressorWnd[i]);
                else compressorWnd[i].Suspend();
            }
            if (!exit) Hide();
        }

        public void OnPowerState(PowerState state)
        {
            switch (state)
            {
                case PowerState.SESSION_ENDING:
                    // At session end the program saves and closes as it does on exit.
                    Suspend(true);
                    break;
                case PowerState.SUSPEND:
                    // On sleep the settings are saved and metering stops; the window is left as it
                    // is.
                    SaveSettings();
                    meterTimer.Stop();
                    break;
                case PowerState.RESUME:
                    // On resume the device list is read again and the active device's settings are
                    // sent again.
                    devices.Refresh();
                    SetupDevice();
                    // Metering restarts only if the window is showing.
                    if (IsVisible) meterTimer.Start();
                    break;
            }
        }

        // Closing the window hides it; the tray's Exit ends the program.
        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Cancelling keeps the window object alive, so Resume can show it again.
            e.Cancel = true;
            Suspend(false);
        }

        public void SavePos() { SavePos("Main_", this); }

        public static void SavePos(string keyPrefix, Window w)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
            {
                // The int cast truncates the position to whole units.
                key.SetValue(keyPrefix + "Left", (int)w.Left, RegistryValueKind.DWord);
                key.SetValue(keyPrefix + "Top", (int)w.Top, RegistryValueKind.DWord);
            }
        }

        // keepOnScreen: a stored position outside the screens is not used.
        public static void RestorePos(string keyPrefix, Window w, bool keepOnScreen)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegPath))
            {
                // A missing key or value leaves the window where WPF places it.
                object left = key == null ? null : key.GetValue(keyPrefix + "Left");
                object top = key == null ? null : key.GetValue(keyPrefix + "Top");
                if (left == null || top == null) return;
                double x = Convert.ToDouble(left), y = Convert.ToDouble(top);
                // Only the top-left corner is checked. With a virtual screen from 0 and 1920 wide,
                // a stored Left of 1920 is rejected and 1919 is accepted.
                if (keepOnScreen && (x < SystemParameters.VirtualScreenLeft || x >= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
                    || y < SystemParameters.VirtualScreenTop || y >= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight))
                {
                    return;
                }
                // Manual makes WPF use Left and Top instead of another startup location.
                w.WindowStartupLocation = WindowStartupLocation.Manual;
                w.Left = x;
                w.Top = y;
            }
        }
        #endregion

        #region helpers
        /// <summary>
        /// Runs a device call; any exception is logged with the call's name and then swallowed.
        /// </summary>
        private static void Safe(string call, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Logger.GetInstance().Err(string.Format("{0}: {1}\n", call, ex.Message));
            }
        }

        // For values polled by timers: a failed read gives the fallback, unlogged.
        private static double Get(Func<double> read, double fallback)
        {
            try
            {
                return read();
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Looks up a public PresetData field by name. The flag, mute and selector names below are
        /// built to match these fields exactly, for example "input1MuteLink" or "hwSel2".
        /// </summary>
        private static FieldInfo Field(string name) { return typeof(PresetData).GetField(name); }

        /// <summary>
        /// The value is unboxed as bool, so the named field must be of type bool.
        /// </summary>
        private bool Flag(string name) { return (bool)Field(name).GetValue(presetData); }

        private void SetFlag(string name, bool value) { Field(name).SetValue(presetData, value); }

        // The hardware output pairs the mixer routes: speaker, headphone, phone, In56 for 8x6;
        // headphone and In56 for 6x2.
        private int[] HwPairs() { return mixer is Mixer8x6 ? new int[] { 0, 1, 2, 3 } : new int[] { 1, 3 }; }

        /// <summary>
        /// idxHw 2 reads presetData.hwSel2.
        /// </summary>
        private OutSelectionHW HwSel(int idxHw) { return (OutSelectionHW)Field("hwSel" + idxHw).GetValue(presetData); }

        // After a solo change every pair is routed again, as solo replaces its selection.
        private void RouteAll()
        {
            if (mixer == null) return;
            // Each pair is routed again with its own selection, then attenuation is recomputed for
            // the new routing.
            foreach (int h in HwPairs()) mixer.RouteHw(presetData, presetData.input0Link, h, HwSel(h));
            mixer.UpdateAttenuation(presetData);
        }

        // The preamp's link is the link of the first input pair in the mixer.
        private void SyncLink()
        {
            // The matrix is updated only when the link actually changed.
            if (presetData.input0Link != presetData.preampLink)
            {
                presetData.input0Link = presetData.preampLink;
                if (mixer != null) mixer.UpdateMatrix(presetData, presetData.input0Link);
            }
        }
        #endregion

        #region panels
        private void Dock(UserControl ctrl)
        {
            // Docking a panel also closes the docked preset control.
            DockedPreset.Content = null;
            Docked.Content = ctrl;
        }

        private void Click_Settings(object sender, RoutedEventArgs e)
        {
            SettingsCtrl ctrl = new SettingsCtrl(this, this);
            ctrl.SetSettingsData(this, presetData);
            Dock(ctrl);
        }

        private void Click_Fx(object sender, RoutedEventArgs e)
        {
            // Any sender other than Fx1Button is taken as the second instance.
            int i = sender == Fx1Button ? 0 : 1;
            FxCtrl ctrl = new FxCtrl(i, this, this);
            // Instance 0 fills the title format with 1.
            ctrl.FxTitle = string.Format(ResourceStrings.Dict["Title_Fx_Input"], i + 1);
            Dock(ctrl);
        }

        private void Click_Leds(object sender, RoutedEventArgs e) { onPreampCtrlLedsButtonPressed(); }

        private PresetLedSettingsData LedData
        {
            get
            {
                if (ledData == null) ledData = new PresetLedSettingsData(this);
                return ledData;
            }
        }

        public void CloseDockedSettingsCtrl() { Dock(null); }

        public void CloseDockedLedSettingsCtrl() { Dock(null); }

        // Closes the docked panel; closePresetCtrl: the preset control too; closeFxWindows: the effect windows too.
        public void CloseDockedFxCtrl(bool closePresetCtrl, bool closeFxWindows)
        {
            Docked.Content = null;
            if (closePresetCtrl) DockedPreset.Content = null;
            // closeFxWindows is part of the loop condition, so when it is false no window is
            // touched.
            for (int i = 0; closeFxWindows && i < FxCount; i++) if (compressorWnd[i] != null) FxCloseChild(compressorWnd[i]);
        }

        public void OpenDockedPresetCtrl(string title, IPreset preset, bool dirty)
        {
            PresetCtrl ctrl = new PresetCtrl();
            ctrl.Title = title;
            ctrl.Init(preset, dirty);
            DockedPreset.Content = ctrl;
        }

        // data is the panel's copy; the preset control works on the live settings, which SetLedsSafe keeps equal to it.
        public void OpenDockedLedsPresetCtrl(PresetLedSettingsData data)
        {
            // The live LED data takes the panel's values before the preset control reads them; the
            // control opens with dirty false.
            LedData.Copy(data);
            OpenDockedPresetCtrl(ResourceStrings.Dict["Led_Settings"], LedData, false);
        }

        // A press outside the docked preset control closes it, and the effect windows' preset popups.
        public void TryClosePresetCtrl()
        {
            // A press over the preset control itself keeps it open.
            if (DockedPreset.Content != null && !DockedPreset.IsMouseOver) DockedPreset.Content = null;
            foreach (CompressorWnd w in compressorWnd) if (w != null) w.TryClosePresetCtrl();
        }

        // A press outside a fader's or the effect panel's text box also commits the value typed there.
        private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            TryClosePresetCtrl();
            // faders holds the mixer sliders built by BuildMixer.
            foreach (SliderCtrl s in faders) s.CheckKeyboardInputFocus(e);
            DuckerThreshold.CheckKeyboardInputFocus(e);
            DuckerDepth.CheckKeyboardInputFocus(e);
            FxCtrl fx = Docked.Content as FxCtrl;
            if (fx != null) fx.CheckKeyboardInputFocus(e);
        }
        #endregion

        #region meters
        /// <summary>
        /// Converts a 16-bit peak sample to dBFS, then to SliderCtrl's linear scale. A peak of
        /// 32767 gives 0 dB and 3277 gives about -20 dB; a peak of 0 passes negative infinity to
        /// dbToLin.
        /// </summary>
        private static double MeterLevel(short peak) { return SliderCtrl.dbToLin(20.0 * Math.Log10(Math.Abs((double)peak) / 32767.0)); }

        // Input levels and clip lights of the preamp panel; a failed read leaves them as they are.
        private void OnMeterTimer(object sender, EventArgs e)
        {
            if (device == null) return;
            try
            {
                // ReadVolumes refreshes the peak and clip values read below; if it throws, this
                // tick is skipped.
                device.ReadVolumes();
            }
            catch (Exception)
            {
                return;
            }
            double l1 = MeterLevel(device.InputVolumePeak[0]), l2 = MeterLevel(device.InputVolumePeak[1]);
            // DGT models show their input levels on the mic preamp panel, STREAM4x5 on the other
            // one.
            if (IsDGT())
            {
                PreampMic.Level1 = l1;
                PreampMic.Level2 = l2;
                // This method only switches clip lights on; it never clears them.
                if (device.InputClipping1) PreampMic.IsClipping1 = true;
                if (device.InputClipping2) PreampMic.IsClipping2 = true;
            }
            else
            {
                Preamp.Level1 = l1;
                Preamp.Level2 = l2;
                if (device.InputClipping1) Preamp.IsClipping1 = true;
                if (device.InputClipping2) Preamp.IsClipping2 = true;
            }
        }

        // A failed read leaves pcount, which the reader counts as a stale value.
        public void GetValue(MeterData meterSpec)
        {
            try
            {
                device.UpdateMeter(meterSpec);
            }
            catch (Exception)
            {
            }
        }

        private double Meter(Pin pin)
        {
            // Only GetDuckerKey calls this, after checking mixer.
            MeterData m = mixer.GetMeterData(pin);
            GetValue(m);
            return m.val;
        }
        #endregion

        #region IGetDeviceInfo, IUpdate
        public Devices GetDevices() { return devices; }

        public Device GetDevice() { return device; }

        public PresetData GetPreset() { return presetData; }

        /// <summary>
        /// True for any model other than STREAM4x5, and false without a device.
        /// </summary>
        public bool IsDGT() { return device != null && device.DeviceType != EnumDeviceType.STREAM4x5; }

        public Updater GetUpdater() { return updater; }

        public int BeginFirmwareUpdate()
        {
            // Metering stops and the settings are saved before the update. Both methods always
            // return 0.
            meterTimer.Stop();
            SaveSettings();
            return 0;
        }

        // The device was opened again: the settings go to it again.
        public int EndFirmwareUpdate()
        {
            SetupDevice();
            if (IsVisible) meterTimer.Start();
            return 0;
        }

        public void UpdateCompleted(Updater.State state, bool success)
        {
            SettingsCtrl ctrl = Docked.Content as SettingsCtrl;
            // Only a docked SettingsCtrl is told the result.
            if (ctrl != null) ctrl.Completed(state, success);
        }
        #endregion

        #region ISetMixer
        public void SetMixerWeightSafe(MeterData.ChannelType inType, int inIdx, MeterData.ChannelType outType, int outIdx, double weight)
        {
            // Without a device the call fails inside Safe and is only logged.
            Safe("SetMixerWeight", () => device.SetMixerWeight(inType, inIdx, outType, outIdx, weight));
        }

        public void SetOutAttenuationSafe(MeterData.ChannelType type, int idx, double linear)
        {
            Safe("SetOutAttenuation", () => device.SetOutAttenuation(type, idx, linear));
        }

        // Stages applied one after the other give their product.
        public void SetOutAttenuationSafe(MeterData.ChannelType type, int idx, double[] stages)
        {
            // The stages 0.5 and 0.5 give 0.25.
            double linear = 1.0;
            foreach (double s in stages) linear *= s;
            SetOutAttenuationSafe(type, idx, linear);
        }

        public bool IsSolo()
        {
            // Any input with its Solo flag set, or either solo bus, puts the mixer in solo mode.
            foreach (string id in inIds) if (Flag("input" + id + "Solo")) return true;
            return presetData.monitorSolo || presetData.outputSolo;
        }
        #endregion

        #region ISetFx, IFxParent, IApplyPreset
        public PresetFxData GetFxPreset(int instance) { return fxData[instance]; }

        /// <summary>
        /// Only the dirty flag from GetInfo is used.
        /// </summary>
        private static bool IsDirty(IPreset preset)
        {
            System.Collections.Generic.List<PresetDataBase> factoryList, userList;
            int current;
            bool isFactory, isDirty;
            preset.GetInfo(out factoryList, out userList, out current, out isFactory, out isDirty);
            return isDirty;
        }

        public PresetFxDirty GetFxDirty(int instance)
        {
            PresetFxData d = fxData[instance];
            PresetFxDirty dirty = new PresetFxDirty();
            // Each part of the chain reports its own dirty state as an IPreset.
            dirty.fxDirty = IsDirty(d);
            dirty.fxCompressorDirty = IsDirty(d.compressor);
            dirty.fxEqualizerDirty = IsDirty(d.equalizer);
            dirty.fxReverbDirty = IsDirty(d.reverb);
            return dirty;
        }

        /// <summary>
        /// Two pins per effect, in FxType order (compressor, equalizer, reverb), each with instance
        /// 0 and then instance 1.
        /// </summary>
        private static readonly Pin[] fxPins = { Pin.inFx1In0, Pin.inFx1In1, Pin.inFx2In0, Pin.inFx2In1, Pin.inFx3In0, Pin.inFx3In1 };

        // The meters FX1 to FX3 sit before the compressor, the equalizer and the reverb: an
        // effect's input is its meter, its output the next one.
        public void GetFxMeteringSource(FxType fxtype, int instance, out MeteringSource src, out MeterData inspec, out MeterData outspec)
        {
            // Equalizer instance 1 gives 2 * 1 + 1 = 3, so inFx2In1 is the input and inFx3In1
            // (index 5) is the output. The reverb's indices 4 and 5 have no following pin, so its
            // outspec is null.
            int i = 2 * (int)fxtype + instance;
            src = this;
            inspec = mixer.GetMeterData(fxPins[i]);
            outspec = i + 2 < fxPins.Length ? mixer.GetMeterData(fxPins[i + 2]) : null;
        }

        /// <summary>
        /// Returns 0 when the read fails.
        /// </summary>
        public double GetFxCompressorMeter(int instance) { return Get(() => device.GetFxDouble(instance, FxProp.CompressorMeter), 0.0); }

        public bool GetFxLinked() { return presetData.preampLink; }

        // The value also goes into the live effect chain, which the dirty marks compare.
        public void SetFxSafe(int instance, FxProp prop, bool value)
        {
            // The device is written first; the live chain is updated even when the write failed.
            Safe("SetFx", () => device.SetFx(instance, prop, value));
            PresetFxData d = fxData[instance];
            switch (prop)
            {
                // Props with no case here, such as EqualizerBypass and ReverbBypass, go only to
                // the device.
                case FxProp.Enabled: d.enabled = value; break;
                case FxProp.CompressorEnabled: d.compressor.enabled = value; break;
                case FxProp.CompressorBypass: d.compressor.bypass = value; break;
                case FxProp.CompressorAutoMakeUp: d.compressor.autoMakeUp = value; break;
                case FxProp.CompressorCharacter: d.compressor.character = value; break;
                case FxProp.EqualizerEnabled: d.equalizer.enabled = value; break;
                case FxProp.ReverbEnabled: d.reverb.enabled = value; break;
            }
        }

        public void SetFxSafe(int instance, FxProp prop, double value)
        {
            // The device returns the value it accepted, and that value is stored instead of the
            // requested one. If the call throws, the requested value is kept.
            Safe("SetFx", () => value = device.SetFx(instance, prop, value));
            PresetFxCompressorData c = fxData[instance].compressor;
            switch (prop)
            {
                case FxProp.CompressorAttack: c.attack = value; break;
                case FxProp.CompressorRelease: c.release = value; break;
                case FxProp.CompressorThreshold: c.threshold = value; break;
                case FxProp.CompressorCompression: c.compression = value; break;
                case FxProp.CompressorMakeUpGain: c.makeUpGain = value; break;
            }
        }

        // Sends the live effect chain of the instance to the device.
        public void SetFxData(int instance)
        {
            PresetFxData d = fxData[instance];
            PresetFxCompressorData c = d.compressor;
            // The effect enable is sent first, then the compressor's switches and values, then the
            // equalizer and the reverb. Each of those two has its bypass sent as the inverse of
            // its enabled flag.
            SetFxSafe(instance, FxProp.Enabled, d.enabled);
            SetFxSafe(instance, FxProp.CompressorEnabled, c.enabled);
            SetFxSafe(instance, FxProp.CompressorBypass, c.bypass);
            SetFxSafe(instance, FxProp.CompressorAutoMakeUp, c.autoMakeUp);
            SetFxSafe(instance, FxProp.CompressorCharacter, c.character);
            SetFxSafe(instance, FxProp.CompressorAttack, c.attack);
            SetFxSafe(instance, FxProp.CompressorRelease, c.release);
            SetFxSafe(instance, FxProp.CompressorThreshold, c.threshold);
            SetFxSafe(instance, FxProp.CompressorCompression, c.compression);
            SetFxSafe(instance, FxProp.CompressorMakeUpGain, c.makeUpGain);
            SetFxSafe(instance, FxProp.EqualizerEnabled, d.equalizer.enabled);
            SetFxSafe(instance, FxProp.EqualizerBypass, !d.equalizer.enabled);
            SetFxSafe(instance, FxProp.ReverbEnabled, d.reverb.enabled);
            SetFxSafe(instance, FxProp.ReverbBypass, !d.reverb.enabled);
        }

        public void ApplyFxSettings(IPreset preset)
        {
            for (int i = 0; i < FxCount; i++)
            {
                PresetFxData d = fxData[i];
                // A reference comparison: the preset is the whole chain or one of its three
                // effects.
                if (preset == d || preset == d.compressor || preset == d.equalizer || preset == d.reverb)
                {
                    // FxCtrl.SetData has the chain sent by SetFxData.
                    FxCtrl ctrl = DockedFxCtrl(i);
                    if (ctrl != null) ctrl.SetData();
                    else SetFxData(i);
                    // An open compressor window is refreshed in either case.
                    if (compressorWnd[i] != null) compressorWnd[i].SetData(i);
                }
            }
        }

        private FxCtrl DockedFxCtrl(int instance)
        {
            FxCtrl ctrl = Docked.Content as FxCtrl;
            return ctrl != null && ctrl.GetInstance() == instance ? ctrl : null;
        }

        public void FxGlobalEnabled(bool enabled)
        {
            FxCtrl ctrl = Docked.Content as FxCtrl;
            // Only the compressor window of the docked panel's instance is told.
            if (ctrl != null && compressorWnd[ctrl.GetInstance()] != null) compressorWnd[ctrl.GetInstance()].SetGlobalEnabled(enabled);
        }

        public void FxBypass(FxType fxType, int instance, bool enabled)
        {
            // Only a compressor bypass affects a window; all other calls are ignored here.
            if (fxType == FxType.FX_COMPRESSOR && compressorWnd[instance] != null) compressorWnd[instance].SetData(instance);
        }

        public void FxEnabled(FxType fxType, int instance, bool enabled)
        {
            FxCtrl ctrl = DockedFxCtrl(instance);
            if (ctrl != null) ctrl.Enabled(fxType, enabled);
        }

        // Only the compressor has a window.
        public void FxOpen(FxType fxType, int instance)
        {
            if (fxType != FxType.FX_COMPRESSOR) return;
            if (compressorWnd[instance] == null)
            {
                compressorWnd[instance] = new CompressorWnd(instance, this, this);
                // Owned by the main window, so WPF keeps it above the main window and minimizes it
                // with it.
                compressorWnd[instance].Owner = this;
                compressorWnd[instance].Show();
            }
            // An existing window is brought to the front instead of opening a second one.
            compressorWnd[instance].Activate();
        }

        public void FxCloseChild(CompressorWnd child)
        {
            // A window that is not in the array is still closed.
            int i = Array.IndexOf(compressorWnd, child);
            if (i >= 0) compressorWnd[i] = null;
            child.Close();
        }
        #endregion

        #region ISetLeds, IApplyPreset
        public int SetLedsSafe(LedSettings settings, PresetLedSettingsData data, SetLedsAction action)
        {
            int ret = 0;
            // The LED action only sends to the device, PRESET only records the preset, and any
            // other action does both.
            if (action != SetLedsAction.LED)
            {
                LedData.Copy(data);
                // The name comes from LedSettingsCtrl's preset table at data.index.
                LedData.name = LedSettingsCtrl.Presets[data.index].name;
            }
            if (action != SetLedsAction.PRESET)
            {
                // The result is -1 if the device call throws, otherwise the device's result; it is
                // 0 when nothing is sent.
                ret = -1;
                Safe("SetLedSettings", () => ret = device.SetLedSettings(settings));
            }
            return ret;
        }

        // A preset picked in the preset control: its defaults go to the LEDs.
        public void ApplyLedSettings(string name)
        {
            // An unknown name is ignored.
            int index = Array.FindIndex(LedSettingsCtrl.Presets, p => p.name == name);
            if (index < 0) return;
            LedData.index = index;
            LedData.name = name;
            LedSettingsCtrl ctrl = Docked.Content as LedSettingsCtrl;
            // A docked LED panel is given the data; without one, the LEDs are set directly.
            if (ctrl != null) ctrl.SetData(LedData, true);
            else LedSettingsCtrl.SetLeds(LedData, this, this);
        }
        #endregion

        #region ISetDucker
        public void SetDuckerSafe(int instance, DuckerProp prop, bool value) { Safe("SetDucker", () => device.SetDucker(instance, prop, value)); }

        public void SetDuckerSafe(int instance, DuckerProp prop, double value) { Safe("SetDucker", () => device.SetDucker(instance, prop, value)); }

        // value is the depth in dB; the response file gives delay, attack and release for it.
        public void SetDuckerResponseSafe(int instance, double value)
        {
            // The response table maps the depth to one set of timing values, and the three
            // intervals are sent in turn.
            DuckerResponse.Tick tick = duckerResponse.GetTick(value);
            SetDuckerSafe(instance, DuckerProp.DelayInterval, tick.delayMs);
            SetDuckerSafe(instance, DuckerProp.AttackInterval, tick.attackMs);
            SetDuckerSafe(instance, DuckerProp.ReleaseInterval, tick.releaseMs);
        }

        // The key level (linear) from the input meters; INPUT12 takes the louder.
        public double GetDuckerKey(int instance, DuckerKeyChannel ch)
        {
            double key = 0.0;
            if (mixer == null) return key;
            // INPUT1 and INPUT12 read input 1's meter; INPUT2 and INPUT12 read input 2's and keep
            // the larger value. With meters at 0.2 and 0.5, INPUT12 gives 0.5.
            if (ch != DuckerKeyChannel.INPUT2) key = Meter(Pin.inMeterIn0);
            if (ch != DuckerKeyChannel.INPUT1) key = Math.Max(key, Meter(Pin.inMeterIn1));
            return key;
        }

        /// <summary>
        /// Falls back to 1.0, unity gain, when the read fails.
        /// </summary>
        public double GetDuckerGain(int instance) { return Get(() => device.GetDuckerDouble(instance, DuckerProp.CurrentGain), 1.0); }

        public double GetDuckerDepth(int instance) { return Get(() => device.GetDuckerDouble(instance, DuckerProp.Depth), 1.0); }

        // INPUT12 spans the channels from input 1's to input 2's.
        public void SetDuckerKeyChannel(int instance, DuckerKeyChannel ch)
        {
            Safe("SetDuckerKeyChannel", () =>
            {
                Pin pin = ch == DuckerKeyChannel.INPUT2 ? Pin.inIn1Left : Pin.inIn0Left;
                // If input 1 left is channel 0 and input 2 left is channel 2, INPUT12 covers 3
                // channels starting at 0; the other choices cover one channel.
                int cnt = ch == DuckerKeyChannel.INPUT12 ? mixer.getChannelIndex(Pin.inIn1Left) - mixer.getChannelIndex(Pin.inIn0Left) + 1 : 1;
                device.SetDucker(instance, DuckerProp.KeyChannel, mixer.GetChannelType(pin), mixer.getChannelIndex(pin), cnt);
            });
        }
        #endregion

        #region ILinkSettings, IPreampCtrlButtonPressed
        /// <summary>
        /// idx follows inIds, so idx 3 sets input1MuteLink.
        /// </summary>
        public void LinkMuteChanged(int idx, bool linked) { SetFlag("input" + inIds[idx] + "MuteLink", linked); }

        public void LinkSliderChanged(int idx, bool linked) { SetFlag("input" + inIds[idx] + "FaderLink", linked); }

        public void ClipHoldChanged(double clipHold)
        {
            // The clip hold is stored for saving and passed to both preamp panels.
            presetData.preampClipHold = clipHold;
            Preamp.ClipHold = clipHold;
            PreampMic.ClipHold = clipHold;
        }

        public void MonitoringChanged(double monitoring) { presetData.monitoringLevel = monitoring; }

        // The device has the new mode already; the preamp takes that mode's gains.
        public void RecordingModeChanged(int mode)
        {
            presetData.deviceMode = (EnumMixerMode)mode;
            // Only DGT models update the mic preamp's mode.
            if (IsDGT()) PreampMic.SetMixerMode(this);
            SyncLink();
            // The hardware selectors' names follow the mode.
            BuildMixer();
        }

        public void onPreampCtrlButtonPressed()
        {
            // A preamp change is saved into presetData, and a changed link then moves the first
            // input pair with it.
            Preamp.SavePreset(this);
            PreampMic.SavePreset(this);
            SyncLink();
        }

        public void onPreampCtrlLedsButtonPressed()
        {
            if (device != null && device.HasLeds()) Dock(new LedSettingsCtrl(LedData, this, this));
        }

        private void OnSoloGain(object sender, RoutedEventArgs e)
        {
            // The event carries the new level in OriginalSource.
            presetData.soloLevel = (double)e.OriginalSource;
            RouteAll();
        }

        private void OnSoloTarget(object sender, RoutedEventArgs e)
        {
            SoloTarget target = (SoloTarget)e.OriginalSource;
            // BOTH sets both flags; HEADPHONE clears soloSpeaker and sets soloHeadphone.
            presetData.soloSpeaker = target == SoloTarget.SPEAKER || target == SoloTarget.BOTH;
            presetData.soloHeadphone = target == SoloTarget.HEADPHONE || target == SoloTarget.BOTH;
            RouteAll();
        }
        #endregion

        #region mixer and ducker sections
        /// <summary>
        /// Label keys per strip, indexed like inIds.
        /// </summary>
        private static readonly string[] inNames = { "TextIn1", "TextIn2", "TextIn34", "TextOut12", "TextOut34", "TextOut56" };
        /// <summary>
        /// Indexed by hardware pair, as HwPairs returns them.
        /// </summary>
        private static readonly string[] hwNames = { "Speaker", "Headphone", "Phone", "In 5/6" };
        /// <summary>
        /// Bus 0 is the monitor and bus 1 the output. Each entry is both the mute field's suffix,
        /// as in input01MuteMon, and the button's text.
        /// </summary>
        private static readonly string[] busMutes = { "MuteMon", "MuteOut" };

        private System.Collections.Generic.List<SliderCtrl> faders = new System.Collections.Generic.List<SliderCtrl>();
        private SliderCtrl[,] weightSliders;
        private ToggleButton[,] muteButtons;
        /// <summary>
        /// Set while WeightChanged moves linked faders, so their changes do not start another round
        /// of linking.
        /// </summary>
        private bool linking;

        private StackPanel Strip(string name)
        {
            StackPanel strip = new StackPanel();
            strip.Margin = new Thickness(2);
            TwoLineLabel label = new TwoLineLabel();
            label.TextHeading = name;
            label.IsCtrlEnabled = false;
            strip.Children.Add(label);
            MixerPanel.Children.Add(strip);
            return strip;
        }

        // A fader for a linear level (SliderCtrl's scale, as the mixers use it).
        private SliderCtrl Fader(Panel strip, double linear, Action<double> changed)
        {
            SliderCtrl slider = new SliderCtrl();
            // Registered so that OnPreviewMouseDown can commit typed values.
            faders.Add(slider);
            slider.Width = 40;
            slider.Height = 160;
            slider.SliderValueDb = SliderCtrl.linToDb(linear);
            // The event gives dB, and changed receives the linear value.
            slider.SliderValueChanged += (o, e) => changed(SliderCtrl.dbToLin((double)e.OriginalSource));
            strip.Children.Add(slider);
            return slider;
        }

        // A click sets the PresetData flag of that name, then calls changed.
        private ToggleButton Toggle(Panel strip, string text, string flag, Action changed)
        {
            ToggleButton button = new ToggleButton();
            button.Content = text;
            button.IsChecked = Flag(flag);
            // The flag is written before changed runs, so the handler sees the new state.
            button.Click += (o, e) => { SetFlag(flag, button.IsChecked == true); changed(); };
            strip.Children.Add(button);
            return button;
        }

        private void UpdateMatrix() { mixer.UpdateMatrix(presetData, presetData.input0Link); }

        private void UpdateAttenuation() { mixer.UpdateAttenuation(presetData); }

        // A strip per input (its weight and mute on the monitor and the output bus, solo), the two
        // buses, a selector per hardware output pair.
        private void BuildMixer()
        {
            MixerPanel.Children.Clear();
            faders.Clear();
            weightSliders = new SliderCtrl[inIds.Length, 2];
            muteButtons = new ToggleButton[inIds.Length, 2];
            // Without a mixer the panel stays empty and every array slot stays null.
            if (mixer == null) return;
            for (int k = 0; k < inIds.Length; k++)
            {
                // Mixer6x2 has no phone input.
                if (k == OutIn.In02 && !(mixer is Mixer8x6)) continue;
                // Copies for the lambdas, so each handler keeps its own indices instead of the
                // loop's final value.
                int kk = k;
                StackPanel strip = Strip(ResourceStrings.Dict[inNames[k]]);
                for (int b = 0; b < 2; b++)
                {
                    int bb = b;
                    // Bus b is OutSelection b: 0 is the monitor and 1 the output. A skipped phone
                    // row stays null, which WeightChanged and MuteChanged check.
                    weightSliders[k, b] = Fader(strip, presetData.weight[(OutSelection)b][k], w => WeightChanged(kk, bb, w));
                    muteButtons[k, b] = Toggle(strip, busMutes[b], "input" + inIds[k] + busMutes[b], () => MuteChanged(kk, bb));
                }
                Toggle(strip, "Solo", "input" + inIds[k] + "Solo", RouteAll);
            }
            for (int b = 0; b < 2; b++)
            {
                int bb = b;
                string bus = b == 0 ? "monitor" : "output";
                StackPanel strip = Strip(ResourceStrings.Dict[b == 0 ? "TextMixA" : "TextMixB"]);
                // attenuation[0] and attenuation[1] are the two bus levels.
                Fader(strip, presetData.attenuation[b], a => { presetData.attenuation[bb] = a; UpdateAttenuation(); });
                Toggle(strip, "Mute", bus + "Mute", UpdateAttenuation);
                Toggle(strip, "Solo", bus + "Solo", RouteAll);
                if (b == 0) Toggle(strip, "Mono", "monitorMono", UpdateMatrix);
            }
            // The names depend on model and mode, so RecordingModeChanged rebuilds the panel.
            string[] names = mixer.GetHWNames(device.DeviceType, device.MixerModeUi);
            foreach (int h in HwPairs())
            {
                int hh = h;
                StackPanel strip = Strip(hwNames[h]);
                ComboBox selector = new ComboBox();
                selector.ItemsSource = names;
                selector.SelectedIndex = (int)HwSel(h);
                // A SelectedIndex of -1, as when the list is cleared, is ignored.
                selector.SelectionChanged += (o, e) => { if (selector.SelectedIndex >= 0) HwSelChanged(hh, (OutSelectionHW)selector.SelectedIndex); };
                strip.Children.Add(selector);
                // Field names count outputs from 2: pair 0 uses out2Mute and outPad2, and pair 3
                // uses out5Mute.
                Toggle(strip, "Mute", "out" + (h + 2) + "Mute", UpdateAttenuation);
                Toggle(strip, "Pad", "outPad" + (h + 2), UpdateAttenuation);
                // In56 has a level of its own.
                if (h == 3) Fader(strip, presetData.attenuation[5], a => { presetData.attenuation[5] = a; UpdateAttenuation(); });
            }
        }

        // Strips linked by SettingsCtrl's fader links move with the one moved.
        private void WeightChanged(int k, int b, double weight)
        {
            presetData.weight[(OutSelection)b][k] = weight;
            // Only a fader with its FaderLink flag moves others, and only outside a linking round.
            // With inputs 1 and 2 both linked, moving 1 copies its dB value to 2's fader; any
            // change event this raises runs with linking set and goes no further.
            if (!linking && Flag("input" + inIds[k] + "FaderLink"))
            {
                linking = true;
                for (int j = 0; j < inIds.Length; j++)
                {
                    if (j != k && weightSliders[j, b] != null && Flag("input" + inIds[j] + "FaderLink"))
                    {
                        weightSliders[j, b].SliderValueDb = weightSliders[k, b].SliderValueDb;
                    }
                }
                linking = false;
            }
            UpdateMatrix();
        }

        private void MuteChanged(int k, int b)
        {
            bool mute = muteButtons[k, b].IsChecked == true;
            // The loop runs only if the clicked input is mute-linked; Toggle has already set the
            // clicked input's own flag.
            for (int j = 0; Flag("input" + inIds[k] + "MuteLink") && j < inIds.Length; j++)
            {
                if (j != k && muteButtons[j, b] != null && Flag("input" + inIds[j] + "MuteLink"))
                {
                    // Setting IsChecked does not raise Click, so each linked flag is also written
                    // here.
                    muteButtons[j, b].IsChecked = mute;
                    SetFlag("input" + inIds[j] + busMutes[b], mute);
                }
            }
            UpdateMatrix();
        }

        private void HwSelChanged(int idxHw, OutSelectionHW sel)
        {
            // Stores the selection, routes that pair, then recomputes attenuation.
            Field("hwSel" + idxHw).SetValue(presetData, sel);
            mixer.RouteHw(presetData, presetData.input0Link, idxHw, sel);
            UpdateAttenuation();
        }

        /// <summary>
        /// -6 dB gives about 0.501, and 0 dB gives 1.
        /// </summary>
        private static double DbToGain(double db) { return Math.Pow(10.0, db / 20.0); }

        // Ducker 0 gets the saved settings; the threshold fader shows the key level, the depth fader the gain.
        private void SetupDucker()
        {
            // Level display is switched off first, so nothing is polled while the device changes
            // or when there is none.
            DuckerThreshold.SetLevelMode(SliderCtrl.LevelMode.MODE_OFF, 0, null);
            DuckerDepth.SetLevelMode(SliderCtrl.LevelMode.MODE_OFF, 0, null);
            DuckerPanel.IsEnabled = device != null;
            if (device == null) return;
            DuckerEnabled.IsChecked = presetData.duckerEnabled;
            DuckerKey.SelectedIndex = (int)presetData.duckerKeyChannel;
            DuckerThreshold.SliderValueDb = presetData.duckerThreshold;
            DuckerDepth.SliderValueDb = presetData.duckerDepth;
            // Only ducker instance 0 is used. Threshold and depth are stored in dB and sent as
            // linear gain.
            SetDuckerSafe(0, DuckerProp.Enabled, presetData.duckerEnabled);
            SetDuckerKeyChannel(0, presetData.duckerKeyChannel);
            SetDuckerSafe(0, DuckerProp.Threshold, DbToGain(presetData.duckerThreshold));
            SetDuckerSafe(0, DuckerProp.Depth, DbToGain(presetData.duckerDepth));
            SetDuckerResponseSafe(0, presetData.duckerDepth);
            DuckerThreshold.KeyChannel = presetData.duckerKeyChannel;
            // Metering is switched back on only after the ducker is configured.
            DuckerThreshold.SetLevelMode(SliderCtrl.LevelMode.MODE_LEVEL, 0, this);
            DuckerDepth.SetLevelMode(SliderCtrl.LevelMode.MODE_GAIN, 0, this);
        }

        private void Click_DuckerEnabled(object sender, RoutedEventArgs e)
        {
            presetData.duckerEnabled = DuckerEnabled.IsChecked == true;
            SetDuckerSafe(0, DuckerProp.Enabled, presetData.duckerEnabled);
        }

        private void SelectionChanged_DuckerKey(object sender, SelectionChangedEventArgs e)
        {
            // The combo box index follows DuckerKeyChannel's order.
            presetData.duckerKeyChannel = (DuckerKeyChannel)DuckerKey.SelectedIndex;
            DuckerThreshold.KeyChannel = presetData.duckerKeyChannel;
            SetDuckerKeyChannel(0, presetData.duckerKeyChannel);
        }

        private void SliderValueChanged_DuckerThreshold(object sender, RoutedEventArgs e)
        {
            presetData.duckerThreshold = (double)e.OriginalSource;
            // The threshold is kept in dB for the file and sent to the device as linear gain.
            SetDuckerSafe(0, DuckerProp.Threshold, DbToGain(presetData.duckerThreshold));
        }

        // The depth brings its delay, attack and release.
        private void SliderValueChanged_DuckerDepth(object sender, RoutedEventArgs e)
        {
            presetData.duckerDepth = (double)e.OriginalSource;
            SetDuckerSafe(0, DuckerProp.Depth, DbToGain(presetData.duckerDepth));
            SetDuckerResponseSafe(0, presetData.duckerDepth);
        }
        #endregion
    }
}
