/*
 * Drives one numbered effects-chain panel that holds a compressor, an equalizer and a reverb. It
 * reads the preset and dirty state for its instance from an ISetFx source, and writes toggle
 * changes back to it. It reports on/off, bypass and open requests to an optional IFxParent and
 * asks MainFrame to open preset or close panels. SetData must run once the source is assigned: it
 * stores the unmarked preset names that SetDirty later decorates with an asterisk. It also seeds
 * the cached dirty flags that SetDirty compares against.
 */
using PELNENIX.DGT.Control;
using PELNENIX.DGT.Interfaces;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

#pragma warning disable CA1801 // Review unused parameters


namespace Controls
{
    public partial class FxCtrl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Zero-based index passed to every setFx query; titles show it plus one.
        /// </summary>
        private int instance;
        private ISetFx setFx;
        private quarovo.IFxParent fxParent;

        /// <summary>
        /// Preset captured by SetData and handed unchanged to the master preset dialog.
        /// </summary>
        private quarovo.IPreset ipreset;

        /// <summary>
        /// Forces '.' as the decimal separator so the path markup parses under any culture.
        /// </summary>
        NumberFormatInfo formatInfo;

        #region PROPERTY
        /// <summary>
        /// Builds path markup for a rectangle rounded only at its top-right and bottom-right
        /// corners. With width 200, height 797 and radius 12, it yields M 0 0 L 188 0 A 12 12 0 0 1
        /// 200 12 L 200 785 A 12 12 0 0 1 188 797 L 0 797 Z.
        /// </summary>
        public string CtrlClip
        {
            get
            {
                return String.Format(formatInfo, "M 0 0 L {0} 0 A {1} {2} 0 0 1 {3} {4} L {5} {6}" +
                                                    "A {7} {8} 0 0 1 {9} {10} L 0 {11} Z",
                                                    ctrlWidth - ctrlRadius, ctrlRadius, ctrlRadius, ctrlWidth, ctrlRadius, 
                                                    ctrlWidth, ctrlHeight - ctrlRadius, ctrlRadius, ctrlRadius,
                                                    ctrlWidth - ctrlRadius, ctrlHeight, ctrlHeight);
            }
        }

        public string FxTitle
        {
            get { return Heading.Text; }
            set { Heading.Text = value; }
        }

        public double CtrlWidth { get { return ctrlWidth; } }
        public double CtrlHeight { get { return ctrlHeight; } }

        public bool CompressorEnabled
        {
            get { return true; }
        }

        public bool EqualizerEnabled
        {
            get { return true; }
        }

