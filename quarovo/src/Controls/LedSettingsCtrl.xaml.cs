/*
 * Presents and edits the LED settings of one preset. It holds a PresetLedSettingsData built from
 * the one passed to SetData, fills in defaults for a newly chosen preset, shows the values on the
 * brightness buttons, speed and threshold sliders and colour picker, and enables only the controls
 * that the preset's PresetItem flags allow. Each change from those controls writes into that data
 * object and calls the static SetLeds, which turns the preset index into an LedSettings subclass
 * and sends it through ISetLeds, or hands the ducker presets to a shared LedDucker. Eight extra
 * buttons fire animations directly and are released by a one-second timer. Static fields keep the
 * last colour and gain chosen by any instance.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Globalization;
using PELNENIX.DGT.Interfaces;
using System.Windows.Threading;
using PELNENIX.DGT.Control;

namespace Controls
{
    public partial class LedSettingsCtrl : UserControl, ISetColor
	{
		/// <summary>
		/// Indexed by data.index throughout, so entry n must describe the Preset whose value is n.
		/// The three flags are hasColPicker, hasSpeed and hasThreshold, which SetControls uses to
		/// enable the colour picker, the speed slider and the threshold slider. For example, CANDLE
		/// (index 6) enables the picker and the threshold slider but not the speed slider.
		/// </summary>
		public static PresetItem[] Presets = new PresetItem[]
		{
			new PresetItem(Preset.INPUT_METER       , ResourceStrings.Dict["Led_Input_meter"]           , false, false, false),
			new PresetItem(Preset.OUTPUT_METER      , ResourceStrings.Dict["Led_Output meter"]          , false, false, false),
			new PresetItem(Preset.INPUT_COLOR_CHANGE_1, ResourceStrings.Dict["Led_Input_Color_Change_1"], false, false, true),
			new PresetItem(Preset.INPUT_COLOR_CHANGE_2, ResourceStrings.Dict["Led_Input_Color_Change_2"], false, false, true),
			new PresetItem(Preset.OUTPUT_COLOR_CHANGE_1, ResourceStrings.Dict["Led_Output_Color_Change_1"], false, false, true),
			new PresetItem(Preset.OUTPUT_COLOR_CHANGE_2, ResourceStrings.Dict["Led_Output_Color_Change_2"], false, false, true),
			new PresetItem(Preset.CANDLE            , ResourceStrings.Dict["Led_Candle"]                , true , false, true),
			new PresetItem(Preset.GUNSHOT           , ResourceStrings.Dict["Led_Gunshot"]               , false, false, true),
			new PresetItem(Preset.CLIPPING          , ResourceStrings.Dict["Led_Clipping"]              , true , false, false),
			new PresetItem(Preset.DUCKER            , ResourceStrings.Dict["Led_Ducker"]                , true,  false, false),
			new PresetItem(Preset.DUCKER_INVERSE    , ResourceStrings.Dict["Led_Ducker_Inverse"]        , true , false, false),
			new PresetItem(Preset.COLOR_RED         , ResourceStrings.Dict["Led_Color_Red"]             , true , false, false),
			new PresetItem(Preset.COLOR_GREEN       , ResourceStrings.Dict["Led_Color_Green"]           , true , false, false),
			new PresetItem(Preset.COLOR_BLUE        , ResourceStrings.Dict["Led_Color_Blue"]            , true , false, false),
			new PresetItem(Preset.COLOR_YELLOW      , ResourceStrings.Dict["Led_Color_Yellow"]          , true , false, false),
			new PresetItem(Preset.COLOR_PINK        , ResourceStrings.Dict["Led_Color_Pink"]            , true , false, false),
			new PresetItem(Preset.COLOR_WHITE       , ResourceStrings.Dict["Led_Color_White"]           , true , false, false),
			new PresetItem(Preset.ANIMATION_1       , ResourceStrings.Dict["Led_Animation_1"]            , false, true , false),
			new PresetItem(Preset.ANIMATION_2       , ResourceStrings.Dict["Led_Animation_2"]            , false, true , false),
			new PresetItem(Preset.ANIMATION_3       , ResourceStrings.Dict["Led_Animation_3"]            , false, true , false),
			new PresetItem(Preset.ANIMATION_4       , ResourceStrings.Dict["Led_Animation_4"]            , false, true , false),
			new PresetItem(Preset.ANIMATION_5       , ResourceStrings.Dict["Led_Animation_5"]            , false, true , false),
			};

		/// <summary>
		/// Each value is the integer stored in PresetLedSettingsData.index, which SetData and
		/// SetLeds cast back to this enum. The ANIMATION_ members must stay consecutive for the
		/// subtraction in SetLeds to work.
		/// </summary>
		public enum Preset
		{
			INPUT_METER,
			OUTPUT_METER,
			INPUT_COLOR_CHANGE_1,
			INPUT_COLOR_CHANGE_2,
			OUTPUT_COLOR_CHANGE_1,
			OUTPUT_COLOR_CHANGE_2,
			CANDLE,
			GUNSHOT,
			CLIPPING,
			DUCKER, 
			DUCKER_INVERSE,
			COLOR_RED,
			COLOR_GREEN,
			COLOR_BLUE,
			COLOR_YELLOW,
			COLOR_PINK,
			COLOR_WHITE,
			ANIMATION_1,
			ANIMATION_2,
			ANIMATION_3,
			ANIMATION_4,
			ANIMATION_5,
			};

		/// <summary>
		/// One Presets entry: its display name and which of the three adjustment controls apply to
		/// it.
		/// </summary>
		public class PresetItem
		{
			public Preset preset;
			public string name;
			public bool hasColPicker;
			public bool hasSpeed;
			public bool hasThreshold;
			public PresetItem(Preset preset, string name, bool hasColPicker, bool hasSpeed, bool hasThreshold)
			{
				this.preset = preset;
				this.name = name;
				this.hasColPicker = hasColPicker;
				this.hasSpeed = hasSpeed;
				this.hasThreshold = hasThreshold;
			}
		};

        /// <summary>
        /// These sizes are exposed through CtrlWidth and CtrlHeight and also shape the outline
        /// built by CtrlClip.
        /// </summary>
        private const double ctrlWidth  = 200;
        private const double ctrlHeight = 797;
        private const double ctrlRadius = 12;
        /// <summary>
        /// Has a fixed "." decimal separator, so any fractional value in CtrlClip is written with a
        /// dot whatever the current culture.
        /// </summary>
        private NumberFormatInfo formatInfo;

        /// <summary>
        /// Working settings for the shown preset. SetData replaces it, and the handlers change it
        /// in place before every resend.
        /// </summary>
        private quarovo.PresetLedSettingsData data;
        private ISetLeds isetleds;
        private ISetDucker isetducker;
        /// <summary>
        /// Releases the animation buttons. At most one timer is live, because each click stops the
        /// previous timer first.
        /// </summary>
        private DispatcherTimer timer_resetButton;
        /// <summary>
        /// Shared by all instances and created on the first ducker preset. SetLeds stops it
        /// whenever any other preset is sent.
        /// </summary>
        private static LedDucker ledducker;
		/// <summary>
		/// The last colour and gain set through SetColor and Click_BrightnessButton on any
		/// instance, read through the static properties below. All are zero until then.
		/// </summary>
		private static int red = 0, green = 0, blue = 0, white = 0, yellow = 0, gain = 0;

		// -----------------------------------------
		// constructor

        public LedSettingsCtrl()
        {
            // Only builds the visual tree; data, isetleds and isetducker stay null here.
            Construct();
        }

        public LedSettingsCtrl(quarovo.PresetLedSettingsData data, ISetLeds setLeds, ISetDucker setDucker)
		{
            Construct();
			this.isetleds   = setLeds;
			this.isetducker = setDucker;
			// Registers this control as the picker's ISetColor target, so a colour chosen in the
			// picker comes back through SetColor.
			Colpicker.SetInterface(this);
			// initColors is false, so the stored colours, gain, speed and threshold are kept
			// rather than reset to preset defaults.
			SetData(data, false);
		}

		public void Construct()
		{
			formatInfo = new NumberFormatInfo();
			formatInfo.NumberDecimalSeparator = ".";
			// Must run before the next lines, because InitializeComponent creates Heading and
			// root.
			InitializeComponent();
			Heading.Text      = ResourceStrings.Dict["Led_Settings"];
			// Bindings in the markup resolve against this control's own properties.
			this.root.DataContext = this; 
		}


		// -----------------------------------------
		// public functions

		public void SetData(quarovo.PresetLedSettingsData d, bool initColors)
		{
			// Works on a new object built from d, so later handler edits change that object and
			// not d. With initColors true, the new preset's defaults overwrite gain, speed (only
			// for presets with speed), threshold and colours. With initColors false, the stored
			// colours are only pushed to the picker.
			data = new quarovo.PresetLedSettingsData(d);

			// init parameters if new data
			if (initColors)
			{
				// Gain 15 falls in the top band of SetControls and checks ButtonBrightness4. Speed
				// 50 shows as slider position 0.5.
				data.gain = 15;
				if (Presets[data.index].hasSpeed)
				{
					data.speed = 50;
				}
			}
			// Presets without a case here (the meters, clipping and the animations) get no
			// defaults beyond gain and speed.
			switch ((Preset)(data.index))
			{
				case Preset.INPUT_COLOR_CHANGE_1:
				case Preset.INPUT_COLOR_CHANGE_2:
					if (initColors)
					{
                        data.threshold = 0.75;
					}
					break;

                case Preset.OUTPUT_COLOR_CHANGE_1:
                case Preset.OUTPUT_COLOR_CHANGE_2:
					if (initColors)
					{
                        data.threshold = 0.12;
					}
					break;

				case Preset.CANDLE:
					if (initColors)
					{
						data.colorRed     = 255;
						data.colorGreen   = 0;
						data.colorBlue    = 0;
						data.colorWhite   = 0;
						data.colorYellow  = 0;
						data.threshold = 0.5;
					}
					Colpicker.SetColor(data.colorRed, data.colorGreen, data.colorBlue, data.colorWhite, data.colorYellow);
					break;

				case Preset.GUNSHOT:
					if (initColors)
					{
                        data.threshold = 0.5;
					}
					break;

				case Preset.DUCKER: 
				case Preset.DUCKER_INVERSE:
					if (initColors)
					{
						data.colorRed     = 0;
						data.colorGreen   = 255;
						data.colorBlue    = 0;
						data.colorWhite   = 0;
						data.colorYellow  = 0;
					}
					Colpicker.SetColor(data.colorRed, data.colorGreen, data.colorBlue, data.colorWhite, data.colorYellow);
					break;
	
				case Preset.COLOR_RED:
					if (initColors)
					{
						data.colorRed     = 255;
						data.colorGreen   = 0;
						data.colorBlue    = 0;
						data.colorWhite   = 0;
						data.colorYellow  = 0;
					}
					Colpicker.SetColor(data.colorRed, data.colorGreen, data.colorBlue, data.colorWhite, data.colorYellow);
					break;

				case Preset.COLOR_GREEN:
					if (initColors)
					{
						data.colorRed     = 0;
						data.colorGreen   = 255;
						data.colorBlue    = 0;
						data.colorWhite   = 0;
						data.colorYellow  = 0;
					}
					Colpicker.SetColor(data.colorRed, data.colorGreen, data.colorBlue, data.colorWhite, data.colorYellow);
					break;

				case Preset.COLOR_BLUE:
					if (initColors)
					{
						data.colorRed     = 0;
						data.colorGreen   = 0;
						data.colorBlue    = 255;
						data.colorWhite   = 0;
						data.colorYellow  = 0;
					}
					Colpicker.SetColor(data.colorRed, data.colorGreen, data.colorBlue, data.colorWhite, data.colorYellow);
					break;

				case Preset.COLOR_YELLOW:
					if (initColors)
					{
						data.colorRed     = 0;
						data.colorGreen   = 0;
						data.colorBlue    = 0;
						data.colorWhite   = 0;
						data.colorYellow  = 255;
					}
					Colpicker.SetColor(data.colorRed, data.colorGreen, data.colorBlue, data.colorWhite, data.colorYellow);
					break;

				case Preset.COLOR_PINK:
					if (initColors)
					{
						data.colorRed     = 143;
						data.colorGreen   = 0;
						data.colorBlue    = 16;
						data.colorWhite   = 0;
						data.colorYellow  = 0;
					}
					Colpicker.SetColor(data.colorRed, data.colorGreen, data.colorBlue, data.colorWhite, data.colorYellow);
					break;

				case Preset.COLOR_WHITE:
					if (initColors)
					{
						data.colorRed     = 0;
						data.colorGreen   = 0;
						data.colorBlue    = 0;
						data.colorWhite   = 255;
						data.colorYellow  = 0;
					}
					Colpicker.SetColor(data.colorRed, data.colorGreen, data.colorBlue, data.colorWhite, data.colorYellow);
					break;
			}

			SetControls();
			// Sends to the LEDs after the controls are updated. The clamping in SetControls
			// changes only the slider positions, not data, so out-of-range values are sent as they
			// are.
			SetLeds(data, isetleds, isetducker);
		}

		/// <summary>
		/// Sends the preset in data to the LEDs as the LedSettings class of its effect. The ducker
		/// presets are driven by ledducker until another preset is sent.
		/// </summary>
		public static int SetLeds(quarovo.PresetLedSettingsData data, ISetLeds isetleds, ISetDucker isetducker)
		{
			LedSettings settings;
			Preset preset = (Preset)(data.index);
			// Stopped before any non-ducker effect is built. The ducker presets reuse the same
			// instance, and its Start is called again with the new data and direction.
			if (ledducker != null && preset != Preset.DUCKER && preset != Preset.DUCKER_INVERSE)
			{
				ledducker.Stop();
			}
			switch (preset)
			{
				case Preset.INPUT_METER:
					settings = new LedSettings();
					settings.effect = LedSettings.Effect.INPUT_MONITOR;
					break;

				case Preset.OUTPUT_METER:
					settings = new LedSettings();
					settings.effect = LedSettings.Effect.OUTPUT_MONITOR;
					break;

				case Preset.INPUT_COLOR_CHANGE_1:
				case Preset.INPUT_COLOR_CHANGE_2:
				case Preset.OUTPUT_COLOR_CHANGE_1:
				case Preset.OUTPUT_COLOR_CHANGE_2:
					LedColorChange colorChange = new LedColorChange();
					colorChange.effect = (preset == Preset.INPUT_COLOR_CHANGE_1 || preset == Preset.INPUT_COLOR_CHANGE_2) ?
						LedSettings.Effect.INPUT_COLOR_CHANGE : LedSettings.Effect.OUTPUT_COLOR_CHANGE;
					// effect chooses input or output, and effect_index is 0 for the _1 variants
					// and 1 for the _2 variants. For example, OUTPUT_COLOR_CHANGE_2 gives
					// OUTPUT_COLOR_CHANGE with index 1.
					colorChange.effect_index = (preset == Preset.INPUT_COLOR_CHANGE_1 || preset == Preset.OUTPUT_COLOR_CHANGE_1) ? 0 : 1;
					colorChange.threshold = data.threshold;
					settings = colorChange;
					break;

				case Preset.CANDLE:
					LedCandle candle = new LedCandle();
					candle.effect    = LedSettings.Effect.CANDLE;
					candle.red       = data.colorRed;
					candle.green     = data.colorGreen;
					candle.blue      = data.colorBlue;
					candle.white     = data.colorWhite;
					candle.yellow    = data.colorYellow;
					candle.speed     = data.speed;
					candle.threshold = data.threshold;
					settings = candle;
					break;

				case Preset.GUNSHOT:
					LedGunshot gunshot = new LedGunshot();
					gunshot.effect    = LedSettings.Effect.GUNSHOT;
					gunshot.threshold = data.threshold;
					settings = gunshot;
					break;

				case Preset.DUCKER:
				case Preset.DUCKER_INVERSE:
					if (ledducker == null)
					{
						ledducker = new LedDucker();
					}
					// Returns the result of Start directly, so ducker presets skip the gain
					// assignment and SetLedsSafe below.
					return ledducker.Start(data, isetleds, isetducker, preset == Preset.DUCKER_INVERSE);

				case Preset.ANIMATION_1:
				case Preset.ANIMATION_2:
				case Preset.ANIMATION_3:
				case Preset.ANIMATION_4:
				case Preset.ANIMATION_5:
					LedAnimation animation = new LedAnimation();
					animation.effect = LedSettings.Effect.ANIMATION;
					// Relies on the members being consecutive: ANIMATION_3 minus ANIMATION_1 gives
					// index 2.
					animation.index  = preset - Preset.ANIMATION_1;
					animation.speed  = data.speed;
					settings = animation;
					break;

				default:
					// CLIPPING and the fixed colours
					LedColorPicker picker = new LedColorPicker();
					picker.effect = preset == Preset.CLIPPING ? LedSettings.Effect.CLIPPING : LedSettings.Effect.COLOR_PICKER;
					picker.red    = data.colorRed;
					picker.green  = data.colorGreen;
					picker.blue   = data.colorBlue;
					picker.white  = data.colorWhite;
					picker.yellow = data.colorYellow;
					settings = picker;
					break;
			}
			// Gain applies to every non-ducker settings object. The call passes data along with
			// SetLedsAction.BOTH, whereas the animation buttons pass LED.
			settings.gain = data.gain;
			return isetleds.SetLedsSafe(settings, data, SetLedsAction.BOTH);
		}

		/// <summary>
		/// These static getters return the values recorded by SetColor and Click_BrightnessButton
		/// on any instance, not this control's data.
		/// </summary>
		public static int Red
		{
			get { return red; }
		}
		public static int Green
		{
			get { return green; }
		}
		public static int Blue
		{
			get { return blue; }
		}
		public static int White
		{
			get { return white; }
		}
		public static int Yellow
		{
			get { return yellow; }
		}
		public static int Gain
		{
			get { return gain; }
		}

        public double CtrlWidth 
        {
            get { return ctrlWidth; }
        }

        public double CtrlHeight 
        {
            get { return ctrlHeight; }
        }

        public string CtrlClip
        {
            get 
            { 
                // Clip outline that rounds the top-right and bottom-right corners with radius 12.
                // ctrlWidth-ctrlRadius is 188, and ctrlHeight-ctrlRadius is 785, giving "M 0 0 L 188
                // 0 A 12 12 0 0 1 200 12 L 200 785A 12 12 0 0 1 188 797 L 0 797 Z".
                return String.Format(formatInfo, "M 0 0 L {0} 0 A {1} {2} 0 0 1 {3} {4} L {5} {6}" +
                                         "A {7} {8} 0 0 1 {9} {10} L 0 {11} Z",
                ctrlWidth-ctrlRadius,
                ctrlRadius,
                ctrlRadius,
                ctrlWidth,
                ctrlRadius,
                ctrlWidth,
                ctrlHeight-ctrlRadius,
                ctrlRadius,
                ctrlRadius,
                ctrlWidth-ctrlRadius,
                ctrlHeight,
                ctrlHeight);
            }
        }

        // -----------------------------------------
        // private functions

		private void SetControls()
		{
            // Of the GetInfo outputs, only factoryList is used here, for the preset button's
            // label.
            List<quarovo.PresetDataBase> factoryList, userList;
            Int32 current;
            Boolean isFactory, isDirty;
            data.GetInfo(out factoryList, out userList, out current, out isFactory, out isDirty);
			// The label comes from the factory preset list when data.index falls within it;
			// otherwise the button keeps its previous content.
			if (data.index < factoryList.Count)
			{
				PresetButton.Content = factoryList[data.index].name;
			}
			// Maps gain to the four brightness buttons by band: 0 or less selects button 1, 1 to 5
			// button 2, 6 to 10 button 3, and above 10 button 4. So the values 0, 5, 10 and 15 set
			// by Click_BrightnessButton each select their own button, and a gain of 7 would show
			// button 3.
			if (data.gain <= 0)
			{
				ButtonBrightness1.IsChecked = true;
			} 
			else if (data.gain <= 5)
			{
				ButtonBrightness2.IsChecked = true;
			} 
			else if (data.gain <= 10)
			{
				ButtonBrightness3.IsChecked = true;
			} 
			else
			{
				ButtonBrightness4.IsChecked = true;
			} 
			// Speed 0 to 100 becomes slider position 0.0 to 1.0, clamped at both ends: speed 50
			// gives 0.5 and speed 130 gives 1.0. HSliderValueChanged_SliderSpeedThreshold does the
			// reverse.
			if (data.speed < 0)
			{
				Speed.SliderValue = 0.0;
			} 
			else if (data.speed > 100)
			{
				Speed.SliderValue = 1.0;
			} 
			else
			{
				Speed.SliderValue = (0.01 * data.speed);
			}
			// Threshold already uses the slider's 0 to 1 range, so it is only clamped.
			if (data.threshold < 0.0)
			{
				Threshold.SliderValue = 0.0;
			} 
			else if (data.threshold > 1.0)
			{
				Threshold.SliderValue = 1.0;
			} 
			else
			{
				Threshold.SliderValue = data.threshold;
			} 

			Colpicker.SetColor(data.colorRed, data.colorGreen, data.colorBlue, data.colorWhite, data.colorYellow);

            // enable/disable controls
            Colpicker.Enable = Presets[data.index].hasColPicker;
            // Disabled controls still show the values set above.
            Speed.Enable     = Presets[data.index].hasSpeed;
            Threshold.Enable = Presets[data.index].hasThreshold;
		}

        private void Click_CancelButton(object sender, RoutedEventArgs e)
        {
            // Closes this panel through the MainFrame singleton; this handler sends nothing to the
            // LEDs itself.
            quarovo.MainFrame.GetInstance().CloseDockedLedSettingsCtrl();
        }

		private void Click_PresetButton(object sender, RoutedEventArgs e)
		{
			// Hands the working data object to the preset picker opened on the MainFrame
			// singleton.
			quarovo.MainFrame.GetInstance().OpenDockedLedsPresetCtrl(data);
		}

		private void Click_Button(object sender, RoutedEventArgs e)
		{
			// Button1 to Button8 map to animation index 0 to 7 and are sent straight to the LEDs
			// with SetLedsAction.LED and the current gain. data.index and the other settings stay
			// untouched, and any other sender returns without sending.
			RadioButton b     = (RadioButton)sender;
			LedAnimation setting = new LedAnimation();
			setting.effect    = LedSettings.Effect.ANIMATION;
			setting.gain      = data.gain; 
			if (b == Button1)
			{
				setting.index = 0;
			}
			else if (b == Button2)
			{
				setting.index = 1;
			}
			else if (b == Button3)
			{
				setting.index = 2;
			}
			else if (b == Button4)
			{
				setting.index = 3;
			}
			else if (b == Button5)
			{
				setting.index = 4;
			}
			else if (b == Button6)
			{
				setting.index = 5;
			}
			else if (b == Button7)
			{
				setting.index = 6;
			}
			else if (b == Button8)
			{
				setting.index = 7;
			}
			else
			{
				return;
			}
			
			isetleds.SetLedsSafe(setting, data, SetLedsAction.LED);
			
			// show button as pressed and release after 1 sec
			if (timer_resetButton != null)
			{
				// Stopping the previous timer means quick repeated clicks release the buttons one
				// second after the last click, not the first.
				timer_resetButton.Stop();
			}
			timer_resetButton = new DispatcherTimer();
			timer_resetButton.Tick += new EventHandler(OnTimedEvent_resetButton);
			// TicksPerSecond ticks make one second.
			timer_resetButton.Interval = new TimeSpan(TimeSpan.TicksPerSecond); 
			timer_resetButton.Start();
		}
		
		private void OnTimedEvent_resetButton(Object sender, EventArgs e)
		{
			// Stopping on the first tick makes the timer fire once. It then unchecks all eight
			// buttons, including the one just clicked.
			timer_resetButton.Stop(); 

			Button1.IsChecked = false;
			Button2.IsChecked = false;
			Button3.IsChecked = false;
			Button4.IsChecked = false;
			Button5.IsChecked = false;
			Button6.IsChecked = false;
			Button7.IsChecked = false;
			Button8.IsChecked = false;
		}
		
		private void Click_BrightnessButton(object sender, RoutedEventArgs e)
		{
			// Gains 0, 5, 10 and 15 match the bands in SetControls. The chosen gain is also kept
			// in the static gain field before the resend.
			if (sender == ButtonBrightness1)
			{
                data.gain = 0;
			} 
			else if (sender == ButtonBrightness2)
			{
                data.gain = 5;
			} 
			else if (sender == ButtonBrightness3)
			{
                data.gain = 10;
			} 
			else if (sender == ButtonBrightness4)
			{
                data.gain = 15;
			} 
			else
			{
				return;
			}
			gain = data.gain;
			SetLeds(data, isetleds, isetducker);
		}
		
		private void HSliderValueChanged_SliderSpeedThreshold(object sender, RoutedEventArgs e)
		{
			// The slider passes its new value boxed in OriginalSource; the cast throws if anything
			// but a boxed double arrives. Speed is rounded to the nearest integer: 0.456 gives
			// 45.6 + 0.5 = 46.1, truncated to 46. Threshold is stored unchanged.
			double val = (double)e.OriginalSource;
			if (sender == Speed)
			{
                data.speed = (int)(0.5 + 100.0 * val);
			} 
			else if (sender == Threshold)
			{
                data.threshold = val;
			} 
			else
			{
				return;
			}
			SetLeds(data, isetleds, isetducker);
		}
		
		// interface ISetColor 
		public void SetColor(byte r, byte g, byte b, byte w, byte y)
		{
			// Called by the picker registered in the constructor. Stores the five channels in data
			// and in the static fields read by Red, Green, Blue, White and Yellow, then resends,
			// so every pick updates the LEDs at once.
			data.colorRed    = r;
			data.colorGreen  = g;
			data.colorBlue   = b;
			data.colorWhite  = w;
			data.colorYellow = y;
			
			// update color representation
			red   = r;
			green = g;
			blue  = b;
			white = w;
			yellow = y;
			SetLeds(data, isetleds, isetducker);
		}
    }
}
