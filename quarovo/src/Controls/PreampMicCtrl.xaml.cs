/*
 * Shows a WPF preamp panel with two gain knobs, a solo-gain knob, two level bars with clip
 * indicators, and toggle buttons for lowcut, attenuation and channel link. SetupDevice binds the
 * dependency properties LeftValue, RightValue, HighpassUiValue and AttenuationUiValue two-way to a
 * device. Outside changes arrive in the static OnPropertyChanged, while knob drags and button
 * clicks write back through the same properties. Knob positions are kept as normalized 0..1 fields
 * and turned into angles and dB text on demand, with PropertyChanged refreshing those derived
 * bindings. The IGetDeviceInfo must be set by SetupDevice, SetMixerMode or ApplyPreset before a
 * bound gain changes or the link button is used, because both paths dereference it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PELNENIX.DGT.Control;
using PELNENIX.DGT.Interfaces;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using quarovo;

namespace Controls
{
	public partial class PreampMicCtrl: UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Raised by NotifyPropertyChanged so the XAML bindings on root, whose DataContext is this
		/// control, reread the computed properties.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// val0 is the left gain, val1 the right gain and val2 the solo gain; 0 maps to -135
		/// degrees and 1 to +135, so 0.5 points straight up.
		/// </summary>
		private double val0 = 0.2, val1 = 0.5, val2 = 0.7; // Angle values (-135:135 -> 0:1).
		/// <summary>
		/// A drag of mouseYMax pixels moves a knob across its whole 0..1 range; with Alt held the
		/// move is divided by mouseSlowdown, so a full sweep takes 500 pixels.
		/// </summary>
		private const double mouseYMax = 100, mouseSlowdown = 5; // mouse move slow down by holding down Alt key.
		/// <summary>
		/// The bar area starts at (41,21) and is 71 high; its top clipHeight+clipGap = 8 pixels
		/// hold the clip indicator, leaving 63 for the level.
		/// </summary>
		private const double barX0 = 41, barY0 = 21, barHeight = 71; // level bar position and height.
		private const double clipHeight = 5, clipGap = 3; // clip indicator height and gap.
		private const double barWidth = 3; // level bar width.
		private const double angleMin = -135, angleMax = 135; // angle limits.
		/// <summary>
		/// Shown instead of a number when the solo knob sits exactly at 0.
		/// </summary>
		private const string minusInf = "-∞";
		/// <summary>
		/// dB range of the solo knob; ValueText2 maps val2 from 0..1 onto -60..0.
		/// </summary>
		private const double soloGain2min = -60, soloGain2max = 0;

		// Highpass ui values.
		private const int HP0HZ = 0;
		private const int HP80HZ = 1;
		private const int HP160HZ = 2;

		// Attenuation ui values.
		private const int ATT0DB = 0;
		private const int ATT10DB = 1;
		private const int ATT20DB = 2;

		/// <summary>
		/// Used both as dependency property defaults and by the constructor, so the buttons start
		/// at no lowcut and no attenuation.
		/// </summary>
		private const int highpassUiDefault = 0;
		private const int attenuationUiDefault = 0;

		// Values set from outside.
		//

		// Left preamp gain.
		public static readonly DependencyProperty LeftValueProperty =
			DependencyProperty.Register("LeftValue", typeof(double), typeof(PreampMicCtrl),
		new FrameworkPropertyMetadata(0.0, new PropertyChangedCallback(OnPropertyChanged)));

		// Right preamp gain.
		public static readonly DependencyProperty RightValueProperty =
			DependencyProperty.Register("RightValue", typeof(double), typeof(PreampMicCtrl),
		new FrameworkPropertyMetadata(0.0, new PropertyChangedCallback(OnPropertyChanged)));

		// Highpass.
		public static readonly DependencyProperty HighpassUiValueProperty =
			DependencyProperty.Register("HighpassUiValue", typeof(int), typeof(PreampMicCtrl),
		new FrameworkPropertyMetadata(highpassUiDefault, new PropertyChangedCallback(OnPropertyChanged)));

		// Attenuation.
		public static readonly DependencyProperty AttenuationUiValueProperty =
			DependencyProperty.Register("AttenuationUiValue", typeof(int), typeof(PreampMicCtrl),
		new FrameworkPropertyMetadata(attenuationUiDefault, new PropertyChangedCallback(OnPropertyChanged)));

		//
		// Clipping indicator.
		//
		bool clip0; // actual clip condition.
		/// <summary>
		/// TickCount of the latest clip report for channel 0; Level1 compares against it to release
		/// the indicator after clipHoldMs.
		/// </summary>
		int clip0Ticks;
		bool clip1; // actual clip condition.
		int clip1Ticks;
		/// <summary>
		/// Hold time in milliseconds, exposed in seconds by ClipHold; zero or less stops the
		/// automatic release, because Level1 and Level2 only clear when clipHoldMs &gt; 0.
		/// </summary>
		private int clipHoldMs = 1000; // hold time.

		//
		// Level bar.
		//
		double leftMin, leftMax;
		/// <summary>
		/// Values outside 0..1 are clamped by the rectangle getters, not here.
		/// </summary>
		double level0; // 0..1 taper.

		/// <summary>
		/// Read from device settings by SetMixerMode and used to convert between dB and the
		/// normalized val1.
		/// </summary>
		double rightMin, rightMax;
		double level1; // 0..1 taper.

		//
		// Mouse handling
		//
		double mouseYDown, valueDown;
		/// <summary>
		/// Records whether Alt was held when the drag baseline was taken; OnMouseMove rebases the
		/// drag when this changes.
		/// </summary>
		bool mouseSlow;
		bool mouseDown; // mouse button down (one of them).
		double mx, my; // angles center;
		double diffValue = 0;

		/// <summary>
		/// Stored by the first SetupDevice or SetMixerMode call that finds it null, and replaced by
		/// every ApplyPreset.
		/// </summary>
		IGetDeviceInfo iGetDeviceInfo;

		/// <summary>
		/// Set when a linked update starts from one channel; the handler for the other channel
		/// ignores changes within 200 ms of it, so the partner write does not bounce back as a new
		/// linked change.
		/// </summary>
		private Int32 ch1Ticks = 0;
		private Int32 ch2Ticks = 0;
		/// <summary>
		/// True while SetupDevice or ApplyPreset pushes values; OnPropertyChanged then skips link
		/// handling and does not notify the listener.
		/// </summary>
		private bool isSetupDevice = false;
		/// <summary>
		/// Optional listener told when the user changes a setting; while it is null no one is
		/// notified.
		/// </summary>
		private IPreampCtrlButtonPressed iPreampCtrlButtonPressed = null;

		//
		// Initialize
		//
		public PreampMicCtrl()
		{
			InitializeComponent();
			// Lets the XAML bind to this control's own properties.
			root.DataContext = this; // dependency properties.

			// The toggle buttons exist only after InitializeComponent, so their initial check
			// states are set here.
			SetHighpassButton(highpassUiDefault); // set to 0hz
			SetAttenuationButton(attenuationUiDefault); // set to 0db
		}

		/// <summary>
		/// Passing null clears the listener.
		/// </summary>
		public void setIPreampCtrlButtonPressed(IPreampCtrlButtonPressed iface)
		{
			this.iPreampCtrlButtonPressed = iface;
		}

		//
		// Interface functions
		//
		void NotifyPropertyChanged(string propertyName)
		{
			if(PropertyChanged!=null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		
		/// <summary>
		/// Assigning true lights the channel 0 clip indicator; any assignment restarts the hold
		/// time, and the indicator goes off only through Level1 after the hold or through
		/// ClipReset.
		/// </summary>
		public bool IsClipping1
		{
			set
			{
				clip0Ticks = Environment.TickCount;
				if(clip0!=value)
				{
					clip0 = true;
					NotifyPropertyChanged("ClipColor0");
				}
			}
		}

		/// <summary>
		/// Same as IsClipping1 for channel 1, released by Level2.
		/// </summary>
		public bool IsClipping2
		{
			set
			{
				clip1Ticks = Environment.TickCount;
				if (clip1 != value)
				{
					clip1 = true;
					NotifyPropertyChanged("ClipColor1");
				}
			}
		}
		
		/// <summary>
		/// Level writes also drive the clip release: the uint cast keeps the elapsed time right
		/// across TickCount wraparound. Example: clip at tick 5000 with a 1000 ms hold and a level
		/// write at 6200 gives 1200 &gt; 1000, so the indicator turns off.
		/// </summary>
		public double Level1
		{
			set
			{
				if(clip0 && clipHoldMs>0 && (uint)(Environment.TickCount - clip0Ticks) > clipHoldMs)
				{
					clip0 = false;
					NotifyPropertyChanged("ClipColor0");
				}
				// Both rectangles are refreshed, the unlit top part and the lit bottom part, and
				// only when the level really changes.
				if(value != level0)
				{
					level0 = value;
					NotifyPropertyChanged("LevelValue0Rect");
					NotifyPropertyChanged("LevelValue01Rect");
				}
			}
		}

		public double Level2
		{
			set
			{
				if (clip1 && clipHoldMs > 0 && (uint)(Environment.TickCount - clip1Ticks) > clipHoldMs)
				{
					clip1 = false;
					NotifyPropertyChanged("ClipColor1");
				}
				if (value != level1)
				{
					level1 = value;
					NotifyPropertyChanged("LevelValue1Rect");
					NotifyPropertyChanged("LevelValue11Rect");

				}
			}
		}

		/// <summary>
		/// Seconds, rounded to whole milliseconds: 1.5 gives 1500 ms, while 0.0004 rounds to 0 and
		/// stops the release.
		/// </summary>
		public double ClipHold
		{
			get { return ((double)clipHoldMs) / 1000; }
			set { clipHoldMs = (int)Math.Round(1000 * value); }
		}
		
		/// <summary>
		/// Rotation center for the knob binding; ActualWidth is known only after layout, so
		/// OnLoaded notifies it again.
		/// </summary>
		public double Center0
		{
			get { return Channel0.ActualWidth / 2; }
		}

		/// <summary>
		/// Same mapping as Value2Angle: val0 0.2 gives -135 + 54 = -81 degrees.
		/// </summary>
		public double Angle0
		{
			get
			{
				if (val0 < 0)
					return angleMin;
				if (val0 > 1)
					return angleMax;
				return angleMin + 270 * val0;
			}
		}
		
		/// <summary>
		/// Linear mapping onto the device range, rounded and formatted with the localized
		/// "NumberDb" pattern; with a range of 0..60 and val0 0.5 the text shows 30.
		/// </summary>
		public string ValueText0
		{
			get
			{
				double db = leftMin + (leftMax - leftMin) * val0;
				return string.Format(ResourceStrings.Dict["NumberDb"],Math.Round(db));
			}
		}

		public double Center1
		{
			get { return Channel1.ActualWidth / 2; }
		}
		
		/// <summary>
		/// When the right preamp is disabled (Cardioid mode) the knob is drawn fully down, whatever
		/// val1 holds.
		/// </summary>
		public double Angle1
		{
			get
			{
				if(!RightPreampEnabled || val1 < 0)
					return angleMin;
				if (val1 > 1)
					return angleMax;
				return angleMin + 270 * val1;
			}
		}

		/// <summary>
		/// While the right preamp is disabled the text shows rightMin instead of the knob value.
		/// </summary>
		public string ValueText1
		{
			get
			{
				double db = rightMin;
				if (RightPreampEnabled)
				{
					db = rightMin + (rightMax - rightMin) * val1;
				}
				return string.Format(ResourceStrings.Dict["NumberDb"], Math.Round(db));
			}
		}

		public double Center2
		{
			get { return Channel2.ActualWidth / 2; }
		}

		public double Angle2
		{
			get
			{
				if (val2 < 0)
					return angleMin;
				if (val2 > 1)
					return angleMax;
				return angleMin + 270 * val2;
			}
		}

		/// <summary>
		/// val2 0.7 gives -60 + 42 = -18 dB; exactly 0 shows minus infinity instead of -60.
		/// </summary>
		public string ValueText2
		{
			get
			{
				// range from -60 to 0 -> * 60
				double db = soloGain2min + (60 * val2);
				if (val2 ==  0)
					return string.Format(ResourceStrings.Dict["NumberDb"], minusInf);
				return string.Format(ResourceStrings.Dict["NumberDb"], Math.Round(db));
			}
		}

		public double LevelBarWidth
		{
			get { return barWidth; }
		}

		/// <summary>
		/// 71 - 5 - 3 = 63 pixels for the level itself.
		/// </summary>
		public double LevelBarHeight
		{
			get { return barHeight - clipHeight - clipGap; }
		}
		
		/// <summary>
		/// Places the bar below the clip indicator, at (41, 29).
		/// </summary>
		public Thickness LevelBarMargin
		{
			get { return new Thickness(barX0, barY0 + clipHeight + clipGap, 0, 0); }
		}
		
		/// <summary>
		/// Unlit top part, hanging from the top of the level area at y 29: level0 0.25 gives a
		/// height of 0.75*63 = 47.25; below 0 the whole bar is unlit.
		/// </summary>
		public Rect LevelValue0Rect
		{
			get
			{
				double height;
				if(level0 < 0)
					height = LevelBarHeight;
				else if(level0 > 1)
					height = 0;
				else
					height = (1 - level0)*LevelBarHeight;
				
				return new Rect(barX0, barY0 + clipHeight + clipGap, barWidth, height);
			}
		}

		/// <summary>
		/// Lit part anchored at the bar bottom y = 21 + 71 = 92: level0 0.25 gives a height of
		/// 15.75 starting at y 76.25, so it meets the unlit part and both together fill 63 pixels.
		/// </summary>
		public Rect LevelValue01Rect
		{
			get
			{
				double height;
				if (level0 > 1)
					height = LevelBarHeight;
				else if (level0 < 0)
					height = 0;
				else
					height = level0 * LevelBarHeight;

				return new Rect(barX0, barY0 + barHeight - height, barWidth, height);
			}
		}
		
		/// <summary>
		/// Same as LevelValue0Rect for the right channel level.
		/// </summary>
		public Rect LevelValue1Rect
		{
			get
			{
				double height;
				if(level1 < 0)
					height = LevelBarHeight;
				else if(level1 > 1)
					height = 0;
				else
					height = (1 - level1) * LevelBarHeight;
				
				return new Rect(barX0, barY0 + clipHeight + clipGap, barWidth, height);
			}
		}

		/// <summary>
		/// Same as LevelValue01Rect for the right channel level.
		/// </summary>
		public Rect LevelValue11Rect
		{
			get
			{
				double height;
				if (level1 > 1)
					height = LevelBarHeight;
				else if (level1 < 0)
					height = 0;
				else
					height = level1 * LevelBarHeight;

				return new Rect(barX0, barY0 + barHeight - height, barWidth, height);
			}
		}
		
		public double ClipHeight
		{
			get { return clipHeight; }
		}
		
		/// <summary>
		/// The clip indicator sits at the top of the bar area, clipGap pixels above the level.
		/// </summary>
		public Thickness ClipMargin
		{
			get { return new Thickness(barX0, barY0, 0, 0); }
		}
		
		/// <summary>
		/// The brushes are looked up with FindResource, which throws if the resource key is
		/// missing.
		/// </summary>
		public Brush ClipColor0
		{
			get
			{
				if(clip0)
					return (Brush)FindResource("ClipBrush");
				else
					return (Brush)FindResource("BackgroundLevel");
			}
		}

		/// <summary>
		/// The setter clamps into [leftMin, leftMax] for val0 but stores the unclamped value in the
		/// dependency property. With a range of 0..50, 20 gives val0 0.4, while 70 gives val0 1, so
		/// the getter then returns 50. SetValue fires OnPropertyChanged and the two-way binding;
		/// OnPropertyChanged assigns the same value back, which raises no further change.
		/// </summary>
		public double LeftValue
		{
			get { return leftMin + (leftMax - leftMin) * val0; }
			set
			{
				double val;
				if(value < leftMin)
					val = 0;
				else
				if(value > leftMax)
					val = 1;
				else
					val = (value - leftMin) / (leftMax - leftMin);
				val0 = val;
				SetValue(LeftValueProperty, value);
				NotifyPropertyChanged("Angle0");
				NotifyPropertyChanged("ValueText0");
			}
		}
		
		/// <summary>
		/// Same conversion as LeftValue, using the right range and val1.
		/// </summary>
		public double RightValue
		{
			get { return rightMin + (rightMax - rightMin) * val1; }
			set
			{
				double val;
				if (value < rightMin)
					val = 0;
				else
					if (value > rightMax)
						val = 1;
					else
						val = (value - rightMin) / (rightMax - rightMin);
				val1 = val;
				SetValue(RightValueProperty, value);
				NotifyPropertyChanged("Angle1");
				NotifyPropertyChanged("ValueText1");
			}
		}
		
		public Brush ClipColor1
		{
			get
			{
				if(clip1)
					return (Brush)FindResource("ClipBrush");
				else
					return (Brush)FindResource("BackgroundLevel");
			}
		}

		/// <summary>
		/// Works in normalized units and clamps to 0..1; unlike a drag on the solo knob, setting it
		/// does not raise SoloGainMicChanged.
		/// </summary>
		public double SoloGain
		{
			get { return val2; }
			set
			{
				double val = value;
				if (value > 1)
					val = 1;
				else
				if (value < 0)
					val = 0;
				if (val != val2)
				{
					val2 = val;
					NotifyPropertyChanged("Angle2");
					NotifyPropertyChanged("ValueText2");
				}
			}
		}

		/// <summary>
		/// Visible only when the device description starts with "DGT650"; Hidden rather than
		/// Collapsed keeps the layout space, and without a device it is Hidden.
		/// </summary>
		public Visibility DGT650Visibility
		{
			get
			{
				Device device = null;
				if (iGetDeviceInfo != null)
					device = iGetDeviceInfo.GetDevice();
				return (device != null && device.Description.StartsWith("DGT650")) ?
					Visibility.Visible : Visibility.Hidden;
			}
		}

		/// <summary>
		/// Always the opposite of DGT650Visibility, so with no device this variant is shown.
		/// </summary>
		public Visibility DGT260DGT450Visibility
		{
			get
			{
				return (DGT650Visibility == Visibility.Visible) ? Visibility.Hidden : Visibility.Visible;
			}
		}

		/// <summary>
		/// Shown only when a device is present and reports LEDs.
		/// </summary>
		public Visibility LedsVisibility
		{
			get
			{
				Device device = null;
				if (iGetDeviceInfo != null)
					device = iGetDeviceInfo.GetDevice();
				return (device != null ? (device.HasLeds() ?
					Visibility.Visible : Visibility.Hidden) : Visibility.Hidden);
			}
		}

		/// <summary>
		/// Visible when there is no device or it has no LEDs; hidden for LED devices.
		/// </summary>
		public Visibility RightPreampVisibility
		{
			get
			{
				Visibility vis = Visibility.Visible;
				Device device = null;
				if (iGetDeviceInfo != null)
					device = iGetDeviceInfo.GetDevice();
				if (device != null)
					if (device.HasLeds() == true)
						vis = Visibility.Hidden;
				return vis;
			}
		}

		/// <summary>
		/// False only in Cardioid mode; true without a device.
		/// </summary>
		public bool RightPreampEnabled
		{
			get
			{
				bool enabled = true;
				Device device = null;
				if (iGetDeviceInfo != null)
					device = iGetDeviceInfo.GetDevice();
				if (device != null)
					if (device.MixerModeUi == EnumMixerMode.Cardioid)
						enabled = false;
				return enabled;
			}

		}

		/// <summary>
		/// Off in CardioidLine and Mono and always on in XyStereo, even though linking is forced
		/// there. In other modes, and with no device, it is on only while unlinked.
		/// </summary>
		public bool AttenuationRightEnabled
		{
			get
			{
				bool enabled = true;
				Device device = null;
				if (iGetDeviceInfo != null)
					device = iGetDeviceInfo.GetDevice();
				if (device != null && (device.MixerModeUi == EnumMixerMode.CardioidLine || device.MixerModeUi == EnumMixerMode.Mono))
					enabled = false;
				else
				if (device != null && device.MixerModeUi == EnumMixerMode.XyStereo)
					enabled = true;
				else
					enabled = LinkButton.IsChecked == false;
				return enabled;
			}
		}

		/// <summary>
		/// Disabled only in Mono mode.
		/// </summary>
		public bool AttenuationLeftEnabled
		{
			get
			{
				bool enabled = true;
				Device device = null;
				if (iGetDeviceInfo != null)
					device = iGetDeviceInfo.GetDevice();
				if (device != null)
					if (device.MixerModeUi == EnumMixerMode.Mono)
						enabled = false;
				return enabled;
			}

		}

		/// <summary>
		/// Always on in XyStereo; otherwise, including without a device, it follows the link button
		/// and is on only while unlinked.
		/// </summary>
		public bool LowcutRightEnabled
		{
			get
			{
				bool enabled = true;
				Device device = null;
				if (iGetDeviceInfo != null)
					device = iGetDeviceInfo.GetDevice();
				if (device != null && device.MixerModeUi == EnumMixerMode.XyStereo)
					return true;
				else
					enabled = LinkButton.IsChecked == false;
				return enabled;
			}
		}

		/// <summary>
		/// Linking is unavailable in CardioidLine and Cardioid; true without a device.
		/// </summary>
		public bool LinkEnabled
		{
			get
			{
				bool enabled = true;
				Device device = null;
				if (iGetDeviceInfo != null)
					device = iGetDeviceInfo.GetDevice();
				if (device != null)
				{
					if (device.MixerModeUi == EnumMixerMode.CardioidLine || device.MixerModeUi == EnumMixerMode.Cardioid)
						enabled = false;
				}
				return enabled;
			}

		}

		/// <summary>
		/// Only the exact culture name "zh-CN" counts, so other Chinese cultures get the
		/// VisNonChinese elements.
		/// </summary>
		public Visibility VisChinese
		{
			get
			{
				if (System.Threading.Thread.CurrentThread.CurrentUICulture.Name.CompareTo("zh-CN") == 0)
				{
					return Visibility.Visible;
				}
				return Visibility.Hidden;
			}
		}

		public Visibility VisNonChinese
		{
			get
			{
				if (System.Threading.Thread.CurrentThread.CurrentUICulture.Name.CompareTo("zh-CN") == 0)
				{
					return Visibility.Hidden;
				}
				return Visibility.Visible;
			}
		}

		/// <summary>
		/// Mic label for Cardioid and XyStereo, line label for Mono, combined label for other modes
		/// and when there is no device. The setter discards what it is given.
		/// </summary>
		public string TextPreAmp
		{
			get
			{
				Device device = null;
				if (iGetDeviceInfo != null)
					device = iGetDeviceInfo.GetDevice();
				if (device != null)
					if (device.MixerModeUi == EnumMixerMode.Cardioid || device.MixerModeUi == EnumMixerMode.XyStereo)
						return ResourceStrings.Dict["TextSectPreAmpMic"];

				if (device != null)
					if (device.MixerModeUi == EnumMixerMode.Mono)
						return ResourceStrings.Dict["TextSectPreAmpLine"];

				return ResourceStrings.Dict["TextSectPreAmpMicLine"];
			}
			set
			{

			}
		}

		/// <summary>
		/// Smaller font for CardioidLine, 15 otherwise.
		/// </summary>
		public double TextPreampFontSize
		{
			get
			{
				Device device = null;
				if (iGetDeviceInfo != null)
					device = iGetDeviceInfo.GetDevice();
				if (device != null && device.MixerModeUi == EnumMixerMode.CardioidLine)
					return 12;
				else
					return 15;
			}
		}

		/// <summary>
		/// Mobile devices get the generic input label instead of the numbered one.
		/// </summary>
		public string TextInLabel1
		{
			get
			{
				Device device = null;
				if (iGetDeviceInfo != null)
					device = iGetDeviceInfo.GetDevice();
				if (device != null && device.DeviceType == EnumDeviceType.Mobile)
					return ResourceStrings.Dict["TextInput"];
				return ResourceStrings.Dict["TextIn1"];
			}
		}

		///
		/// Reads the gain ranges of the device and adapts the ui to the current mixer mode.
		/// 
		/// <param name="iinfo"> DeviceInfo interface.</param>
		public void SetMixerMode(IGetDeviceInfo iinfo)
		{
			// The first non-null interface is kept; later calls with a different iinfo still use
			// the stored one.
			if (iGetDeviceInfo == null)
				iGetDeviceInfo = iinfo;

			Device device = iGetDeviceInfo.GetDevice();
			PresetData preset = iGetDeviceInfo.GetPreset();
			// Without a device or preset it returns quietly, leaving the ranges and knobs
			// unchanged.
			if (device == null || preset == null)
				return;

			// gain ranges
			leftMin = double.Parse(device.GetSettingsProperty("inputVolume.trackmin"));
			leftMax = double.Parse(device.GetSettingsProperty("inputGain1.trackmax"));
			rightMin = double.Parse(device.GetSettingsProperty("inputVolume.trackmin"));
			rightMax = double.Parse(device.GetSettingsProperty("inputGain2.trackmax"));

			EnumMixerMode mode = device.MixerModeUi;
			double gain;

			// both channels share the left gain
			if (mode == EnumMixerMode.XyStereo || mode == EnumMixerMode.Mono)
			{
				// In these modes the right gain is overwritten with the left one, so the linked
				// pair starts equal.
				gain = GetGain(preset, 0, mode);
				SetGain(preset, 1, mode, gain);
			}

			// limit to the device range
			gain = GetGain(preset, 0, mode);
			if (gain > leftMax)
				SetGain(preset, 0, mode, leftMax);
			gain = GetGain(preset, 1, mode);
			if (gain > rightMax)
				SetGain(preset, 1, mode, rightMax);

			// These writes go through SetValue and fire OnPropertyChanged; isSetupDevice is true
			// only when this runs from SetupDevice.
			LeftValue = GetGain(preset, 0, mode);
			RightValue = GetGain(preset, 1, mode);

			switch (mode)
			{
				// Click_LinkButton is called directly to apply its side effects: with the link on,
				// the right knob copies the left and Channel1 is disabled, and the listener is
				// notified.
				case EnumMixerMode.CardioidLine:
					preset.preampLink = false;
					LinkButton.IsChecked = false;
					Click_LinkButton(null, null);
					break;
				case EnumMixerMode.XyStereo:
				case EnumMixerMode.Cardioid:
				// For these modes Click_LinkButton forces the link on again, so the user cannot
				// unlink while they are active.
				case EnumMixerMode.Mono:
					preset.preampLink = true;
					LinkButton.IsChecked = true;
					Click_LinkButton(null, null);
					break;
			}

			// Every mode-dependent binding must reread, because their getters query the device
			// each time.
			NotifyPropertyChanged("DGT650Visibility");
			NotifyPropertyChanged("DGT260DGT450Visibility");
			NotifyPropertyChanged("LedsVisibility");
			NotifyPropertyChanged("RightPreampVisibility");
			NotifyPropertyChanged("RightPreampEnabled");
			NotifyPropertyChanged("LinkEnabled");
			NotifyPropertyChanged("AttenuationLeftEnabled");
			NotifyPropertyChanged("AttenuationRightEnabled");
			NotifyPropertyChanged("LowcutRightEnabled");
			NotifyPropertyChanged("TextPreAmp");
			NotifyPropertyChanged("TextInLabel1");
			NotifyPropertyChanged("TextPreampFontSize");
		}

		///
		/// Binds the ui to the device.
		/// 
		/// <param name="iinfo"> DeviceInfo interface.</param>
		public void SetupDevice(IGetDeviceInfo iinfo)
		{
			// Same first-wins storing of the interface as SetMixerMode.
			if (iGetDeviceInfo == null)
				iGetDeviceInfo = iinfo;

			Device device = iGetDeviceInfo.GetDevice();
			// The control stays hidden for devices of other types or when no device is present;
			// nothing is bound then.
			if (!iinfo.IsDGT() || device == null)
			{
				Visibility = Visibility.Hidden;
				return;
			}
			Visibility = Visibility.Visible;

			// SetBinding immediately pushes the device's current values into the properties, so
			// link handling and listener calls are held off until the bindings are attached.
			isSetupDevice = true;
			SetMixerMode(iGetDeviceInfo);

			// Two-way, so knob and button changes written with SetValue reach the device
			// properties named here.
			SetBinding(LeftValueProperty, new Binding("InputVolume1") { Source = device, Mode = BindingMode.TwoWay });
			SetBinding(RightValueProperty, new Binding("InputVolume2") { Source = device, Mode = BindingMode.TwoWay });
			SetBinding(HighpassUiValueProperty, new Binding("HighpassUi") { Source = device, Mode = BindingMode.TwoWay });
			SetBinding(AttenuationUiValueProperty, new Binding("AttenuationUi") { Source = device, Mode = BindingMode.TwoWay });

			isSetupDevice = false;
		}

		///
		/// Returns the ui-value from mode and index.
		/// 
		/// <param name="presetData"> The preset data struct.</param>
		/// <param name="idx"> The ui element channel: 0=left, 1=right.</param>
		/// <param name="mode"> The current mixer mode.</param>
		private double GetGain(PresetData presetData, int idx, EnumMixerMode mode)
		{
			// Each mixer mode keeps its own pair of gains in the preset, so switching modes
			// restores that mode's setting; any other mode throws.
			double gain = 0;
			switch (mode) {
			case EnumMixerMode.XyStereo:
				if (idx == 0) gain = presetData.preampGainXY0;
				else gain = presetData.preampGainXY1;
				break;
			case EnumMixerMode.Cardioid:
				if (idx == 0) gain = presetData.preampGainCardioid0;
				else gain = presetData.preampGainCardioid1;
				break;
			case EnumMixerMode.CardioidLine:
				if (idx == 0) gain = presetData.preampGainCardioidLine0;
				else gain = presetData.preampGainCardioidLine1;
				break;
			case EnumMixerMode.Mono:
				if (idx == 0) gain = presetData.preampGain0;
				else gain = presetData.preampGain1;
				break;
			default : throw new Exception(string.Format("Unimplemented mode {0}.", mode));
			}
			return gain;
		}

		///
		/// Sets the application gain (internal value).
		/// 
		/// <param name="presetData"> The preset data struct.</param>
		/// <param name="idx"> The ui element channel: 0=left, 1=right.</param>
		/// <param name="mode"> The current mixer mode.</param>
		/// <param name="gain"> The gain to set.</param>
		private void SetGain(PresetData presetData, int idx, EnumMixerMode mode, double gain)
		{
			// Mirror of GetGain that writes into the same per-mode slots; unknown modes throw.
			switch (mode) {
			case EnumMixerMode.XyStereo:
				if (idx == 0) presetData.preampGainXY0 = gain;
				else presetData.preampGainXY1 = gain;
				break;
			case EnumMixerMode.Cardioid:
				if (idx == 0) presetData.preampGainCardioid0 = gain;
				else presetData.preampGainCardioid1 = gain;
				break;
			case EnumMixerMode.CardioidLine:
				if (idx == 0) presetData.preampGainCardioidLine0 = gain;
				else presetData.preampGainCardioidLine1 = gain;
				break;
			case EnumMixerMode.Mono:
				if (idx == 0) presetData.preampGain0 = gain;
				else presetData.preampGain1 = gain;
				break;
			default: throw new Exception(string.Format("Unimplemented mode {0}.", mode));
			}
		}

		//
		// Set the lowcut/highpass ui buttons.
		//
		private void SetHighpassButton(int mode)
		{
			// Each row has three buttons, 0x for the left channel and 1x for the right. All six
			// are cleared first, so exactly one choice shows in both rows.
			LowcutButton00.IsChecked = false;
			LowcutButton01.IsChecked = false;
			LowcutButton02.IsChecked = false;

			LowcutButton10.IsChecked = false;
			LowcutButton11.IsChecked = false;
			LowcutButton12.IsChecked = false;

			switch (mode)
			{
				// 80 Hz is shown by buttons 0 and 2 of each row; SavePreset reads button 00 or 02
				// depending on the device type, so both are kept in step.
				case HP80HZ:
					LowcutButton00.IsChecked = true;
					LowcutButton02.IsChecked = true;
					LowcutButton10.IsChecked = true;
					LowcutButton12.IsChecked = true;
					break;
				case HP160HZ:
					LowcutButton01.IsChecked = true;
					LowcutButton11.IsChecked = true;
					break;
				// 0 Hz and any unknown code leave every button unchecked.
				default:
					break;
			}
		}

		//
		// Set the attenuation ui buttons.
		//
		private void SetAttenuationButton(int mode)
		{

			// Same layout as the lowcut buttons: 10 dB is shown by buttons 0 and 2 of each row, 20
			// dB by button 1, and anything else clears them.
			AttButton00.IsChecked = false;
			AttButton01.IsChecked = false;
			AttButton02.IsChecked = false;

			AttButton10.IsChecked = false;
			AttButton11.IsChecked = false;
			AttButton12.IsChecked = false;

			switch (mode)
			{
				case ATT10DB:
					AttButton00.IsChecked = true;
					AttButton02.IsChecked = true;
					AttButton10.IsChecked = true;
					AttButton12.IsChecked = true;
					break;
				case ATT20DB:
					AttButton01.IsChecked = true;
					AttButton11.IsChecked = true;
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// SoloGain clamps the stored level into 0..1.
		/// </summary>
		private void ApplyPresetUI(PresetData data)
		{
			ClipHold = data.preampClipHold;
			SoloGain = data.soloLevel;
		}

		///
		/// Initialize ui with the current preset.
		/// 
		/// <param name="iinfo"> DeviceInfo interface.</param>
		public void ApplyPreset(IGetDeviceInfo iinfo)
		{
			Device device = iinfo.GetDevice();
			PresetData preset = iinfo.GetPreset();
			bool link = preset.preampLink;

			int lowcutActive = HP0HZ;

			if (!iinfo.IsDGT())
				return; // nix Device

			if (device == null)
				return;

			// Unlike SetupDevice, this always replaces the stored interface.
			iGetDeviceInfo = iinfo;
			ApplyPresetUI(preset);
			// Keeps the value writes below from running link handling or notifying the listener.
			isSetupDevice = true;

			LeftValue = GetGain(preset, 0, device.MixerModeUi);
			RightValue = GetGain(preset, 1, device.MixerModeUi);
			// Setting IsChecked in code raises no Click, so Click_LinkButton does not run and
			// Channel1 is enabled or disabled by hand.
			LinkButton.IsChecked = link;
			Channel1.IsEnabled = !link;

			//lowcut
			if (preset.preampLowcut0 == true)
				lowcutActive = HP80HZ;
			else
			if (preset.preampLowcutHigh0 == true)
				lowcutActive = HP160HZ;
			SetHighpassButton(lowcutActive);
			// Pushes the choice into the bound device property; OnPropertyChanged redraws the
			// buttons and skips the listener while isSetupDevice is set.
			SetValue(HighpassUiValueProperty, lowcutActive);

			//attenuation
			SetAttenuationButton(preset.preampAttenuation0);
			SetValue(AttenuationUiValueProperty, preset.preampAttenuation0);

			isSetupDevice = false;

			// The enable states depend on the link button just set.
			this.NotifyPropertyChanged("RightPreampVisibility");
			this.NotifyPropertyChanged("RightPreampEnabled");
			this.NotifyPropertyChanged("AttenuationLeftEnabled");
			this.NotifyPropertyChanged("AttenuationRightEnabled");
			this.NotifyPropertyChanged("LowcutRightEnabled");
			this.NotifyPropertyChanged("LinkEnabled");
		}

		public void SavePreset(IGetDeviceInfo iinfo)
		{
			Device device = iinfo.GetDevice();
			PresetData preset = iinfo.GetPreset();
			if (!iinfo.IsDGT() || device == null)
				return; // Nix Device

			// Saves the knob gains into the slots of the current mixer mode only; the other modes
			// keep their stored gains.
			SetGain(preset, 0, device.MixerModeUi, LeftValue);
			SetGain(preset, 1, device.MixerModeUi, RightValue);

			preset.preampAttenuation0 = (int)GetValue(AttenuationUiValueProperty);

			// Desktop devices read lowcut from buttons 00 and 01; other device types read button
			// 02 and never store the 160 Hz flag.
			if (device.DeviceType == EnumDeviceType.Desktop)
			{
				preset.preampLowcut0 = LowcutButton00.IsChecked == true;
				preset.preampLowcutHigh0 = LowcutButton01.IsChecked == true;
			}
			else // its ALIEN1
			{
				preset.preampLowcut0 = LowcutButton02.IsChecked == true;
				preset.preampLowcutHigh0 = false;
			}
			preset.preampLink = LinkButton.IsChecked == true;
		}

		/// <summary>
		/// Clears both indicators at once, whatever the hold time.
		/// </summary>
		public void ClipReset()
		{
			clip0 = clip1 = false;
			NotifyPropertyChanged("ClipColor0");
			NotifyPropertyChanged("ClipColor1");
		}

		/// <summary>
		/// Same mapping as the Angle getters: 0.5 gives 0 degrees.
		/// </summary>
		private double Value2Angle(double val)
		{
			if (val < 0)
				return angleMin;
			else
			if (val > 1)
				return angleMax;
			return angleMin + 270d * val;
		}

		/// <summary>
		/// Inverse of Value2Angle: -135 gives 0, 0 gives 0.5 and 135 gives 1, with angles outside
		/// the limits clamped.
		/// </summary>
		private double Angle2Value(double ang)
		{
			if (ang < angleMin)
				return 0;
			else
			if (ang > angleMax)
				return 1;
			return 0.5 + ang / 270;
		}

		//
		// Mouse handling
		//
		private void OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Knob-relative position; only its Y is used as the drag baseline.
			Point pt = e.GetPosition(sender as IInputElement);
			if (sender == Channel0)
			{
				valueDown = val0;
				mx = Channel0.ActualWidth / 2;
				my = mx;
			}
			else
				if (sender == Channel1)
				{
					valueDown = val1;
					mx = Channel1.ActualWidth / 2;
					my = mx;
				}
				else
					if (sender == Channel2)
					{
						valueDown = val2;
						mx = Channel2.ActualWidth / 2;
						my = mx;
					}
					else
					{
						// A click on any other element wired to this handler clears the clip
						// indicators and starts no drag.
						ClipReset(); // reset clip condition by clicking nothing.
						return;
					}

			mouseYDown = pt.Y;
			mouseDown = true;
			// Only Alt alone counts; Alt+Shift starts a normal-speed drag.
			mouseSlow = Keyboard.Modifiers == ModifierKeys.Alt;
			diffValue = val0 - val1;
			// Capture keeps move and up events arriving when the pointer leaves the knob, so
			// OnMouseUp always ends the drag.
			Mouse.Capture(sender as IInputElement);
		}

		private void OnMouseUp(object sender, MouseButtonEventArgs e)
		{
			mouseDown = false;
			// Nothing is written here, because every move already stored its value.
			Mouse.Capture(null);
		}

		private void OnMouseMove(object sender, MouseEventArgs e)
		{
			if (mouseDown)
			{
				Point pt = e.GetPosition(sender as IInputElement);
				double val;
				bool slow = (Keyboard.Modifiers == ModifierKeys.Alt);
				// Toggling Alt mid-drag rebases the start point and value, so the knob does not
				// jump when the speed changes.
				if ((slow && !mouseSlow) || (!slow && mouseSlow))
				{
					mouseYDown = pt.Y;
					if (sender == Channel0)
						valueDown = val0;
					else
						if (sender == Channel1)
							valueDown = val1;
						else
							if (sender == Channel2)
								valueDown = val2;
					mouseSlow = slow;
				}
				// Screen Y grows downward, so dragging up raises the value: 30 pixels up gives
				// deltaY -0.3 and adds 0.3, or 0.06 with Alt.
				double deltaY = pt.Y - mouseYDown;
				deltaY /= mouseYMax;
				if (slow)
					deltaY /= mouseSlowdown;
				val = valueDown - deltaY;
				if (val < 0)
					val = 0;
				else
					if (val > 1)
						val = 1;

				if (sender == Channel0)
				{
					val0 = val;
					// The LeftValue setter converts back to val0 and pushes the dB value to the
					// device through the binding.
					LeftValue = leftMin + (leftMax - leftMin) * val0;
					if (LinkButton.IsChecked == true)
					{
						// Linking copies the normalized position, not the dB value: with ranges
						// 0..60 and 0..50, a position of 0.5 gives 30 and 25 dB.
						val1 = val0;
						RightValue = rightMin + (rightMax - rightMin) * val1;
					}

					if (iPreampCtrlButtonPressed != null)
					{
						// The listener is notified on every move of a gain knob, not only when the
						// drag ends.
						iPreampCtrlButtonPressed.onPreampCtrlButtonPressed();
					}
				}
				else if (sender == Channel1)
				{
					val1 = val;
					RightValue = rightMin + (rightMax - rightMin) * val1;
					if (LinkButton.IsChecked == true)
					{
						val0 = val1;
						LeftValue = leftMin + (leftMax - leftMin) * val0;
					}

					if (iPreampCtrlButtonPressed != null)
					{
						iPreampCtrlButtonPressed.onPreampCtrlButtonPressed();
					}
				}
				else if (sender == Channel2)
				{
					val2 = val;
					// The solo knob is not bound; the new value reaches outside only through this
					// bubbling event, with val2 passed as the args' source object.
					RaiseEvent(new RoutedEventArgs(SoloGainMicChangedEvent, val2));
					NotifyPropertyChanged("Angle2");
					NotifyPropertyChanged("ValueText2");
				}

			} // mouseDown 
		}

		//
		// Button - Link
		//
		private void Click_LinkButton(object sender, RoutedEventArgs e)
		{
			// iGetDeviceInfo must already be set, since it is dereferenced without a check.
			Device device = iGetDeviceInfo.GetDevice();
			if (device != null)
			{
				// Linking is forced on in these modes, so a click meant to unlink has no effect
				// there.
				if (device.MixerModeUi == EnumMixerMode.XyStereo || device.MixerModeUi == EnumMixerMode.Mono || device.MixerModeUi == EnumMixerMode.Cardioid)
				{
					LinkButton.IsChecked = true;
				}
			}

			if (LinkButton.IsChecked == true)
			{
				Channel1.IsEnabled = false;
				// Only the check states of the right row are copied; the single attenuation and
				// highpass values already cover both channels.
				AttButton10.IsChecked = AttButton00.IsChecked;
				AttButton11.IsChecked = AttButton01.IsChecked;
				AttButton12.IsChecked = AttButton02.IsChecked;

				LowcutButton10.IsChecked = LowcutButton00.IsChecked;
				LowcutButton11.IsChecked = LowcutButton01.IsChecked;
				LowcutButton12.IsChecked = LowcutButton02.IsChecked;

				val1 = val0;
				// The right knob takes the left knob's normalized position, converted into the
				// right dB range.
				RightValue = rightMin + (rightMax - rightMin) * val0;
			}
			else
			{
				Channel1.IsEnabled = true;
			}
			// Both getters read LinkButton, so they must reread after it changes.
			this.NotifyPropertyChanged("AttenuationRightEnabled");
			this.NotifyPropertyChanged("LowcutRightEnabled");

			if (iPreampCtrlButtonPressed != null)
			{
				iPreampCtrlButtonPressed.onPreampCtrlButtonPressed();
			}
		}


		//
		// Buttons - Highpass
		//
		private void Click_LowcutButton(object sender, RoutedEventArgs e)
		{
			// Checking a button selects its frequency and unchecking it selects 0 Hz;
			// SetHighpassButton then redraws both rows. Example: clicking 01 while 80 Hz is active
			// selects 160 Hz and clears 00, 02, 10 and 12.
			ToggleButton tb = (ToggleButton)sender;
			int lowcutActive = -1;
			if (tb == LowcutButton00 || tb == LowcutButton02 || tb == LowcutButton10 || tb == LowcutButton12)
				lowcutActive = tb.IsChecked == true ? HP80HZ : HP0HZ; // 80hz/0hz
			else if (sender == LowcutButton01 || sender == LowcutButton11)
				lowcutActive = tb.IsChecked == true ? HP160HZ : HP0HZ; // 160hz/0hz

			// Any other sender leaves -1 and changes nothing.
			if (lowcutActive >= 0)
			{
				SetHighpassButton(lowcutActive);
				// Goes to the device through the binding; OnPropertyChanged redraws the buttons
				// and notifies the listener.
				SetValue(HighpassUiValueProperty, lowcutActive);
			}
		}

		//
		// Buttons - Attenuation
		//
		private void Click_AttButton(object sender, RoutedEventArgs e)
		{
			// Same rules as the lowcut buttons: buttons 0 and 2 toggle 10 dB, button 1 toggles 20
			// dB, and unchecking falls back to 0 dB.
			ToggleButton tb = (ToggleButton)sender;
			int attActive = -1;

			if (tb == AttButton00 || tb == AttButton02 || tb == AttButton10 || tb == AttButton12)
				attActive = tb.IsChecked == true ? ATT10DB : ATT0DB; // 10db/0db
			else if (sender == AttButton01 || sender == AttButton11)
				attActive = tb.IsChecked == true ? ATT20DB : ATT0DB; // 20db/0db

			if (attActive >= 0)
			{
				SetAttenuationButton(attActive);
				SetValue(AttenuationUiValueProperty, attActive);
			}
		}

		private void Click_LedsButton(object sender, RoutedEventArgs e)
		{
			// The LED button has no state here; it only forwards the click to the listener.
			if (iPreampCtrlButtonPressed != null)
			{
				iPreampCtrlButtonPressed.onPreampCtrlLedsButtonPressed();
			}
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			// The centers depend on ActualWidth, which is known only after layout, so the knob
			// bindings are refreshed once the control is loaded.
			NotifyPropertyChanged("Center0");
			NotifyPropertyChanged("Angle0");
			NotifyPropertyChanged("Center1");
			NotifyPropertyChanged("Angle1");
			NotifyPropertyChanged("Center2");
			NotifyPropertyChanged("Angle2");
		}

		/// <summary>
		/// CLR wrapper over the routed event, raised only by dragging the solo knob.
		/// </summary>
		public event RoutedEventHandler SoloGainMicChanged
		{
			add { AddHandler(SoloGainMicChangedEvent, value); }
			remove { RemoveHandler(SoloGainMicChangedEvent, value); }
		}
		public static readonly RoutedEvent SoloGainMicChangedEvent =
			EventManager.RegisterRoutedEvent("SoloGainMicChanged",
			RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PreampMicCtrl));

		///
		/// DependencyProperty changed handler.
		/// 
		static void OnPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			// Registered for all four dependency properties, so the handler branches on which one
			// changed.
			PreampMicCtrl pmc = sender as PreampMicCtrl;
			if (e.Property == LeftValueProperty) // [0]
			{
				// Event from outside.
				// set the internal float val. 
				Device device = pmc.iGetDeviceInfo.GetDevice();
				PresetData preset = pmc.iGetDeviceInfo.GetPreset();
				// While the device's UI mode differs from the preset's stored mode, incoming gains
				// are ignored and the knobs stay put.
				if (device.MixerModeUi != preset.deviceMode)
					return;


				Int32 ticks = Environment.TickCount;

				// kann nicht in zyklen auslësen! 
				if ((uint)(ticks - pmc.ch2Ticks) < 200)
					return;

				// During setup the knob is not moved here, because the setup code assigns the
				// gains itself.
				if (pmc.isSetupDevice == true)
					return;

				// An outside change while linked and not dragging moves the right knob by the same
				// normalized step: val0 0.4 to 0.5 with val1 0.6 gives val1 0.7, clamped to 0..1.
				if (pmc.LinkButton.IsChecked == true && pmc.mouseDown == false)
				{

					double old = pmc.val0;
					pmc.ch1Ticks = ticks;
					// Setting LeftValue recalculates val0 from the new dB value, so the step can
					// be measured against old.
					pmc.LeftValue = ((double)e.NewValue);
					pmc.val1 = pmc.val0 + pmc.val1 - old;

					if (pmc.val1 < 0)
						pmc.val1 = 0;
					else
					if (pmc.val1 > 1)
						pmc.val1 = 1;

					pmc.RightValue = pmc.rightMin + (pmc.rightMax - pmc.rightMin) * pmc.val1;

					// Always save the value, no matter if it equals or not
					pmc.iGetDeviceInfo.GetDevice().SaveSettingsToDevice();

				}
				else
				{
					// Unlinked, or during a drag, only this knob follows; writing back the same
					// value raises no new change.
					pmc.LeftValue = ((double)e.NewValue);
				}
				// Gain changes return here, so the listener call at the end runs only for
				// attenuation and highpass changes.
				return;
			}
			else
			if (e.Property == RightValueProperty) // [1]
			{
				// Event from outside.
				// set the internal float val. 
				Device device = pmc.iGetDeviceInfo.GetDevice();
				PresetData preset = pmc.iGetDeviceInfo.GetPreset();
				// Mirror of the left branch, with the roles of the two channels swapped.
				if (device.MixerModeUi != preset.deviceMode)
					return;


				Int32 ticks = Environment.TickCount;

				// kann nicht in zyklen auslësen! 
				if ((uint)(ticks - pmc.ch1Ticks) < 200)
					return;

				if (pmc.isSetupDevice == true)
					return;

				// Left knob follows by the same normalized step, clamped, then the device settings
				// are saved.
				if (pmc.LinkButton.IsChecked == true && pmc.mouseDown == false)
				{
					double old = pmc.val1;
					pmc.ch2Ticks = ticks;
					pmc.RightValue = ((double)e.NewValue);
					pmc.val0 = pmc.val0 + pmc.val1 - old;

					if (pmc.val0 < 0)
						pmc.val0 = 0;
					else
					if (pmc.val0 > 1)
						pmc.val0 = 1;

					pmc.LeftValue = pmc.leftMin + (pmc.leftMax - pmc.leftMin) * pmc.val0;

					// Always save the value, no matter if it equals or not
					pmc.iGetDeviceInfo.GetDevice().SaveSettingsToDevice();

				}
				else
				{
					pmc.RightValue = ((double)e.NewValue);
				}
				return;
			}
			else
			if (e.Property == AttenuationUiValueProperty) // [2]
			{
				// Event from outside.
				pmc.SetAttenuationButton((int)e.NewValue); // attenuation
			}
			else
			if (e.Property == HighpassUiValueProperty) // [3]
			{
				// Event from outside.
				pmc.SetHighpassButton((int)e.NewValue);
			}

			// Outside and button changes of attenuation or highpass notify the listener, except
			// during setup.
			if (pmc.iPreampCtrlButtonPressed != null && pmc.isSetupDevice == false)
			{
				pmc.iPreampCtrlButtonPressed.onPreampCtrlButtonPressed();
			}
		} // end()

	}
}
