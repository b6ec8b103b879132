using System.Windows;
using System.Windows.Controls;

namespace quarovo
{
    /// <summary>
    /// Popup that shows the preset control for a window that has no docked panel.
    /// </summary>
    public partial class PresetWnd : Window
    {
        private const double width = 200;
        private const double height = 400;

        private Button presetButton;

        public PresetWnd()
        {
            InitializeComponent();
        }

        public double ZoomFactor
        {
            get { return Zoom.ScaleX; }
            set
            {
                Zoom.ScaleX = value;
                Zoom.ScaleY = value;
                // A fixed size, which CompressorWnd.TryClosePresetCtrl compares the mouse with.
                Width = width * value;
                Height = height * value;
            }
        }

        /// <summary>
        /// The button that opened the popup; the popup is placed below it.
        /// </summary>
        public Button PresetButton
        {
            get { return presetButton; }
            set
            {
                presetButton = value;
                // PointToScreen gives device pixels, Left and Top are device independent.
                Point p = value.PointToScreen(new Point(0, value.ActualHeight));
                p = PresentationSource.FromVisual(value).CompositionTarget.TransformFromDevice.Transform(p);
                Left = p.X;
                Top = p.Y;
            }
        }
    }
}