        public bool ReverbEnabled
        {
            get { return true; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null check skips raising when no binding has subscribed.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion PROPERTY

        #region DIRTY
        /// <summary>
        /// Preset names as loaded, without the asterisk, so SetDirty can add or drop the mark
        /// without stacking asterisks.
        /// </summary>
        string presetNameOrig;
        string presetCompressorNameOrig;
        string presetEqualizerNameOrig;
        string presetReverbNameOrig;

        /// <summary>
        /// Dirty flags as last shown on the buttons; SetDirty compares fresh flags against these.
        /// </summary>
        private quarovo.PresetFxDirty dirty = new quarovo.PresetFxDirty();
        #endregion DIRTY

        #region CONSTRUCTOR
        const double HoldMin = 0.0;
        const double HoldMax = 3000.0;
        const double ResponseMax = 10;
        const double ctrlWidth = 200;
        /// <summary>
        /// Total panel height, 797, used by CtrlClip and CtrlHeight.
        /// </summary>
        const double ctrlHeight = 760 + 37;
        const double ctrlRadius = 12;

        /// <summary>
        /// Designer-friendly constructor: loads no data and only makes On and Off mutually
        /// exclusive, based on Off's state from the markup.
        /// </summary>
        public FxCtrl()
        {
            formatInfo = new NumberFormatInfo();
            formatInfo.NumberDecimalSeparator = ".";

            InitializeComponent();
            root.DataContext = this;
            OnButton.IsEnabled = !OffButton.IsEnabled;
        }

        public FxCtrl(int instance, ISetFx setFx, quarovo.IFxParent fxParent)
        {
            formatInfo = new NumberFormatInfo();
            formatInfo.NumberDecimalSeparator = ".";

            InitializeComponent();
            root.DataContext = this;

            // Fields are assigned before SetData, because SetData reads setFx and instance.
            this.instance = instance;
            this.setFx = setFx;
            this.fxParent = fxParent;

            SetData();
        }
        #endregion CONSTRUCTOR

        #region FUNC
        public int GetInstance()
        {
            return instance;
        }
        public void SetData()
        {
            // Without a source there is nothing to load, so the panel keeps its markup defaults.
            if (setFx is null)
                return;

            ipreset = setFx.GetFxPreset(this.instance);
            // The cast assumes the source returns the concrete PresetFxData type; any other
            // implementation would throw here.
            quarovo.PresetFxData data = (quarovo.PresetFxData)ipreset;
            presetNameOrig = data.name ;
            presetCompressorNameOrig = data.compressor.name ;
            presetEqualizerNameOrig = data.equalizer.name ;
            presetReverbNameOrig = data.reverb.name ;
            // Forced refresh, because the names have just changed even if no dirty flag differs
            // from the cache.
            SetDirty(true);

            CompressorEnableButton.IsChecked = data.compressor.enabled;
            EqualizerEnableButton.IsChecked = data.equalizer.enabled;
            ReverbEnableButton.IsChecked = data.reverb.enabled;

            NotifyPropertyChanged("CompressorEnabled");
            NotifyPropertyChanged("EqualizerEnabled");
            NotifyPropertyChanged("ReverbEnabled");

            // Exactly one of On and Off is clickable: the one that would change the current state.
            OnButton .IsEnabled = !data.enabled;
            OffButton.IsEnabled =  data.enabled;

            quarovo.MainFrame.GetInstance().SetFxData(this.instance);
        }

        /// <summary>
        /// Syncs a toggle from outside without writing back to setFx. Setting IsChecked in code
        /// raises no Click, so Click_EnableButton does not fire again. Unknown effect types change
        /// no toggle but still refresh the dirty marks.
        /// </summary>
        public void Enabled(quarovo.FxType fxType , bool enabled)
        {
            if (fxType == quarovo.FxType.FX_COMPRESSOR)
            {
                CompressorEnableButton.IsChecked =  enabled;
                NotifyPropertyChanged("CompressorEnabled");
            }
            else
                if (fxType == quarovo.FxType.FX_EQUALIZER)
            {
                EqualizerEnableButton.IsChecked =  enabled;
                NotifyPropertyChanged("EqualizerEnabled");
            }
            else
                if (fxType == quarovo.FxType.FX_REVERB)
            {
                ReverbEnableButton.IsChecked = enabled;
                NotifyPropertyChanged("ReverbEnabled");
            }

            // Unforced, so only labels whose dirty flag changed are rewritten.
            SetDirty(false);


        }

        /// <summary>
        /// 標題列與選項旁加*
        /// </summary>
        public void SetDirty(bool force = false)
        {
            // Reads fresh flags from the source. A label is rewritten only when its flag differs
            // from the cache or force is set. For example, a cached false and a fresh true turns
            // "Hall" into "Hall*" and caches true.
            quarovo.PresetFxDirty ndirty = setFx.GetFxDirty(this.instance);

            if (ndirty.fxDirty != dirty.fxDirty | force)
            {
                if (ndirty.fxDirty)
                    PresetButton.Content = presetNameOrig + "*";
                else
                    PresetButton.Content =  presetNameOrig;
                dirty.fxDirty = ndirty.fxDirty;
            }

            if (ndirty.fxCompressorDirty != dirty.fxCompressorDirty | force)
            {
                if (ndirty.fxCompressorDirty)
                    CompressorPresetButton.Content = presetCompressorNameOrig + "*";
                else
                    CompressorPresetButton.Content = this.presetCompressorNameOrig ;
                dirty.fxCompressorDirty = ndirty.fxCompressorDirty;
            }

            if (ndirty.fxEqualizerDirty != dirty.fxEqualizerDirty | force)
            {
                if (ndirty.fxEqualizerDirty)
                    EqualizerPresetButton.Content = presetEqualizerNameOrig + "*";
                else
                    EqualizerPresetButton.Content = this.presetEqualizerNameOrig;
                dirty.fxEqualizerDirty = ndirty.fxEqualizerDirty;
            }

            if (ndirty.fxReverbDirty != dirty.fxReverbDirty | force)
            {
                if (ndirty.fxReverbDirty)
                    ReverbPresetButton.Content = presetReverbNameOrig + "*";
                else
                    ReverbPresetButton.Content = this.presetReverbNameOrig ;
                dirty.fxReverbDirty = ndirty.fxReverbDirty;
            }
        }

        #endregion FUNC

        #region EVENT
        /// <summary>
        /// Closes the docked effects panel through MainFrame; the meaning of the two flags lives in
        /// MainFrame.
        /// </summary>
        private void Click_CancelButton(object sender, RoutedEventArgs e)
        {
            quarovo.MainFrame.GetInstance().CloseDockedFxCtrl(true, false);
        }

        private void Click_PresetButton(object sender, RoutedEventArgs e)
        {
            if (sender == PresetButton)
            {
                // The master preset uses the cached preset and cached dirty flag. The effect
                // buttons below fetch both fresh from setFx.
                quarovo.MainFrame.GetInstance().OpenDockedPresetCtrl(Heading.Text, ipreset, dirty.fxDirty);
            }
            else
            if (sender == CompressorPresetButton)
            {
                // The resource string supplies the title pattern; the instance is shown one-based.
                string title = String.Format(ResourceStrings.Dict["Title_Fx_Compressor"], this.instance + 1);
                quarovo.MainFrame.GetInstance().OpenDockedPresetCtrl(title, this.setFx.GetFxPreset(this.instance).compressor, this.setFx.GetFxDirty(this.instance).fxCompressorDirty);
            }
            else
            if (sender == EqualizerPresetButton)
            {
                string title = String.Format(ResourceStrings.Dict["Title_Fx_Equalizer"], this.instance + 1);
                quarovo.MainFrame.GetInstance().OpenDockedPresetCtrl(title, this.setFx.GetFxPreset(this.instance).equalizer, this.setFx.GetFxDirty(this.instance).fxEqualizerDirty);
            }
            if (sender == ReverbPresetButton)
            {
                string title = String.Format(ResourceStrings.Dict["Title_Fx_Reverb"], this.instance + 1);
                quarovo.MainFrame.GetInstance().OpenDockedPresetCtrl(title, this.setFx.GetFxPreset(this.instance).reverb, this.setFx.GetFxDirty(this.instance).fxReverbDirty);
            }
        }

        /// <summary>
        /// Disables Off and enables On, then pushes the global state to the source and parent.
        /// SetDirty runs last so the asterisks reflect the change the source has just recorded.
        /// </summary>
        private void Click_OffButton(object sender, RoutedEventArgs e)
        {
            bool enabled = false;
            OffButton.IsEnabled = enabled;
            OnButton.IsEnabled = !enabled;

            setFx.SetFxSafe(this.instance, FxProp.FX_ENABLED, enabled);
            if (this.fxParent != null) fxParent.FxGlobalEnabled(enabled);
            SetDirty();
        }

        /// <summary>
        /// Mirror of Click_OffButton with the states swapped.
        /// </summary>
        private void Click_OnButton(object sender, RoutedEventArgs e)
        {
            bool enabled = true;
            OffButton.IsEnabled = enabled;
            OnButton.IsEnabled = !enabled;

            setFx.SetFxSafe(this.instance, FxProp.FX_ENABLED, enabled);
            if (this.fxParent != null) fxParent.FxGlobalEnabled(enabled);
            SetDirty();
        }

        private void Click_EnableButton(object sender, RoutedEventArgs e)
        {
            // The effect toggles share this handler. IsChecked is nullable, so only an explicit
            // true counts as enabled.
            ToggleButton onOff = sender as ToggleButton;
            bool enabled = onOff.IsChecked == true;

            if (onOff == CompressorEnableButton)
            {
                // Enabled and bypass are written as opposites, so both properties agree in the
                // source.
                setFx.SetFxSafe(this.instance, FxProp.FX_COMPRESSOR_ENABLED, enabled);
                setFx.SetFxSafe(this.instance, FxProp.FX_COMPRESSOR_BYPASS, !enabled);
                // The parent receives the enabled value, not the bypass value.
                if (this.fxParent != null) fxParent.FxBypass(quarovo.FxType.FX_COMPRESSOR, this.instance, enabled);
                SetDirty();
            }
            else
            if (onOff == EqualizerEnableButton)
            {
                setFx.SetFxSafe(this.instance, FxProp.FX_EQUALIZER_ENABLED, enabled);
                setFx.SetFxSafe(this.instance, FxProp.FX_EQUALIZER_BYPASS, !enabled);
                if (this.fxParent != null) fxParent.FxBypass(quarovo.FxType.FX_EQUALIZER, this.instance, enabled);
                SetDirty();
            }
            else
            if (onOff == ReverbEnableButton)
            {
                setFx.SetFxSafe(this.instance, FxProp.FX_REVERB_ENABLED, enabled);
                setFx.SetFxSafe(this.instance, FxProp.FX_REVERB_BYPASS, !enabled);
                if (this.fxParent != null) fxParent.FxBypass(quarovo.FxType.FX_REVERB, this.instance, enabled);
                SetDirty();
            }
        }

        /// <summary>
        /// Only forwards which effect to open; the parent decides what opening means and does
        /// nothing when absent.
        /// </summary>
        private void Click_OpenButton(object sender, RoutedEventArgs e)
        {
            if (sender == CompressorOpenButton)
            {
                if (this.fxParent != null) fxParent.FxOpen(quarovo.FxType.FX_COMPRESSOR, this.instance);
            }
            else
            if (sender == EqualizerOpenButton)
            {
                if (this.fxParent != null) fxParent.FxOpen(quarovo.FxType.FX_EQUALIZER, this.instance);
            }
            else
            if (sender == ReverbOpenButton)
            {
                if (this.fxParent != null) fxParent.FxOpen(quarovo.FxType.FX_REVERB, this.instance);
            }
        }

        public void CheckKeyboardInputFocus(MouseButtonEventArgs e)
        {
        }

        #endregion EVENT
    }
}
