using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Timers;
using PELNENIX.DGT.Interfaces;

namespace PELNENIX.DGT.Interfaces
{
    public unsafe partial class Stream4x5 : DGTBase
    {
		private UInt32[] input_overflow;


        #region UI Values

        /// <summary>
        /// This is the private 'backing store' for the volume setting of the first and second channel. In the very old firmware versions, the values are 8bit normalized integers
        /// Use me for fast access without the necessity to get the normalized value every time
        /// </summary>
        public double _OutputVolumeNormal12;
        public double _OutputVolumeNormal34;
        public double _OutputVolumeNormal56;

        public Int16 _InputVolume1;
        public Int16 _InputVolume2;
        public Int16 _InputVolume34;
        public Int16 _OutputVolume12;
        public Int16 _OutputVolume34;
        public Int16 _OutputVolume56;
        public bool _PhantomPower1;
        public bool _PhantomPower2;
        public int _Highpass1;
        public int _Highpass2;
        public int _PhaseInvert1;
        public int _PhaseInvert2;

        // Audio settings (current device rate)
        public UInt32 _SampleRate;
        public UInt32 _BufferSize;
        public bool _InternalClock;
        #endregion

        private uint buffersizeOnDev;
        private uint samplerateOnDev;

        private TUSBAudio.Stream4x5Proxy proxy;

        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsPre200()
        {
            // FirmwareVersion is parsed as hexadecimal text. For example, "1A0" gives 0x1A0 and is
            // therefore before 0x200; non-hex text throws FormatException.
            return Convert.ToInt16(FirmwareVersion, 16) < 0x200;
        }
        /// <summary>
        /// Static, so it is shared by every Stream4x5 instance, and each call to
        /// GetNewDeviceInstanceIDs replaces the list for all of them.
        /// </summary>
        private static String[] deviceInstanceIDs = null;

        /**
         * Get/Create new instance of the device list.
         * @param deviceCount number of devices that are currently connected, which is checked in the base class.
         * @return the list of device instance ids.
         */
        protected override string[] GetNewDeviceInstanceIDs(int deviceCount)
        {
            deviceInstanceIDs = new string[deviceCount];
            return deviceInstanceIDs;
        }
        /**
         * Getter for the device instanc id list.
         * @return the list of device instance ids.
         */
        protected override string[] GetDeviceInstanceIDs()
        {
            return deviceInstanceIDs;
        }

        // Constructors
        public Stream4x5(string instanceID, Dictionary<string, string> strDict, IExceptionHandler handler) : base(EnumDeviceType.Stream4x5, instanceID, strDict, handler)
        {
            this._OutputVolumeNormal12 = 0;
            this._OutputVolumeNormal34 = 0;
            this._OutputVolumeNormal56 = 0;
			
        }



        public Stream4x5(Dictionary<string, string> strDict, IExceptionHandler handler) : base(EnumDeviceType.Stream4x5, strDict, handler)
        {
            this._OutputVolumeNormal12 = 0;
            this._OutputVolumeNormal34 = 0;
            this._OutputVolumeNormal56 = 0;
			
        }

