/*
 * Hosts the settings panel for the connected audio device: it arranges the panel per device type,
 * shows version and serial text, and sends user choices onward. The getters and margins are read
 * through bindings once Construct sets the control as its own DataContext. The constructor fills
 * texts from the device, then SetupDevice reads device settings keys into the combo boxes and
 * binds mixer mode, clock, monitoring, buffer size and sample rate to the device. Fader/mute
 * links, clip hold, monitoring level and recording mode go to the ILinkSettings target. The update
 * button and progress bar are driven by the updater, and Completed restores them.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.ComponentModel;

using PELNENIX.DGT.Interfaces;
using PELNENIX.DGT.Control;
using System.Reflection;
using System.Windows.Controls.Primitives;

namespace Controls
{
    public partial class SettingsCtrl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Panel size and corner radius shared by the clip geometry and the CtrlWidth/CtrlHeight
        /// bindings; changing one changes the clip shape.
        /// </summary>
        private const double ctrlWidth = 200;
        private const double ctrlHeight = 797;
        private const double ctrlRadius = 10;
        /// <summary>
        /// Used both as the dependency property default and for the initial button state in the
        /// constructor, so the buttons and the property start out agreeing.
        /// </summary>
        private const EnumMixerMode mixerModeUiDefault = EnumMixerMode.CARDIOID;
        /// <summary>
        /// Built in Construct with "." as decimal separator so CtrlClip writes numbers the path
        /// parser reads whatever the user's culture.
        /// </summary>
        NumberFormatInfo formatInfo;

        IUpdate iupdate;
        ILinkSettings ilinksettings;
        Dictionary<string, string> Dict;
        /// <summary>
        /// Set in SetupDevice from the device settings key "isPre185" being exactly "1"; false
        /// until then and for any other value.
        /// </summary>
        bool isPre185;

        /// <summary>
        /// Holds the selected recording mode; OnPropertyChanged reacts to each change by updating
        /// the buttons and passing the mode on.
        /// </summary>
        public static readonly DependencyProperty MixerModeUiValueProperty =
            DependencyProperty.Register(
                "MixerModeUiValue",
                typeof(EnumMixerMode),
                typeof(Controls.SettingsCtrl),
                new FrameworkPropertyMetadata(mixerModeUiDefault, OnPropertyChanged)
            );

        public event PropertyChangedEventHandler PropertyChanged;

        public string CtrlClip
        {
            get
            {
                // Builds a path with only the right corners rounded: from (0,0) a line to (190,0),
                // an arc of radius 10 to (200,10), a line to (200,787), an arc to (190,797), a
                // line to (0,797), then close.
                return string.Format(formatInfo,
                        "M 0 0 " +
                        "L {0} 0 A {1} {2} 0 0 1 {3} {4} " +
                        "L {5} {6}A {7} {8} 0 0 1 {9} {10} " +
                        "L 0 {11} Z",
                        ctrlWidth - ctrlRadius, ctrlRadius, ctrlRadius,
                        ctrlWidth, ctrlRadius,
                        ctrlWidth, ctrlHeight - ctrlRadius, ctrlRadius, ctrlRadius,
                        ctrlWidth - ctrlRadius, ctrlHeight,
                        ctrlHeight
                    );
            }
        }

        public double CtrlWidth { get { return ctrlWidth; } }
        public double CtrlHeight { get { return ctrlHeight; } }

        public Visibility Post185Visibility
        {
            get { return isPre185 ? Visibility.Hidden : Visibility.Visible; }
        }

        public Visibility Pre185Visibility
        {
            get { return isPre185 ? Visibility.Visible : Visibility.Hidden; }
        }

        public Visibility SerialNumberVisibility
        {
            get {
                // Shown only for a DGT4 device whose firmware is not flagged pre-185; with no
                // iupdate it stays hidden.
                if (iupdate != null && iupdate.GetDevice().DeviceType == EnumDeviceType.DGT4)
                    return isPre185 ? Visibility.Hidden : Visibility.Visible;
                return Visibility.Hidden;
            } 
        }
        
        public double In2Height
        {
            // 16 for any device other than DGT1, 0 for DGT1; MarginUpdate adds it to the link
            // block height.
            get { return VisibilityDGT260 != Visibility.Visible ? 16 : 0; }
        }

        public double In34Height
        {
            // 16 unless the device is DGT1, DGT2 or DGT3, so only a DGT4 or an absent device gets
            // the extra row height here.
            get { return VisibilityDGT260DGT450DGT650 != Visibility.Visible ? 16 : 0; }
        }

        public Visibility VisibilityDGT260
        {
            get 
            {
                Device device = iupdate.GetDevice();
                if (device != null && device.DeviceType == EnumDeviceType.DGT1)
                    return Visibility.Visible;
                return Visibility.Hidden;
            }
        }
        public Visibility VisibilityDGT650
        {
            get
            {
                Device device = iupdate.GetDevice();
                if (device != null && device.DeviceType == EnumDeviceType.DGT3)
                    return Visibility.Visible;
                return Visibility.Hidden;
            }
        }

        public Visibility VisibilityDGT450
        {
            get
            {
                Device device = iupdate.GetDevice();
                if (device != null && device.DeviceType == EnumDeviceType.DGT2)
                    return Visibility.Visible;
                return Visibility.Hidden;
            }
        }

        public Visibility VisibilityDGT450DGT650
        {
            get
            {
                Device device = iupdate.GetDevice();
                if (device != null)
                {
                    // DGT2 or DGT3 only; no device means hidden.
                    if (device.DeviceType == EnumDeviceType.DGT2 ||
                        device.DeviceType == EnumDeviceType.DGT3)
                        return Visibility.Visible;
                }
                return Visibility.Hidden;
            }
        }

        public Visibility VisibilityDGT260DGT450DGT650
        {
            get
            {
                Device device = iupdate.GetDevice();
                if (device != null)
                {
                    if (device.DeviceType == EnumDeviceType.DGT1 ||
                        device.DeviceType == EnumDeviceType.DGT2 ||
                        device.DeviceType == EnumDeviceType.DGT3)
                        return Visibility.Visible;
                }
                return Visibility.Hidden;
            }
        }

        /// <summary>
        /// True for any device other than DGT2; for DGT2 it is true only if the device lists the
        /// cardioid-plus-line-in mode among its mixing modes.
        /// </summary>
        public bool EnabledCardioidLinein
        {
            get
            {
                bool enabled = true;

                Device device = iupdate.GetDevice();
                if ( device != null && device.DeviceType == EnumDeviceType.DGT2 )
                {
                    int mode = 0;
                    string key, value;

                    enabled = false;

                    // Reads mixingMode.mode0, mode1, ... in order until a key returns an empty
                    // string; a non-empty value must parse as an int or int.Parse throws.
                    do
                    {
                        key = string.Format("mixingMode.mode{0}", mode);
                        value = device.GetSettingsProperty(key);
                        if (value.Length == 0)
                            break;

                        // The first match ends the scan; if the list ends without one, enabled
                        // stays false.
                        if (int.Parse(value) == (int)EnumMixerMode.CARDIOID_PLUS_LINEIN)
                        {
                            enabled = true;
                            break;
                        }

                        mode++;
                    } while (true);
                }

                return enabled;
            }
        }

        /// <summary>
        /// Base of the margin chain: each later section margin starts from the one above and adds
        /// that section's height.
        /// </summary>
        public Thickness MarginRecording
        {
            get
            {
                return new Thickness(0, 137, 0, 0);
            }
        }

        public Thickness MarginCardioidLineInLeft
        {
            get
            {
                Device device = iupdate.GetDevice();
                // DGT2 and DGT3 get different top offsets; any other device gets a zero margin.
                if (device != null && device.DeviceType == EnumDeviceType.DGT2)
                    return new Thickness(12, 63, 0, 0);
                else if(device != null && device.DeviceType == EnumDeviceType.DGT3)
                    return new Thickness(12, 83, 0, 0);
                return new Thickness();
            }
        }

        public Thickness MarginCardioidLineInRight
        {
            get
            {
                Device device = iupdate.GetDevice();
                if (device != null && device.DeviceType == EnumDeviceType.DGT2)
                    return new Thickness(0, 63, 12, 0);
                else if (device != null && device.DeviceType == EnumDeviceType.DGT3)
                    return new Thickness(0, 83, 12, 0);
                return new Thickness();
            }
        }

        public Thickness MarginMonitoring
        {
            get
            {
                // Thickness is a struct, so changing Top here does not alter MarginRecording.
                Thickness margin = MarginRecording;

                Device device = iupdate.GetDevice();
                // Top becomes 240 for DGT2, 266 for DGT3 and stays 137 otherwise.
                if (device != null && device.DeviceType == EnumDeviceType.DGT2)
                    margin.Top += 103;
                else if (device != null && device.DeviceType == EnumDeviceType.DGT3)
                    margin.Top += 129;

                return margin;
            }
        }

        public Thickness MarginLink
        {
            get
            {
                Thickness margin = MarginMonitoring;
                // The link block sits below a section shown only for DGT1, DGT2 and DGT3, so those
                // add 110. For example DGT2: 240 + 110 = 350.
                if (VisibilityDGT260DGT450DGT650 == Visibility.Visible)
                    margin.Top += 110;
                return margin;
            }
        }

        public Thickness MarginUpdate
        {
            get
            {
                // 144 plus the optional row heights: DGT1 gives 144, DGT2 and DGT3 give 160, DGT4
                // gives 176. So DGT2's update section starts at 350 + 160 = 510.
                double linkHeight = (134 + this.In2Height + this.In34Height - 4) + 14; // Link + checkboxes
                Thickness margin = MarginLink;
                margin.Top += linkHeight;
                return margin;
            }
        }

        public Thickness MarginSupport
        {
            get
            {
                Thickness margin = MarginUpdate;
                // The update block adds 183, plus 22 when the serial number line is shown; a DGT4
                // starting at 313 lands at 496, or 518 with the serial line.
                margin.Top += 183;
                if (SerialNumberVisibility == Visibility.Visible)
                    margin.Top += 22;
                return margin;
            }
        }

        public string TextTitle
        {
            get
            {
                // DGT4 gets the interface title; every other device, and no device, gets the
                // microphone title.
                Device device = iupdate.GetDevice();
                if (device != null && device.DeviceType == EnumDeviceType.DGT4)
                    return ResourceStrings.Dict["TextInterfaceSettings"];

                return ResourceStrings.Dict["TextMicrophoneSettings"];
            }
        }

        /// <summary>
        /// Leaves iupdate and ilinksettings unset, so nothing is read from a device or updater
        /// here.
        /// </summary>
        public SettingsCtrl()
        {
            Construct();
        }

        public SettingsCtrl(IUpdate iupdate, ILinkSettings ilinksettings)
        {
            // Both are assigned before Construct, whose DataContext makes the bindings read the
            // device-based getters, and before SetupDevice, where attaching the mode binding can
            // trigger OnPropertyChanged, which calls into ilinksettings.
            this.iupdate = iupdate;
            this.ilinksettings = ilinksettings;
            Construct();

            // All device-dependent text and bindings are skipped when there is no device; the
            // update checks below still run.
            Device device = iupdate.GetDevice();
            if (device != null)
            {
                FirmwareVersion.Text = string.Format("{0}: {1}", ResourceStrings.Dict["Version_Fw"], device.GetFirmwareVersion());
                SerialNumber.Text = string.Format("{0}: {1}", ResourceStrings.Dict["Serial_No"], device.SerialNumber);

                if (device.DeviceType == EnumDeviceType.DGT1)
                    DeviceName.Text = ResourceStrings.Dict["Name_DGT260"];
                if (device.DeviceType == EnumDeviceType.DGT2)
                    DeviceName.Text = ResourceStrings.Dict["Name_DGT450"];
                if (device.DeviceType == EnumDeviceType.DGT3)
                    DeviceName.Text = ResourceStrings.Dict["Name_DGT650"];
                if (device.DeviceType == EnumDeviceType.DGT4)
                    DeviceName.Text = ResourceStrings.Dict["Name_Stream4x5"];

                // Puts the mode buttons in the default state before SetupDevice binds the real
                // device mode over it.
                SetModeButton(mixerModeUiDefault);

                SetupDevice(device);
            }

            // Reflects the stored auto-update choice that Click_AutoUpdates writes.
            if ( Updater.GetRegAutoUpdate() )
                AutomaticUpdate.IsChecked = true;

            // If an update is already running when the panel opens, it shows the same busy state
            // as Click_CheckUpdates; Completed clears it.
            if (iupdate.GetUpdater().IsUpdating)
            {
                UpdateButton.Visibility = Visibility.Visible;
                ProgressFirmware.Visibility = Visibility.Visible;
                CheckBoxesEnable(false);
            }
        }

        private void Construct()
        {
            // Runs first because bindings set up by InitializeComponent can read CtrlClip, which
            // formats with this.
            formatInfo = new NumberFormatInfo();
            formatInfo.NumberDecimalSeparator = ".";

            Dict = ResourceStrings.Dict;

            // Named elements such as root and SoftwareVersion exist only after this call, so the
            // steps below must come after it.
            InitializeComponent();

            Assembly myExe = Assembly.GetEntryAssembly();
            // Shows the entry assembly version as Major.Minor.Build, dropping the revision part.
            SoftwareVersion.Text = string.Format("{0}: {1}.{2}.{3}", ResourceStrings.Dict["Version_Sw"], myExe.GetName().Version.Major, myExe.GetName().Version.Minor, myExe.GetName().Version.Build);

            // Makes this control the binding source for the layout properties above; from here on
            // the device getters are read.
            root.DataContext = this;
        }

        /// <summary>
        /// Loads a preset into the panel: labels from the given resources, link checkbox states,
        /// clip hold, mixer mode and monitoring level.
        /// </summary>
        public void SetSettingsData(FrameworkElement res, quarovo.PresetData data)
        {
            // DGT1 labels the first input with the general input text, other devices with input 1.
            if (iupdate.GetDevice().DeviceType == EnumDeviceType.DGT1)
                this.LabelInput12.Text = (string)res.FindResource("TextInput");
            else
                this.LabelInput12.Text = (string)res.FindResource("TextIn1");
            this.LabelInput12a.Text = (string)res.FindResource("TextIn2");
            this.LabelInput12b.Text = (string)res.FindResource("TextIn34");
            this.LabelInput34.Text = (string)res.FindResource("TextOut12");
            this.LabelInput56.Text = (string)res.FindResource("TextOut34");
            this.LabelInput78.Text = (string)res.FindResource("TextOut56");

            this.CheckFader0.IsChecked = data.input00FaderLink;
            this.CheckFader0a.IsChecked = data.input01FaderLink;
            this.CheckFader0b.IsChecked = data.input02FaderLink;
            this.CheckFader1.IsChecked = data.input1FaderLink;
            this.CheckFader2.IsChecked = data.input2FaderLink;
            this.CheckFader3.IsChecked = data.input3FaderLink;
            this.CheckMute0.IsChecked = data.input00MuteLink;
            this.CheckMute0a.IsChecked = data.input01MuteLink;
            this.CheckMute0b.IsChecked = data.input02MuteLink;
            this.CheckMute1.IsChecked = data.input1MuteLink;
            this.CheckMute2.IsChecked = data.input2MuteLink;
            this.CheckMute3.IsChecked = data.input3MuteLink;
            // Recomputes the two "all" boxes, since setting IsChecked in code does not go through
            // Click_FaderMute.
            UpdateFaderMuteAll();

            // Negative means infinite hold; a value within 0.001 of 5 picks 5 s; anything else,
            // such as 2.0 or 0, falls to 1 s.
            if (data.preampClipHold < 0)
                this.ClipHold.SelectedIndex = (int)ClipHoldTime.CLIPHOLD_INF;
            else if( Math.Abs(data.preampClipHold-5) < 0.001 )
                this.ClipHold.SelectedIndex = (int)ClipHoldTime.CLIPHOLD_5S;
            else
                this.ClipHold.SelectedIndex = (int)ClipHoldTime.CLIPHOLD_1S;

            // Passes through OnPropertyChanged, which updates the buttons and reports the mode
            // when the value changes.
            this.SetValue(MixerModeUiValueProperty, data.deviceMode);

            Monitoring.SetValue(HSliderCtrl.SliderValueProperty, data.monitoringLevel);
        }

        private void SetupDevice(Device device)
        {
            Binding b;

            // Must be read before the sample rate branch and the two visibility notifications at
            // the end, which all depend on it.
            string value = device.GetSettingsProperty("isPre185");
            isPre185 = value == "1";

            // Pre-185 devices show the sample rate as read-only text; newer ones get a selectable
            // list.
            if (isPre185)
            {
                Binding sampleRate = new Binding("SampleRate");
                sampleRate.Source = iupdate.GetDevice();
                sampleRate.Mode = BindingMode.OneWay;
                sampleRate.Converter = new SampleRateConverter();
                SampleRatePre185.SetBinding(TextBlock.TextProperty, sampleRate);
            }
            else
            {
                UpdateSampleRate();
                // If the bound device value matched no key, the first entry is selected so the box
                // is never left empty while it has items.
                if (SampleRate.SelectedItem == null && SampleRate.Items.Count > 0) 
                    SampleRate.SelectedIndex = 0;
            }

            UpdateBufferSize();
            if (BufferSize.SelectedItem == null && BufferSize.Items.Count>0)
                BufferSize.SelectedIndex = 0;

            // TwoWay so a mode set on this control is written back to the device, and a device
            // change reaches OnPropertyChanged and then ilinksettings.
            b = new Binding("MixerModeUi");
            b.Source = iupdate.GetDevice();
            b.Mode = BindingMode.TwoWay;
            this.SetBinding(MixerModeUiValueProperty, b);

            b = new Binding("InternalClock");
            b.Source = iupdate.GetDevice();
            b.Converter = new InternalClockConverter();
            Clock.SetBinding(TextBlock.TextProperty, b);

            b = new Binding("MonitorNormal");
            b.Source = iupdate.GetDevice();
            b.Mode = BindingMode.TwoWay;
            Monitoring.SetBinding(HSliderCtrl.SliderValueProperty, b);

            // Raised because isPre185 was just set and bindings read these getters before
            // SetupDevice ran.
            NotifyPropertyChanged("Post185Visibility");
            NotifyPropertyChanged("Pre185Visibility");
        }

        /// <summary>
        /// Clears all four buttons first, so at most one is checked; a mode not listed here leaves
        /// all four unchecked.
        /// </summary>
        private void SetModeButton(EnumMixerMode recordingMode)
        {
            CardioidButton.IsChecked = false;
            XYButton.IsChecked = false;
            CardioidLineinButton.IsChecked = false;
            LineinButton.IsChecked = false;

            switch (recordingMode)
            {
                case EnumMixerMode.CARDIOID: CardioidButton.IsChecked = true; break;
                case EnumMixerMode.REAR: XYButton.IsChecked = true; break;
                case EnumMixerMode.CARDIOID_PLUS_LINEIN: CardioidLineinButton.IsChecked = true; break;
                case EnumMixerMode.LINEIN: LineinButton.IsChecked = true; break;
            }
        }

        /// <summary>
        /// Fills the buffer size list from indexed device keys and binds its selection to the
        /// device's BufferSize.
        /// </summary>
        private void UpdateBufferSize()
        {
            Dictionary<uint, string> values;
            string value = "";
            string key = "";
            string mode = "";
            string visible = "";
            int index;
            Device device = iupdate.GetDevice();
            if (device == null)
                return;

            index = 0;
            values = new Dictionary<uint, string>();
            // Stops at the first index whose mode key is empty. Entries whose visible flag is not
            // "1" are skipped but still counted, so hidden items do not end the scan.
            do
            {
                key = string.Format("bufferSize.visible{0}", index);
                visible = device.GetSettingsProperty(key);
                key = string.Format("bufferSize.mode{0}", index);
                mode = device.GetSettingsProperty(key);
                key = string.Format("bufferSize.item{0}", index);
                value = device.GetSettingsProperty(key);
                if (mode.Length == 0)
                    break;
                if (visible == "1")
                    values[uint.Parse(mode)] = value;
                index++;
            } while (true);

            BufferSize.ItemsSource = values;
            // The list shows each entry's text and uses the numeric mode as the selected value the
            // binding compares with the device.
            BufferSize.DisplayMemberPath = "Value";
            BufferSize.SelectedValuePath = "Key";

            // The binding is attached after ItemsSource so the device value can be matched against
            // the keys. If nothing matches, SetupDevice falls back to index 0.
            Binding bufferSize = new Binding("BufferSize");
            bufferSize.Source = device;
            BufferSize.SetBinding(ComboBox.SelectedValueProperty, bufferSize);
        }

        /// <summary>
        /// Same scan as UpdateBufferSize but without the visible flag, so every listed rate is
        /// offered.
        /// </summary>
        private void UpdateSampleRate()
        {
            Dictionary<uint, string> values;
            string value = "";
            string key = "";
            string mode = "";
            int index;
            Device device = iupdate.GetDevice();
            if (device == null)
                return;

            index = 0;
            values = new Dictionary<uint, string>();
            do
            {
                key = string.Format("sampleRate.mode{0}", index);
                mode = device.GetSettingsProperty(key);
                key = string.Format("sampleRate.item{0}", index);
                value = device.GetSettingsProperty(key);
                if (mode.Length == 0)
                    break;

                values[uint.Parse(mode)] = value;
                index++;
            } while (true);

            SampleRate.ItemsSource = values;
            SampleRate.DisplayMemberPath = "Value";
            SampleRate.SelectedValuePath = "Key";

            Binding sampleRate = new Binding("SampleRate");
            // Delays writing a new selection back to the device by 250 ms after it changes, rather
            // than writing it at once.
            sampleRate.Delay = 250;
            sampleRate.Source = device;
            SampleRate.SetBinding(ComboBox.SelectedValueProperty, sampleRate);
        }

        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// An "all" box is checked only when all six boxes in its group are checked; an unset
        /// (null) state counts as unchecked.
        /// </summary>
        private void UpdateFaderMuteAll()
        {
            bool all;

            all = CheckFader0.IsChecked == true;
            all = all && CheckFader0a.IsChecked == true;
            all = all && CheckFader0b.IsChecked == true;
            all = all && CheckFader1.IsChecked == true;
            all = all && CheckFader2.IsChecked == true;
            all = all && CheckFader3.IsChecked == true;
            CheckFaderAll.IsChecked = all;

            all = CheckMute0.IsChecked == true;
            all = all && CheckMute0a.IsChecked == true;
            all = all && CheckMute0b.IsChecked == true;
            all = all && CheckMute1.IsChecked == true;
            all = all && CheckMute2.IsChecked == true;
            all = all && CheckMute3.IsChecked == true;
            CheckMuteAll.IsChecked = all;
        }

        /// <summary>
        /// Locks only the twelve individual boxes; the two "all" boxes stay usable.
        /// </summary>
        private void CheckBoxesEnable(bool enable)
        {
            CheckFader0.IsEnabled = enable;
            CheckFader0a.IsEnabled = enable;
            CheckFader0b.IsEnabled = enable;
            CheckFader1.IsEnabled = enable;
            CheckFader2.IsEnabled = enable;
            CheckFader3.IsEnabled = enable;
            CheckMute0.IsEnabled = enable;
            CheckMute0a.IsEnabled = enable;
            CheckMute0b.IsEnabled = enable;
            CheckMute1.IsEnabled = enable;
            CheckMute2.IsEnabled = enable;
            CheckMute3.IsEnabled = enable;
        }

        private void Click_CancelButton(object sender, RoutedEventArgs e)
        {
            quarovo.MainFrame.GetInstance().CloseDockedSettingsCtrl();
        }

        /// <summary>
        /// Shows the busy state before starting so it is visible while the manual update runs;
        /// Completed ends it.
        /// </summary>
        private void Click_CheckUpdates(object sender, RoutedEventArgs e)
        {
            UpdateButton.Visibility = Visibility.Visible;
            ProgressFirmware.Visibility = Visibility.Visible;
            CheckBoxesEnable(false);

            iupdate.GetUpdater().ManualUpdate();
        }

        /// <summary>
        /// The firmware text is refreshed on every call (empty version when no device), but the
        /// busy state ends only when state is ALL, since other states are intermediate steps.
        /// </summary>
        public void Completed(Updater.State state, Boolean success)
        {
            Device device;
            string version = "";

            device = iupdate.GetDevice();
            if (device != null)
                version = device.GetFirmwareVersion();
            FirmwareVersion.Text = string.Format("{0}: {1}", ResourceStrings.Dict["Version_Fw"], version);
            if (state == Updater.State.ALL)
            {
                UpdateButton.Visibility = Visibility.Visible;
                ProgressFirmware.Visibility = Visibility.Hidden;
                CheckBoxesEnable(true);
            }
        }

        private void Click_AutoUpdates(object sender, RoutedEventArgs e)
        {
            Updater.SetRegAutoUpdate(AutomaticUpdate.IsChecked.Value);
        }

        /// <summary>
        /// Falls back to a fixed support address when no device is connected, otherwise uses the
        /// device's own.
        /// </summary>
        private void Click_Support(object sender, RoutedEventArgs e)
        {
            string supportUrl = "http://audio-support.example";

            Device device = iupdate.GetDevice();
            if (device != null)
                supportUrl = device.SUPPORT_URL;

            // UseShellExecute lets the system open the address with its default handler.
            Process.Start(new ProcessStartInfo(supportUrl) { UseShellExecute = true });
        }

        private void Click_FaderMute(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            // With no link settings target the click is dropped and the "all" boxes are not
            // recomputed.
            bool isChecked = cb.IsChecked.Value;

            if (ilinksettings == null)
                return;

            // Channel indexes 0 to 5 follow the order 0, 0a, 0b, 1, 2, 3 for both faders and
            // mutes; Click_FaderMuteAll relies on the same order.
            if (cb == CheckFader0) ilinksettings.LinkSliderChanged(0, isChecked);
            else if (cb == CheckFader0a) ilinksettings.LinkSliderChanged(1, isChecked);
            else if (cb == CheckFader0b) ilinksettings.LinkSliderChanged(2, isChecked);
            else if (cb == CheckFader1) ilinksettings.LinkSliderChanged(3, isChecked);
            else if (cb == CheckFader2) ilinksettings.LinkSliderChanged(4, isChecked);
            else if (cb == CheckFader3) ilinksettings.LinkSliderChanged(5, isChecked);
            else if (cb == CheckMute0) ilinksettings.LinkMuteChanged(0, isChecked);
            else if (cb == CheckMute0a) ilinksettings.LinkMuteChanged(1, isChecked);
            else if (cb == CheckMute0b) ilinksettings.LinkMuteChanged(2, isChecked);
            else if (cb == CheckMute1) ilinksettings.LinkMuteChanged(3, isChecked);
            else if (cb == CheckMute2) ilinksettings.LinkMuteChanged(4, isChecked);
            else if (cb == CheckMute3) ilinksettings.LinkMuteChanged(5, isChecked);

            UpdateFaderMuteAll();
        }

        private void Click_FaderMuteAll(object sender, RoutedEventArgs e)
        {
            // Setting IsChecked in code raises no Click, so Click_FaderMute does not run for the
            // six boxes and the loops report each channel themselves.
            CheckBox cb = (CheckBox)sender;
            bool isChecked = cb.IsChecked.Value;

            if (cb == CheckFaderAll)
            {
                CheckFader0.IsChecked = isChecked;
                CheckFader0a.IsChecked = isChecked;
                CheckFader0b.IsChecked = isChecked;
                CheckFader1.IsChecked = isChecked;
                CheckFader2.IsChecked = isChecked;
                CheckFader3.IsChecked = isChecked;
                for (int i = 0; i < 6; i++)
                    ilinksettings.LinkSliderChanged(i, isChecked);
            }
            else if (cb == CheckMuteAll)
            {
                CheckMute0.IsChecked = isChecked;
                CheckMute0a.IsChecked = isChecked;
                CheckMute0b.IsChecked = isChecked;
                CheckMute1.IsChecked = isChecked;
                CheckMute2.IsChecked = isChecked;
                CheckMute3.IsChecked = isChecked;
                for (int i = 0; i < 6; i++)
                    ilinksettings.LinkMuteChanged(i, isChecked);

            }
        }
        
        /// <summary>
        /// Values match ClipHold list positions: index 0 is 1 s, 1 is 5 s, 2 is infinite, as used
        /// by SetSettingsData and SelectionChanged_ClipHold.
        /// </summary>
        enum ClipHoldTime : int
        {
            CLIPHOLD_1S,
            CLIPHOLD_5S,
            CLIPHOLD_INF,
        }

        private void Click_ModeButton(object sender, RoutedEventArgs e)
        {
            EnumMixerMode mixerMode = default(EnumMixerMode);
            bool unknownSender = false;

            if (sender == CardioidButton)
                mixerMode = EnumMixerMode.CARDIOID;
            else if (sender == XYButton)
                mixerMode = EnumMixerMode.REAR;
            else if (sender == CardioidLineinButton)
                mixerMode = EnumMixerMode.CARDIOID_PLUS_LINEIN;
            else if (sender == LineinButton)
                mixerMode = EnumMixerMode.LINEIN;
            else
                unknownSender = true;

            // Clicks from any other element are ignored.
            if (!unknownSender)
            {
                // The property callback runs only when the value changes, so SetModeButton is
                // called again to re-check the button when the current mode is clicked.
                this.SetValue(MixerModeUiValueProperty, mixerMode);
                SetModeButton(mixerMode);
            }
        }

        private void SelectionChanged_ClipHold(object sender, SelectionChangedEventArgs e)
        {
            switch (ClipHold.SelectedIndex)
            {
                // Sends 1, 5 or -1 seconds, using the same negative-means-infinite rule
                // SetSettingsData reads. No selection (index -1) reaches the default branch and is
                // logged.
                case (int)ClipHoldTime.CLIPHOLD_1S: ilinksettings.ClipHoldChanged(1); break;
                case (int)ClipHoldTime.CLIPHOLD_5S: ilinksettings.ClipHoldChanged(5); break;
                case (int)ClipHoldTime.CLIPHOLD_INF: ilinksettings.ClipHoldChanged(-1); break;
                default: quarovo.Logger.GetInstance().Err(string.Format("Invalid ClipHold selection {0}.\n", ClipHold.SelectedIndex)); break;
            }
        }

        private void ValueChanged_Monitoring(object sender, RoutedEventArgs e)
        {
            // The level travels as the event's OriginalSource and must be a double; the text shows
            // it and its complement as rounded percentages, e.g. 0.333 gives "33/67".
            double level = (double)e.OriginalSource;
            MonitoringText.Text = string.Format("{0}/{1}", (int)(0.5+100 * level), (int)(0.5+100 * (1 - level)));
            ilinksettings.MonitoringChanged(level);
        }

        /// <summary>
        /// Only the mixer mode property is handled; negative mode values change neither the buttons
        /// nor ilinksettings.
        /// </summary>
        private static void OnPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == SettingsCtrl.MixerModeUiValueProperty)
            {
                SettingsCtrl ctrl = (SettingsCtrl)sender;
                EnumMixerMode val = (EnumMixerMode)e.NewValue;
                if ((int)val >= 0)
                {
                    ctrl.SetModeButton(val);
                    ctrl.ilinksettings.RecordingModeChanged((int)val);
                }
            }
        }
    }
}
