/*
 * Implements a WPF control window for one compressor effect instance. Five knobs (attack, release,
 * threshold, ratio, make-up gain) turn vertical mouse drags into a normalized 0..1 value. That
 * value is sent to the ISetFx backend in engine units and exposed to XAML bindings as a knob angle
 * and a formatted text. A 50 ms DispatcherTimer polls the gain-reduction, input and output meters,
 * turns them into bar fractions and notifies bindings only when a value really changes. SetData
 * loads the preset and needs iSetFx, and it must run before knobs or meters show backend state.
 * Dragging the top strip moves the window through SetWindowPos, and its position is saved per
 * instance.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

using System.Runtime.InteropServices;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

using System.Windows.Threading;

using Controls;

namespace quarovo
{
    /// <summary>
    /// Interaction logic for compressorwnd.xaml
    /// </summary>
    public partial class CompressorWnd : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Height of the top strip that starts a window drag in OnMouseDown; presses below it do
        /// not move the window.
        /// </summary>
        private const double heightTop = 32;
        private const double mouseYMax = 100;           // Mouse pixel distance for full scale
        /// <summary>
        /// With mouseYMax, a 100 pixel drag spans the whole 0..1 knob range, or 500 pixels while
        /// Alt is held.
        /// </summary>
        private const double mouseSlowdown = 5;         // Factor for slowing down
        /// <summary>
        /// Knobs span 270 degrees from angleMin to angleMax, which is where the 270.0 factor in the
        /// Angle properties comes from; value 0.5 gives 0 degrees.
        /// </summary>
        private const double angleMin = -135;           // in degree
        private const double angleMax = 135;
        private const double grBarWidth = 12;           // Pixel
        private const double barWidth = 20;             // Pixel
        /// <summary>
        /// Height of every meter bar and of the tick scale; meter fractions in 0..1 are multiplied
        /// by it.
        /// </summary>
        private const double barHeight = 210;           // Pixel
        
        private const double lenTick = 4;             // Pixel
        private const double strokeTick = 1;
        private const double tickFontSize = 12;
        /// <summary>
        /// Width of the tick column; tick marks sit at both of its edges and labels are centred in
        /// it.
        /// </summary>
        private const double widthTicks = 33;         // Pixel

        /// <summary>
        /// Parameter ranges in engine units; knob positions are stored normalized and mapped back
        /// with min + (max - min) * val before they are sent to iSetFx.
        /// </summary>
        private const double minAttack = 0.5;             // in ms
        private const double maxAttack = 200.0;
        private const double minRelease = 10.0;
        private const double maxRelease = 400.0;
        private const double minThreshold = -40.0;      // in dB
        private const double maxThreshold = 0.0;
        private const double minCompression = 1.0;      // Ratio
        private const double maxCompression = 16.0;
        private const double minMakeUpGain = 0.0;       // in dB
        private const double maxMakeUpGain = 20.0;
        /// <summary>
        /// Metering poll interval, so meters update at most 20 times per second.
        /// </summary>
        private const int timerMeteringMs = 50;           // ms

        /// <summary>
        /// Screen position of the mouse when a window drag starts; together with x1/y1 it gives the
        /// new window position in OnMouseMove.
        /// </summary>
        private double x0;                          // Coordinates for dragging
        private double y0;
        /// <summary>
        /// Screen position of the window's own (0,0) point at the start of the drag.
        /// </summary>
        private double x1;
        private double y1;
        private bool isMoving;                      // Set when dragging aprtically

        // https://stackoverflow.com/questions/19164829/wpf-window-disappears-when-moving-while-taskbar-disabled

        [DllImport("user32.dll")]
        public static extern int SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int Y, int cx, int cy, uint wFlags);

        const uint SWP_NOSIZE = 0x0001;
        const uint SWP_NOMOVE = 0x0002;
        const uint SWP_NOZORDER = 0x0004;
        const uint SWP_SHOWWINDOW = 0x0040;
        /// <summary>
        /// Native window handle, fetched lazily on the first drag move because WindowInteropHelper
        /// returns zero until the window's HWND exists.
        /// </summary>
        IntPtr handle = IntPtr.Zero;

        /// <summary>
        /// Preset name loaded in SetData; the preset button shows it with a trailing asterisk while
        /// the backend reports unsaved changes.
        /// </summary>
        private string presetNameOrig;
        /// <summary>
        /// Open preset window or null; TryClosePresetCtrl closes it and clears the field.
        /// </summary>
        private PresetWnd presetWnd;
        private double zoomFactor = 1;
        private DispatcherTimer timerMetering;
        /// <summary>
        /// Last dirty flag shown on the preset button, compared with the backend flag so that
        /// SetDirty only rewrites the button when the flag changes.
        /// </summary>
        private PresetFxDirty dirty = new PresetFxDirty();
        /// <summary>
        /// When false, the timer shows input and output meters as 0 without reading them.
        /// </summary>
        private bool globalEnabled;

        /// <summary>
        /// Meter reader and meter data for this instance. The secondary pair belongs to instance 1
        /// and is only set while linked, and then each meter shows the louder of the two.
        /// </summary>
        private MeteringSource meteringSrc;
        private PELNENIX.DGT.Interfaces.MeterData meteringIn;
        private PELNENIX.DGT.Interfaces.MeterData meteringInSecondary;
        private PELNENIX.DGT.Interfaces.MeterData meteringOut;
        private PELNENIX.DGT.Interfaces.MeterData meteringOutSecondary;

        /// <summary>
        /// Meter state as bar fractions. levelThreshold holds the input level in dB instead, and
        /// starts at minThreshold so that the threshold arc starts empty.
        /// </summary>
        private double levelGr;
        private double levelThreshold = minThreshold;
        private double level0;
        private double level1;

        /// <summary>
        /// Knob drag state: mouse Y and knob value at the drag anchor, whether Alt slow mode is
        /// active, and whether a knob drag is running.
        /// </summary>
        private double mouseYDown;
        private double valueDown;
        private bool mouseSlow;
        private bool mouseDown;

        /// <summary>
        /// Normalized 0..1 knob positions; the knobs show 0.5 until SetData loads a preset.
        /// </summary>
        private double valAttack = 0.5;
        private double valRelease = 0.5;
        private double valThreshold = 0.5;
        private double valCompression = 0.5;
        private double valMakeUpGain = 0.5;

        private int instance;
        private Controls.ISetFx iSetFx;
        private IFxParent iFxParent;

        /// <summary>
        /// Number format with "." as decimal separator, so knob labels and the path markup built in
        /// LevelThreshold do not depend on the current culture.
        /// </summary>
        private NumberFormatInfo formatInfo;

        #region Implement INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Without a backend the knobs keep their defaults, and metering ticks do nothing because
        /// iSetFx and meteringSrc stay null. The position is restored under instance 0.
        /// </summary>
        public CompressorWnd()
        {
            Construct(0);
        }
        /// <summary>
        /// Backend and parent are assigned before SetData, which returns early when iSetFx is null.
        /// </summary>
        public CompressorWnd(int instance, ISetFx setFx, IFxParent fxParent)
        {
            Construct(instance);
            iSetFx = setFx;
            iFxParent = fxParent;
            SetData(instance);
        }

        /// <summary>
        /// InitializeComponent must come before AddTicks, which fills the Ticks panel created from
        /// XAML. The metering timer is started here and runs until Suspend or OnClosed turns it
        /// off.
        /// </summary>
        private void Construct(int inst)
        {
            formatInfo = new System.Globalization.NumberFormatInfo();
            formatInfo.NumberDecimalSeparator = ".";

            PreviewMouseDown += OnPreviewMouseDown;
            InitializeComponent();

            // Add backpointer for data binding:
            DataContext = this;

            // Restores the saved position under a per-instance key, e.g. "Compressor1_" for
            // instance 1; OnMouseUp saves under the same key.
            MainFrame.RestorePos("Compressor" + Convert.ToString(inst) + "_", this, true);
            AddTicks();

            timerMetering = new DispatcherTimer();
            timerMetering.Tick += new EventHandler(timerMetering_OnTimedEvent);
            timerMetering.Interval = TimeSpan.FromMilliseconds(timerMeteringMs);
            timerMetering.IsEnabled = true;
        }

        /// <summary>
        /// Loads the compressor preset of the instance into the controls: meters are looked up, and
        /// instance 0 attaches instance 1's meters when linked. Toggle buttons mirror the flags,
        /// each value is normalized, and the Angle/Value notifications refresh the knobs. Example:
        /// an attack of 10 ms gives (10 - 0.5) / 199.5 ≈ 0.048, so AngleAttack ≈ -122 degrees.
        /// </summary>
        public void SetData(int instance)
        {
            if (iSetFx == null)
            {
                return;
            }

            PresetFxCompressorData comp = iSetFx.GetFxPreset(instance).compressor;
            PresetFxDirty dirty = iSetFx.GetFxDirty(instance);

            this.instance = instance;
            iSetFx.GetFxMeteringSource(FxType.FX_COMPRESSOR, instance, out this.meteringSrc, out this.meteringIn, out this.meteringOut);
            this.globalEnabled = iSetFx.GetFxPreset(instance).enabled;

            if (iSetFx.GetFxLinked() && instance == 0)
            {
                SetLinked(true);
            }

            presetNameOrig = comp.name;
            // Forced so the button gets the new preset name even when the dirty flag itself has
            // not changed.
            SetDirty(true);
            // The button is checked while the compressor is active, the inverse of the stored
            // bypass flag.
            BypassButton.IsChecked = !comp.bypass;
            AutoMakeUpButton.IsChecked = comp.autoMakeUp;
            CharacterButton.IsChecked = comp.character; 

            // The title uses a 1-based number, so instance 0 is shown as input 1.
            CompressorInputName.Text = string.Format(PELNENIX.DGT.Control.ResourceStrings.Dict["Title_Fx_Input"], instance + 1);
            valAttack = Normalize(minAttack, maxAttack, comp.attack);
            valRelease = Normalize(minRelease, maxRelease, comp.release);
            valThreshold = Normalize(minThreshold, maxThreshold, comp.threshold);
            valCompression = Normalize(minCompression, maxCompression, comp.compression);
            valMakeUpGain = Normalize(minMakeUpGain, maxMakeUpGain, comp.makeUpGain);

            NotifyPropertyChanged("AngleAttack");
            NotifyPropertyChanged("ValueAttack");
            NotifyPropertyChanged("AngleRelease");
            NotifyPropertyChanged("ValueRelease");
            NotifyPropertyChanged("AngleThreshold");
            NotifyPropertyChanged("ValueThreshold");
            NotifyPropertyChanged("AngleCompression");
            NotifyPropertyChanged("ValueCompression");
            NotifyPropertyChanged("AngleMakeUpGain");
            NotifyPropertyChanged("ValueMakeUpGain");
        }

        /// <summary>
        /// Sets the preset button caption from this instance's backend dirty flag, so iSetFx must
        /// be set. The caption is only rewritten when the flag differs from the cached one or force
        /// is true, and the cache then takes the new flag.
        /// </summary>
        public void SetDirty(bool force = false)
        {
            PresetFxDirty dirty = iSetFx.GetFxDirty(instance);
            if (dirty.fxCompressorDirty != this.dirty.fxCompressorDirty || force)
            {
                if (dirty.fxCompressorDirty)
                {
                    PresetButton.Content = presetNameOrig + "*";
                }
                else
                {
                    PresetButton.Content = presetNameOrig;
                }
                this.dirty.fxCompressorDirty = dirty.fxCompressorDirty;
            }
        }

        /// <summary>
        /// Attaches or detaches instance 1's meters as secondary sources. The metering source
        /// returned here is discarded, and the primary meteringSrc reads both.
        /// </summary>
        public void SetLinked(bool linked)
        {
            if (linked)
            {
                MeteringSource src;
                iSetFx.GetFxMeteringSource(FxType.FX_COMPRESSOR, 1, out src, out meteringInSecondary, out meteringOutSecondary);
            }
            else
            {
                meteringInSecondary = null;
                meteringOutSecondary = null;
            }
        }

        /// <summary>
        /// Stops polling and hides the window; Resume undoes both.
        /// </summary>
        public void Suspend()
        {
            timerMetering.IsEnabled = false;
            Visibility = Visibility.Hidden;
        }

        public void Resume()
        {
            timerMetering.IsEnabled = true;
            Visibility = Visibility.Visible;
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        //
        // Move the window by mouse dragging:
        //
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            // A drag starts only on a plain left press inside the top heightTop strip while no
            // drag runs. The mouse is captured so that moves and the release keep arriving when
            // the pointer leaves the window.
            if
            (
                !isMoving && 
                e.LeftButton == MouseButtonState.Pressed && 
                e.MiddleButton == MouseButtonState.Released && 
                e.RightButton == MouseButtonState.Released
            )
            {
                Point pt = e.MouseDevice.GetPosition(this);

                // Screen coordinates are used because the window moves during the drag, which
                // would shift positions relative to the window.
                Point p = PointToScreen(pt);
                if (pt.X >= 0 && pt.X < ActualWidth && pt.Y >= 0 && pt.Y < heightTop)
                {
                    x0 = p.X;
                    y0 = p.Y;
                    // Screen position of the window's (0,0) point, the base to which the mouse
                    // travel is added.
                    pt.X = 0;
                    pt.Y = 0;
                    pt = PointToScreen(pt);
                    x1 = pt.X;
                    y1 = pt.Y;
                    isMoving = true;

                    CaptureMouse();
                }
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            // Runs on any button release that leaves the left button up, whether or not a drag
            // ran. It ends the drag and saves both the main frame position and this window's
            // position under its per-instance key.
            if (e.LeftButton == MouseButtonState.Released)
            {
                isMoving = false;
                ReleaseMouseCapture();
                MainFrame.GetInstance().SavePos();
                MainFrame.SavePos("Compressor" + Convert.ToString(instance) + "_", this);
            }
            base.OnMouseUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (isMoving)
            {
                // Cached after the first successful lookup; a zero handle skips the move.
                if (handle == IntPtr.Zero)
                {
                    handle = new WindowInteropHelper(this).Handle;
                }

                if (handle != IntPtr.Zero)
                {
                    int x, y;
                    Point p = e.GetPosition(this);
                    p = PointToScreen(p);

                    // New position is the window origin at drag start plus the mouse travel since
                    // then. For example, origin (400, 300), pressed at (420, 310) and now at (450,
                    // 330) moves the window to (430, 320).
                    x = (int)Math.Round(x1 + p.X - x0);
                    y = (int)Math.Round(y1 + p.Y - y0);

                    // Moves in screen pixels and keeps the current size and z-order.
                    CompressorWnd.SetWindowPos(handle, IntPtr.Zero, x, y, 0, 0, SWP_NOZORDER | SWP_NOSIZE | SWP_SHOWWINDOW);
                }
            }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Knob press: stores the pressed knob's value and the mouse Y as the drag anchor and
        /// samples Alt for slow mode. It captures the mouse on the knob so that the drag continues
        /// beyond the knob's bounds. Senders other than the five knobs leave valueDown unchanged.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            Point pos = e.GetPosition(sender as IInputElement);

            if (sender == KnobAttack)
            {
                valueDown = valAttack;
            }
            else if (sender == KnobRelease)
            {
                valueDown = valRelease;
            }
            else if (sender == KnobThreshold)
            {
                valueDown = valThreshold;
            }
            else if (sender == KnobCompression)
            {
                valueDown = valCompression;
            }
            else if (sender == KnobMakeUpGain)
            {
                valueDown = valMakeUpGain;
            }
            mouseYDown = pos.Y;

            mouseDown = true;
            mouseSlow = Keyboard.Modifiers == ModifierKeys.Alt;
            Mouse.Capture(sender as IInputElement);
        }

        /// <summary>
        /// Ends the knob drag and releases the capture.
        /// </summary>
        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            mouseDown = false;
            Mouse.Capture(null);
        }

        /// <summary>
        /// During a knob drag, turns the vertical travel since the anchor into a new normalized
        /// value and clamps it to 0..1. It sends the value to iSetFx in engine units and notifies
        /// the knob's angle and text.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (mouseDown)
            {
                Point pos = e.GetPosition(sender as IInputElement);
                bool mouseSlowNew;
                double value, dv;

                mouseSlowNew = Keyboard.Modifiers == ModifierKeys.Alt;

                // Alt was pressed or released mid-drag. Re-anchoring at the current position and
                // value keeps the knob from jumping when the scaling changes.
                if ((mouseSlowNew && !mouseSlow) || (!mouseSlowNew && mouseSlow))
                {
                    // The slow mode has changed! Set current start position:
                    mouseYDown = pos.Y;
                    if (sender == KnobAttack)
                    {
                        valueDown = valAttack;
                    }
                    else if (sender == KnobRelease)
                    {
                        valueDown = valRelease;
                    }
                    else if (sender == KnobThreshold)
                    {
                        valueDown = valThreshold;
                    }
                    else if (sender == KnobCompression)
                    {
                        valueDown = valCompression;
                    }
                    else if (sender == KnobMakeUpGain)
                    {
                        valueDown = valMakeUpGain;
                    }

                    mouseSlow = mouseSlowNew;    
                }

                // Screen Y grows downwards, so moving up gives a negative dv and raises the value.
                // Example: anchor 0.5 and the mouse 30 px higher gives dv = -0.3 and value 0.8;
                // with Alt, dv = -0.06 and value 0.56.
                dv = pos.Y - mouseYDown;
                dv /= mouseYMax;                    // Normalized distance in range -1.0 ... +1.0 from start value 
                if (mouseSlowNew)
                {
                    // Slow down by factor:
                    dv /= mouseSlowdown;
                }

                // Clamped so that dragging past either end holds the knob at its limit.
                value = valueDown - dv;
                if (value < 0)
                {
                    value = 0;
                }
                else if (value > 1)
                {
                    value = 1;
                }

                if (sender == KnobAttack)
                {
                    valAttack = value;
                    if (iSetFx != null)
                    {
                        // Example: valAttack 0.5 sends 0.5 + 199.5 * 0.5 = 100.25 ms.
                        iSetFx.SetFxSafe(instance, PELNENIX.DGT.Interfaces.FxProp.FX_PROP_COMPRESSOR_ATTACK, minAttack + (maxAttack - minAttack) * valAttack);
                    }
                    
                    NotifyPropertyChanged("AngleAttack");
                    NotifyPropertyChanged("ValueAttack");
                }
                else if (sender == KnobRelease)
                {
                    valRelease = value;
                    if (iSetFx != null)
                    {
                        iSetFx.SetFxSafe(instance, PELNENIX.DGT.Interfaces.FxProp.FX_PROP_COMPRESSOR_RELEASE, minRelease + (maxRelease - minRelease) * valRelease);
                    }
                    NotifyPropertyChanged("AngleRelease");
                    NotifyPropertyChanged("ValueRelease");
                }
                else if (sender == KnobThreshold)
                {
                    valThreshold = value;
                    if (iSetFx != null)
                    {
                        // Example: valThreshold 0.75 sends -40 + 40 * 0.75 = -10 dB.
                        iSetFx.SetFxSafe(instance, PELNENIX.DGT.Interfaces.FxProp.FX_PROP_COMPRESSOR_THRESHOLD, minThreshold + (maxThreshold - minThreshold) * valThreshold);
                    }
                    NotifyPropertyChanged("AngleThreshold");
                    NotifyPropertyChanged("ValueThreshold");
                }
                else if (sender == KnobCompression)
                {
                    valCompression = value;
                    if (iSetFx != null)
                    {
                        // Example: valCompression 0.6 sends 1 + 15 * 0.6 = 10, shown as "10:1".
                        iSetFx.SetFxSafe(instance, PELNENIX.DGT.Interfaces.FxProp.FX_PROP_COMPRESSOR_COMPRESSION, minCompression + (maxCompression - minCompression) * valCompression);
                    }
                    NotifyPropertyChanged("AngleCompression");
                    NotifyPropertyChanged("ValueCompression");
                }
                else if (sender == KnobMakeUpGain)
                {
                    valMakeUpGain = value;
                    if (iSetFx != null)
                    {
                        iSetFx.SetFxSafe(instance, PELNENIX.DGT.Interfaces.FxProp.FX_PROP_COMPRESSOR_GAIN, minMakeUpGain + (maxMakeUpGain - minMakeUpGain) * valMakeUpGain);
                    }
                    NotifyPropertyChanged("AngleMakeUpGain");
                    NotifyPropertyChanged("ValueMakeUpGain");
                }
                // Each drag step refreshes the preset caption, so the asterisk appears once the
                // backend marks the preset as changed.
                SetDirty();
            }
        }


        /// <summary>
        /// Tunnelling handler: any press in this window first lets the main frame close an open
        /// preset control, before child elements handle the press.
        /// </summary>
        private static void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            MainFrame.GetInstance().TryClosePresetCtrl();
        }

        /// <summary>
        /// Stops the metering timer.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            timerMetering.IsEnabled = false;
        }

        /// <summary>
        /// Every tick polls the gain-reduction, input and output meters. Bindings are notified only
        /// when a value moves by more than epsilon, so meters that have not changed cause no
        /// binding updates.
        /// </summary>
        private void timerMetering_OnTimedEvent(object sender, EventArgs e)
        {
            const double epsilon = 0.0001;
            double value;

            if (iSetFx != null)
            {
                value = iSetFx.GetFxCompressorMeter(instance);
                // The gain-reduction reading becomes a bar fraction through 1 - dbToLin, which
                // LevelGrBarHeight scales by barHeight.
                value = 1 - SliderCtrl.dbToLin(value);
                if (Math.Abs(value - levelGr) > epsilon)
                {
                    levelGr = value;
                    NotifyPropertyChanged("LevelGrBarHeight");
                }
            }

            if (meteringSrc != null)
            {
                if (meteringIn != null)
                {
                    // db stays at minThreshold unless fresh data arrives, so a disabled or stale
                    // input leaves the threshold arc empty.
                    double db = minThreshold;
                    if (!globalEnabled)
                    {
                        value = 0;
                    }
                    else
                    {
                        meteringSrc.GetValue(meteringIn);
                        value = meteringIn.val;
                        // An unchanged pcount since the last tick means no new meter data. Stale
                        // ticks count errcnt up, and the value read is used as is until the limit.
                        // After 11 stale ticks errcnt is 11, so the 12th stale tick (about 600 ms)
                        // forces the bar to 0.
                        if (meteringIn.pcount == meteringIn.pcountLast)
                        {
                            if (meteringIn.errcnt > 10)
                            {
                                value = 0;
                            }
                            else
                            {
                                meteringIn.errcnt++;
                            }
                        }
                        else
                        {
                            // Fresh data: clear the stale count and remember the new counter.
                            meteringIn.errcnt = 0;
                            meteringIn.pcountLast = meteringIn.pcount;
                            // When linked, the louder of the two instances is shown.
                            if (meteringInSecondary != null)
                            {
                                meteringSrc.GetValue(meteringInSecondary);
                                if (meteringInSecondary.val > value)
                                {
                                    value = meteringInSecondary.val;
                                }
                            }
                            // val is treated as a linear amplitude, so 0.1 gives -20 dB. dbToLin
                            // maps that to the bar fraction, and the dB value also drives the
                            // threshold arc.
                            db = 20 * Math.Log10(value);
                            value = SliderCtrl.dbToLin(db);
                        }
                    }

                    if (Math.Abs(value - level0) > epsilon)
                    {
                        level0 = value;
                        // Kept together with level0 so that LevelThreshold can draw the input
                        // level on the threshold scale.
                        levelThreshold = db;
                        NotifyPropertyChanged("LevelValue0Rect");
                        NotifyPropertyChanged("LevelValue0BackRect");
                        NotifyPropertyChanged("LevelThreshold");
                    }
                }
                // Output meter: same stale handling and linked maximum as the input meter, but no
                // dB value is kept.
                if (meteringOut != null)
                {
                    if (!globalEnabled)
                    {
                        value = 0;
                    }
                    else
                    {
                        meteringSrc.GetValue(meteringOut);
                        value = meteringOut.val;
                        if (meteringOut.pcount == meteringOut.pcountLast)
                        {
                            if (meteringOut.errcnt > 10)
                            {
                                value = 0;
                            }
                            else
                            {
                                meteringOut.errcnt++;
                            }
                        }
                        else
                        {
                            meteringOut.errcnt = 0;
                            meteringOut.pcountLast = meteringOut.pcount;
                            if (meteringOutSecondary != null)
                            {
                                meteringSrc.GetValue(meteringOutSecondary);
                                if (meteringOutSecondary.val > value)
                                {
                                    value = meteringOutSecondary.val;
                                }
                            }
                            value = 20 * Math.Log10(value);
                            value = SliderCtrl.dbToLin(value);
                        }
                    }

                    if (Math.Abs(value - level1) > epsilon)
                    {
                        level1 = value;
                        NotifyPropertyChanged("LevelValue1Rect");
                        NotifyPropertyChanged("LevelValue1BackRect");
                    }
                }
            }

        }

        /// <summary>
        /// Checked means active. The backend gets bypass = !enabled and enable = enabled, then the
        /// parent is told and the dirty caption is refreshed.
        /// </summary>
        private void Click_Bypass(object sender, RoutedEventArgs e)
        {
            bool enabled = (BypassButton.IsChecked == true);

            if (iSetFx != null)
            {
                iSetFx.SetFxSafe(instance, PELNENIX.DGT.Interfaces.FxProp.FX_PROP_COMPRESSOR_BYPASS, !enabled);
                iSetFx.SetFxSafe(instance, PELNENIX.DGT.Interfaces.FxProp.FX_PROP_COMPRESSOR_ENABLE, enabled);
            }

            if (iFxParent != null)
            {
                iFxParent.FxEnabled(FxType.FX_COMPRESSOR, instance, enabled);
            }

            SetDirty();
        }

        /// <summary>
        /// Opens a preset window owned by this one, for the current compressor preset and dirty
        /// flag. The preset button is handed over after Show, and the window is kept so that
        /// TryClosePresetCtrl can close it.
        /// </summary>
        private void Click_Preset(object sender, RoutedEventArgs e)
        {
            presetWnd = new PresetWnd();
            presetWnd.Owner = this;
            presetWnd.ZoomFactor = zoomFactor;
            presetWnd.PresetDialog.Init(iSetFx.GetFxPreset(instance).compressor, iSetFx.GetFxDirty(instance).fxCompressorDirty);
            presetWnd.Show();
            presetWnd.PresetButton = PresetButton;
        }

        /// <summary>
        /// With a parent, the parent closes this child; a stand-alone window closes itself.
        /// </summary>
        private void Click_Close(object sender, RoutedEventArgs e)
        {
            if (iFxParent != null)
            {
                iFxParent.FxCloseChild(this);
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Forwards the auto make-up toggle to the backend and refreshes the dirty caption.
        /// </summary>
        private void Click_AutoMakeUp(object sender, RoutedEventArgs e)
        {
            bool autoMakeUp = (AutoMakeUpButton.IsChecked == true);
            if (iSetFx != null)
            {
                iSetFx.SetFxSafe(instance, PELNENIX.DGT.Interfaces.FxProp.FX_PROP_COMPRESSOR_AUTO_MAKEUP, autoMakeUp);
            }
            SetDirty();
        }

        /// <summary>
        /// Forwards the character toggle to the backend and refreshes the dirty caption.
        /// </summary>
        private void Click_Character(object sender, RoutedEventArgs e)
        {
            bool character = (CharacterButton.IsChecked == true);
            if (iSetFx != null)
            {
                iSetFx.SetFxSafe(instance, PELNENIX.DGT.Interfaces.FxProp.FX_PROP_COMPRESSOR_CHARACTER, character);
            }
            SetDirty();
        }


        /// <summary>
        /// Measures the rendered text size with the block's own font settings. AddTick uses it
        /// before the block has been laid out, when no actual size exists yet.
        /// </summary>
        private Size SizeTextBlock(TextBlock t)
        {
            Size sizeText = new Size();
            FormattedText formattedText;
            formattedText = new FormattedText(t.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, 
                                                        new Typeface(
                                                            t.FontFamily, t.FontStyle, t.FontWeight, t.FontStretch),
                                                            t.FontSize, t.Foreground);
            sizeText.Width = formattedText.Width;
            sizeText.Height = formattedText.Height;

            return sizeText;
        }

        /// <summary>
        /// Adds one scale mark for db: a 4 px line at each edge of the tick column and a label
        /// centred on that height. The mark lines up with a meter bar showing that level, because y
        /// = barHeight * (1 - dbToLin(db)).
        /// </summary>
        private void AddTick(double db, string text)
        {
            double y;
            
            y = barHeight * (1 - Controls.SliderCtrl.dbToLin(db));
            // Rounding and adding 0.5 centres a 1 px line on a pixel row, so it renders sharp
            // instead of spreading over two rows.
            y = 0.5 + Math.Round(y);

            Line line;
            line = new Line();
            line.Stroke = (Brush)this.FindResource("GreyTick");
            line.StrokeThickness = strokeTick;
            line.X1 = 0;
            line.Y1 = y;
            line.X2 = line.X1 + lenTick;
            line.Y2 = y;
            Ticks.Children.Add(line);

            line = new Line();
            line.Stroke = (Brush)this.FindResource("GreyTick");
            line.StrokeThickness = strokeTick;
            line.X1 = widthTicks - lenTick;
            line.Y1 = y;
            line.X2 = line.X1 + lenTick;
            line.Y2 = y;
            Ticks.Children.Add(line);

            TextBlock textBlock;
            textBlock = new TextBlock();
            textBlock.Text = text;
            textBlock.HorizontalAlignment = HorizontalAlignment.Left;
            textBlock.VerticalAlignment = VerticalAlignment.Bottom;
            textBlock.FontFamily = new FontFamily("Arial");
            textBlock.FontSize = tickFontSize;
            textBlock.FontStretch = FontStretches.Normal;
            textBlock.FontStyle = FontStyles.Normal;
            textBlock.FontWeight = FontWeights.Normal;
            textBlock.Foreground = (Brush)this.FindResource("GreyTick");
            Size size = SizeTextBlock(textBlock);
            // Margin centres the label horizontally in the column and vertically on the tick line.
            textBlock.Margin = new Thickness(widthTicks/2 - size.Width/2, y - size.Height/2, 0, 0);

            Ticks.Children.Add(textBlock);
        }
        /// <summary>
        /// Rebuilds the scale in 5 dB steps from 0 to -40, then 10 dB steps down to -60, with
        /// unsigned labels. Skipped inside the XAML designer.
        /// </summary>
        private void AddTicks()
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                Ticks.Children.Clear();
                AddTick(  0, "0");
                AddTick( -5, "5");
                AddTick(-10, "10");
                AddTick(-15, "15");
                AddTick(-20, "20");
                AddTick(-25, "25");
                AddTick(-30, "30");
                AddTick(-35, "35");
                AddTick(-40, "40");
                AddTick(-50, "50");
                AddTick(-60, "60");
            }
        }

        /// <summary>
        /// Maps value to 0..1 within min..max and clamps it. For example, a threshold of -10 dB
        /// gives (-10 + 40) / 40 = 0.75, and a 300 ms attack clamps to 1.
        /// </summary>
        private double Normalize(double min, double max, double value)
        {
            double valueNormalized;

            valueNormalized = (value - min) / (max - min);
            if (valueNormalized < 0)
            {
                valueNormalized = 0;
            }
            else if (valueNormalized > 1)
            {
                valueNormalized = 1;
            }

            return valueNormalized;
        }

        /// <summary>
        /// Milliseconds below minRelease (10 ms) get one decimal and larger values none: 0.5 gives
        /// "0.5 ms" and 100.25 gives "100 ms". withUnit is false for scale end labels.
        /// </summary>
        private string MsToString(double value, bool withUnit)
        {
            if (value < minRelease)
            {
                return string.Format(formatInfo, "{0:F1}{1}", value, withUnit ? " ms" : "");
            }
            else
            {
                return string.Format(formatInfo, "{0:F0}{1}", value, withUnit ? " ms" : "");
            }
        }

        #region Exported API

        /// <summary>
        /// Only stored here; the next metering tick shows 0 on both meters when it is false.
        /// </summary>
        public void SetGlobalEnabled(bool enabled)
        {
            globalEnabled = enabled;
        }

        /// <summary>
        /// Closes the preset window when the pointer lies outside its Width by Height area,
        /// measured relative to that window, and then activates this window. A pointer inside
        /// leaves the preset window open.
        /// </summary>
        public void TryClosePresetCtrl()
        {
            if (presetWnd != null)
            {
                Point pos = Mouse.GetPosition(presetWnd);
                if (pos.X < 0 || pos.X >= presetWnd.Width || pos.Y < 0 || pos.Y >= presetWnd.Height)
                {
                    presetWnd.Close();
                    presetWnd = null;
                    Activate();
                }
            }
        }
        #endregion

        #region Properties to set ZoomFactor
        /// <summary>
        /// Notifies only on a real change; Click_Preset hands the value to each new preset window.
        /// </summary>
        public double ZoomFactor
        {
            get { return zoomFactor; }
            set
            {
                if (value != zoomFactor)
                {
                    zoomFactor = value;
                    NotifyPropertyChanged("ZoomFactor");
                }
            }
        }
        #endregion

        #region Properties of Attack
        /// <summary>
        /// Angle of attack filter control (-135 ... +135 deg)
        /// </summary>
        public double AngleAttack
        {
            // Knob angle from the normalized value: 0 gives -135, 0.5 gives 0 and 1 gives 135
            // degrees; the clamps keep it on the scale.
            get
            {
                if (valAttack < 0)
                {
                    return angleMin;
                }
                else if (valAttack > 1)
                {
                    return angleMax;
                }
                else
                {
                    return angleMin + 270.0 * valAttack;
                }
            }
        }

        /// <summary>
        /// Knob text in engine units, e.g. valAttack 0.5 gives "100 ms".
        /// </summary>
        public string ValueAttack
        {
            get
            {
                double value = minAttack + (maxAttack - minAttack) * valAttack;
                return MsToString(value, true);
            }
        }

        /// <summary>
        /// Scale end labels without unit: "0.5" and "200".
        /// </summary>
        public string MinAttack
        {
            get
            {
                return MsToString(minAttack, false);
            }
        }

        public string MaxAttack
        {
            get
            {
                return MsToString(maxAttack, false);
            }
        }
        #endregion

        #region Properties of Release
        /// <summary>
        /// Angle of release filter control (-135 ... +135 deg)
        /// </summary>
        public double AngleRelease
        {
            // Same mapping as AngleAttack.
            get
            {
                if (valRelease < 0)
                {
                    return angleMin;
                }
                else if (valRelease > 1)
                {
                    return angleMax;
                }
                else
                {
                    return angleMin + 270.0 * valRelease;
                }
            }
        }

        /// <summary>
        /// Example: valRelease 0.5 gives 10 + 390 * 0.5 = 205, shown as "205 ms".
        /// </summary>
        public string ValueRelease
        {
            get
            {
                double value = minRelease + (maxRelease - minRelease) * valRelease;
                return MsToString(value, true);
            }
        }

        /// <summary>
        /// Scale end labels "10" and "400".
        /// </summary>
        public string MinRelease
        {
            get
            {
                return MsToString(minRelease, false);
            }
        }

        public string MaxRelease
        {
            get
            {
                return MsToString(maxRelease, false);
            }
        }
        #endregion

        #region Properties of Threshold
        /// <summary>
        /// Angle of threshold control (-135 ... +135 deg)
        /// </summary>
        public double AngleThreshold
        {
            // Same mapping as AngleAttack.
            get
            {
                if (valThreshold < 0)
                {
                    return angleMin;
                }
                else if (valThreshold > 1)
                {
                    return angleMax;
                }
                else
                {
                    return angleMin + 270.0 * valThreshold;
                }
            }
        }

        /// <summary>
        /// Whole decibels: valThreshold 0.5 gives "-20 dB".
        /// </summary>
        public string ValueThreshold
        {
            get
            {
                double value = minThreshold + (maxThreshold - minThreshold) * valThreshold;
                return string.Format(formatInfo, "{0:F0} dB", value);
            }
        }

        /// <summary>
        /// Scale end labels "-40" and "0".
        /// </summary>
        public string MinThreshold
        {
            get
            {
                return string.Format(formatInfo, "{0:F0}", minThreshold);
            }
        }

        public string MaxThreshold
        {
            get
            {
                return string.Format(formatInfo, "{0:F0}", maxThreshold);
            }
        }

        /// <summary>
        /// Builds WPF path markup for a pie slice that shows the current input level on the
        /// threshold knob. levelThreshold is mapped to rho in 0..1 over -40..0 dB. The slice sweeps
        /// 270 * rho degrees clockwise from the knob's start, on a circle of radius 70 centred at
        /// (70, 70).
        /// </summary>
        public string LevelThreshold
        {
            get
            {
                double rho;
                if (levelThreshold < minThreshold)
                {
                    rho = 0;
                }
                else if (levelThreshold > maxThreshold)
                {
                    rho = 1.0;
                }
                else
                {
                    rho = (levelThreshold - minThreshold) / (maxThreshold - minThreshold);
                }
                const double xc = 70;
                const double yc = 70;
                const double a = 70;
                const double b = 70;
                // End angle in radians from the positive x axis, with y pointing down. rho 0 gives
                // 135 degrees, the start point (20.5025, 119.4975) written in the path, and rho 1
                // gives 405 degrees, the point (119.4975, 119.4975). Example: -20 dB gives rho
                // 0.5, angle 270 degrees and end point (70, 0).
                double angle = Math.PI * (angleMax + 270.0 * rho) / 180.0;
                double x = xc + a * Math.Cos(angle); 
                double y = yc + b * Math.Sin(angle); 
                // Large-arc flag once the sweep exceeds 180 degrees; 270 * rho > 180 exactly when
                // rho > 2/3.
                int largeArc =  (rho > 2/3.0) ? 1 : 0;
                int sweep = 1;
                return string.Format(formatInfo,
                    "M 70 70 L 20.5025 119.4975 A 70 70 {0} {1} {2} {3} {4} L 70 70 Z",
                    270.0 * rho, largeArc, sweep, x, y);
            }
        }
        #endregion

        #region Properties of Compression
        /// <summary>
        /// Angle of Compression control (-135 ... +135 deg)
        /// </summary>
        public double AngleCompression
        {
            // Same mapping as AngleAttack.
            get
            {
                if (valCompression < 0)
                {
                    return angleMin;
                }
                else if (valCompression > 1)
                {
                    return angleMax;
                }
                else
                {
                    return angleMin + 270.0 * valCompression;
                }
            }
        }

        /// <summary>
        /// Whole-number ratio: valCompression 0.6 gives "10:1".
        /// </summary>
        public string ValueCompression
        {
            get
            {
                double value = minCompression + (maxCompression - minCompression) * valCompression;
                return string.Format(formatInfo, "{0:F0}:1", value);
            }
        }

        public string MinCompression
        {
            get
            {
                return string.Format(formatInfo, "{0:F0}:1", minCompression);
            }
        }

        public string MaxCompression
        {
            get
            {
                return string.Format(formatInfo, "{0:F0}:1", maxCompression);
            }
        }
        #endregion

        #region Properties of MakeUpGain
        /// <summary>
        /// Angle of MakeUpGain control (-135 ... +135 deg)
        /// </summary>
        public double AngleMakeUpGain
        {
            // Same mapping as AngleAttack.
            get
            {
                if (valMakeUpGain < 0)
                {
                    return angleMin;
                }
                else if (valMakeUpGain > 1)
                {
                    return angleMax;
                }
                else
                {
                    return angleMin + 270.0 * valMakeUpGain;
                }
            }
        }

        /// <summary>
        /// Example: valMakeUpGain 0.25 gives 20 * 0.25 = 5, shown as "5 dB".
        /// </summary>
        public string ValueMakeUpGain
        {
            get
            {
                double value = minMakeUpGain + (maxMakeUpGain - minMakeUpGain) * valMakeUpGain;
                return string.Format(formatInfo, "{0:F0} dB", value);
            }
        }

        public string MinMakeUpGain
        {
            get
            {
                return string.Format(formatInfo, "{0:F0}", minMakeUpGain);
            }
        }

        public string MaxMakeUpGain
        {
            get
            {
                return string.Format(formatInfo, "{0:F0}", maxMakeUpGain);
            }
        }
        #endregion

        #region Properties of Gain Reduction
        
        public double LevelGrBarWidth
        {
            get
            {
                return grBarWidth;
            }
        }

        /// <summary>
        /// Gain-reduction bar height is levelGr * barHeight, clamped to 0..210 px; levelGr 0.1
        /// gives 21 px.
        /// </summary>
        public double LevelGrBarHeight
        {
            get
            {
                double height;
                if (levelGr < 0)
                {
                    height = 0.0;
                }
                else if (levelGr > 1)
                {
                    height = barHeight;
                }
                else
                {
                    height = levelGr * barHeight;
                }

                return height;
            }
        }

        #endregion

        #region Properties of Level meter Input

        public double LevelBarWidth
        {
            get
            {
                return barWidth;
            }
        }

        public double LevelBarHeight
        {
            get
            {
                return barHeight;
            }
        }
        
        /// <summary>
        /// Lit part of the input bar, anchored at the bottom: level0 0.5 gives Rect(0, 105, 20,
        /// 105).
        /// </summary>
        public Rect LevelValue0Rect
        {
            get
            {
                double height;
                if (level0 > 1.0)
                {
                    height = barHeight;
                }
                else if (level0 < 0)
                {
                    height = 0.0;
                }
                else
                {
                    height = level0 * barHeight;
                }
                return new Rect(0, barHeight - height, barWidth, height);
            }
        }
        /// <summary>
        /// Unlit cover from the top down to the level, with 3 px of overlap: level0 0.5 gives
        /// height 3 + 105 = 108. Below 0 it covers the whole bar, and above 1 it covers nothing.
        /// </summary>
        public Rect LevelValue0BackRect
        {
            get
            {
                double height;
                if (level0 < 0)
                {
                    height = barHeight;
                }
                else if (level0 > 1.0)
                {
                    height = 0.0;
                }
                else
                {
                    height = 3.0 + (1 - level0) * barHeight;
                }
                return new Rect(0, 0, barWidth, height);
            }
        }

        #endregion

        #region Properties of Level meter Output

        /// <summary>
        /// Output counterparts of LevelValue0Rect and LevelValue0BackRect, driven by level1.
        /// </summary>
        public Rect LevelValue1Rect
        {
            get
            {
                double height;
                if (level1 > 1.0)
                {
                    height = barHeight;
                }
                else if (level1 < 0)
                {
                    height = 0.0;
                }
                else
                {
                    height = level1 * barHeight;
                }
                return new Rect(0, barHeight - height, barWidth, height);
            }
        }
        public Rect LevelValue1BackRect
        {
            get
            {
                double height;
                if (level1 < 0)
                {
                    height = barHeight;
                }
                else if (level1 > 1.0)
                {
                    height = 0.0;
                }
                else
                {
                    height = 3.0 + (1 - level1) * barHeight;
                }
                return new Rect(0, 0, barWidth, height);
            }
        }
        #endregion
    }
}