        #region Registry
        /// <summary>
        /// Load Settings from either local reg or store and reflect the value in the sound device
        /// </summary>
        /// <param name="store">true/false; true→ load from PELNENIX/DGT/Store, false→ load from PELNENIX/DGT/LastValues</param>
        public override void LoadSettingsFromStorage([MarshalAs(UnmanagedType.U1)] bool store)
        {
            RegistryKey key;
            if (store)
            {
                key = SettingsStorageStore;
            }
            else
            {
                key = SettingsStorageLast;
            }

            // BeginUpdate and EndUpdate bracket the whole batch of property sets, so the changes
            // are handled together at the end rather than one by one.
            BeginUpdate();

            this.InputVolume1 = Convert.ToInt16(key.GetValue("InputVolume1", -7));
            this.InputVolume2 = Convert.ToInt16(key.GetValue("InputVolume2", -7));
            this.InputVolume34 = Convert.ToInt16(key.GetValue("InputVolume34", 3));
            // Only values up to 3 are accepted for channels 3/4. A larger stored value is reduced
            // to 3, while smaller or negative values pass unchanged.
            if (this.InputVolume34 > 3)
            {
                this.InputVolume34 = 3;
            }
            NotifyPropertyChanged("InputVolume1");
            NotifyPropertyChanged("InputVolume2");
            NotifyPropertyChanged("InputVolume34");

            this.OutputVolume12 = Convert.ToInt16(key.GetValue("OutputVolume12", -60));
            this.OutputVolume34 = Convert.ToInt16(key.GetValue("OutputVolume34", -60));
            this.OutputVolume56 = Convert.ToInt16(key.GetValue("OutputVolume56", -60));

            this.PhantomPower1 = Convert.ToBoolean(key.GetValue("PhantomPower1", 0));
            this.PhantomPower2 = Convert.ToBoolean(key.GetValue("PhantomPower2", 0));
            // These direct casts throw InvalidCastException if a value is stored with a type other
            // than DWORD. The volume and phantom entries above go through Convert instead.
            this.Highpass1 = (int)key.GetValue("Highpass1", 0);
            this.Highpass2 = (int)key.GetValue("Highpass2", 0);
            this.PhaseInvert1 = (int)key.GetValue("PhaseInvert1", 0);
            this.PhaseInvert2 = (int)key.GetValue("PhaseInvert2", 0);
            
			// sample rate
            this.SampleRate = Convert.ToUInt32(key.GetValue("SampleRate", 44100));
            // A stored 0 is treated as unset and replaced by 44100.
            if (this.SampleRate == 0) this.SampleRate = 44100;


            // The buffer size is read only when loading the last values, and always from the
            // global key, so loading a store leaves the current buffer size in place.
            if (!store) { // on last we load the buffer size
                this.BufferSize = Convert.ToUInt32(SettingsStorageGlobal.GetValue("BufferSize", 512));
                if (this.BufferSize == 0) this.BufferSize = 512;
            }

            EndUpdate();
        }


