/*
 * A WPF rotary knob: a value clamped to [KnobValueMin, KnobValueMax] maps linearly onto an angle
 * in [-135°, 135°], and the XAML binds to geometry strings (Path*, Tick*) built around the centre
 * (mx, my) with radii derived from KnobWidth. The KnobValue and KnobAngle setters keep knobValue
 * and knobAngle in step, push the dependency property, raise KnobValueChanged and notify bindings.
 * Dragging rotates the knob by the change in pointer angle around the centre, and Alt slows it
 * fivefold. A text box shows the formatted value and parses edits back when it loses focus.
 */
#region usings

using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

#endregion

namespace Controls
{
	#region Class KnobCtrl

	/// <summary>
	/// Interaction logic for KnobCtrl.xaml
	/// </summary>
	public partial class KnobCtrl : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Green band stroke widths; KnobWidth picks the small one (8 instead of 10) below 50 px.
		/// </summary>
		public const double STROKE_GREEN_SMALL = 8.0;
		public const double STROKE_GREEN_NORMAL = 10.0;

		// 'local' constants
		public const double TICK_LENGTH = 4.0;
		public const double LIGHTBORDER_OFFSET = 0.0;

		// 'local' variables
		private const double STROKE_WHITE = 1.0;
		private const double STROKE_BLACK = 2.0;
		private const double RADIUS_TEXT = 15.0;
		/// <summary>
		/// Knob travel in degrees with 0 pointing up: Path8 subtracts 90 to get a screen angle, so
		/// -135 lands lower left and 135 lower right.
		/// </summary>
		private const double knobAngleMin = -135.0;
		private const double knobAngleMax = 135.0;
		/// <summary>
		/// Path3's indicator line overshoots the green band by this many pixels at both ends.
		/// </summary>
		private const double	handleOffset = 3.0;

		/// <summary>
		/// With Alt held, both the drag's angle change and its jump limit are divided by this.
		/// </summary>
		private	const double mouseSlowdown = 5.0;
		private double STROKE_GREEN = STROKE_GREEN_NORMAL;

		/// <summary>
		/// Used only in the designer while the actual size is still zero.
		/// </summary>
		double designWidth	 = 300;
		double designHeight	 = 200;
		double designKnobWidth = 100;

		/// <summary>
		/// Always within [-135, 135]; each setter recomputes it from knobValue or the reverse.
		/// </summary>
		private double knobAngle;
		private double knobWidth;
		private double knobValue;
		private double knobValueMax = 1.0;
		private double knobValueMin;
		private string titleText = "";
		private string minText = "";
		private string maxText = "";
		private double mx;
		private double my;

		/// <summary>
		/// Radii set from KnobWidth: r0 is the fixed text circle, and r1 &lt; r2 &lt; … &lt; r7 run
		/// outward through black stroke, green band, black stroke, white stroke and tick ends. All
		/// stay zero until KnobWidth is first set.
		/// </summary>
		private double r0;
		private double r1;
		private double r2;
		private double r3;
		private double r4;
		private double r5;
		private double r6;
		private double r7;

		private bool mouseSlow;
		private bool mouseDown;
		/// <summary>
		/// Drag anchor: pointer angle in radians and knob angle in degrees at MouseDown or at the
		/// last Alt toggle. knobAngleLast is the last angle actually applied, used for the jump
		/// check.
		/// </summary>
		private double angle0;
		private double knobAngle0;
		private double knobAngleLast;

		// values
		// .NET dependency properties
		public static readonly DependencyProperty KnobValueProperty = DependencyProperty.Register("KnobValue", typeof(double), typeof(KnobCtrl), new FrameworkPropertyMetadata(new PropertyChangedCallback(OnPropertyChanged)));

		/// <summary>
		/// The displayed value is multiplied by the scale, shown with knobValueResolution decimals
		/// and followed by the unit.
		/// </summary>
		private double knobValueScale = 1.0;
		private int knobValueResolution = 1;
		private string knobValueUnit = "";

