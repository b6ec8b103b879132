/*
 * Draws and drives a two-channel preamp panel with a third solo-gain knob: vertically dragged
 * knobs, two level meters with clip lamps, and phantom, low-cut and phase-invert toggles. Each
 * knob holds a 0–1 position (val0, val1, val2), and getters derive angles and dB labels from it,
 * raising PropertyChanged so the XAML bindings refresh. SetupDevice binds the gains and toggles
 * two-way to a device, and OnPropertyChanged applies channel linking when the device side changes
 * a gain. The isSetupDevice flag and the ch1Ticks/ch2Ticks stamps stop those callbacks from
 * re-linking or notifying during loads and mirrored updates. ApplyPreset and SavePreset copy the
 * same state to and from a preset.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.ComponentModel;

namespace Controls
{
	/// <summary>
	/// Interaction logic for PreampCtrl.xaml
	/// </summary>
	public partial class PreampCtrl : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged {
		/// <summary>
		/// Normalized knob positions in 0..1 for input channel 0, input channel 1 and the solo
		/// gain; the angle and text getters derive what is shown from these.
		/// </summary>
		private double val0 = 0.2;
		private double val1 = 0.5;
		private double val2 = 0.7;
		/// <summary>
		/// Pixels of vertical drag that sweep a knob across its whole 0..1 range; mouseSlowdown
		/// further divides that movement while Alt is held.
		/// </summary>
		private const double mouseYMax = 100;
		private const double mouseSlowdown = 5;
		/// <summary>
		/// Meter geometry in pixels: the clip lamp sits at (barX0, barY0) with height clipHeight,
		/// and the bar starts clipGap below it, leaving 71 − 5 − 3 = 63 pixels of bar.
		/// </summary>
		private const double barX0 = 41;
		private const double barY0 = 21;
		private const double barHeight = 71;
		private const double clipHeight = 5;
		private const double clipGap = 3;
		private const double barWidth = 3;
		/// <summary>
		/// Knob sweep in degrees: a position of 0 maps to −135 and 1 maps to 135, a 270 degree
		/// span.
		/// </summary>
		private const double angleMin = -135;
		private const double angleMax = 135;
		private const string minusInf = "-∞";
		/// <summary>
		/// Solo gain display range in dB; ValueText2 spans it with the literal 60.
		/// </summary>
		private const double soloGain2min = -60;
		private const double soloGain2max = 0;
		/// <summary>
		/// dB limits read from the device in SetupDevice; LeftValue and RightValue map between
		/// these and val0/val1.
		/// </summary>
		private double leftMin, leftMax;
		private double level0 = 0;
		private bool clip0 = false;
		/// <summary>
		/// Clip lamp hold time in milliseconds; clip0Ticks and clip1Ticks store the TickCount of
		/// the last clip report.
		/// </summary>
		private int clipHoldMs = 1000;
		private int clip0Ticks = 0;
		private double rightMin, rightMax;
		private double level1 = 0;
		private bool clip1 = false;
		private int clip1Ticks = 0;
		private double mouseYDown;
		private double valueDown;
		private bool mouseSlow = false;
		private bool mouseDown = false;
		private double mx = 0, my = 0;
		private double diffValue = 0;
		private IGetDeviceInfo iGetDeviceInfo;
		/// <summary>
		/// TickCount stamps written when a linked gain change from the device is mirrored into the
		/// other channel; OnPropertyChanged ignores the other channel's callback for 200 ms after a
		/// stamp.
		/// </summary>
		private int ch1Ticks = 0, ch2Ticks = 0;
		/// <summary>
		/// True while SetupDevice or ApplyPreset push values, so OnPropertyChanged returns early
		/// and neither links the channels nor calls the listener.
		/// </summary>
		private bool isSetupDevice = false;
		private SoloTarget soloTargetValue;

		/// <summary>
		/// Both gain properties share OnPropertyChanged, which is where device-side changes arrive
		/// once SetupDevice binds them.
		/// </summary>
		public static readonly DependencyProperty LeftValueProperty
			= DependencyProperty.Register("LeftValue", typeof(double), typeof(PreampCtrl), new FrameworkPropertyMetadata(0.0, new PropertyChangedCallback(OnPropertyChanged)));
		public static readonly DependencyProperty RightValueProperty
			= DependencyProperty.Register("RightValue", typeof(double), typeof(PreampCtrl), new FrameworkPropertyMetadata(0.0, new PropertyChangedCallback(OnPropertyChanged)));

		#region SoloTarget Update Event Declaration

		// Declare the routed event
		public static readonly System.Windows.RoutedEvent SoloTargetChangedEvent = System.Windows.EventManager.RegisterRoutedEvent("SoloTargetChanged", System.Windows.RoutingStrategy.Bubble, typeof(System.Windows.RoutedEventHandler), typeof(PreampCtrl));
        
		/// <summary>
		/// Raised by Click_Solo with the new SoloTarget passed as the event source; it bubbles to
		/// ancestor elements.
		/// </summary>
		public event System.Windows.RoutedEventHandler SoloTargetChanged {
			// Explicit event implementation
			add { AddHandler(SoloTargetChangedEvent, value); }
			remove { RemoveHandler(SoloTargetChangedEvent, value); }
		}
		
		#endregion

		#region SoloGain Update Event Declaration

		// Declare the routed event
		public static readonly System.Windows.RoutedEvent SoloGainChangedEvent = System.Windows.EventManager.RegisterRoutedEvent("SoloGainChanged", System.Windows.RoutingStrategy.Bubble, typeof(System.Windows.RoutedEventHandler), typeof(PreampCtrl));
        
		/// <summary>
		/// Raised only while the solo knob is dragged, carrying val2 as the event source.
		/// </summary>
		public event System.Windows.RoutedEventHandler SoloGainChanged {
			// Explicit event implementation
			add { AddHandler(SoloGainChangedEvent, value); }
			remove { RemoveHandler(SoloGainChangedEvent, value); }
		}
		
		#endregion
		
		public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Optional listener that is told about gain changes and button clicks; while it is null,
        /// nobody is told.
        /// </summary>
        private IPreampCtrlButtonPressed iPreampCtrlButtonPressed;

        public void setIPreampCtrlButtonPressed(IPreampCtrlButtonPressed iface)
        {
            iPreampCtrlButtonPressed = iface;
        }

        public PreampCtrl() {
			InitializeComponent();
			// Points the XAML bindings under root at this control, so names such as Angle0 or
			// ClipColor0 resolve to the properties below.
			this.root.DataContext = this;
		}
		
		private void NotifyPropertyChanged(string propertyName) {
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// Every set stamps the time of the latest clip report and lights channel 0's lamp. The
		/// lamp goes off later, either in Level1 once the hold time has passed or in ClipReset.
		/// </summary>
		public bool IsClipping1 {
			set { 
				clip0Ticks = Environment.TickCount;
				if (clip0 != value) {
					clip0 = true;
					NotifyPropertyChanged("ClipColor0");
				}
			}
		}

		public bool IsClipping2 {
			set { 
				clip1Ticks = Environment.TickCount;
				if (clip1 != value) {
					clip1 = true;
					NotifyPropertyChanged("ClipColor1");
				}
			}
		}

		public double Level1 {
			set {
				// The unsigned cast keeps the elapsed time correct across TickCount wraparound.
				// With clipHoldMs at 0 this test is never true, so the lamp stays lit until
				// ClipReset.
				if (clip0 && clipHoldMs > 0 && (uint)(Environment.TickCount - clip0Ticks) > clipHoldMs) {
					clip0 = false;
					NotifyPropertyChanged("ClipColor0");
				}
				// Both meter rectangles depend on level0, so both are announced.
				if (value != level0) {
					level0 = value;
					NotifyPropertyChanged("LevelValue0Rect");
					NotifyPropertyChanged("LevelValue01Rect");
				}
			}
		}

		/// <summary>
		/// Same as Level1, for channel 1, using clip1, clip1Ticks and level1.
		/// </summary>
		public double Level2 {
			set {
				if (clip1 && clipHoldMs > 0 && (uint)(Environment.TickCount - clip1Ticks) > clipHoldMs) {
					clip1 = false;
					NotifyPropertyChanged("ClipColor1");
				}
				if (value != level1) {
					level1 = value;
					NotifyPropertyChanged("LevelValue1Rect");
					NotifyPropertyChanged("LevelValue11Rect");
				}
			}
		}

		/// <summary>
		/// Exposes the hold time in seconds: setting 1.5 stores 1500 ms, and reading then returns
		/// 1.5.
		/// </summary>
		public double ClipHold {
			get { return clipHoldMs * 0.001; }
			set { clipHoldMs = (int) Math.Round(1000.0 * value); }
		}

		public double Center0 {
			// ActualWidth is 0 until layout has run, which is why OnLoaded announces the Center
			// properties again.
			get { return Channel0.ActualWidth / 2; }
		}
		
		public double Angle0 {
			get { 
				if (val0 < 0) return angleMin;
				if (val0 > 1) return angleMax;
				// Example: a val0 of 0.5 gives −135 + 135 = 0 degrees. Values outside 0..1 are
				// pinned to the end stops.
				return angleMin + 270 * val0; 
			}
		}
		
		public string ValueText0 {
			get { 
				// Maps the knob position back to dB within [leftMin, leftMax] and rounds it to a
				// whole number before formatting it with the NumberDb resource string.
				double db = leftMin + (leftMax - leftMin) * val0;
				return String.Format(PELNENIX.DGT.Control.ResourceStrings.Dict["NumberDb"], Math.Round(db));
			}
		}
		
		public double Center1 {
			get { return Channel1.ActualWidth / 2; }
		}
		
		public double Angle1 {
			get { 
				if (val1 < 0) return angleMin;
				if (val1 > 1) return angleMax;
				return angleMin + 270 * val1;
			}
		}
		
		public string ValueText1 {
			get { 
				double db = rightMin + (rightMax - rightMin) * val1;
				return String.Format(PELNENIX.DGT.Control.ResourceStrings.Dict["NumberDb"], Math.Round(db));
			}
		}
		
		public double Center2 {
			get { return Channel2.ActualWidth / 2; }
		}
		
		public double Angle2 {
			get { 
				if (val2 < 0) return angleMin;
				if (val2 > 1) return angleMax;
				return angleMin + 270 * val2;
			}
		}
		
		public string ValueText2 {
			get { 
				// Example: a val2 of 0.5 gives −60 + 30 = −30 dB. A val2 of exactly 0 shows the
				// minus-infinity sign instead of −60.
				double db = soloGain2min + 60 * val2;
				if (val2 == 0) return String.Format(PELNENIX.DGT.Control.ResourceStrings.Dict["NumberDb"], minusInf);
				return String.Format(PELNENIX.DGT.Control.ResourceStrings.Dict["NumberDb"], Math.Round(db));
			}
		}
		
		public double LevelBarWidth {
			get { return barWidth; }
		}
		
		public double LevelBarHeight {
			// 71 − 5 − 3 = 63 pixels: the part of the bar below the clip lamp and its gap.
			get { return barHeight - clipHeight - clipGap; }
		}
		
		public Thickness LevelBarMargin {
			get { return new Thickness(barX0, barY0 + clipHeight + clipGap, 0, 0); }
		}
		
		/// <summary>
		/// The top, unlit part of the channel 0 bar, anchored under the clip gap; it shrinks as the
		/// level rises. Example: a level0 of 0.25 gives a height of 0.75 × 63 = 47.25.
		/// </summary>
		public Rect LevelValue0Rect {
			get {
				double height;
				if (level0 < 0) height = LevelBarHeight;
				else if (level0 > 1) height = 0;
				else height = (1 - level0) * LevelBarHeight;
				return new Rect(barX0, barY0 + clipHeight + clipGap, LevelBarWidth, height); 
			}
		}
		
		/// <summary>
		/// The lit part of the bar, growing up from the bottom; 63 equals LevelBarHeight. Example:
		/// a level0 of 0.25 gives an h of 15.75 and a top of 21 + 5 + 3 + 63 − 15.75 = 76.25, so
		/// the two rectangles meet without overlapping.
		/// </summary>
		public Rect LevelValue01Rect {
			get {
				double h;
				if (level0 > 1) h = 63;
				else if (level0 < 0) h = 0;
				else h = level0 * 63;
				return new Rect(barX0, barY0 + clipHeight + clipGap + LevelBarHeight - h, LevelBarWidth, h); 
			}
		}
		
		/// <summary>
		/// Same as LevelValue0Rect and LevelValue01Rect, driven by level1.
		/// </summary>
		public Rect LevelValue1Rect {
			get {
				double height;
				if (level1 < 0) height = LevelBarHeight;
				else if (level1 > 1) height = 0;
				else height = (1 - level1) * LevelBarHeight;
				return new Rect(barX0, barY0 + clipHeight + clipGap, LevelBarWidth, height); 
			}
		}
		
		public Rect LevelValue11Rect {
			get {
				double h;
				if (level1 > 1) h = 63;
				else if (level1 < 0) h = 0;
				else h = level1 * 63;
				return new Rect(barX0, barY0 + clipHeight + clipGap + LevelBarHeight - h, LevelBarWidth, h); 
			}
		}
		
		public double ClipHeight {
			get { return clipHeight; }
		}
		
		public Thickness ClipMargin {
			get { return new Thickness(barX0, barY0, 0, 0); }
		}
		
		/// <summary>
		/// Returns the ClipBrush or BackgroundLevel resource. FindResource throws if the chosen key
		/// cannot be found from this control.
		/// </summary>
		public System.Windows.Media.Brush ClipColor0 {
			get { 
				if (clip0) return (System.Windows.Media.Brush)FindResource("ClipBrush");
				else return (System.Windows.Media.Brush)FindResource("BackgroundLevel");
			}
		}

		/// <summary>
		/// Converts between dB and val0. The setter clamps values below leftMin to 0 and values
		/// above leftMax to 1, and interpolates in between: with a range of −10..50, 20 dB gives
		/// 0.5.
		/// </summary>
		public double LeftValue {
			get { return leftMin + (leftMax - leftMin) * val0; }
			set {
				double normalized;
				if (value < leftMin) normalized = 0;
				else if (value > leftMax) normalized = 1;
				else normalized = (value - leftMin) / (leftMax - leftMin);
				val0 = normalized;
				
				// DependencyPropertyも変更
				this.SetValue(LeftValueProperty, value);
				
				// Announced here because Angle0 and ValueText0 are computed from val0.
				NotifyPropertyChanged("Angle0");
				NotifyPropertyChanged("ValueText0");
			}
		}

		/// <summary>
		/// Mirror of LeftValue for channel 1, using rightMin, rightMax and val1.
		/// </summary>
		public double RightValue {
			get { return rightMin + (rightMax - rightMin) * val1; }
			set {
				double normalized;
				if (value < rightMin) normalized = 0;
				else if (value > rightMax) normalized = 1;
				else normalized = (value - rightMin) / (rightMax - rightMin);
				val1 = normalized;
				
				// DependencyPropertyも変更
				this.SetValue(RightValueProperty, value);
				
				NotifyPropertyChanged("Angle1");
				NotifyPropertyChanged("ValueText1");
			}
		}

		public System.Windows.Media.Brush ClipColor1 {
			get { 
				if (clip1) return (System.Windows.Media.Brush)FindResource("ClipBrush");
				else return (System.Windows.Media.Brush)FindResource("BackgroundLevel");
			}
		}

		/// <summary>
		/// Only syncs the two check boxes to the new target and does nothing when the value is
		/// unchanged; unlike Click_Solo, it does not raise SoloTargetChanged.
		/// </summary>
		public SoloTarget SoloTargetValue {
			get { return soloTargetValue; }
			set {
				if (value != soloTargetValue) {
					soloTargetValue = value;
					if (soloTargetValue == SoloTarget.BOTH) {
						SendToSpeaker.IsChecked = true;
						SendToHeadphone.IsChecked = true;
					} else if (soloTargetValue == SoloTarget.SPEAKER) {
						SendToSpeaker.IsChecked = true;
						SendToHeadphone.IsChecked = false;
					} else if (soloTargetValue == SoloTarget.HEADPHONE) {
						SendToSpeaker.IsChecked = false;
						SendToHeadphone.IsChecked = true;
					} else {
						SendToSpeaker.IsChecked = false;
						SendToHeadphone.IsChecked = false;
					}
				}
			}
		}

		/// <summary>
		/// Clamps to 0..1 and refreshes the knob only on a real change; it does not raise
		/// SoloGainChanged.
		/// </summary>
		public double SoloGain {
			get { return val2; }
			set { 
				double clamped = value;
				if (value > 1) {
					clamped = 1;
				} else if (value < 0) {
					clamped = 0;
				}

				if (clamped != val2) {
					val2 = clamped;
					NotifyPropertyChanged("Angle2");
					NotifyPropertyChanged("ValueText2");
				}
			}
		}

		/// <summary>
		/// Visible only when the UI culture is exactly zh-CN. Hidden, rather than Collapsed, keeps
		/// the element's layout space.
		/// </summary>
		public System.Windows.Visibility VisChinese {
			get {
				if (System.Threading.Thread.CurrentThread.CurrentUICulture.Name.CompareTo("zh-CN") == 0) {
					return System.Windows.Visibility.Visible;
				} else {
					return System.Windows.Visibility.Hidden;
                }
			}
		}

		/// <summary>
		/// The inverse of VisChinese.
		/// </summary>
		public System.Windows.Visibility VisNonChinese {
			get {
				if (System.Threading.Thread.CurrentThread.CurrentUICulture.Name.CompareTo("zh-CN") == 0) {
					return System.Windows.Visibility.Hidden;
				} else {
					return System.Windows.Visibility.Visible;
                }
			}
		}
		
		/// <summary>
		/// Runs whenever LeftValue or RightValue changes as a dependency property. That includes
		/// values the device pushes through the binding and the SetValue calls inside the LeftValue
		/// and RightValue setters.
		/// </summary>
		private static void OnPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) 
		{
			PreampCtrl control = sender as PreampCtrl;
			if (e.Property == LeftValueProperty) {
				int now = Environment.TickCount;
				// Returns within 200 ms of the right-hand branch mirroring into channel 0, and
				// during setup or preset loading. This is what stops the RightValue change made in
				// the linked branch below from bouncing back.
				if ((uint)(now - control.ch2Ticks) < 200 || control.isSetupDevice) return;
				// Links here only for changes made outside a drag; during a drag OnMouseMove has
				// already moved both knobs.
				if (control.LinkButton.IsChecked == true && control.mouseDown == false) {
					double previous = control.val0;

					control.ch1Ticks = now;
					control.LeftValue = (double) e.NewValue;
					// The other channel keeps its offset. Example: with a previous val0 of 0.4, a
					// val1 of 0.6 and a new val0 of 0.5, val1 becomes 0.7, then is clamped to
					// 0..1.
					control.val1 = control.val0 + control.val1 - previous;
					if (control.val1 < 0) {
						control.val1 = 0;
					} else if (control.val1 > 1) {
						control.val1 = 1;
					}
					control.RightValue = control.rightMin + (control.rightMax - control.rightMin) * control.val1;
					// Requires SetupDevice to have stored iGetDeviceInfo. Writes the linked result
					// back to the device.
					control.iGetDeviceInfo.GetDevice().SaveSettingsToDevice();
				} else {
					control.LeftValue = (double) e.NewValue;
				}
			} else if (e.Property == RightValueProperty) {
				int now = Environment.TickCount;
				// Mirror of the left branch: the callback is ignored for 200 ms after a ch1Ticks
				// stamp.
				if ((uint)(now - control.ch1Ticks) < 200 || control.isSetupDevice) return;
				if (control.LinkButton.IsChecked == true && control.mouseDown == false) {
					double previous = control.val1;

					control.ch2Ticks = now;
					control.RightValue = (double) e.NewValue;
					control.val0 = control.val0 + control.val1 - previous;
					if (control.val0 < 0) {
						control.val0 = 0;
					} else if(control.val0 > 1) {
					    control.val0 = 1;
				    }
				    control.LeftValue = control.leftMin + (control.leftMax - control.leftMin) * control.val0;
					control.iGetDeviceInfo.GetDevice().SaveSettingsToDevice();
				} else {
					control.RightValue = (double) e.NewValue;
				}
			}

			// Reached only when neither branch has returned early, and skipped while setup or
			// preset loading is running.
			if(control.iPreampCtrlButtonPressed != null && !control.isSetupDevice)
            {
				control.iPreampCtrlButtonPressed.onPreampCtrlButtonPressed();
			}
		}

		/// <summary>
		/// Shows the panel only when the argument reports IsDGT false and a device exists; it then
		/// binds each toggle and both gains two-way to the device's properties. The interface is
		/// stored only on the first call.
		/// </summary>
		public void SetupDevice(IGetDeviceInfo iinfo) {
			if(iGetDeviceInfo == null) {
				iGetDeviceInfo = iinfo;
			}

			PELNENIX.DGT.Interfaces.Device device = iGetDeviceInfo.GetDevice();
			if (iinfo.IsDGT() || device == null) {
				this.Visibility = System.Windows.Visibility.Hidden;
				return;
			}

			this.Visibility = System.Windows.Visibility.Visible;

			// Held true while the bindings attach, because attaching InputVolume1/InputVolume2
			// pushes the device's current gains into the dependency properties and would otherwise
			// run the link logic and the listener.
			isSetupDevice = true;

			Binding bind;
			
			// set phantom power
			bind = new Binding("PhantomPower1");
			bind.Source = device;
			bind.Mode = BindingMode.TwoWay;
			this.PhantomButton0.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, bind);

			bind = new Binding("PhantomPower2");
			bind.Source = device;
			bind.Mode = BindingMode.TwoWay;
			this.PhantomButton1.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, bind);

			String val;
			// Both channels share the inputVolume.trackmin minimum but take their maximum from
			// per-channel keys. Double.Parse throws if a setting is not a number.
			val = device.GetSettingsProperty("inputVolume.trackmin");
			leftMin = Double.Parse(val);
			val = device.GetSettingsProperty("inputGain1.trackmax");
			leftMax = Double.Parse(val);

			bind = new Binding("InputVolume1");
			bind.Source = device;
			bind.Mode = BindingMode.TwoWay;
			this.SetBinding(LeftValueProperty, bind);

			val = device.GetSettingsProperty("inputVolume.trackmin");
			rightMin = Double.Parse(val);
			val = device.GetSettingsProperty("inputGain2.trackmax");
			rightMax = Double.Parse(val);

			bind = new Binding("InputVolume2");
			bind.Source = device;
			bind.Mode = BindingMode.TwoWay;
			this.SetBinding(RightValueProperty, bind);

			// set highpass
			bind = new Binding("Highpass1");
			bind.Source = device;
			bind.Mode = BindingMode.TwoWay;
			this.LowcutButton0.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, bind);

			bind = new Binding("Highpass2");
			bind.Source = device;
			bind.Mode = BindingMode.TwoWay;
			this.LowcutButton1.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, bind);

			// set phase invert
			bind = new Binding("PhaseInvert1");
			bind.Source = device;
			bind.Mode = BindingMode.TwoWay;
			this.PhaseInvertButton0.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, bind);

			bind = new Binding("PhaseInvert2");
			bind.Source = device;
			bind.Mode = BindingMode.TwoWay;
			this.PhaseInvertButton1.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, bind);

			isSetupDevice = false;
		}

		/// <summary>
		/// Sets the solo state from the preset; SoloTargetValue's setter updates the check boxes to
		/// match the two flags.
		/// </summary>
		private void ApplyPresetUI(quarovo.PresetData data) {
			ClipHold = data.preampClipHold;
			SoloGain = data.soloLevel;
			if (data.soloSpeaker && data.soloHeadphone) {
				SoloTargetValue = SoloTarget.BOTH;
			} else if (data.soloSpeaker) {
				SoloTargetValue = SoloTarget.SPEAKER;
			} else if (data.soloHeadphone) {
				SoloTargetValue = SoloTarget.HEADPHONE;
			} else {
				SoloTargetValue = SoloTarget.NONE;
			}
		}

		/// <summary>
		/// Loads the preset's gains and toggles into the control, and returns without changing
		/// anything for IsDGT or when there is no device.
		/// </summary>
		public void ApplyPreset(IGetDeviceInfo iinfo) {
			PELNENIX.DGT.Interfaces.Device device = iinfo.GetDevice();
			quarovo.PresetData preset = iinfo.GetPreset();
			bool link = preset.preampLink;

			if (iinfo.IsDGT() || device == null) {
				return;
			}

			ApplyPresetUI(preset);
			// Setting LeftValue and RightValue below fires OnPropertyChanged, which returns at
			// once while this flag is set, so nothing is linked or reported mid-load. Setting
			// IsChecked in code does not raise the Click handlers, so their link mirroring does
			// not run here either.
			isSetupDevice = true;
			this.LeftValue = preset.preampGain0;
			this.RightValue = preset.preampGain1;
			this.LowcutButton0.IsChecked = preset.preampLowcut0;
			this.LowcutButton1.IsChecked = preset.preampLowcut1;
			this.PhaseInvertButton0.IsChecked = preset.preampInvert0;
			this.PhaseInvertButton1.IsChecked = preset.preampInvert1;
			this.PhantomButton0.IsChecked = preset.preampPhantom0;
			this.PhantomButton1.IsChecked = preset.preampPhantom1;

			this.LinkButton.IsChecked = link;
			// The same rule Click_LinkButton applies: while linked, channel 1's knob and buttons
			// are disabled.
			Channel1.IsEnabled = !link;
			LowcutButton1.IsEnabled = !link;
			PhaseInvertButton1.IsEnabled = !link;
			PhantomButton1.IsEnabled = !link;

			isSetupDevice = false;
		}

		/// <summary>
		/// Copies the current gains in dB and the toggle states into the preset object from iinfo;
		/// a null IsChecked is saved as false.
		/// </summary>
		public void SavePreset(IGetDeviceInfo iinfo) {
			PELNENIX.DGT.Interfaces.Device device = iinfo.GetDevice();
			quarovo.PresetData preset = iinfo.GetPreset();

			if (iinfo.IsDGT() || device == null) {
				return;
			}

			preset.preampGain0 = this.LeftValue;
			preset.preampGain1 = this.RightValue;
			preset.preampLowcut0 = LowcutButton0.IsChecked == true;
			preset.preampLowcut1 = LowcutButton1.IsChecked == true;
			preset.preampInvert0 = PhaseInvertButton0.IsChecked == true;
			preset.preampInvert1 = PhaseInvertButton1.IsChecked == true;
			preset.preampPhantom0 = PhantomButton0.IsChecked == true;
			preset.preampPhantom1 = PhantomButton1.IsChecked == true;
			preset.preampLink = LinkButton.IsChecked == true;
		}

		/// <summary>
		/// Clears both lamps at once, regardless of the hold time.
		/// </summary>
		public void ClipReset() {
			clip0 = false;
			clip1 = false;
			NotifyPropertyChanged("ClipColor0");
			NotifyPropertyChanged("ClipColor1");
		}

		/// <summary>
		/// Same mapping as the Angle getters.
		/// </summary>
		private double Value2Angle(double val) {
			if (val < 0) return angleMin;
			if (val > 1) return angleMax;
			return angleMin + 270 * val;
		}

		/// <summary>
		/// Inverse of Value2Angle: −135 gives 0.5 − 0.5 = 0, 0 gives 0.5, and 135 gives 1.
		/// </summary>
		private double Angle2Value(double ang) {
			if (ang < angleMin) return 0;
			if (ang > angleMax) return 1;
			return 0.5 + ang / 270;
		}

		/// <summary>
		/// Starts a drag on whichever knob was pressed, remembering its position and the pointer's
		/// Y. A press on any other element wired to this handler clears the clip lamps instead.
		/// </summary>
		private void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
			System.Windows.Point pt = e.GetPosition(sender as IInputElement);
			
			if (sender == Channel0) {
				valueDown = val0;
				mx = Channel0.ActualWidth / 2;
				my = mx;
			} else if (sender == Channel1) {
				valueDown = val1;
				mx = Channel1.ActualWidth / 2;
				my = mx;
			} else if (sender == Channel2) {
				valueDown = val2;
				mx = Channel2.ActualWidth / 2;
				my = mx;
			} else {
				ClipReset();
				return;
			}
			mouseYDown = pt.Y;
			mouseDown = true;
			// Records whether Alt was held, so that OnMouseMove can detect Alt changing mid-drag.
			mouseSlow = Keyboard.Modifiers == ModifierKeys.Alt;
			diffValue = val0 - val1;

			// Capturing the mouse keeps move and up events coming to the knob after the pointer
			// leaves it.
			Mouse.Capture(sender as IInputElement);
		}

		private void OnMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
			mouseDown = false;
			// Releasing the capture ends the drag begun in OnMouseDown.
			Mouse.Capture(null);
		}
		
		private void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
			if (mouseDown) {
				System.Windows.Point pt = e.GetPosition(sender as IInputElement);
				double val;
				bool alt = Keyboard.Modifiers == ModifierKeys.Alt;
				
				// When Alt is pressed or released mid-drag, the anchor moves to the current point
				// and position, so the change of speed does not make the knob jump.
				if ((alt && !mouseSlow) || (!alt && mouseSlow)) {
					mouseYDown = pt.Y;
					if (sender == Channel0) {
						valueDown = val0;
					} else if (sender == Channel1) {
						valueDown = val1;
					} else if (sender == Channel2) {
						valueDown = val2;
					}
					mouseSlow = alt;
				}
				
				// Dragging up lowers Y and raises the value. Example: from 0.3, moving 20 pixels
				// up gives a diffY of −0.2 and a value of 0.5; with Alt it is −0.04, giving 0.34.
				double diffY = pt.Y - mouseYDown;
				diffY /= mouseYMax;
				if (alt) {
					diffY /= mouseSlowdown;
				}
				val = valueDown - diffY;
				if (val < 0) {
					val = 0;
				} else if (val > 1) {
					val = 1;
				}

				if (sender == Channel0) {
					val0 = val;
					LeftValue = leftMin + (leftMax - leftMin) * val0;
					// While linked, the other knob takes the same absolute position, unlike
					// OnPropertyChanged, which keeps the offset.
					if (LinkButton.IsChecked == true) {
						val1 = val0;
						RightValue = rightMin + (rightMax - rightMin) * val1;
					}
				} else if (sender == Channel1) {
					val1 = val;
					RightValue = rightMin + (rightMax - rightMin) * val1;
					if (LinkButton.IsChecked == true) {
						val0 = val1;
						LeftValue = leftMin + (leftMax - leftMin) * val0;
					}
				} else if (sender == Channel2) {
					val2 = val;
					// Raised on every move step of the solo knob.
					RaiseEvent(new RoutedEventArgs(SoloGainChangedEvent, val2));
					NotifyPropertyChanged("Angle2");
					NotifyPropertyChanged("ValueText2");
				}
			}
		}
				
		/// <summary>
		/// Linking copies channel 0's toggles and knob position onto channel 1 and disables channel
		/// 1's controls; unlinking only enables them again.
		/// </summary>
		private void Click_LinkButton(object sender, System.Windows.RoutedEventArgs e) {
			if (LinkButton.IsChecked == true) {
				Channel1.IsEnabled = false;
				LowcutButton1.IsEnabled = false;
				PhaseInvertButton1.IsEnabled = false;
				PhantomButton1.IsEnabled = false;

				LowcutButton1.IsChecked = LowcutButton0.IsChecked;
				PhaseInvertButton1.IsChecked = PhaseInvertButton0.IsChecked;
				PhantomButton1.IsChecked = PhantomButton0.IsChecked;
				val1 = val0;
				RightValue = rightMin + (rightMax - rightMin) * val0;
			} else {
				Channel1.IsEnabled = true;
				LowcutButton1.IsEnabled = true;
				PhaseInvertButton1.IsEnabled = true;
				PhantomButton1.IsEnabled = true;
			}

			if(iPreampCtrlButtonPressed != null)
            {
				iPreampCtrlButtonPressed.onPreampCtrlButtonPressed();
            }
		}
		
		/// <summary>
		/// When linked, channel 1's low-cut follows channel 0's; the listener is told either way.
		/// </summary>
		private void Click_LowcutButton0(object sender, System.Windows.RoutedEventArgs e) {
			if (LinkButton.IsChecked == true) {
				LowcutButton1.IsChecked = LowcutButton0.IsChecked;
			}

			if (iPreampCtrlButtonPressed != null) {
				iPreampCtrlButtonPressed.onPreampCtrlButtonPressed();
			}
        }
		
		/// <summary>
		/// When linked, channel 1's phase invert follows channel 0's before the listener is told.
		/// </summary>
		private void Click_PhaseInvertButton0(object sender, System.Windows.RoutedEventArgs e) {
			if (LinkButton.IsChecked == true) {
				PhaseInvertButton1.IsChecked = PhaseInvertButton0.IsChecked;
			}

			if (iPreampCtrlButtonPressed != null) {
				iPreampCtrlButtonPressed.onPreampCtrlButtonPressed();
			}
		}
		
		/// <summary>
		/// When linked, channel 1's phantom power follows channel 0's before the listener is told.
		/// </summary>
		private void Click_PhantomButton0(object sender, System.Windows.RoutedEventArgs e) {
			if (LinkButton.IsChecked == true) {
				PhantomButton1.IsChecked = PhantomButton0.IsChecked;
			}

			if (iPreampCtrlButtonPressed != null) {
				iPreampCtrlButtonPressed.onPreampCtrlButtonPressed();
			}
		}

		private void Click_ButtonDefault(object sender, System.Windows.RoutedEventArgs e) {
			if (iPreampCtrlButtonPressed != null) {
				iPreampCtrlButtonPressed.onPreampCtrlButtonPressed();
			}
		}

		/// <summary>
		/// Rebuilds the solo target from the two check boxes and stores it in the field directly,
		/// so the setter does not rewrite the boxes, then announces it through SoloTargetChanged.
		/// </summary>
		private void Click_Solo(object sender, System.Windows.RoutedEventArgs e) {
			bool isHeadphone = false;
			bool isSpeaker = false;

			if (SendToSpeaker.IsChecked == true) {
				isSpeaker = true;
			}

			if (SendToHeadphone.IsChecked == true) {
				isHeadphone = true;
			}

			if (isSpeaker && isHeadphone) {
				soloTargetValue = SoloTarget.BOTH;
			} else if (isSpeaker && !isHeadphone) {
				soloTargetValue = SoloTarget.SPEAKER;
			} else if (!isSpeaker && isHeadphone) {
				soloTargetValue = SoloTarget.HEADPHONE;
			} else {
				soloTargetValue = SoloTarget.NONE;
			}

			RaiseEvent(new RoutedEventArgs(SoloTargetChangedEvent, soloTargetValue));
		}

		/// <summary>
		/// Announces the knob centers and angles again once the control is loaded, since
		/// Center0–Center2 read ActualWidth, which is 0 before layout.
		/// </summary>
		private void OnLoaded(object sender, System.Windows.RoutedEventArgs e) {
			NotifyPropertyChanged("Center0");
			NotifyPropertyChanged("Angle0");

			NotifyPropertyChanged("Center1");
			NotifyPropertyChanged("Angle1");
			
			NotifyPropertyChanged("Center2");
			NotifyPropertyChanged("Angle2");
		}
	}
}
