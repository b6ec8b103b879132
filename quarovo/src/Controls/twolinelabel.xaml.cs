/*
 * A fixed-size WPF user control that shows a heading and a text value, switching between an
 * editable text box and a read-only display through IsCtrlEnabled. Its root is bound to the
 * control itself, so its plain properties reach the XAML through PropertyChanged, while
 * TextHeading is a dependency property. Editing saves a backup on focus, restores it on Escape,
 * and on focus loss commits the box text, refits the font and raises the bubbling TextChanged
 * event. CheckFontSize is the shared step that shrinks the displayed size until the text fits.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;

namespace Controls
{
    /// <summary>
    /// Interaktionslogik für TwoLineLabel.xaml
    /// </summary>
    public partial class TwoLineLabel : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public enum CStyle
        {
            CTL_GREEN,
            CTL_BLUE,
        }

        /// <summary>
        /// Exposed through CtrlWidth and CtrlHeight; the width minus textPadding, 55, is the room
        /// CheckFontSize fits text into.
        /// </summary>
        private const double ctrlWidth = 61;
        private const double ctrlHeight = 38;
        private const double fontSizeMin = 8;
        private const double textPadding = 6;

        private String text = "";
        /// <summary>
        /// Text as it stood when the box got focus; Escape restores it, and focus loss compares
        /// against it to decide whether anything changed.
        /// </summary>
        private String textBak = "";
        /// <summary>
        /// textSize is the size currently shown, possibly shrunk; textSizeOrig keeps the size last
        /// set through TextSize, so every refit restarts from it.
        /// </summary>
        private double textSize = 13;
        private double textSizeOrig = 13;
        private double textHeadingSize = 13;
        private CStyle ctrlStyle;
        private bool isCtrlEnabled = true;

        public TwoLineLabel()
        {
            InitializeComponent();
            this.root.DataContext = this;
        }

        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Raised only from LostKeyboardFocus_Label, and only when the committed text differs from
        /// the backup; the new text is passed as the event's Source.
        /// </summary>
        public static readonly RoutedEvent TextChangedEvent = EventManager.RegisterRoutedEvent("TextChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TwoLineLabel));

        public event RoutedEventHandler TextChanged
        {
            add { this.AddHandler(TextChangedEvent, value); }
            remove { this.RemoveHandler(TextChangedEvent, value); }
        }

        public static readonly DependencyProperty TextHeadingProperty = DependencyProperty.Register("TextHeading", typeof(string), typeof(TwoLineLabel));
        public string TextHeading
        {
            get { return (string)GetValue(TextHeadingProperty); }
            set { string current = (string)GetValue(TextHeadingProperty);
                  if (value != current)
                  {
                      SetValue(TextHeadingProperty, value);
                  } }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Text
        {
            get { return this.text; }
            set
            {
                // Setting Text from code refits the font and notifies, but never raises
                // TextChanged; only a user edit does.
                if (value != this.text)
                {
                    this.text = value;
                    CheckFontSize();
                    NotifyPropertyChanged("Text");
                }
            }
        }

        public double TextHeadingSize
        {
            get { return this.textHeadingSize;  }
            set { if (value != this.textHeadingSize)
                {
                    textHeadingSize = value;
                    NotifyPropertyChanged("TextHeadingSize");
                }
            }
        }

        public double TextSize
        {
            get { return this.textSize; }
            set { if (value != this.textSize)
                {
                    this.textSize = value;
                    // Both fields take the new value so it becomes the refit starting point;
                    // CheckFontSize may then shrink textSize again at once.
                    this.textSizeOrig = value;
                    CheckFontSize();
                    NotifyPropertyChanged("TextSize");
                }
            }
        }

        public double CtrlWidth
        {
            get { return ctrlWidth; }
        }

        public double CtrlHeight
        {
            get { return ctrlHeight; }
        }

        public Brush CtrlForeground
        {
            get
            {
                if (ctrlStyle == CStyle.CTL_GREEN)
                {
                    return (SolidColorBrush)this.FindResource("BrushGreen");
                }
                else
                {
                    return (SolidColorBrush)this.FindResource("BrushBlue");
                }
            }
        }

        public Brush CtrlCaretColor
        {
            get
            {
                if (ctrlStyle == CStyle.CTL_GREEN)
                {
                    return (SolidColorBrush)this.FindResource("CaretColorGreen");
                }
                else
                {
                    return (SolidColorBrush)this.FindResource("CaretColorBlue");
                }
            }
        }

        public bool IsCtrlEnabled
        {
            get { return this.isCtrlEnabled; }
            set
            {
                if (value != this.isCtrlEnabled)
                {
                    this.isCtrlEnabled = value;
                    // The visibility getters are derived from isCtrlEnabled, so their names are
                    // announced instead of IsCtrlEnabled.
                    NotifyPropertyChanged("VisibilityEdit");
                    NotifyPropertyChanged("VisibilityNoEdit");
                }
            }

        }

        /// <summary>
        /// Write-only; the brush getters look up resources on every read, so announcing their names
        /// makes bindings fetch them again. Any style other than CTL_GREEN yields the blue
        /// resources.
        /// </summary>
        public CStyle CtrlStyle
        {
            set
            {
                if (value != this.ctrlStyle)
                {
                    this.ctrlStyle = value;
                    NotifyPropertyChanged("CtrlForeground");
                    NotifyPropertyChanged("CtrlCaretColor");
                }
            }
        }

        /// <summary>
        /// Exactly one of the two visibilities is Visible; Hidden rather than Collapsed keeps both
        /// in the layout.
        /// </summary>
        public Visibility VisibilityNoEdit
        {
            get
            {
                if (!this.isCtrlEnabled)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Hidden;
                }
            }
        }

      
        public Visibility VisibilityEdit
        {
            get
            {
                if (this.isCtrlEnabled)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Hidden;
                }
            }
        }

        #region Events
        private void KeyDown_Label(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if ((e.Key == System.Windows.Input.Key.Return) || e.Key == System.Windows.Input.Key.Escape)
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    // Escape writes the field directly, skipping CheckFontSize and TextChanged;
                    // the notification lets bindings show the old text again.
                    text = textBak;
                    NotifyPropertyChanged("Text");
                }
                // Focusing root pulls keyboard focus off the editing box, which is how both Return
                // and Escape end the edit.
                this.root.Focus();
            }
        }

        private void GotKeyboardFocus_Label(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            textBak = text;
        }

        private void LostKeyboardFocus_Label(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            // Commits to the field, not the Text setter, so the comparison with textBak alone
            // decides refit, notification and event.
            text = textBox.Text;
            if (text != textBak)
            {
                CheckFontSize();
                NotifyPropertyChanged("Text");
                this.RaiseEvent(new RoutedEventArgs(TwoLineLabel.TextChangedEvent, text));
            }
        }
        #endregion

        #region privateFunctions
        /// <summary>
        /// Measures the text in noEditText's typeface from textSizeOrig downward, one point per
        /// step, until it fits or the size is no longer above 8. Example: starting at 13 with
        /// widths 70, 60 and 54 at 13, 12 and 11, it stops at 11. If nothing fits, the loop ends at
        /// or just below 8, e.g. a start of 13.5 ends at 7.5. A start of 8 or less is kept
        /// unmeasured.
        /// </summary>
        private void CheckFontSize()
        {
            double size = textSizeOrig;
            while (size > fontSizeMin)
            {
                FormattedText ft = new FormattedText(this.text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(noEditText.FontFamily, noEditText.FontStyle, noEditText.FontWeight, noEditText.FontStretch), size, noEditText.Foreground);
                if (ft.Width <= (ctrlWidth - textPadding))
                {
                    break;
                }
                size--;
            }
            // Only a changed size is announced; textSizeOrig is left alone so a shorter text can
            // grow back.
            if (this.textSize != size)
            {
                this.textSize = size;
                NotifyPropertyChanged("TextSize");
            }
        }
        #endregion
    }
}