		/// <summary>
		/// True only while the text box entry is being assigned to KnobValue, so KnobValueChanged
		/// handlers can read IsTextInput to tell typed input from dragging.
		/// </summary>
		private bool isTextInput = false;
		/// <summary>
		/// Used only for the geometry strings; KnobValueStr and the text parser use the current
		/// culture.
		/// </summary>
		private NumberFormatInfo formatInfo;

		#region Variables

		#endregion

		#region Attributes

		/// <summary>
		/// The setter wraps into (-180, 180], clamps to the travel and derives the value. With min
		/// 0 and max 10, an angle of 0° gives 0 + 135 * 10 / 270 = 5. An angle of 200° wraps to
		/// -160, clamps to -135 and gives 0.
		/// </summary>
		public double KnobAngle
		{
			get
			{
				return knobAngle;
			}

			set
			{
				double v;

				if (value > 180)
				{
					v = value;
					while (v > 180)
					{
						v -= 360;
					}
					value = v;
				}
				else if (value <= -180)
				{
					v = value;
					while (v <= -180)
					{
						v += 360;
					}
					value = v;
				}

				if (value > knobAngleMax)
				{
					value = knobAngleMax;
				}
				else if (value < knobAngleMin)
				{
					value = knobAngleMin;
				}

				// The fields are updated before SetValue, so the re-entrant OnPropertyChanged call
				// finds an equal value and only refreshes the text.
				if (value != knobAngle)
				{
					knobAngle = value;
					knobValue = knobValueMin + ((knobAngle - knobAngleMin) * (knobValueMax - knobValueMin)) / (knobAngleMax - knobAngleMin);
					SetValue(KnobValueProperty, knobValue);
					RaiseEvent(new RoutedEventArgs(KnobValueChangedEvent, knobValue));
					TextKnobValue.Text = KnobValueStr;
					NotifyPropertyChanged("KnobAngle");
					NotifyPropertyChanged("KnobValue");
					NotifyPropertyChanged("Path8");
				}
			}
		}

		public double CtrlWidth
		{
			get
			{
				if (DesignerProperties.GetIsInDesignMode(this) && (ActualWidth == 0))
				{
					return designWidth;
				}
				return ActualWidth;
			}
		}

		public double CtrlHeight
		{
			get
			{
				if (DesignerProperties.GetIsInDesignMode(this) && (ActualHeight == 0))
				{
					return designHeight;
				}
				return ActualHeight;
			}
		}

		/// <summary>
		/// A new width re-derives every radius and notifies all width-dependent geometry.
		/// </summary>
		public double KnobWidth
		{
			get
			{
				return knobWidth;
			}

			set
			{
				if (value != knobWidth)
				{
					knobWidth = value;

					if (knobWidth < 50)
					{
						STROKE_GREEN = STROKE_GREEN_SMALL;
					}
					else
					{
						STROKE_GREEN = STROKE_GREEN_NORMAL;
					}

					// For width 100: green 10, r3 50, r1 = 50 - 5 - 2 - 0 = 43, r2 45, r4 55, r5
					// 57, r6 58, r7 62.
					r3 = 0.5 * knobWidth;
					r0 =RADIUS_TEXT;
					r1 = r3 - 0.5*STROKE_GREEN - STROKE_BLACK - LIGHTBORDER_OFFSET;
					r2 = r3 - 0.5*STROKE_GREEN;
					r4 = r3 + 0.5*STROKE_GREEN;
					r5 = r3 + 0.5*STROKE_GREEN + STROKE_BLACK + LIGHTBORDER_OFFSET;
					r6 = r5 + STROKE_WHITE;
					r7 = r6 + TICK_LENGTH;

					NotifyPropertyChanged("KnobWidth");
					NotifyPropertyChanged("Path1");
					NotifyPropertyChanged("Path2");
					NotifyPropertyChanged("Path3");
					NotifyPropertyChanged("Path4");
					NotifyPropertyChanged("Path5");
					NotifyPropertyChanged("Path6");
					NotifyPropertyChanged("Path7");
					NotifyPropertyChanged("Path8");
					NotifyPropertyChanged("Path9");
					NotifyPropertyChanged("Path10");
					NotifyPropertyChanged("Tick0");
					NotifyPropertyChanged("Tick1");
					NotifyPropertyChanged("Tick2");
					NotifyPropertyChanged("Tick3");
					NotifyPropertyChanged("Tick4");
					NotifyPropertyChanged("Tick5");
					NotifyPropertyChanged("Tick6");
					NotifyPropertyChanged("Tick7");
					NotifyPropertyChanged("Tick8");
					NotifyPropertyChanged("Tick9");
					NotifyPropertyChanged("Tick10");
				}
			}
		}