        /// <summary>
        /// Saves the current setting in the registry. We do store value mapping as follows:
        /// kPhantomPower  .. stores bool as DWORD
        /// kHighpass      .. stores integer as DWORD
        /// kPhaseInvert   .. stores integer as DWORD
        /// kSampleRate    .. stores int as DWORD
        /// </summary>
        /// <param name="store">true/false; true → save in PELNENIX/DGT/Store, false → in PELNENIX/DGT/LastValues</param>
        public override void SaveSettingsToStorage([MarshalAs(UnmanagedType.U1)] bool store)
        {
            RegistryKey key;
            if (store)
            {
                key = SettingsStorageStore;
            }
            else
            {
                key = SettingsStorageLast;
            }

            key.SetValue("InputVolume1", InputVolume1, RegistryValueKind.DWord);
            key.SetValue("InputVolume2", InputVolume2, RegistryValueKind.DWord);
            key.SetValue("InputVolume34", InputVolume34, RegistryValueKind.DWord);

            key.SetValue("OutputVolume12", OutputVolume12, RegistryValueKind.DWord);
            key.SetValue("OutputVolume34", OutputVolume34, RegistryValueKind.DWord);
            key.SetValue("OutputVolume56", OutputVolume56, RegistryValueKind.DWord);

            // Booleans are written as DWORD 0 or 1, which is what Convert.ToBoolean expects when
            // loading.
            key.SetValue("PhantomPower1", PhantomPower1 ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("PhantomPower2", PhantomPower2 ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("Highpass1", Highpass1, RegistryValueKind.DWord);
            key.SetValue("Highpass2", Highpass2, RegistryValueKind.DWord);
            key.SetValue("PhaseInvert1", PhaseInvert1, RegistryValueKind.DWord);
            key.SetValue("PhaseInvert2", PhaseInvert2, RegistryValueKind.DWord);

            // A zero rate is never written, so an earlier stored rate survives.
            if (this.SampleRate > 0) key.SetValue("SampleRate", SampleRate, RegistryValueKind.DWord);

            // Mirrors loading: the buffer size goes only to the global key, and only for last
            // values.
            if (!store && this.BufferSize > 0)
            {
                SettingsStorageGlobal.SetValue("BufferSize", BufferSize, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Get the settings property. Not the DSPNext value, but the property that defined in FloatValue and TextValue part in DGTSettings dictionary.
        /// </summary>
        /// <param name="name">The required setting name</param>
        /// <returns>The string of the property</returns>
        public override string GetSettingsProperty(string name)
        {
            // proxy is built by Open.
            return proxy.GetSettingsProperty(name, this);
        }

        /// <summary>
        /// Brings settings and device together: the last stored settings go into the device, or
        /// with deviceToStorage the device's settings go into storage.
        /// </summary>
        protected override void Open(UInt32 version, [MarshalAs(UnmanagedType.U1)] bool reload)
        {
            this.reload = reload;
            // After a firmware update the device has lost its sample rate and buffer size.
            if (reload)
            {
                samplerateOnDev = 0;
                buffersizeOnDev = 0;
            }
            proxy = new TUSBAudio.Stream4x5Proxy(StringDict, GetKeyValues(), version < 0x185);

            SyncSettings();
        }

        public override void LoadSettingsFromDevice()
        {
            BeginUpdate();
            try
            {
                this.InputVolume1 = Convert.ToInt16(GetDeviceValue("inputVolume1"));
                this.InputVolume2 = Convert.ToInt16(GetDeviceValue("inputVolume2"));
                this.InputVolume34 = Convert.ToInt16(GetDeviceValue("inputVolume34"));
                this.OutputVolume12 = Convert.ToInt16(GetDeviceValue("outputVolume12"));
                this.OutputVolume34 = Convert.ToInt16(GetDeviceValue("outputVolume34"));
                this.OutputVolume56 = Convert.ToInt16(GetDeviceValue("outputVolume56"));
                this.PhantomPower1 = GetDeviceValue("phantomPower1") != 0;
                this.PhantomPower2 = GetDeviceValue("phantomPower2") != 0;
                this.Highpass1 = (int)GetDeviceValue("highpass1");
                this.Highpass2 = (int)GetDeviceValue("highpass2");
                this.PhaseInvert1 = (int)GetDeviceValue("phaseInvert1");
                this.PhaseInvert2 = (int)GetDeviceValue("phaseInvert2");
                this.InternalClock = GetDeviceValue("internalClock") != 0;
                this.SampleRate = samplerateOnDev = (UInt32)GetDeviceValue("sampleRate");
                this.BufferSize = buffersizeOnDev = (UInt32)GetDeviceValue("bufferSize");
            }
            finally
            {
                EndUpdate();
            }
        }

        public override void SaveSettingsToDevice()
        {
            SetDeviceValue("inputVolume1", _InputVolume1);
            SetDeviceValue("inputVolume2", _InputVolume2);
            SetDeviceValue("inputVolume34", _InputVolume34);
            SetDeviceValue("outputVolume12", _OutputVolume12);
            SetDeviceValue("outputVolume34", _OutputVolume34);
            SetDeviceValue("outputVolume56", _OutputVolume56);
            SetDeviceValue("phantomPower1", _PhantomPower1 ? 1 : 0);
            SetDeviceValue("phantomPower2", _PhantomPower2 ? 1 : 0);
            SetDeviceValue("highpass1", _Highpass1);
            SetDeviceValue("highpass2", _Highpass2);
            SetDeviceValue("phaseInvert1", _PhaseInvert1);
            SetDeviceValue("phaseInvert2", _PhaseInvert2);
            SetDeviceValue("internalClock", _InternalClock ? 1 : 0);
            SendStreamFormat(_SampleRate, ref samplerateOnDev, _BufferSize, ref buffersizeOnDev);
        }

        /// <summary>
        /// Peak and RMS of the four inputs and six outputs; input_overflow holds the clip state
        /// of each input. meterErrorTicks counts the failed reads in a row.
        /// </summary>
        public override void ReadVolumes()
        {
            try
            {
                InputVolumePeak = ReadMeters("inputVolumePeak", 4);
                InputVolumeRMS = ReadMeters("inputVolumeRMS", 4);
                OutputVolumePeak = ReadMeters("outputVolumePeak", 6);
                OutputVolumeRMS = ReadMeters("outputVolumeRMS", 6);
                input_overflow = new UInt32[4];
                for (int i = 0; i < 4; i++)
                {
                    input_overflow[i] = (UInt32)GetDeviceValue("inputOverflow" + i);
                }
                InputClipping1 = input_overflow[0] != 0;
                InputClipping2 = input_overflow[1] != 0;
                meterErrorTicks = 0;
            }
            catch (DeviceInterfaceException)
            {
                meterErrorTicks++;
                throw;
            }
        }
        #endregion
        #region Properties
        public override string FW_URL_BASE
        {
            get { return "https://www.vendor.example";}
        }
        public override string FW_URL1
        {
            get { return "/driver/query?device=Stream4x5"; }
        }
        public override string FW_URL2
        {
            get { return "/driver/download?uid={0}"; }
        }
        public override string SUPPORT_URL
        {
            get { return "http://www.vendor.example/zhichi/zhichi"; }
        }

        /// <summary>
        /// Getter and setter of the normalized 0.0 - 1.0 values. 
        /// From -15360 as min value ( -60dB) to 0dB / 1.0 as max value.
        /// </summary>
        public double OutputVolumeNormal12
        {
            // Maps the device integer v, in dB, to the range 0..1 by (v*256 + 15360) / 15360. For
            // example, -60 gives 0.0, -30 gives 0.5 and 0 gives 1.0.
            get
            {
                // The cached slider value is kept as long as it still maps to the same device
                // integer, so a slider position between two dB steps is not snapped back on every
                // read.
                int compareVal = (int)((_OutputVolumeNormal12 * 15360 - 15360 - 128) * 0.00390625);
                if (compareVal != _OutputVolume12)
                {
                    this._OutputVolumeNormal12 = (_OutputVolume12 * 256.0 + 15360) / 15360;
                }
                return _OutputVolumeNormal12;
            }
            set
            {
                // The slider value is stored even when the dB step does not change, so small
                // slider moves are remembered.
                this._OutputVolumeNormal12 = value;
                // The conversion truncates toward zero. For example, 1.0 gives (-128)/256 = -0.5,
                // which becomes 0; 0.0 gives -60.5, which becomes -60; 0.5 gives -30.5, which
                // becomes -30.
                short iValue = (short)((value * 15360 - 15360 - 128) * 0.00390625);
                
                if (iValue != _OutputVolume12)
                {
                    // The backing field is written directly, so the OutputVolume12 change
                    // notifications are not raised here. The device is written only when the
                    // whole-dB value actually changes.
                    _OutputVolume12 = iValue;
                    this.SaveSettingsToDevice();
                }
            }
        }

        public double OutputVolumeNormal34
        {
            get
            {
                // Same mapping and caching as channel 1/2: a device value of -60 gives 0.0 and 0
                // gives 1.0.
                int compareVal = (int)((_OutputVolumeNormal34 * 15360 - 15360 - 128) * 0.00390625);
                if (compareVal != _OutputVolume34)
                {
                    this._OutputVolumeNormal34 = (_OutputVolume34 * 256.0 + 15360) / 15360;
                }
                return _OutputVolumeNormal34;
            }
            set
            {
                this._OutputVolumeNormal34 = value;
                // Truncates toward zero as for channel 1/2. The device is written only when the dB
                // step changes.
                short iValue = (short)((value * 15360 - 15360 - 128) * 0.00390625);

                if (iValue != _OutputVolume34)
                {
                    _OutputVolume34 = iValue;
					this.SaveSettingsToDevice();
                }
            }
        }

        public double OutputVolumeNormal56
        {
            get
            {
                // Same mapping and caching as channel 1/2.
                int compareVal = (int)((_OutputVolumeNormal56 * 15360 - 15360 - 128) * 0.00390625);
                if (compareVal != _OutputVolume56)
                {
                    this._OutputVolumeNormal56 = (_OutputVolume56 * 256.0 + 15360) / 15360;
                }
                return _OutputVolumeNormal56;
            }
            set
            {
                this._OutputVolumeNormal56 = value;
                // Truncates toward zero as for channel 1/2; the slider value is stored even
                // without a step change.
                short iValue = (short)((value * 15360 - 15360 - 128) * 0.00390625);
                if (iValue != _OutputVolume56)
                {
                    _OutputVolume56 = iValue;
                    this.SaveSettingsToDevice();
                }
            }
        }


        /// <summary>
        /// Direct getter setter for input volume of first channel. Decorated with notification methods
        /// 
        /// </summary>
        public Int16 InputVolume1
        {
            get { return _InputVolume1; }
            set
            {

                // Setting an equal value raises no notification, and that holds for all the
                // setters below.
                if (value != _InputVolume1)
                {
                    _InputVolume1 = value;

                    NotifySettingsChanged("InputVolume1");
                    NotifyPropertyChanged("InputVolume1DB");
                }

            }


        }

        public string InputVolume1DB
        {

            get
            {
                var name = proxy.GetSettingsProperty("inputGain1.text", this);
                // This halves v, rounds to even with Math.Round's default and doubles. For example, 7 gives 8, 5 gives 4, and -3 gives -4.
                string result = (Math.Round(InputVolume1 * 0.5) * 2).ToString();
                return name + ": " + result + " dB";
            }
        }


        /// <summary>
        /// Direct getter setter for input volume of second channel. Decorated with notification methods
        /// 
        /// </summary>
        public Int16 InputVolume2
        {
            get { return _InputVolume2; }
            set
            {

                if (value != _InputVolume2)
                {
                    _InputVolume2 = value;

                    NotifySettingsChanged("InputVolume2");
                    NotifyPropertyChanged("InputVolume2DB");
                }

            }

        }

        public string InputVolume2DB
        {

            get
            {
                var name = proxy.GetSettingsProperty("inputGain2.text", this);
                string result = (Math.Round(InputVolume2 * 0.5) * 2).ToString();

                return name + ": " + result + " dB";
            }
        }

        /// <summary>
        /// Direct getter setter for input volume of third forth channel. Decorated with notification methods
        /// 
        /// </summary>
        public Int16 InputVolume34
        {
            get { return _InputVolume34; }
            set
            {

                if (value != _InputVolume34)
                {
                    _InputVolume34 = value;

                    NotifySettingsChanged("InputVolume34");
                    NotifyPropertyChanged("InputVolume34DB");
                }

            }

        }

        public string InputVolume34DB
        {

            get
            {
                // The label comes from the inputGain2 text, and it uses the same even-dB rounding
                // as the other inputs.
                var name = proxy.GetSettingsProperty("inputGain2.text", this);
                string result = (Math.Round(_InputVolume34 * 0.5) * 2).ToString();

                return name + ": " + result + " dB";
            }
        }

        /// <summary>
        /// Direct getter setter for output volume of the first channel. Decorated with notification methods
        /// </summary>
        public Int16 OutputVolume12
        {
            get { return _OutputVolume12; }
            set
            {

                if (value != _OutputVolume12)
                {
                    _OutputVolume12 = value;

                    // Also tells the UI to re-read the normalized slider value, which is derived
                    // from this field.
                    NotifySettingsChanged("OutputVolume12");
                    NotifyPropertyChanged("OutputVolume12DB");
                    NotifyPropertyChanged("OutputVolumeNormal12");
                }

            }
          

        }

        /// <summary>
        /// Direct getter setter for output volume of the third channel. Decorated with notification methods
        /// </summary>
        public Int16 OutputVolume34
        {
            get { return _OutputVolume34; }
            set
            {

                if (value != _OutputVolume34)
                {
                    _OutputVolume34 = value;

                    NotifySettingsChanged("OutputVolume34");
                    NotifyPropertyChanged("OutputVolume34DB");
                    NotifyPropertyChanged("OutputVolumeNormal34");
                }

            }

            
        }

        /// <summary>
        /// Direct getter setter for output volume of the fifth channel. Decorated with notification methods
        /// </summary>
        public Int16 OutputVolume56
        {
            get { return _OutputVolume56; }
            set
            {

                if (value != _OutputVolume56)
                {
                    _OutputVolume56 = value;

                    NotifySettingsChanged("OutputVolume56");
                    NotifyPropertyChanged("OutputVolume56DB");
                    NotifyPropertyChanged("OutputVolumeNormal56");
                }

            }


        }

        /// <summary>
        /// Direct getter setter for PhantomPower1 setting. Decorated with notification methods
        /// 
        /// </summary>
        public bool PhantomPower1
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return _PhantomPower1; }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {

                if (value != _PhantomPower1)
                {
                    _PhantomPower1 = value;

                    NotifySettingsChanged("PhantomPower1");
                }

            }

        }

        /// <summary>
        /// Direct getter setter for PhantomPower2 setting. Decorated with notification methods
        /// 
        /// </summary>
        public bool PhantomPower2
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return _PhantomPower2; }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {

                if (value != _PhantomPower2)
                {
                    _PhantomPower2 = value;

                    NotifySettingsChanged("PhantomPower2");
                }

            }

        }

		/// <summary>
        /// Direct getter setter for HighpassState setting. Decorated with notification methods
        /// </summary>
        public Int32 Highpass1
        {
            get { return _Highpass1; }
            set
            {

                if (value != _Highpass1)
                {
                    _Highpass1 = value;

                    NotifySettingsChanged("Highpass1");
                }

            }

        }


		/// <summary>
        /// Direct getter setter for HighpassState setting. Decorated with notification methods
        /// </summary>
        public Int32 Highpass2
        {
            get { return _Highpass2; }
            set
            {

                if (value != _Highpass2)
                {
                    _Highpass2 = value;

                    NotifySettingsChanged("Highpass2");
                }

            }

        }

        public override Int32 HighpassUi
        {
            // High-pass is set per channel through Highpass1 and Highpass2. This UI-level value
            // always reads 0 and ignores writes.
            set { }
            get { return 0; }
        }
        public Int32 PhaseInvert1
        {
            get { return _PhaseInvert1; }
            set
            {

                if (value != _PhaseInvert1)
                {
                    _PhaseInvert1 = value;

                    NotifySettingsChanged("PhaseInvert1");
                }

            }

        }

        public Int32 PhaseInvert2
        {
            get { return _PhaseInvert2; }
            set
            {

                if (value != _PhaseInvert2)
                {
                    _PhaseInvert2 = value;

                    NotifySettingsChanged("PhaseInvert2");
                }

            }

        }

        public override UInt32 SampleRate
        {
            get { return _SampleRate; }
            set
            {
                if (value != _SampleRate)
                {
                    _SampleRate = value;
                    NotifySettingsChanged("SampleRate");
                }
            }
        }

        public override UInt32 BufferSize
        {
            get { return _BufferSize; }
            set
            {
                if (value != _BufferSize)
                {
                    _BufferSize = value;
                    NotifySettingsChanged("BufferSize");
                }
            }
        }

        public bool InternalClock
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return _InternalClock; }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                if (value != _InternalClock)
                {
                    _InternalClock = value;
                    NotifySettingsChanged("InternalClock");
                }
            }
        }

        public override int AttenuationUi
		{
            get { return 0; }
            set { }
		}

        public override EnumMixerMode MixerModeUi
		{
			// Always reports hardware stereo and ignores writes, matching the proxy's
			// mixingMode.mode0 answer of 3.
			get { return EnumMixerMode.RMM_HardwareStereo; }
            set { }
		}

        public override double MonitorNormal
		{
			get { return 0.0; }
			set { }
        }
        #endregion
    }


}
