/*
 * Draws a vertical fader with a level meter, a tick scale and an editable dB readout, and keeps
 * three views of one position in step: sliderValue (0 at the top, 1 at the bottom), sliderValueDb,
 * and the text box. Mouse drags, typed text and calling code all go through the SliderValue or
 * SliderValueDb setters. These convert between position and dB, using either a linear 0 to -40 dB
 * scale or the piecewise dbmap curve depending on CtrlStyle, then raise SliderValueChanged and
 * notify the XAML bindings, whose DataContext is the control itself. Layout properties derive from
 * levelWidth and levelHeight, which OnSizeChanged refreshes before rebuilding the ticks. Once
 * SetLevelMode starts its DispatcherTimer, each tick polls the ISetDucker for a key level or a
 * gain, applies a peak hold with linear fall, and moves the meter rectangles.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Threading;
using System.Globalization;

namespace Controls
{
    /// <summary>
    /// Interaktionslogik für SliderCtrl.xaml
    /// </summary>
    public partial class SliderCtrl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Linear bar fraction for each 5 dB step from 0 dB down to -60 dB. dbToLin interpolates
        /// between neighbouring entries and linToDb inverts it by bisection, and that bisection
        /// relies on the entries falling from first to last.
        /// </summary>
        private static readonly double[] dbmap = {
            1.0,        //  0 dB
            0.9,        // -5 dB
		    0.8,        //-10 dB
            0.7,        //-15 dB
            0.6,        //-20 dB
            0.5,        //-25 dB
            0.4,        //-30 dB
            0.3,        //-35 dB
            0.2,        //-40 dB
            0.134,      //-45 dB
            0.071,      //-50 dB
            0.045,      //-55 dB
            0.018       //-60 dB (min)
        };
        /// <summary>
        /// dB change per dbmap index. With 13 entries the table floor is 12 * -5 = -60 dB, which is
        /// the cut-off used by dbToLin, linToDb and ValueStr.
        /// </summary>
        private static readonly double dbmapInc = -5.0;
        /// <summary>
        /// Bubbling event raised by both value setters. The object passed as the event source is
        /// the boxed sliderValueDb, not the control.
        /// </summary>
        public static readonly System.Windows.RoutedEvent SliderValueChangedEvent =
        System.Windows.EventManager.RegisterRoutedEvent("SliderValueChanged",
        System.Windows.RoutingStrategy.Bubble, typeof(System.Windows.RoutedEventHandler),
        typeof(SliderCtrl));

        /// <summary>
        /// Meter poll period in milliseconds. SetLevelMode multiplies it by 10000 because TimeSpan
        /// counts 100 ns ticks.
        /// </summary>
        private const int timerLevelMs = 50;
        private const double lightBorderStroke = 1.0;
        private const double darkBorderStroke = 1.0;
        /// <summary>
        /// Horizontal room to the right of the bar for tick marks and labels. It is subtracted from
        /// levelWidth in the bar width properties.
        /// </summary>
        private const double gapLevel = 30.0;
        private const double gapTick = 1.0;
        private const double lenTick = 8.0;
        private const double lenTickShort = 4.0;
        private const double tickFontSize = 12.0;
        private const double sliderHeight = 5.0;
        private const double sliderOffset = 3.0;
        private const double arrowWidth = 7.0;
        private const double valueHeight = 19.0;
        private const double valueWidth = 25.0;
        private const double valueGap = 4.0;
        /// <summary>
        /// Depth of the linear scale. LIN styles map sliderValue 0..1 to 0..-40 dB and clamp typed
        /// values to this range.
        /// </summary>
        private const double dbLinMax = 40.0;
        private const string minusInf = "-∞";
        /// <summary>
        /// Drag movement is divided by this while Alt is held.
        /// </summary>
        private const double sliderMouseSlowdown = 5.0;

        /// <summary>
        /// Meter boundary as a fraction of the bar height, measured from the top. The timer writes
        /// 1 - fill in the green styles and fill in the yellow ones.
        /// </summary>
        private double levelValue = 1.0;
        private System.Windows.Threading.DispatcherTimer timerLevel;
        DuckerKeyChannel duckerKeyChannel = DuckerKeyChannel.INPUT12;
        /// <summary>
        /// Culture-independent number format, so ArrowPath always writes '.' as the decimal point,
        /// which the geometry path syntax needs.
        /// </summary>
        private System.Globalization.NumberFormatInfo formatInfo;
        /// <summary>
        /// Bar area size. levelHeight excludes the value box below the bar (see OnSizeChanged).
        /// </summary>
        private double levelWidth;
        private double levelHeight;
        /// <summary>
        /// Knob position, 0 at the top (0 dB) and 1 at the bottom. Both value setters keep it in
        /// step with sliderValueDb.
        /// </summary>
        private double sliderValue = 0.0;
        private double sliderValueDb = 0.0;
        /// <summary>
        /// Drag state: the mouse Y and value at the anchor point, and whether Alt was down when the
        /// anchor was set. Slider_MouseMove re-anchors whenever Alt changes.
        /// </summary>
        private bool sliderMouseDown = false;
        private double mouseYDown;
        private double sliderValueDown;
        private bool sliderMouseSlow;

        /// <summary>
        /// Selects what the timer polls from the ISetDucker: nothing, the key level, or the gain.
        /// </summary>
        public enum LevelMode
        {
            MODE_OFF,
            MODE_LEVEL,
            MODE_GAIN
        }

        /// <summary>
        /// LIN styles use the linear 0 to -40 dB scale and LOG styles the dbmap curve. Green and
        /// yellow also differ in meter direction and decay time.
        /// </summary>
        public enum SStyle
        {
            LIN_GREEN,
            LIN_YELLOW,
            LOG_GREEN,
            LOG_YELLOW
        }



        public event PropertyChangedEventHandler PropertyChanged;

        LevelMode mode = LevelMode.MODE_OFF;
        ISetDucker isetducker = null;
        int instance = 0;
        SStyle ctrlstyle = SStyle.LOG_GREEN;

        public SStyle CtrlStyle
        {
            get { return this.ctrlstyle; }
            set
            {
                if (value != this.ctrlstyle)
                {
                    // Switching style resets the meter's peak-hold state, because green and yellow
                    // give levelValue opposite meanings. Green starts at 1.0 (empty) with tc = 1.7
                    // / (1.0 - 0.6) = 4.25 s; yellow starts at 0.0 with tc = 0.1 s.
                    switch (value)
                    {
                        case SStyle.LIN_GREEN:
                        case SStyle.LOG_GREEN:
                            level = 0.0;
                            levelTicks = System.Environment.TickCount;
                            levelValue = 1.0;
                            tc = tc0 / (dbToLin(0.0) - dbToLin(-20.0));
                            break;
                        case SStyle.LOG_YELLOW:
                        case SStyle.LIN_YELLOW:
                            level = 0.0;
                            levelTicks = System.Environment.TickCount;
                            levelValue = 0.0;
                            tc = 0.1;
                            break;
                    }
                    // Stored after the reset and before the notifications, so the bindings read
                    // the new style.
                    this.ctrlstyle = value;
                    this.NotifyPropertyChanged("VisibilityRedGreen");
                    this.NotifyPropertyChanged("VisibilityYellow");
                    this.NotifyPropertyChanged("LevelValueRect");
                    this.NotifyPropertyChanged("LevelValueRect1");
                }
            }
        }

        /// <summary>
        /// Write-only. The new channel is used at the next timer poll.
        /// </summary>
        public DuckerKeyChannel KeyChannel
        {
            set { if (value != this.duckerKeyChannel) { this.duckerKeyChannel = value; } }
        }

        /// <summary>
        /// Hidden rather than Collapsed, so the set of elements not in use keeps its layout space.
        /// </summary>
        public Visibility VisibilityRedGreen
        {
            get
            {
                switch (ctrlstyle)
                {
                    case SStyle.LIN_GREEN:
                    case SStyle.LOG_GREEN:
                        return Visibility.Visible;
                    default:
                        return Visibility.Hidden;
                }
            }
        }

        public Visibility VisibilityYellow
        {
            get
            {
                switch (this.ctrlstyle)
                {
                    case SStyle.LIN_YELLOW:
                    case SStyle.LOG_YELLOW:
                        return Visibility.Visible;
                    default:
                        return Visibility.Hidden;
                }
            }
        }

        public double SliderValue
        {
            get { return this.sliderValue; }
            set
            {
                // Equal values skip all the work, so no event is raised for them.
                if (value != this.sliderValue)
                {
                    this.sliderValue = value;

                    // LIN gives dB = -40 * position, e.g. 0.25 → -10 dB. LOG inverts dbmap on 1 -
                    // position, e.g. 0.24 → 0.76 → about -12 dB, while 1.0 → 0 → -61, which
                    // ValueStr shows as -∞.
                    switch (ctrlstyle)
                    {
                        case SStyle.LIN_GREEN:
                        case SStyle.LIN_YELLOW:
                            this.sliderValueDb = -dbLinMax * this.sliderValue;
                            break;
                        case SStyle.LOG_GREEN:
                        case SStyle.LOG_YELLOW:
                            this.sliderValueDb = linToDb(1.0 - this.sliderValue);
                            break;
                        default:
                            this.sliderValueDb = 0.0;
                            break;
                    }
                    this.RaiseEvent(new RoutedEventArgs(SliderCtrl.SliderValueChangedEvent, this.sliderValueDb));
                    // This setter refreshes the text only when the value changed, unlike
                    // SliderValueDb.
                    this.TextLevelValue.Text = this.ValueStr;
                    this.NotifyPropertyChanged("SliderMargin");
                    this.NotifyPropertyChanged("ArrowPath");
                    this.NotifyPropertyChanged("LevelValueRect");
                    this.NotifyPropertyChanged("LevelValueRect1");
                }
            }
        }

		public double SliderValueDb
		{
			get { return this.sliderValueDb; }
			set 
			{ 
				// The comparison uses the unclamped input, so typing +3 while already at 0 dB
				// still gets here and is clamped back to 0.
				if (value != this.sliderValueDb) 
				{
                    // Clamps before converting back. LIN clamps to [-40, 0], then position = -dB /
                    // 40, e.g. -10 → 0.25. LOG clamps only to ≤ 0, then position = 1 -
                    // dbToLin(dB), so anything below -60 dB lands at the bottom (1.0) while
                    // sliderValueDb keeps the typed value.
                    switch (ctrlstyle)
                    {
                        case SStyle.LIN_GREEN:
                        case SStyle.LIN_YELLOW:
                            if (value > 0.0)
                            {
                                this.sliderValueDb = 0.0;
                            }
                            else if (value < -dbLinMax)
                            {
                                this.sliderValueDb = -dbLinMax;
                            }
                            else
                            {
                                this.sliderValueDb = value;
                            }
                            this.sliderValue = -(this.sliderValueDb / dbLinMax);
                            break;
                        case SStyle.LOG_GREEN:
                        case SStyle.LOG_YELLOW:
                            if (value > 0.0)
                            {
                                this.sliderValueDb = 0.0;
                            }
                            else
                            {
                                this.sliderValueDb = value;
                            }
                            this.sliderValue = 1.0 - dbToLin(sliderValueDb);
                            break;
                        default:
                            this.sliderValue = 0.0;
                            this.sliderValueDb = 0.0;
                            break;
                    }
                    this.RaiseEvent(new RoutedEventArgs(SliderCtrl.SliderValueChangedEvent, this.sliderValueDb));
                    this.NotifyPropertyChanged("SliderMargin");
                    this.NotifyPropertyChanged("ArrowPath");
                    this.NotifyPropertyChanged("LevelValueRect");
                    this.NotifyPropertyChanged("LevelValueRect1");
                }
    			// Sits outside the change check, so the text box is rewritten even when the value
    			// is unchanged. Committing '+3' in a LOG style therefore shows '0'.
    			this.TextLevelValue.Text = this.ValueStr;
	    	}
		}

        public double LightBorderWidth
        {
            // Leaves room for the arrow on the left and the tick area on the right; e.g.
            // levelWidth 41 gives 41 - 30 - 7 = 4.
            get { return this.levelWidth - gapLevel - arrowWidth; }
        }

        public double LightBorderHeight
        {
            get { return this.levelHeight; }
        }

        public double LevelBarWidth
        {
            // Inset by one border stroke on each side.
            get { return this.levelWidth - gapLevel - 2.0 * lightBorderStroke - arrowWidth; }
        }

        public double LevelBarHeight
        {
            get { return this.levelHeight - 2.0 * lightBorderStroke; }
        }

        public double LightBorderStroke
        {
            get { return lightBorderStroke; }
        }

        public Thickness LightBorderMargin
        {
            get { return new Thickness(arrowWidth, 0.0, 0.0, 0.0); }
        }

        public Thickness LevelMargin
        {
            // The bar sits one stroke inside the border, which itself starts right of the arrow.
            get { return new Thickness(arrowWidth + lightBorderStroke, lightBorderStroke, 0.0, 0.0); }
        }

        public double DarkBorderStroke
        {
            get { return darkBorderStroke; }
        }

        public Rect LevelValueRect
        {
            get
            {
                double fraction;
                double topOffset = 0.0, height = 0.0;

                // H below is the bar's inner height. Yellow runs from max(slider, level) down to
                // the bottom; green runs from the top down to min(slider, level). Example: green
                // with H 100, slider 0.3 and level 0.5 gives height 30 at the top.
                switch (ctrlstyle)
                {
                    case SStyle.LIN_YELLOW:
                    case SStyle.LOG_YELLOW:
                        if (this.sliderValue > this.levelValue)
                        {
                            fraction = this.sliderValue;
                        }
                        else
                        {
                            fraction = this.levelValue;
                        }
                        topOffset = (this.LevelBarHeight - 2.0 * lightBorderStroke) * fraction;
                        height = (this.LevelBarHeight - 2.0 * lightBorderStroke) * (1.0 - fraction);
                        break;
                    case SStyle.LIN_GREEN:
                    case SStyle.LOG_GREEN:
                        if (this.sliderValue > this.levelValue)
                        {
                            fraction = this.levelValue;
                        }
                        else
                        {
                            fraction = this.sliderValue;
                        }
                        height = (this.LevelBarHeight - 2.0 * lightBorderStroke) * fraction;
                        break;
                    default:
                        break;
                }
                return new Rect(8.0, 2.0 * lightBorderStroke + topOffset, this.LevelBarWidth, height);
            }
        }

        public Rect LevelValueRect1
        {
            get
            {
                double topOffset = 0.0, height = 0.0;

                // Outside the listed conditions the strip has zero height. Example: green with H
                // 100, slider 0.3 and level 0.5 gives top offset 30 and height 20, starting where
                // LevelValueRect ends.
                switch (ctrlstyle)
                {
                    case SStyle.LIN_YELLOW:
                    case SStyle.LOG_YELLOW:
                        if (this.sliderValue > this.levelValue)
                        {
                            topOffset = (this.LevelBarHeight - 2.0 * lightBorderStroke) * levelValue;
                            height = (this.LevelBarHeight - 2.0 * lightBorderStroke) * (sliderValue - this.levelValue);
                        }
                        break;
                    case SStyle.LIN_GREEN:
                    case SStyle.LOG_GREEN:
                        if (this.levelValue > this.sliderValue)
                        {
                            topOffset = (this.LevelBarHeight - 2.0 * lightBorderStroke) * sliderValue;
                            height = (this.LevelBarHeight - 2.0 * lightBorderStroke) * (levelValue - sliderValue);
                        }
                        break;
                    default:
                        break;
                }
                // The strip lies between the slider and the level, in whichever order the style shows
                // it.
                return new Rect(8.0, 2.0 * lightBorderStroke + topOffset, this.LevelBarWidth, height);
            }
        }

        public double SliderWidth
        {
            get { return this.LevelBarWidth - 2.0 * lightBorderStroke + arrowWidth - 1.0; }
        }

        public double SliderHeight
        {
            get { return sliderHeight; }
        }

        public Thickness SliderMargin
        {
            get
            {
                // Travel is the border height less two strokes at top and bottom and the knob
                // height. E.g. levelHeight 200 gives 200 - 4 - 5 = 191, so sliderValue 0.5 puts
                // the knob top at 95.5 + 2 = 97.5.
                double top = (this.LightBorderHeight - 4.0 * lightBorderStroke - this.SliderHeight) * this.sliderValue;
                top += 2.0 * lightBorderStroke;
                return new Thickness(arrowWidth  - 1.0, top, 0.0, 0.0);
            }
        }

        public string ArrowPath
        {
            get 
            {
                // Uses the same travel as SliderMargin plus half the knob height, so the arrow tip
                // points at the knob's centre line.
                double middle = (this.LightBorderHeight - 4.0 * lightBorderStroke - this.SliderHeight) * this.sliderValue;
                middle += 2.0 * lightBorderStroke + this.SliderHeight / 2.0;
            
                // A closed triangle with its tip at x = arrowWidth and its base on x = 0, reaching
                // arrowWidth above and below the centre.
                return 
                    string.Format(this.formatInfo,
                        "M {0},{1} L {2},{3} L {4},{5} Z",
                        arrowWidth, middle, 
                        0, middle - arrowWidth, 
                        0, middle + arrowWidth
                    );
            }
        }

        public Thickness ValueMargin 
        {
            get
            {
                // Centres the value box over a span of levelWidth - gapLevel + arrowWidth and puts
                // it valueGap below the bar; e.g. levelWidth 41 gives (41 - 30 + 7 - 25) / 2 =
                // -3.5.
                double left = (this.levelWidth - gapLevel + arrowWidth  - valueWidth) / 2.0;
                return new Thickness(left, this.levelHeight + valueGap, 0.0, 0.0);
            }
        }

        public double ValueWidth
        {
            get { return valueWidth; }
        }

        public double ValueHeight
        {
            get { return valueHeight; }
        }

        public string ValueStr
        {
            get
            {
                // F0 rounds to whole dB, e.g. -12.3 → "-12". LOG values below the -60 dB floor
                // show as -∞, such as the -61 that linToDb returns at the bottom; a positive dB,
                // which linToDb can return, gives an empty string.
                switch (ctrlstyle)
                {
                    case SStyle.LIN_GREEN:
                    case SStyle.LIN_YELLOW:
                        return string.Format("{0:F0}", this.sliderValueDb);
                    case SStyle.LOG_GREEN:
                    case SStyle.LOG_YELLOW:
                        if (this.sliderValueDb <= 0.0)
                        {
                            if (this.sliderValueDb < ((dbmap.Length-1) * SliderCtrl.dbmapInc))
                            {
                                return SliderCtrl.minusInf;
                            }
                            return string.Format("{0:F0}", this.sliderValueDb);
                        }
                        break;
                }
                return string.Empty;
            }
        }


        /// <summary>
        /// Piecewise-linear lookup. At or above 0 dB it gives 1.0, below -60 dB it gives 0, and
        /// otherwise it interpolates between dbmap[trunc] and dbmap[trunc + 1]. Example: -12 dB
        /// gives trunc = (int)2.4 = 2 and fraction (-12 + 10) / -5 = 0.4, so 0.8 + (0.7 - 0.8) *
        /// 0.4 = 0.76.
        /// </summary>
        public static double dbToLin(double dbin)
		{
			int mapsize = dbmap.Length;
			double mincut = dbmapInc * (mapsize - 1);
			double val;

			if (dbin >= 0.0)
			{
				val = dbmap[0];
			}
			else if (dbin < mincut)
			{
				val = 0.0;
			}
			else
			{
				int trunc = (int) (dbin / dbmapInc);
				if (trunc < 0)
				{
					trunc = 0;
				}
				else if (trunc > (mapsize - 2))
				{
					trunc = mapsize-2;
				}
                val = dbmap[trunc] + (dbmap[trunc + 1] - dbmap[trunc]) * (dbin - dbmapInc * trunc) / dbmapInc;
			}
			return val;
		}

        /// <summary>
        /// Inverts dbToLin by bisection over [-60, 0] dB. A result that is too small moves the low
        /// bound up, and the loop stops within 0.001 of the target or after 20 halvings. Inputs
        /// below 0.018 return -61, just past the floor, so ValueStr shows -∞; inputs above 1.0
        /// return +1.
        /// </summary>
        public static double linToDb(double val)
		{
			int loop = 0;
			double lowDb = (dbmap.Length - 1) * dbmapInc;
			double highDb = 0.0;
			double dbval;
			double error;
			if (val < dbmap[dbmap.Length - 1])
			{
				return lowDb - 1.0;
			}
			else if (val > dbmap[0])
			{
				return highDb + 1.0;
			}
			do 
			{
				loop++;
				dbval = 0.5 * (lowDb + highDb);
				error = dbToLin(dbval) - val;
				if (error < 0.0)
				{
					lowDb = dbval;
				}
				else
				{
					highDb = dbval;
				}
			}
			while ((Math.Abs(error) > 0.001) && (loop < 20));

			if (Math.Abs(error) <= 0.001)
			{
				return dbval;
			}
			return 1.0;
		}

        /// <summary>
        /// Ratio of the true linear amplitude at the table floor, 10^(-60 / 20) = 0.001, to the
        /// table's value there: 0.001 / 0.018 ≈ 0.056.
        /// </summary>
        public static double linToDbSlope()
        {
            return Math.Pow(10.0, (dbmap.Length - 1) * dbmapInc / 20.0) / dbmap[dbmap.Length - 1];
		}


        // Helpers zum Slider Mark drawing
        
        System.Windows.Size SizeTextBlock(TextBlock t)
        {
            // Measures the text with the block's own font settings, so AddTick can right-align and
            // vertically centre a label before layout has run.
            var formattedText = new System.Windows.Media.FormattedText(
                t.Text,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(t.FontFamily, t.FontStyle, t.FontWeight, t.FontStretch),
                t.FontSize,
                t.Foreground);

            return new Size(formattedText.Width, formattedText.Height);
        }

        private void AddTick(double val, string text, bool isLog)
        {
            // Puts ticks on the same scale as the knob: top is the knob centre at 0 dB and height
            // is the knob's travel. LOG ticks use 1 - dbToLin(dB); LIN ticks move down by dB / 40
            // of the travel, so -10 dB sits a quarter of the way down.
            double top = 2.0 * lightBorderStroke + sliderHeight / 2.0;
            double height = (this.LevelBarHeight - 2.0 * lightBorderStroke - sliderHeight);
            double offset;
            if (isLog)
            {
                offset = top + height * (1.0 - dbToLin(val));
            }
            else
            {
                offset = top - height * val / dbLinMax;
            }

            Line lin = new Line();
            // FindResource throws if GreyForegroundBrush is not in scope.
            lin.Stroke = (Brush)this.FindResource("GreyForegroundBrush"); 
            lin.StrokeThickness = 1.0;
            // Ticks start one gap right of the border. An empty text draws a 4-unit tick with no
            // label; any other text draws an 8-unit tick with a label.
            lin.X1 = this.LightBorderWidth + arrowWidth + gapTick;
            lin.Y1 = offset;
            if (text.Length != 0)
            {
                lin.X2 = lin.X1 + lenTick;
            }
            else
			{
                lin.X2 = lin.X1 + lenTickShort;
            }
            lin.Y2 = offset;
            this.ticks.Children.Add(lin);
            if (text.Length != 0)
            {
                TextBlock t = new TextBlock();
                t.Text = text;
                t.HorizontalAlignment = HorizontalAlignment.Left;
                t.VerticalAlignment = VerticalAlignment.Bottom;
                t.FontFamily = new FontFamily("Arial");
                t.FontSize = tickFontSize;
                t.FontStretch = FontStretches.Normal;
                t.FontStyle = FontStyles.Normal;
                t.FontWeight = FontWeights.Normal;
                t.Foreground = (Brush)this.FindResource("GreyForegroundBrush");

                var tsize = this.SizeTextBlock(t);
                // Right-aligns the label: its right edge lands at arrowWidth + LightBorderWidth +
                // gapLevel, which equals levelWidth, and its middle lands on the tick line.
                t.Margin = new Thickness(arrowWidth + this.LightBorderWidth + gapLevel - tsize.Width, 
                    offset - tsize.Height / 2.0, 0.0, 0.0);
                this.ticks.Children.Add(t);
            }
        }

        private void AddTicks()
        {
            // Clearing first matters because OnSizeChanged calls this on every resize.
            this.ticks.Children.Clear();
            switch (ctrlstyle)
            {
                case SStyle.LIN_GREEN:
                case SStyle.LIN_YELLOW:
                    // LIN: labels every 10 dB from 0 to -40 with nine short ticks between each
                    // pair, 41 ticks in all.
                    AddTick(0.0, "0", false);

                    for (int i = 1; i < 10; i++)
                    {
                        AddTick(0 - 1.0 * i, "", false);
                    }
                    AddTick(-10.0, "-10", false);

                    for (int i = 1; i < 10; i++)
                    {
                        AddTick(-10.0 - 1.0 * i, "", false);
                    }
                    AddTick(-20.0, "-20", false);

                    for (int i = 1; i < 10; i++)
                    {
                        AddTick(-20.0 - 1.0 * i, "", false);
                    }
                    AddTick(-30.0, "-30", false);

                    for (int i = 1; i < 10; i++)
                    {
                        AddTick(-30.0 - 1.0 * i, "", false);
                    }
                    this.AddTick(-40.0, "-40", false);

                    break;
                case SStyle.LOG_GREEN:
                case SStyle.LOG_YELLOW:
                    // LOG: labels every 5 dB down to -40, then -50. dbToLin maps -1000 dB to 0, so
                    // the -∞ label sits at the bottom of the travel.
                    AddTick(0.0, "0", true);
                    AddTick(-5.0, "-5", true);
                    AddTick(-10.0, "-10", true);
                    AddTick(-15.0, "-15", true);
                    AddTick(-20.0, "-20", true);
                    AddTick(-25.0, "-25", true);
                    AddTick(-30.0, "-30", true);
                    AddTick(-35.0, "-35", true);
                    AddTick(-40.0, "-40", true);
                    AddTick(-50.0, "-50", true);
                    AddTick(-1000.0, SliderCtrl.minusInf, true);
                    break;
            }
        }

		public SliderCtrl()
		{
			// Size used in the designer until OnSizeChanged supplies the real one.
			if (DesignerProperties.GetIsInDesignMode(this))
			{
				this.levelWidth = 50.0;
				this.levelHeight = 200.0;
			}
			else
			{
				this.levelWidth = 41.0;
				this.levelHeight = 25.0;
			}

            this.formatInfo = new System.Globalization.NumberFormatInfo();
            this.formatInfo.NumberDecimalSeparator = ".";

            // Matches the default LOG_GREEN style: 1.7 / (1.0 - 0.6) = 4.25 s.
            tc = tc0 / (dbToLin(0.0) - dbToLin(-20.0));

			this.InitializeComponent();
			// All XAML bindings resolve against this control, so the names passed to
			// NotifyPropertyChanged must match its property names.
			this.root.DataContext = this;
		}

		public void SetLevelMode(LevelMode mode, int instance, ISetDucker isetducker)
		{
            this.mode = mode;

            // MODE_OFF drops the ISetDucker and stops polling. The other modes need a non-null
            // isetducker, query it once straight away, then replace any running timer with a new
            // one ticking every 50 ms.
            if (mode == LevelMode.MODE_OFF)
			{
				this.isetducker = null;
				this.instance = 0;
				if (this.timerLevel != null)
				{
					this.timerLevel.Stop();
				}
			}
			else
			{
				this.isetducker = isetducker;
				this.instance = instance;
                if (mode == LevelMode.MODE_LEVEL)
                {
                    isetducker.GetDuckerKey(instance, this.duckerKeyChannel);
                }
                else if (mode == LevelMode.MODE_GAIN)
                {
                    isetducker.GetDuckerGain(instance);
                }
				if (this.timerLevel != null)
				{
					this.timerLevel.Stop();
				}
				this.timerLevel = new System.Windows.Threading.DispatcherTimer();
				this.timerLevel.Tick += new EventHandler(this.OnTimedEvent_timerLevel);                
				this.timerLevel.Interval = new TimeSpan(timerLevelMs * 10000);
				this.timerLevel.Start();
			}
		}



        /// <summary>
        /// tc0 is the time in seconds for a green meter to fall by 0.4 (the table's 0 to -20 dB
        /// span) from a full peak. tc is the time for any peak to fall to zero. level is the last
        /// peak fill and levelTicks its TickCount in ms.
        /// </summary>
        const double tc0 = 1.7;
        double tc;
        double level;

        int levelTicks;



		private void OnTimedEvent_timerLevel(object sender, EventArgs e)
		{
            double val, fill;
            int elapsed;

            int now = System.Environment.TickCount;

            // The meter is fed only for MODE_LEVEL with LIN_GREEN and for MODE_GAIN with
            // LOG_YELLOW; every other combination returns without drawing.
            if ((mode == LevelMode.MODE_LEVEL) && (ctrlstyle == SStyle.LIN_GREEN))
            {
                val = isetducker.GetDuckerKey(instance, duckerKeyChannel);
                // Converts the linear key to dB. A key of 0 gives negative infinity, which the
                // clamp turns into -40 and a fill of 0.
                val = 20.0 * Math.Log10(val);

                if (val > 0.0)
                {
                    val = 0.0;
                }
                else if (val < -dbLinMax)
                {
                    val = -dbLinMax;
                }
                // fill is the fraction of the bar to draw, not decibels. Example: -10 dB gives 0.75.
                fill = 1.0 + val / dbLinMax;
            }
            else if ((mode == LevelMode.MODE_GAIN) && (ctrlstyle == SStyle.LOG_YELLOW))
            {
                val = isetducker.GetDuckerGain(instance);
                val = 20.0 * Math.Log10(val);

                if (val > 0.0)
                {
                    val = 0.0;
                }
                // Gain is shaped through dbmap instead, and the fill is how far the bar reaches
                // down: -12 dB gives 1 - 0.76 = 0.24, and a gain of 0 gives 1.
                fill = 1.0 - dbToLin(val);
            }
            else
            {
                return;
            }

            // Peak hold with linear fall: the shown value drops from the last peak to zero in tc
            // seconds, and any fill above it becomes the new peak. Example: tc 4.25 s, peak 0.75,
            // 1000 ms later gives 0.75 * (1 - 1 / 4.25) ≈ 0.57. With no peak and no signal the
            // update is skipped.
            if ((level > 0.0) || (fill > 0.0)) 
            {
                elapsed = now - levelTicks;

                val = level * (1.0 - 0.001 * elapsed / tc);
                if (val < 0.0)
                {
                    val = 0;
                }

                if (val < fill)
                {
                    level = fill;
                    levelTicks = now;
                    val = fill;
                }
                // Green rectangles measure levelValue from the top, so the fill is stored
                // inverted.
                if ((ctrlstyle == SStyle.LOG_GREEN) || (ctrlstyle == SStyle.LIN_GREEN))
                {
                    this.levelValue = 1.0 - val;
                }
                else
                {
                    this.levelValue = val;
                }

                this.NotifyPropertyChanged("LevelValueRect");
                this.NotifyPropertyChanged("LevelValueRect1");
            }
		}

        public event System.Windows.RoutedEventHandler SliderValueChanged
        {
            add { AddHandler(SliderValueChangedEvent, value); }
            remove { RemoveHandler(SliderValueChangedEvent, value); }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void Slider_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Anchors the drag at the press point and the current value, and captures the mouse so
            // moves and the release still arrive after the pointer leaves the knob.
            var p = e.GetPosition(this.slider);
            this.mouseYDown = p.Y;
            this.sliderValueDown = this.sliderValue;
            this.sliderMouseDown = true;
            this.sliderMouseSlow = Keyboard.Modifiers == ModifierKeys.Alt;
            Mouse.Capture(this.slider);

        }

        private void Slider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.sliderMouseDown = false;
            Mouse.Capture(null);
        }

        private void Slider_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.sliderMouseDown)
            { 
                var p = e.GetPosition(this.slider);
                double val;

                bool slow = Keyboard.Modifiers == ModifierKeys.Alt;
                // When Alt is pressed or released mid-drag, re-anchoring at the current point
                // stops the knob jumping to the position the other speed would give.
                if ((slow && !this.sliderMouseSlow) || (!slow && this.sliderMouseSlow))
                {
                    this.mouseYDown = p.Y;
                    this.sliderValueDown = this.sliderValue;
                    this.sliderMouseSlow = slow;
                }

                // Dividing by the knob travel turns pixels into a value change; e.g. with travel
                // 191, 19.1 px down adds 0.1, or 0.02 with Alt.
                val =  p.Y - this.mouseYDown;
                val /= this.LightBorderHeight - 4.0 * lightBorderStroke - this.SliderHeight;

                if (slow)
                {
                    val /= sliderMouseSlowdown;
                }

                val += this.sliderValueDown;

                if (val < 0.0)
                {
                    val = 0.0;
                }
                else if (val > 1.0)
                {
                    val = 1.0;
                }

                // Goes through the setter so the dB value, event, text and bindings all update.
                SliderValue = val;

            }

        }

        private void TextLevelValue_KeyDown(object sender, KeyEventArgs e)
        {
            // Moving focus to root makes the box lose keyboard focus, which commits through
            // TextLevelValue_LostKeyboardFocus. Escape first restores the current text, so that
            // commit reapplies the present value.
            if ((e.Key == Key.Return) || (e.Key == Key.Escape))
            {
                if (e.Key == Key.Escape)
                {
                    (sender as TextBox).Text = this.ValueStr;
                }

                root.Focus();
            }
        }

		private void TextLevelValue_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
            TextBox tb = sender as TextBox;
			try
			{
				// Parses with the current culture. A valid number goes through SliderValueDb,
				// which clamps it and rewrites the text; any parse failure puts the current
				// value's text back.
				this.SliderValueDb = Convert.ToDouble(tb.Text);
			}
			catch
			{
				tb.Text = this.ValueStr;
			}
		}

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The bar gets the full width and the height left after the value box and its gap,
            // e.g. 223 high gives levelHeight 200. Every size-derived property is then
            // re-announced.
            this.levelHeight = this.ActualHeight - valueGap - valueHeight;
            this.levelWidth = this.ActualWidth;

            this.AddTicks();

            this.NotifyPropertyChanged("LightBorderWidth");
            this.NotifyPropertyChanged("LightBorderHeight");
            this.NotifyPropertyChanged("LevelBarWidth");
            this.NotifyPropertyChanged("LevelBarHeight");
            this.NotifyPropertyChanged("LevelValueRect");
            this.NotifyPropertyChanged("LevelValueRect1");
            this.NotifyPropertyChanged("SliderWidth");
            this.NotifyPropertyChanged("SliderMargin");
            this.NotifyPropertyChanged("ArrowPath");
            this.NotifyPropertyChanged("ValueMargin");
        }

        public void CheckKeyboardInputFocus(MouseButtonEventArgs e)
        {
            // For a mouse-down seen elsewhere: a click outside the text box while it has focus
            // moves focus to root, which commits the typed value.
            FrameworkElement kif = TextLevelValue;
            if (kif.IsKeyboardFocusWithin)
            {
                Point p = e.GetPosition(kif);
                if ((p.X < 0) || (p.X > kif.ActualWidth) || (p.Y < 0) || (p.Y > kif.ActualHeight))
                {
                    root.Focus();
                }
            }
        }
    }
}