		/// <summary>
		/// With min -20 and max 20, the value 10 maps to -135 + 30 * 270 / 40 = 67.5°. The division
		/// relies on the min and max setters keeping max above min.
		/// </summary>
		public double KnobValue
		{
			get
			{
				return knobValue;
			}

			set
			{
				if (value > knobValueMax)
				{
					value = knobValueMax;
				}
				else if (value < knobValueMin)
				{
					value = knobValueMin;
				}

				if (value != knobValue)
				{
					knobValue = value;
					knobAngle = knobAngleMin + ((knobValue - knobValueMin) * (knobAngleMax - knobAngleMin)) / (knobValueMax - knobValueMin);
					SetValue(KnobValueProperty, value);
					RaiseEvent(new RoutedEventArgs(KnobValueChangedEvent, knobValue));
					NotifyPropertyChanged("KnobAngle");
					NotifyPropertyChanged("KnobValue");
					NotifyPropertyChanged("Path8");
				}

				// This runs even when the value is unchanged, so a typed entry equal to, or
				// clamped to, the current value is still reformatted.
				TextKnobValue.Text = KnobValueStr;
			}
		}

		/// <summary>
		/// Routes dependency property changes, e.g. from bindings, through the KnobValue setter so
		/// clamping, angle mapping and events apply.
		/// </summary>
		private static void OnPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			var control = sender as KnobCtrl;
			if (e.Property == KnobValueProperty)
			{
				control.KnobValue = (double)e.NewValue;
			}
		}

		/// <summary>
		/// A new maximum is ignored unless it is above the minimum. A value above the new maximum
		/// is pulled down; otherwise the value stays and the angle moves. For example, min 0, max
		/// 10 and value 5 (0°) become -67.5° when max is set to 20.
		/// </summary>
		public double KnobValueMax
		{
			get
			{
				return knobValueMax;
			}

			set
			{
				if (value != knobValueMax)
				{
					if (value > knobValueMin)
					{
						knobValueMax = value;

						if (knobValue > knobValueMax)
						{
							knobValue = knobValueMax;
							SetValue(KnobValueProperty, knobValue);
							RaiseEvent(new RoutedEventArgs(KnobValueChangedEvent, knobValue));
						}

						knobAngle = knobAngleMin + ((knobValue - knobValueMin) * (knobAngleMax - knobAngleMin)) / (knobValueMax - knobValueMin);
						TextKnobValue.Text = KnobValueStr;
						NotifyPropertyChanged("KnobValueMax");
						NotifyPropertyChanged("KnobAngle");
						NotifyPropertyChanged("KnobValue");
						NotifyPropertyChanged("Path8");
					}
				}
			}
		}

		/// <summary>
		/// Mirror of KnobValueMax: a new minimum is ignored unless it is below the maximum, and a
		/// value under it is raised.
		/// </summary>
		public double KnobValueMin
		{
			get
			{
				return knobValueMin;
			}

			set
			{
				if (value != knobValueMin)
				{
					if (value < knobValueMax)
					{
						knobValueMin = value;

						if (knobValue < knobValueMin)
						{
							knobValue = knobValueMin;
							SetValue(KnobValueProperty, knobValue);
							RaiseEvent(new RoutedEventArgs(KnobValueChangedEvent, knobValue));
						}

						knobAngle = knobAngleMin + ((knobValue - knobValueMin) * (knobAngleMax - knobAngleMin)) / (knobValueMax - knobValueMin);
						TextKnobValue.Text = KnobValueStr;
						NotifyPropertyChanged("KnobValueMin");
						NotifyPropertyChanged("KnobAngle");
						NotifyPropertyChanged("KnobValue");
						NotifyPropertyChanged("Path8");
					}
				}
			}
		}

		/// <summary>
		/// Resolution, unit and scale are write-only and do not refresh the text; it picks them up
		/// on its next refresh.
		/// </summary>
		public int KnobValueResolution
		{
			set
			{
				knobValueResolution = value;
			}
		}

		public string KnobValueUnit
		{
			set
			{
				knobValueUnit = value;
			}
		}

		public double KnobValueScale
		{
			set
			{
				knobValueScale = value;
			}
		}

		/// <summary>
		/// Resolution 1 and unit dB give the format "{0:F1}dB", so a value of 0.5 with scale 10
		/// shows 5.0dB.
		/// </summary>
		public string KnobValueStr
		{
			get
			{
				string format;
				// A unit starting with the two characters backslash and n is put on its own line
				// without that prefix.
				if (knobValueUnit.StartsWith("\\n"))
				{
					format = string.Format("{{0:F{0}}}\n{1}", knobValueResolution, knobValueUnit.Substring(2));
				}
				else
				{
					format = string.Format("{{0:F{0}}}{1}", knobValueResolution, knobValueUnit);
				}
				return string.Format(format, knobValue * knobValueScale);
			}
		}

		public double DialWidth
		{
			get
			{
				return STROKE_GREEN;
			}
		}

		public double DialWidth1
		{
			get
			{
				return STROKE_GREEN + 1;
			}
		}

		public string TitleText
		{
			get
			{
				return titleText;
			}

			set
			{
				if (value != titleText)
				{
					titleText = value;
					NotifyPropertyChanged("TitleText");
				}
			}
		}

		public string MinText
		{
			get
			{
				return minText;
			}

			set
			{
				if (value != minText)
				{
					minText = value;
					NotifyPropertyChanged("MinText");
				}
			}
		}

		public string MaxText
		{
			get
			{
				return maxText;
			}

			set
			{
				if (value != maxText)
				{
					maxText = value;
					NotifyPropertyChanged("MaxText");
				}
			}
		}

		/// <summary>
		/// Path1 is the quarter arc of radius r3 running clockwise from the left point to the top.
		/// </summary>
		public string Path1
		{
			get
			{
				return string.Format(formatInfo,"M {0},{1} A {2},{3} 0 0 1 {4},{5}", mx - r3, my, r3, r3, mx, my - r3);
			}
		}

		public string Path2
		{
			get
			{
				// Ends 0.5 px above Path1's start, because an arc whose end equals its start draws
				// nothing; together the two paths close the r3 circle.
				return string.Format(formatInfo, "M {0},{1} A {2},{3} 0 1 1 {4},{5}", mx, my - r3, r3, r3, mx - r3, my - 0.5);
			}
		}

		public string Path3
		{
			get
			{
				// Vertical line above the centre from r4 + handleOffset down to r2 - handleOffset,
				// crossing the green band.
				return string.Format(formatInfo,"M {0},{1} L {2},{3}", mx, my - r4 - handleOffset, mx, my - r2 + handleOffset);
			}
		}

		public string Path5
		{
			get
			{
				// Points on radius r4 at 1.25π and 0.25π. The polygon also depends on CtrlWidth
				// and CtrlHeight, so OnSizeChanged renotifies it.
				double xA = mx + r4 * Math.Cos((0.5 + 0.75) * Math.PI);
				double yA = my + r4 * Math.Sin((0.5 + 0.75) * Math.PI);
				double xB = mx + r4 * Math.Cos(0.25 * Math.PI);
				double yB = my + r4 * Math.Sin(0.25 * Math.PI);

				return string.Format(formatInfo, "M 0,0 L {0},0 L {1},{2} L {3},{4} L {5},{6} L {7},{8} L {9},{10} L {11},{12} L 0,{13} Z",
				CtrlWidth, CtrlWidth, CtrlHeight, xB, CtrlHeight, xB, yB, mx, my, xA, yA, xA, CtrlHeight, CtrlHeight);
			}
		}

		public string Path6
		{
			get
			{
				// Band between r2 and r4: the outer arc runs clockwise from the 1.25π point to the
				// 0.25π point and returns counter-clockwise along the inner arc.
				double xA = mx + r4 * Math.Cos((0.5 + 0.75) * Math.PI);
				double yA = my + r4 * Math.Sin((0.5 + 0.75) * Math.PI);
				double xB = mx + r4 * Math.Cos(0.25 * Math.PI);
				double yB = my + r4 * Math.Sin(0.25 * Math.PI);
				double xC = mx + r2 * Math.Cos(0.25 * Math.PI);
				double yC = my + r2 * Math.Sin(0.25 * Math.PI);
				double xD = mx + r2 * Math.Cos((0.5 + 0.75) * Math.PI);
				double yD = my + r2 * Math.Sin((0.5 + 0.75) * Math.PI);

				return string.Format(formatInfo, "M {0},{1} A {2},{3} 0 1 1 {4},{5} L {6},{7} A {8},{9} 0 1 0 {10},{11} Z", xA, yA, r4, r4, xB, yB, xC, yC, r2, r2, xD, yD);
			}
		}

		public string Path7
		{
			get
			{
				// The band from r1 to r5 ends in straight edges parallel to the 1.25π and 0.25π
				// radii, shifted sideways by alpha = r2 - r1 = 2. Each corner is the centre plus
				// alpha along the perpendicular plus h = sqrt(r² - alpha²) along the radius, so it
				// lies on its circle. r1 must exceed alpha, meaning a KnobWidth above 16 px, or
				// Math.Sqrt returns NaN.
				double alpha = r2 - r1;
				double hB = Math.Sqrt(r1 * r1 - alpha * alpha);
				double hA = Math.Sqrt(r5 * r5 - alpha * alpha);
				double xa = mx + alpha * Math.Sin((0.5 + 0.75) * Math.PI) + hA * Math.Cos((0.5 + 0.75) * Math.PI);
				double ya = my - alpha * Math.Cos((0.5 + 0.75) * Math.PI) + hA * Math.Sin((0.5 + 0.75) * Math.PI);
				double xb = mx - alpha * Math.Sin(0.25 * Math.PI) + hA * Math.Cos(0.25 * Math.PI);
				double yb = my + alpha * Math.Cos(0.25 * Math.PI) + hA * Math.Sin(0.25 * Math.PI);
				double xc = mx - alpha * Math.Sin(0.25 * Math.PI) + hB * Math.Cos(0.25 * Math.PI);
				double yc = my + alpha * Math.Cos(0.25 * Math.PI) + hB * Math.Sin(0.25 * Math.PI);
				double xd = mx + alpha * Math.Sin((0.5 + 0.75) * Math.PI) + hB * Math.Cos((0.5 + 0.75) * Math.PI);
				double yd = my - alpha * Math.Cos((0.5 + 0.75) * Math.PI) + hB * Math.Sin((0.5 + 0.75) * Math.PI);

				return string.Format(formatInfo, "M {0},{1} A {2},{3} 0 1 1 {4},{5} L {6},{7} A {8},{9} 0 1 0 {10},{11} Z", xa, ya, r5, r5, xb, yb, xc, yc, r1, r1, xd, yd);
			}
		}

		public string Path8
		{
			get
			{
				// Arc of radius r3 from the current knob angle clockwise to the 135° end at lower
				// right.
				double xA = mx + r3 * Math.Cos((knobAngle - 90) * Math.PI / 180);
				double yA = my + r3 * Math.Sin((knobAngle - 90) * Math.PI / 180);
				double xB = mx + r3 * Math.Cos(0.25 * Math.PI);
				double yB = my + r3 * Math.Sin(0.25 * Math.PI);

				// The arc spans 135 - knobAngle degrees, which exceeds 180 only when knobAngle is
				// below -45; for example, -90 spans 225°.
				int largeArc = knobAngle < -45.0 ? 1 : 0;

				return string.Format(formatInfo, "M {0},{1} A {2},{3} 0 {4} 1 {5},{6}", xA, yA, r3, r3, largeArc, xB, yB);
			}
		}

		public string Path9
		{
			get
			{
				// Full r0 circle drawn as two half arcs, since one arc cannot start and end at the
				// same point.
				return string.Format(formatInfo, "M {0},{1} A {2},{3} 0 1 1 {4},{5} A {6},{7} 0 1 1 {8},{9}",
					mx - r0, my, r0, r0, mx + r0, my, r0, r0, mx - r0, my);
			}
		}


		public string Path10
		{
			get
			{
				// Same construction as Path7, with the outer edge reaching r7, the tick ends.
				double alpha = r2 - r1;
				double hB = Math.Sqrt(r1 * r1 - alpha * alpha);
				double hA = Math.Sqrt(r7 * r7 - alpha * alpha);
				double xa = mx + alpha * Math.Sin((0.5 + 0.75) * Math.PI) + hA * Math.Cos((0.5 + 0.75) * Math.PI);
				double ya = my - alpha * Math.Cos((0.5 + 0.75) * Math.PI) + hA * Math.Sin((0.5 + 0.75) * Math.PI);
				double xb = mx - alpha * Math.Sin(0.25 * Math.PI) + hA * Math.Cos(0.25 * Math.PI);
				double yb = my + alpha * Math.Cos(0.25 * Math.PI) + hA * Math.Sin(0.25 * Math.PI);
				double xc = mx - alpha * Math.Sin(0.25 * Math.PI) + hB * Math.Cos(0.25 * Math.PI);
				double yc = my + alpha * Math.Cos(0.25 * Math.PI) + hB * Math.Sin(0.25 * Math.PI);
				double xd = mx + alpha * Math.Sin((0.5 + 0.75) * Math.PI) + hB * Math.Cos((0.5 + 0.75) * Math.PI);
				double yd = my - alpha * Math.Cos((0.5 + 0.75) * Math.PI) + hB * Math.Sin((0.5 + 0.75) * Math.PI);

				return string.Format(formatInfo, "M {0},{1} A {2},{3} 0 1 1 {4},{5} L {6},{7} A {8},{9} 0 1 0 {10},{11} Z", xa, ya, r7, r7, xb, yb, xc, yc, r1, r1, xd, yd);
			}
		}

		public string Tick0
		{
			get
			{
				return CalcTick(0);
			}
		}

		public string Tick1
		{
			get
			{
				return CalcTick(1);
			}
		}

		public string Tick2
		{
			get
			{
				return CalcTick(2);
			}
		}

		public string Tick3
		{
			get
			{
				return CalcTick(3);
			}
		}

		public string Tick4
		{
			get
			{
				return CalcTick(4);
			}
		}

		public string Tick5
		{
			get
			{
				return CalcTick(5);
			}
		}

		public string Tick6
		{
			get
			{
				return CalcTick(6);
			}
		}

		public string Tick7
		{
			get
			{
				return CalcTick(7);
			}
		}

		public string Tick8
		{
			get
			{
				return CalcTick(8);
			}
		}

		public string Tick9
		{
			get
			{
				return CalcTick(9);
			}
		}

		public string Tick10
		{
			get
			{
				return CalcTick(10);
			}
		}

		private string CalcTick(int i)
		{
			// Eleven ticks lie 0.15π (27°) apart from 0.75π to 2.25π, matching the 270° travel;
			// tick 5 at 1.5π points up. Each runs radially from r6 to r7.
			double alpha = (0.75 + 0.15 * i) * Math.PI;
			double xA = mx + r6 * Math.Cos(alpha);
			double yA = my + r6 * Math.Sin(alpha);
			double xB = mx + r7 * Math.Cos(alpha);
			double yB = my + r7 * Math.Sin(alpha);

			return string.Format(formatInfo, "M {0},{1} L {2},{3}", xA, yA, xB, yB);
		}

		public bool IsTextInput
		{
			get
			{
				return isTextInput;
			}
		}
		#endregion

		#region INotifyPropertyChanged interface

		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged(String propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion

		#region Events
		/// <summary>
		/// The raising code passes the value as the source argument of RoutedEventArgs.
		/// </summary>
		public static readonly RoutedEvent KnobValueChangedEvent = EventManager.RegisterRoutedEvent("KnobValueChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(KnobCtrl));

		public event RoutedEventHandler KnobValueChanged
		{
			add { AddHandler(KnobValueChangedEvent, value); }
			remove { RemoveHandler(KnobValueChangedEvent, value); }
		}
		#endregion

		#region Constructors

		public KnobCtrl()
		{
			// In the designer the centre and knob width are seeded from the design constants.
			if (DesignerProperties.GetIsInDesignMode(this))
			{
				// code for design view
				mx = 0.5 * designWidth;
				my = 0.5 * designHeight;
				KnobWidth   = designKnobWidth;
			}
			// this forces a '.' as decimal separator for use in XAML (WPF)
			this.formatInfo = new NumberFormatInfo();
			this.formatInfo.NumberDecimalSeparator = ".";

			InitializeComponent();
			// Makes this control the binding source for the XAML under root, which
			// InitializeComponent must have created.
			root.DataContext = this;
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// Anchors a drag and captures the mouse to the rotating element so that moves keep
		/// arriving outside it.
		/// </summary>
		private void root_MouseDown(object sender, MouseButtonEventArgs e)
		{
			Point p = e.GetPosition(root);
			angle0 = Math.Atan2(p.Y - my, p.X - mx);
			knobAngle0 = knobAngle;
			knobAngleLast = knobAngle;
			mouseDown = true;
			mouseSlow = Keyboard.Modifiers == ModifierKeys.Alt;
			Mouse.Capture(rotating);
		}

		private void root_MouseUp(object sender, MouseButtonEventArgs e)
		{
			mouseDown = false;
			Mouse.Capture(null);
		}

		/// <summary>
		/// Rotates by the pointer's angle change since the anchor, not its absolute direction, so
		/// grabbing the knob anywhere does not make it jump.
		/// </summary>
		private void root_MouseMove(object sender, MouseEventArgs e)
		{
			if (mouseDown)
			{
				Point p = e.GetPosition(root);
				double da, angle, step;

				double incLimit = 40.0;
				bool slow = Keyboard.Modifiers == ModifierKeys.Alt;

				// Toggling Alt mid-drag re-anchors, so the change of speed does not jump the knob.
				if ((slow && !mouseSlow) || (!slow && mouseSlow))
				{
					angle0 = Math.Atan2(p.Y - my, p.X - mx);
					knobAngle0 = knobAngle;
					mouseSlow = slow;
				}

				// Wrapped into (-π, π] so passing the atan2 seam left of the centre does not flip
				// the sign.
				da = Math.Atan2(p.Y - my, p.X - mx) - angle0;
				if (da > Math.PI)
				{
					da -= 2 * Math.PI;
				}
				else if (da <= -Math.PI)
				{
					da += 2 * Math.PI;
				}

				if (slow)
				{
					da /= mouseSlowdown;
					incLimit /= mouseSlowdown;
				}

				angle = knobAngle0 + (180.0 * da) / Math.PI;

				// The step is measured against the last applied (clamped) angle, and steps of 40°
				// or more (8° with Alt) are dropped. For example, a last angle of 10° and a new
				// one of 60° give a step of 50, so nothing changes until the pointer comes back in
				// range.
				step = angle - knobAngleLast;
				if (step > 180)
				{
					step -= 360;
				}
				else if (step <= -180)
				{
					step += 360;
				}

				//This avoids a 'jump' if the last action was via the text entry
				if (Math.Abs(step) < incLimit)
				{
					KnobAngle = angle;
					knobAngleLast = knobAngle;
				}
			}
		}

		#endregion

		/// <summary>
		/// Return or Escape moves focus to root, which commits through
		/// LostKeyboardFocus_TextKnobValue; Escape first restores the text so that the commit
		/// changes nothing.
		/// </summary>
		private void KeyDown_TextKnobValue(object sender, KeyEventArgs e)
		{
			if ((e.Key == Key.Return) || (e.Key == Key.Escape))
			{
				if (e.Key == Key.Escape)
				{
					(sender as TextBox).Text = KnobValueStr;
				}
				root.Focus();
			}
		}

		/// <summary>
		/// Strips the last occurrence of the unit, parses the rest, divides by the scale and
		/// assigns through KnobValue so that it is clamped. For example, unit dB, scale 10 and text
		/// 5.0dB give 0.5; a parse failure restores the formatted text.
		/// </summary>
		private void LostKeyboardFocus_TextKnobValue(object sender, KeyboardFocusChangedEventArgs e)
		{
			TextBox t = (sender as TextBox);
			try
			{
				string str = t.Text;
				if (knobValueUnit.Length > 0)
				{
					//if big '\n' -> small '\n'
					string unit = knobValueUnit;
					// The displayed text has a real line break where the unit has the literal
					// backslash-n prefix.
					if (unit.StartsWith("\\n"))
					{
						unit = "\n" + unit.Substring(2);
					}

					int index = str.LastIndexOf(unit);
					if (index >= 0)
					{
						str = str.Substring(0, index);
					}
				}
				isTextInput = true;
				KnobValue = Convert.ToDouble(str) / knobValueScale;
				isTextInput = false;
			}
			catch
			{
				isTextInput = false;
				t.Text = KnobValueStr;
			}
		}

		private void OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			// All geometry strings use mx and my, and Path5 also uses the size, so everything is
			// renotified.
			mx = 0.5 * CtrlWidth;
			my = 0.5 * CtrlHeight;
			NotifyPropertyChanged("Path1");
			NotifyPropertyChanged("Path2");
			NotifyPropertyChanged("Path3");
			NotifyPropertyChanged("Path4");
			NotifyPropertyChanged("Path5");
			NotifyPropertyChanged("Path6");
			NotifyPropertyChanged("Path7");
			NotifyPropertyChanged("Path8");
			NotifyPropertyChanged("Path9");
			NotifyPropertyChanged("Path10");
			NotifyPropertyChanged("Tick0");
			NotifyPropertyChanged("Tick1");
			NotifyPropertyChanged("Tick2");
			NotifyPropertyChanged("Tick3");
			NotifyPropertyChanged("Tick4");
			NotifyPropertyChanged("Tick5");
			NotifyPropertyChanged("Tick6");
			NotifyPropertyChanged("Tick7");
			NotifyPropertyChanged("Tick8");
			NotifyPropertyChanged("Tick9");
			NotifyPropertyChanged("Tick10");
			NotifyPropertyChanged("CtrlWidth");
			NotifyPropertyChanged("CtrlHeight");
		}

		/// <summary>
		/// When the text box holds focus and the given click lies outside its bounds, focus moves
		/// to root, which commits the entry.
		/// </summary>
		public void CheckKeyboardInputFocus(MouseButtonEventArgs e)
		{
			FrameworkElement f = TextKnobValue;
			if (f.IsKeyboardFocusWithin)
			{
				Point p = e.GetPosition(f);
				if ((p.X < 0.0) || (p.X > f.ActualWidth) || (p.Y < 0.0) || (p.Y > f.ActualHeight))
				{
					root.Focus();
				}
			}
		}
	}
	#endregion
}
