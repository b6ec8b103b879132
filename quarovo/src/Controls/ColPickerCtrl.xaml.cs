/*
 * A WPF user control that turns a press-and-drag over its picker area into five channel levels
 * (red, green, blue, white and yellow), passes them to an ISetColor callback and shows a matching
 * swatch. The mouse handlers capture the mouse, move a custom cursor element that snaps to three
 * rim points, and pass each position to PickColor. PickColor derives the levels from the pointer's
 * angle and distance from a fixed centre, and takes the swatch color from a cached render of the
 * picker. SetColor works the other way, building the swatch from levels supplied by the caller.
 * Both methods share the last-level fields, so repeating the same values does less work, and
 * Enable and PickerWidth reach the XAML through PropertyChanged, with the control as its own
 * DataContext.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Controls
{
    /// <summary>
    /// Interaction logic for ColPickerCtrl.xaml
    /// </summary>
    public partial class ColPickerCtrl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// True only between left button down and up on the picker; MouseMove picks nothing unless
        /// it is set.
        /// </summary>
        private bool pickerMouseDown = false;
        /// <summary>
        /// Cursor saved on button down and restored on button up, because the system cursor is
        /// hidden while dragging.
        /// </summary>
        private Cursor savedCursor = null;
        /// <summary>
        /// Stays -1 until the first size change, except in the designer.
        /// </summary>
        private double pickerWidth = -1d;
        /// <summary>
        /// Snapshot of the picker, rendered once when first needed and then reused for every pixel
        /// sample.
        /// </summary>
        private RenderTargetBitmap pickerBmp = null;
        private bool enable = true;
        /// <summary>
        /// Receives the levels of each accepted pick; while it is null, picks only update the
        /// swatch.
        /// </summary>
        private ISetColor isetcolor = null;

        /// <summary>
        /// Centre and radius of the picker in pickerGrid coordinates; distance from the centre is
        /// later measured in multiples of r.
        /// </summary>
        private const double x0 = 68, y0 = 68;
        private const double r = 66;
        /// <summary>
        /// Half-width of the square snap zone around each rim point, in device-independent pixels.
        /// </summary>
        private const double snap = 10;

        /// <summary>
        /// Three rim points 120 degrees apart, with y growing downward: red at (134, 68), green at
        /// about (35, 125.2) and blue at about (35, 10.8).
        /// </summary>
        private double xr = x0 + r * Math.Cos(0), yr = y0 + r * Math.Sin(0);
        private double xg = x0 + r * Math.Cos(Math.PI * 2 / 3), yg = y0 + r * Math.Sin(Math.PI * 2 / 3);
        private double xb = x0 + r * Math.Cos(Math.PI * 4 / 3), yb = y0 + r * Math.Sin(Math.PI * 4 / 3);

        private System.Globalization.NumberFormatInfo formatInfo;

        /// <summary>
        /// Last levels set or picked, shared by SetColor and PickColor; the -1 start values let the
        /// first call with non-negative levels pass the equality check.
        /// </summary>
        private int redCurr = -1;
        private int greenCurr = -1;
        private int blueCurr = -1;
        private int whiteCurr = -1;
        private int yellowCurr = -1;

        public event PropertyChangedEventHandler PropertyChanged;

        public ColPickerCtrl()
        {
            // Gives bindings to PickerWidth a size in the designer, where no real size change has
            // happened yet.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                pickerWidth = 167;
                enable = true;
            }

            formatInfo = new System.Globalization.NumberFormatInfo();
            formatInfo.NumberDecimalSeparator = ".";

            InitializeComponent();
            // Set after InitializeComponent because root exists only from then on, so bindings
            // resolve against this control.
            root.DataContext = this;
        }

        public void SetInterface(ISetColor isetcolor)
        {
            this.isetcolor = isetcolor;
        }

        public void SetColor(int red, int green, int blue, int white, int yellow)
        {
            // Skips rebuilding the brush when nothing changed, including right after PickColor
            // stored these same values.
            if (red == redCurr && green == greenCurr && blue == blueCurr && white == whiteCurr && yellow == yellowCurr)
                return;
            redCurr = red;
            greenCurr = green;
            blueCurr = blue;
            whiteCurr = white;
            yellowCurr = yellow;
            Color c = new Color();
            double d;
            if (red > 0)
            {
                // Square root, scaled back to 0..255, then a per-channel gain; for example red 64
                // gives 255 * sqrt(64 / 255) ≈ 127.75, times 1.33 ≈ 169.9, rounded to 170.
                d = 255 * Math.Sqrt(red / 255d);
                d *= 1.33;
                red = (int)(0.5 + d);
            }
            if (green > 0)
            {
                d = 255 * Math.Sqrt(green / 255d);
                d *= 1.0;
                green = (int)(0.5 + d);
            }
            if (blue > 0)
            {
                d = 255 * Math.Sqrt(blue / 255d);
                // Blue's large gain lets even moderate input pass 255, for example 64 gives about
                // 508, so the clamp below matters.
                d *= 3.98;
                blue = (int)(0.5 + d);
            }
            // Clamps each channel into 0..255 before it is stored as a byte.
            if (red < 0)
                c.R = 0;
            else if (red > 255)
                c.R = 255;
            else
                c.R = (byte)red;
            if (green < 0)
                c.G = 0;
            else if (green > 255)
                c.G = 255;
            else
                c.G = (byte)green;
            if (blue < 0)
                c.B = 0;
            else if (blue > 255)
                c.B = 255;
            else
                c.B = (byte)blue;
            c.A = 255;
            // White raises all three channels to at least its level, and yellow raises red and
            // green.
            if (c.R < white)
                c.R = (byte)white;
            if (c.G < white)
                c.G = (byte)white;
            if (c.B < white)
                c.B = (byte)white;
            if (c.R < yellow)
                c.R = (byte)yellow;
            if (c.G < yellow)
                c.G = (byte)yellow;

            Selection.Fill = new SolidColorBrush(c);
        }

        public double PickerWidth
        {
            get { return pickerWidth; }
        }

        public bool Enable
        {
            get { return enable; }
            set
            {
                if (value != enable)
                {
                    enable = value;
                    // Only the derived visibility properties are raised, because bindings use
                    // those rather than Enable.
                    NotifyPropertyChanged("EnableVisibility");
                    NotifyPropertyChanged("DisableVisibility");
                }
            }
        }

        public Visibility EnableVisibility
        {
            // Hidden rather than Collapsed, so layout space is kept while the control is disabled.
            get { return enable ? Visibility.Visible : Visibility.Hidden; }
        }

        public Visibility DisableVisibility
        {
            get { return enable ? Visibility.Hidden : Visibility.Visible; }
        }

        #region PropertyChanged Members

        private void NotifyPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Uses the whole control's width, not the picker's.
            pickerWidth = ActualWidth;
            NotifyPropertyChanged("PickerWidth");
        }

        private void Picker_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point pos = e.GetPosition(pickerGrid);

            pickerMouseDown = true;
            savedCursor = Cursor;
            Cursor = Cursors.None;
            pickerCursor.Margin = new Thickness(pos.X - pickerCursor.Width / 2, pos.Y - pickerCursor.Height / 2, 0, 0);
            pickerCursor.Visibility = Visibility.Visible;
            // Capture keeps MouseMove and MouseLeftButtonUp arriving even when the pointer leaves
            // the picker.
            Mouse.Capture(picker);

            // Picks once right away, so a single click without a drag still reports a color.
            PickColor(pos);
        }

        private void Picker_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            pickerMouseDown = false;
            Cursor = savedCursor;
            pickerCursor.Visibility = Visibility.Hidden;
            Mouse.Capture(null);
        }

        private void Picker_MouseMove(object sender, MouseEventArgs e)
        {
            if (pickerMouseDown)
            {
                Point pos = e.GetPosition(pickerGrid);
                // Square zones checked in red, green, blue order; a match moves both the cursor
                // and the sampled point onto the rim point.
                if (Math.Abs(pos.X - xr) < snap && Math.Abs(pos.Y - yr) < snap)
                {
                    pickerCursor.Margin = new Thickness(xr - pickerCursor.Width / 2, yr - pickerCursor.Height / 2, 0, 0);
                    pos.X = xr;
                    pos.Y = yr;
                }
                else if (Math.Abs(pos.X - xg) < snap && Math.Abs(pos.Y - yg) < snap)
                {
                    pickerCursor.Margin = new Thickness(xg - pickerCursor.Width / 2, yg - pickerCursor.Height / 2, 0, 0);
                    pos.X = xg;
                    pos.Y = yg;
                }
                else if (Math.Abs(pos.X - xb) < snap && Math.Abs(pos.Y - yb) < snap)
                {
                    pickerCursor.Margin = new Thickness(xb - pickerCursor.Width / 2, yb - pickerCursor.Height / 2, 0, 0);
                    pos.X = xb;
                    pos.Y = yb;
                }
                else
                    pickerCursor.Margin = new Thickness(pos.X - pickerCursor.Width / 2, pos.Y - pickerCursor.Height / 2, 0, 0);
                PickColor(pos);
            }
        }

        private byte ToByte(double col)
        {
            // Rounds a 0..1 level to 0..255 and clamps it; for example 0.5 gives 128.
            int c = (int)(0.5 + col * 255);
            if (c < 0)
                return 0;
            else if (c > 255)
                return 255;
            else
                return (byte)c;
        }

        private void PickColor(Point p)
        {
            // Sizes are rounded, and the pointer is shifted by the picker's margin so x and y are
            // relative to the picker.
            int w = (int)(0.5 + picker.ActualWidth);
            int h = (int)(0.5 + picker.ActualHeight);
            int wl = (int)(0.5 + picker.ActualWidth + picker.Margin.Left);
            int hl = (int)(0.5 + picker.ActualHeight + picker.Margin.Top);
            int x = (int)(0.5 + p.X - picker.Margin.Left);
            int y = (int)(0.5 + p.Y - picker.Margin.Top);

            if (pickerBmp == null)
            {
                // The bitmap includes the margins in its size, and the 96 DPI setting gives one
                // pixel per device-independent unit.
                pickerBmp = new RenderTargetBitmap(wl, hl, 96, 96, PixelFormats.Pbgra32);
                pickerBmp.Render(picker);
            }
            // Points outside the picker's bounds produce no pick.
            if (x >= 0 && x < w && y >= 0 && y < h)
            {
                // Negated because screen y grows downward; the angle is then moved into 0..2π, and
                // the distance is capped at the rim.
                double angle = -Math.Atan2(p.Y - y0, p.X - x0);
                double dist = Math.Sqrt(Math.Pow(p.X - x0, 2) + Math.Pow(p.Y - y0, 2)) / r;

                if (angle < 0)
                    angle += Math.PI * 2;
                if (dist > 1)
                    dist = 1;

                double red;
                // Each hue is a triangle over the angle: red rises over 4π/3..2π and falls over
                // 0..π/3, with green, blue and yellow placed similarly.
                if (angle >= 4 * Math.PI / 3)
                    red = 0.0 + 1.0 * (angle - 4 * Math.PI / 3) / (2 * Math.PI / 3);
                else if (angle < 2 * Math.PI / 6)
                    red = 1.0 + -1.0 * angle / (2 * Math.PI / 6);
                else
                    red = 0;
                // Scaling by distance and squaring, for example at angle π/6 and dist 0.5, gives
                // red 0.5, then 0.25, then 0.0625, which is about 16 after ToByte.
                red = red * dist;
                red = red * red;

                double green;
                if (angle >= 2 * Math.PI / 6 && angle < 4 * Math.PI / 6)
                    green = 0.0 + 1.0 * (angle - 2 * Math.PI / 6) / (2 * Math.PI / 6);
                else if (angle >= 4 * Math.PI / 6 && angle < 4 * Math.PI / 3)
                    green = 1.0 + -1.0 * (angle - 4 * Math.PI / 6) / (4 * Math.PI / 6);
                else
                    green = 0;
                green = green * dist;
                green = green * green;

                double blue;
                if (angle >= 4 * Math.PI / 6 && angle < 4 * Math.PI / 3)
                    blue = 0.0 + 1.0 * (angle - 4 * Math.PI / 6) / (4 * Math.PI / 6);
                else if (angle >= 4 * Math.PI / 3)
                    blue = 1.0 + -1.0 * (angle - 4 * Math.PI / 3) / (2 * Math.PI / 3);
                else
                    blue = 0;
                blue = blue * dist;
                blue = blue * blue;

                // White is strongest at the centre and zero at the rim; dist 0.5 gives 0.25, which
                // is about 64 as a byte.
                double white = 1 - dist;
                white *= white;

                double yellow;
                if (angle < 2 * Math.PI / 6)
                    yellow = 0.0 + 1.0 * angle / (2 * Math.PI / 6);
                else if (angle >= 2 * Math.PI / 6 && angle < 4 * Math.PI / 6)
                    yellow = 1.0 + -1.0 * (angle - 2 * Math.PI / 6) / (2 * Math.PI / 6);
                else
                    yellow = 0;
                yellow = yellow * dist;
                yellow = yellow * yellow;

                Color c = new Color();
                byte[] bytes = new byte[4];
                // Pbgra32 stores bytes as blue, green, red, alpha, hence the index order below.
                pickerBmp.CopyPixels(new Int32Rect(x, y, 1, 1), bytes, 4, 0);
                c.B = ScaleColor(bytes[0]);
                c.G = ScaleColor(bytes[1]);
                c.R = ScaleColor(bytes[2]);
                c.A = ScaleColor(bytes[3]);
                // ScaleColor maps only 255 to 255, so only fully opaque pixels count as a pick.
                if (c.A == 255)
                {
                    byte redPick = ToByte(red);
                    byte greenPick = ToByte(green);
                    byte bluePick = ToByte(blue);
                    byte whitePick = ToByte(white);
                    byte yellowPick = ToByte(yellow);

                    // The swatch shows the sampled pixel, not a color rebuilt from the levels the
                    // way SetColor does.
                    if (redPick != redCurr || greenPick != greenCurr || bluePick != blueCurr || whitePick != whiteCurr || yellowPick != yellowCurr)
                        Selection.Fill = new SolidColorBrush(c);
                    if (isetcolor != null)
                        isetcolor.SetColor(redPick, greenPick, bluePick, whitePick, yellowPick);
                    // Stored after the callback, so a matching SetColor call that the callback
                    // makes back into the control returns early.
                    redCurr = redPick;
                    greenCurr = greenPick;
                    blueCurr = bluePick;
                    whiteCurr = whitePick;
                    yellowCurr = yellowPick;
                }
            }
        }

        private byte ScaleColor(byte c)
        {
            int v;
            // Values under 50 become 0, and the rest spread linearly over 0..255 with integer
            // division; for example 152 gives 102 * 255 / 205 = 126.
            if (c < 50)
                v = 0;
            else
                v = (c - 50) * 255 / (255 - 50);
            return (byte)v;
        }
    }
}
