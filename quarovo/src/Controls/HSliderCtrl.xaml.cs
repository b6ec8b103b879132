/*
 Slider with yellow level bar 
 uses: DataContect set to "this" (this.root.DataContext = this)
*/

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using System.ComponentModel;
using System.Globalization;

namespace Controls
{
    public partial class HSliderCtrl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Selects which overlay the XAML shows. MIC makes VisibilityRedGreen visible and empties
        /// LevelValueRect. LED makes VisibilityYellow visible and is the only style that gets tick
        /// marks in AddTicks. SETTINGS makes VisibilityPlain visible and switches BackgroundBrush
        /// to the settings resource.
        /// </summary>
        public enum SStyle { LED, MIC, SETTINGS };

        /// <summary>
        /// The default is 0.0. OnPropertyChanged copies values set from outside into the
        /// SliderValue CLR property, which keeps its own sliderValue field and writes back to this
        /// dependency property with SetValue.
        /// </summary>
        public static readonly DependencyProperty SliderValueProperty = DependencyProperty.Register("SliderValue", typeof(double), typeof(HSliderCtrl), new FrameworkPropertyMetadata(0.0, OnPropertyChanged));
        /// <summary>
        /// A bubbling event raised by the SliderValue setter, with the new value passed as the
        /// RoutedEventArgs source argument.
        /// </summary>
        public static readonly RoutedEvent HSliderValueChangedEvent = EventManager.RegisterRoutedEvent("HSliderValueChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(HSliderCtrl));

        public event PropertyChangedEventHandler PropertyChanged;

        private const double lightBorderStroke = 1;
        /// <summary>
        /// Subtracted from levelWidth and levelHeight to get the level bar size.
        /// </summary>
        private const double darkBorderStroke = 2;

        private const double sliderWidth = 3;
        /// <summary>
        /// The vertical strip below the border reserved for the arrow, and also half the width of
        /// the arrow's base in ArrowPath.
        /// </summary>
        private const double arrowHeight = 7;

        /// <summary>
        /// Divisor applied to the drag offset while Alt is held.
        /// </summary>
        private const double sliderMouseSlowdown = 5;

        private bool enable = true;
        /// <summary>
        /// Uses "." as the decimal separator so the ArrowPath geometry string never gets a comma
        /// decimal mark, which would clash with the comma between coordinates.
        /// </summary>
        private NumberFormatInfo formatInfo = null;


        /// <summary>
        /// Replaced by ActualWidth in OnSizeChanged.
        /// </summary>
        private double levelWidth; // gesamt width (inkl DarkBorder) der Control
        private double levelHeight; // gesamt hoeh mit Pfeil
        /// <summary>
        /// Dragging keeps this in 0..1. Values coming in through the dependency property are not
        /// clamped.
        /// </summary>
        private double sliderValue;

        private bool sliderMouseDown = false;
        /// <summary>
        /// Drag start point, taken together with sliderValueDown. Both are reset when Alt is
        /// pressed or released during a drag.
        /// </summary>
        private double mouseXDown = 0; // slider X pos when mouse down, absolute coords
        private double sliderValueDown;
        private bool sliderMouseSlow = false; // Mouse slower factot at mouse down

        private SStyle ctrlstyle = SStyle.LED; 

        // ----------------------------------
        public HSliderCtrl()
        {
            // design: fsaten sizing
            if (DesignerProperties.GetIsInDesignMode(this) == true)
            {
                // Gives the designer a visible preview size.
                this.levelWidth = 200;
                this.levelHeight = 50;
            }
            else // runtime
            {
                // Small placeholder sizes, used until OnSizeChanged supplies the actual size.
                this.levelWidth = 6;
                this.levelHeight = 13;
            }
            this.formatInfo = new NumberFormatInfo();
            this.formatInfo.NumberDecimalSeparator = ".";
            this.InitializeComponent();
            // The XAML bindings resolve against this control's own properties, which are refreshed
            // through PropertyChanged.
            this.root.DataContext = this;
        }


        // ---------------------------------- public
        public SStyle CtrlStyle
        {
            get
            {
                return ctrlstyle;
            }
            set
            {
                // Setting the same style again does nothing, so the ticks are not rebuilt.
                if (value != ctrlstyle)
                {
                    ctrlstyle = value;
                    this.NotifyPropertyChanged("VisibilityRedGreen");
                    this.NotifyPropertyChanged("VisibilityYellow");
                    this.NotifyPropertyChanged("VisibilityPlain");
                    this.NotifyPropertyChanged("LevelValueRect");
                    this.NotifyPropertyChanged("BackgroundBrush");
                    this.AddTicks();
                }
            }
        }
        /// <summary>
        /// Write-only. When disabled, the thumb is hidden, the border brush changes, and
        /// LevelValueRect treats the value as 0, so its rectangle spans the whole usable bar.
        /// </summary>
        public bool Enable
        {
            set
            {
                if (value != enable)
                {
                    this.enable = value;
                    this.NotifyPropertyChanged("LightBorderStroke");
                    this.NotifyPropertyChanged("LightBorderBrush");
                    this.NotifyPropertyChanged("ThumbVisibility");
                    this.NotifyPropertyChanged("LevelValueRect");
                }
            }
        }
        public Brush LightBorderBrush
        {
            get
            {
                if (enable)
                    return (Brush)this.FindResource("GreyText");
                else
                    return (Brush)this.FindResource("BackgroundLevelLight");
            }
        }
        public Brush BackgroundBrush
        {
            get
            {
                // Only SETTINGS has its own background. LED and MIC share the default brush.
                switch (ctrlstyle)
                {
                    case SStyle.SETTINGS:
                        return (Brush)this.FindResource("BackgroundLevelSettingsLight");
                    default:
                        return (Brush)this.FindResource("BackgroundLevelLight");
                }
            }
        }

        public Visibility ThumbVisibility
        {
            get
            {
                if (enable)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }
        }

        public Visibility VisibilityRedGreen
        {
            get
            {
                switch (ctrlstyle)
                {
                    case SStyle.MIC:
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
                switch (ctrlstyle)
                {
                    case SStyle.LED:
                        return Visibility.Visible;
                    default:
                        return Visibility.Hidden;
                }
            }
        }

        public Visibility VisibilityPlain
        {
            get
            {
                switch (ctrlstyle)
                {
                    case SStyle.SETTINGS:
                        return Visibility.Visible;
                    default:
                        return Visibility.Hidden;
                }
            }
        }


        /// <summary>
        /// Value: Slider value
        /// </summary>
        public double SliderValue
        {
            get
            {
                return this.sliderValue;
            }
            set
            {
                // Stops recursion: SetValue below re-enters through OnPropertyChanged with the
                // same value, and this check ends it because sliderValue was assigned first.
                if (value != sliderValue)
                {
                    sliderValue = value;
                    this.SetValue(SliderValueProperty, value);
                    // Listeners are notified only after the field is updated, so they read the new
                    // value.
                    this.RaiseEvent(new RoutedEventArgs(HSliderValueChangedEvent, this.sliderValue));
                    this.NotifyPropertyChanged("SliderMargin");
                    this.NotifyPropertyChanged("ArrowPath");
                    this.NotifyPropertyChanged("LevelValueRect");
                }
            }
        }

        // SliderValue from code behind
        private static void OnPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            HSliderCtrl _self = sender as HSliderCtrl;

            // During a drag, externally set values are ignored so the thumb stays under the
            // pointer. The control's own SetValue calls are skipped here as well.
            if (e.Property == SliderValueProperty && !_self.sliderMouseDown)
                _self.SliderValue = (double)e.NewValue;
        }

        public double LightBorderWidth
        {
            get
            {
                return levelWidth;
            }
        }
        public double LightBorderHeight
        {
            get
            {
                // The arrow strip is excluded, so the border covers only the bar area.
                return levelHeight - arrowHeight;
            }
        }
        public double LevelBarWidth
        {
            get
            {
                return levelWidth - darkBorderStroke;
            }
        }
        public double LevelBarHeight
        {
            get
            {
                return levelHeight - darkBorderStroke - arrowHeight;
            }
        }

        public double LightBorderStroke
        {
            get
            {
                return lightBorderStroke;
            }
        }
        public Thickness LightBorderMargin
        {
            get
            {
                return new Thickness(0, 0, 0, 0);
            }
        }

        public Thickness LevelMargin
        {
            get
            {
                return new Thickness(1, 1, 0, 0);
            }
        }

        public double DarkBorderStroke
        {
            get
            {
                return darkBorderStroke;
            }
        }

        public Rect LevelValueRect
        {
            get
            {
                // MIC returns an empty rectangle.
                if (this.ctrlstyle == SStyle.MIC)
                {
                    return new Rect(0, 0, 0, 0);
                }
                double h = 0.0;
                if (this.enable == true)
                {
                    // The usable bar is LevelBarWidth - 4. For example, width 206 gives
                    // LevelBarWidth 204 and a usable width of 200, so a value of 0.25 gives h =
                    // 50.
                    h = (LevelBarWidth - 4) * sliderValue;
                }
                // Covers the bar from the value position to the right end. With h = 50 that is x =
                // 53 and width 150. At value 0 it starts at x = 3 and is 200 wide.
                return new Rect(3 + h, 1, (LevelBarWidth - 4) - h, LevelBarHeight);
            }
        }


        public double SliderWidth
        {
            get
            {
                return sliderWidth;
            }
        }

        public double SliderHeight
        {
            get
            {
                // Leaves a 2-pixel gap above and below the thumb.
                return LevelBarHeight - 2 - 2;
            }
        }

        public Thickness SliderMargin
        {
            get
            {
                // The thumb travels LightBorderWidth - 6 - sliderWidth. With width 206 that is
                // 197, so at value 1 the left margin is 200 and the thumb's right edge is at 203,
                // which is 3 pixels inside the border.
                double x = (LightBorderWidth - 6 - sliderWidth) * sliderValue;

                return new Thickness(x + 3, 3, 0, 0); // 3x border+margin
            }
        }

        public string ArrowPath
        {
            get
            {
                double x = (LightBorderWidth - 6 - sliderWidth) * sliderValue;
                // Centres the arrow tip on the thumb. At value 0.5 with width 206, x = 98.5 + 3 +
                // 1.5 = 103.
                x += (3 + SliderWidth / 2);

                // A closed triangle with its apex at the bottom of the border and its base on the
                // bottom edge of the control, 2 × arrowHeight wide.
                return string.Format(this.formatInfo,
                    "M {0},{1} L {2},{3} L {4},{5} Z",
                    x, LightBorderHeight, x - arrowHeight, levelHeight, x + arrowHeight, levelHeight);
            }
        }

        private void AddTick(double val)
        {
            double left = 4.5;
            // Spans LevelBarWidth - 7. With LevelBarWidth 204 that is 197, so the 0.5 tick lands
            // at 4.5 + 98.5 = 103.
            double span = LevelBarWidth - 4 - 3;

            double x = left + span * val;

            // Each tick is drawn twice: a WhiteBrush2 line on the foreground panel and a
            // WhiteBrush1 line on the background panel, at the same x.
            Line l = new Line();
            l.Stroke = (Brush)this.FindResource("WhiteBrush2");
            l.X1 = x;
            l.Y1 = 3;
            l.X2 = x;
            l.Y2 = l.Y1 + LevelBarHeight - 4;
            levelBarForeground.Children.Add(l);

            l = new Line();
            l.Stroke = (Brush)this.FindResource("WhiteBrush1");
            l.X1 = x;
            l.Y1 = 3;
            l.X2 = x;
            l.Y2 = l.Y1 + LevelBarHeight - 4;
            levelBarBackground.Children.Add(l);
        }

        private void AddTicks()
        {
            // All panels are cleared first, so repeated calls from style or size changes do not
            // stack ticks. The ticks panel is cleared but not filled here.
            this.ticks.Children.Clear();
            this.levelBarForeground.Children.Clear();
            this.levelBarBackground.Children.Clear();
            switch (ctrlstyle)
            {
                case SStyle.LED:
                    AddTick(0.25);
                    AddTick(0.5);
                    AddTick(0.75);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// CLR wrapper so handlers can be attached to the routed event with += in code.
        /// </summary>
        public event RoutedEventHandler HSliderValueChanged // Declare the event
        {
            add { AddHandler(HSliderValueChangedEvent, value); }
            remove { RemoveHandler(HSliderValueChangedEvent, value); }
        }

        // ----------------------------------
        private void NotifyPropertyChanged(string propertyName)
        {
            // With no subscribers, nothing is raised.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void Slider_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The pointer position relative to the thumb and the current value become the base
            // that Slider_MouseMove measures from.
            Point p = e.GetPosition(this.slider);

            this.mouseXDown = p.X;
            this.sliderValueDown = this.sliderValue;

            this.sliderMouseDown = true;
            // Holding Alt at the press starts the drag in slow mode.
            this.sliderMouseSlow = (Keyboard.Modifiers == ModifierKeys.Alt);

            // Capture keeps move and up events coming to the thumb after the pointer leaves it.
            Mouse.Capture(this.slider);
        }

        private void Slider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.sliderMouseDown = false;
            // Ends the drag and releases capture, so OnPropertyChanged accepts outside values
            // again.
            Mouse.Capture(null);
        }

        private void Slider_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.sliderMouseDown == true)
            {
                Point p = e.GetPosition(this.slider);

                bool slow = (Keyboard.Modifiers == ModifierKeys.Alt);

                // one change to hold/release key: reset base point
                if (((slow == true) && (this.sliderMouseSlow == false)) || 
                    ((slow == false) && (this.sliderMouseSlow == true)))
                {
                    // Without re-basing, the whole accumulated offset would suddenly be divided or
                    // multiplied by sliderMouseSlowdown, and the value would jump. The value at
                    // the moment of switching becomes the new start.
                    this.mouseXDown = p.X;
                    this.sliderValueDown = this.sliderValue;
                    this.sliderMouseSlow = slow;
                }

                double offset = p.X - mouseXDown;
                // Converts pixels to a fraction of thumb travel. With travel 197, a 19.7-pixel
                // drag gives 0.1, or 0.02 with Alt held.
                offset /= (LightBorderWidth - 6 - SliderWidth);
                if (slow == true)
                    offset /= sliderMouseSlowdown;

                double val = sliderValueDown + offset;

                // Clamps to 0..1, so dragging past either end pins the value.
                if (val<0)
                    val = 0;
                else if (val>1)
                    val = 1;

                // Goes through the setter, which updates the dependency property and raises
                // HSliderValueChanged. The re-entry is ignored because sliderMouseDown is true.
                this.SliderValue = val;
            }
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.levelHeight = ActualHeight;
            this.levelWidth = ActualWidth;
            // Tick positions depend on LevelBarWidth, so they are rebuilt for the new size.
            this.AddTicks();

            // Every size-derived property is re-announced so the bindings pick up the new
            // geometry.
            this.NotifyPropertyChanged("LightBorderWidth");
            this.NotifyPropertyChanged("LightBorderHeight");
            this.NotifyPropertyChanged("LevelBarWidth");
            this.NotifyPropertyChanged("LevelBarHeight");
            this.NotifyPropertyChanged("LevelValueRect");
            this.NotifyPropertyChanged("SliderWidth");
            this.NotifyPropertyChanged("SliderHeight");
            this.NotifyPropertyChanged("SliderMargin");
            this.NotifyPropertyChanged("ArrowPath");
        }

    }
}
