/*
 * Models a DGT650 audio device's settings: mixer mode, one input gain pair per mixer mode, output
 * volume, monitor level, high-pass and attenuation choices, sample rate and buffer size. The
 * settings move between registry storage (LoadSettingsFromStorage and SaveSettingsToStorage), the
 * device (LoadSettingsFromDevice and SaveSettingsToDevice) and the user interface, through
 * properties that raise change notifications. Open must run before any settings query, because it
 * builds the proxy that GetSettingsProperty and the dB label properties call. The
 * OutputVolumeNormal and MonitorNormal setters write the backing fields and push every setting to
 * the device at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PELNENIX.DGT.Interfaces
{
    public partial class DGT650 : DGTBase
    {
        /// <summary>
        /// The numeric values are what is written to the registry and to the device as mixerMode,
        /// so renumbering would make stored and device values map to different modes.
        /// </summary>
        public enum MixerModeKind
        {
            XY = 0,
            CARDIOID = 1,
            CARDIOID_LINE = 2,
            LINE = 3,
        };

        /// <summary>
        /// Stored and sent as int values, which HighpassUi and AttenuationUi also expose directly.
        /// </summary>
        public enum HighpassKind
        {
            HP_LIN = 0,
            HP_80 = 1,
            HP_160 = 2,
        };

        public enum AttenuationKind
        {
            ATTEN_0 = 0,
            ATTEN_10 = 1,
            ATTEN_20 = 2,
        };

        /// <summary>
        /// Static, so it is shared by every DGT650 instance; it stays null until
        /// GetNewDeviceInstanceIDs first runs.
        /// </summary>
        private static String[] deviceInstanceIDs = null;

        #region members
        private UInt32 input_overflow = 0;

        /// <summary>
        /// Sample rate and buffer size last known to be on the device. LoadSettingsFromDevice sets
        /// them, a reloading Open resets them to 0, and SaveSettingsToDevice passes them by
        /// reference to SendStreamFormat.
        /// </summary>
        private uint buffersizeOnDev = 0;
        private uint samplerateOnDev = 0;

        /// <summary>
        /// Null until Open runs; replaced on every Open.
        /// </summary>
        private TUSBAudio.DGT650Proxy proxy = null;

        #endregion members


        #region method overrides
        protected override String[] GetNewDeviceInstanceIDs(int deviceCount)
        {
            // Replaces the shared array with deviceCount empty slots, dropping the IDs held in the
            // earlier array.
            deviceInstanceIDs = new String[deviceCount];
            return deviceInstanceIDs;
        }

        protected override String[] GetDeviceInstanceIDs()
        {
            return deviceInstanceIDs;
        }


        #endregion

        #region constructors
        /// <summary>
        /// Both per-mode gain tables are filled with one entry per mode so that indexing by
        /// MixerMode never misses.
        /// </summary>
        public DGT650(String instanceID, Dictionary<String, String> strDict, IExceptionHandler handler) : base(EnumDeviceType.DGT650, instanceID, strDict, handler)
        {
            // While _OutputVolume is still 0, this 0.0 makes the first OutputVolumeNormal read
            // compute -60, see the mismatch and return 1.0.
            _OutputVolumeNormal = 0.0;

            InputVolumes1 = new Dictionary<MixerModeKind, Int16>();
            InputVolumes2 = new Dictionary<MixerModeKind, Int16>();
            // Iterating Enum.GetValues keeps the tables complete if MixerModeKind gains a member.
            // InputVolume1, InputVolume2 and the device load and save loops rely on that.
            foreach (MixerModeKind mode in Enum.GetValues(typeof(MixerModeKind)))
            {
                InputVolumes1[mode] = 0;
                InputVolumes2[mode] = 0;
            }
        }

        /// <summary>
        /// For enumeration; the per-mode gain tables are filled as in the other constructor.
        /// </summary>
        public DGT650(Dictionary<String, String> strDict, IExceptionHandler handler) : base(EnumDeviceType.DGT650, strDict, handler)
        {
            _OutputVolumeNormal = 0.0;

            InputVolumes1 = new Dictionary<MixerModeKind, Int16>();
            InputVolumes2 = new Dictionary<MixerModeKind, Int16>();
            foreach (MixerModeKind mode in Enum.GetValues(typeof(MixerModeKind)))
            {
                InputVolumes1[mode] = 0;
                InputVolumes2[mode] = 0;
            }
        }
        #endregion constructors



        #region methods

        public override void LoadSettingsFromStorage([MarshalAs(UnmanagedType.U1)] bool store)
        {
            RegistryKey key;

            if (store == true)
                key = SettingsStorageStore;
            else
                key = SettingsStorageLast;

            this.BeginUpdate();

            // Defaults: mic inputs at 21 (within the mic range of every firmware), line inputs at 0.
            MixerMode           = (MixerModeKind)key.GetValue("MixerMode", MixerModeKind.XY);
            // Keys are named per mode, for example InputVolume1_CardioidLine, and
            // SaveSettingsToStorage must use the same names for values to survive a save and load.
            InputVolumes1[MixerModeKind.XY]               = Convert.ToInt16(key.GetValue("InputVolume1_XY", 21));
            InputVolumes2[MixerModeKind.XY]               = Convert.ToInt16(key.GetValue("InputVolume2_XY", 21));
            InputVolumes1[MixerModeKind.CARDIOID]         = Convert.ToInt16(key.GetValue("InputVolume1_Cardioid", 21));
            InputVolumes2[MixerModeKind.CARDIOID]         = Convert.ToInt16(key.GetValue("InputVolume2_Cardioid", 21));
            InputVolumes1[MixerModeKind.CARDIOID_LINE]    = Convert.ToInt16(key.GetValue("InputVolume1_CardioidLine", 0));
            InputVolumes2[MixerModeKind.CARDIOID_LINE]    = Convert.ToInt16(key.GetValue("InputVolume2_CardioidLine", 21));
            InputVolumes1[MixerModeKind.LINE]             = Convert.ToInt16(key.GetValue("InputVolume1_Line", 0));
            InputVolumes2[MixerModeKind.LINE]             = Convert.ToInt16(key.GetValue("InputVolume2_Line", 0));
            // Needed because the direct dictionary writes above raise no notification of their
            // own.
            NotifyPropertyChanged("InputVolume1");
            NotifyPropertyChanged("InputVolume2");
            OutputVolume        = Convert.ToInt16(key.GetValue("OutputVolume", -30));
            // There is no default here: a missing Monitor value is read as null, which
            // Convert.ToInt16 turns into 0.
            Monitor             = Convert.ToInt16(key.GetValue("Monitor"));
            // The stored DWord is unboxed straight into the enum, so a value outside 0 to 2 is
            // kept as an unnamed enum value.
            Highpass            = (HighpassKind)key.GetValue("Highpass", HighpassKind.HP_LIN);
            Attenuation         = (AttenuationKind)key.GetValue("Attenuation", AttenuationKind.ATTEN_0);

            SampleRate          = Convert.ToUInt32( key.GetValue("SampleRate", 44100) );

            // Only the last-settings load reads BufferSize, and it reads it from
            // SettingsStorageGlobal, so loading the store key leaves BufferSize unchanged.
            if (store != true)
                BufferSize  = Convert.ToUInt32( SettingsStorageGlobal.GetValue("BufferSize", 1024 ) );
            this.EndUpdate();
        }

        public override void SaveSettingsToStorage( [MarshalAs(UnmanagedType.U1)] bool store)
        {
            RegistryKey key;

            if (store == true)
                key = SettingsStorageStore;
            else
                key = SettingsStorageLast;

            // Every per-mode gain is saved, not only the current mode's, so switching modes after
            // a reload restores each mode's own gains.
            key.SetValue("MixerMode", MixerMode, RegistryValueKind.DWord);
            key.SetValue("InputVolume1_XY", InputVolumes1[MixerModeKind.XY], RegistryValueKind.DWord);
            key.SetValue("InputVolume2_XY", InputVolumes2[MixerModeKind.XY], RegistryValueKind.DWord);
            key.SetValue("InputVolume1_Cardioid", InputVolumes1[MixerModeKind.CARDIOID], RegistryValueKind.DWord);
            key.SetValue("InputVolume2_Cardioid", InputVolumes2[MixerModeKind.CARDIOID], RegistryValueKind.DWord);
            key.SetValue("InputVolume1_CardioidLine", InputVolumes1[MixerModeKind.CARDIOID_LINE], RegistryValueKind.DWord);
            key.SetValue("InputVolume2_CardioidLine", InputVolumes2[MixerModeKind.CARDIOID_LINE], RegistryValueKind.DWord);
            key.SetValue("InputVolume1_Line", InputVolumes1[MixerModeKind.LINE], RegistryValueKind.DWord);
            key.SetValue("InputVolume2_Line", InputVolumes2[MixerModeKind.LINE], RegistryValueKind.DWord);

            key.SetValue("OutputVolume", OutputVolume, RegistryValueKind.DWord);
            key.SetValue("Monitor", Monitor, RegistryValueKind.DWord);
            key.SetValue("Highpass", Highpass, RegistryValueKind.DWord);
            key.SetValue("Attenuation", Attenuation, RegistryValueKind.DWord);
            key.SetValue("SampleRate", SampleRate, RegistryValueKind.DWord);

            // Mirrors the load: BufferSize goes to the global key, and only when the last settings
            // are saved.
            if (store != true)
                SettingsStorageGlobal.SetValue("BufferSize", BufferSize, RegistryValueKind.DWord);
        }

        public override string GetSettingsProperty(string name)
        {
            // proxy is built by Open.
            return proxy.GetSettingsProperty(name, this);
        }

        /// <summary>
        /// Brings settings and device together: the last stored settings go into the device, or
        /// with deviceToStorage the device's settings go into storage. The proxy compares the
        /// firmware version as major * 100 + minor * 10 + revision (0x0541, 5.4.1, gives 541).
        /// </summary>
        protected override void Open(UInt32 version, [MarshalAs(UnmanagedType.U1)] bool reload)
        {
            // reload is kept on the instance. When it is set, both cached device values go back to
            // 0, so the next SendStreamFormat call starts from 0 rather than from values of the
            // earlier session.
            this.reload = reload;
            if (reload)
            {
                samplerateOnDev = 0;
                buffersizeOnDev = 0;
            }
            // Example: 0x0185 gives 1 * 100 + 8 * 10 + 5 = 185, each nibble weighted as a decimal
            // digit. GetKeyValues is called once per Open, and its result serves every later query
            // until the next Open.
            proxy = new TUSBAudio.DGT650Proxy(StringDict, GetKeyValues(), (version >> 8) * 100 + (version >> 4 & 0xF) * 10 + (version & 0xF));

            // SyncSettings comes last, so reload and the new proxy are already in place when it
            // runs.
            SyncSettings();
        }

        public override void LoadSettingsFromDevice()
        {
            this.BeginUpdate();
            try
            {
                MixerMode           = (MixerModeKind)(int)GetDeviceValue("mixerMode");
                foreach (MixerModeKind mode in Enum.GetValues(typeof(MixerModeKind)))
                {
                    // Device keys are built from the enum name, for example
                    // inputVolume1.CARDIOID_LINE, so renaming a MixerModeKind member changes the
                    // key sent to the device.
                    InputVolumes1[mode] = Convert.ToInt16(GetDeviceValue("inputVolume1." + mode));
                    InputVolumes2[mode] = Convert.ToInt16(GetDeviceValue("inputVolume2." + mode));
                }
                NotifyPropertyChanged("InputVolume1");
                NotifyPropertyChanged("InputVolume2");
                OutputVolume        = Convert.ToInt16(GetDeviceValue("outputVolume"));
                Monitor             = Convert.ToInt16(GetDeviceValue("monitor"));
                Highpass            = (HighpassKind)(int)GetDeviceValue("highpass");
                Attenuation         = (AttenuationKind)(int)GetDeviceValue("attenuation");
                // The value read becomes both the setting and the cached device value, so right
                // after a load the two agree.
                SampleRate          = samplerateOnDev = (UInt32)GetDeviceValue("sampleRate");
                BufferSize          = buffersizeOnDev = (UInt32)GetDeviceValue("bufferSize");
            }
            finally
            {
                // The finally keeps BeginUpdate and EndUpdate paired when a device read throws,
                // even though earlier settings have already been replaced.
                this.EndUpdate();
            }
        }

        public override void SaveSettingsToDevice()
        {
            // Writes the backing fields directly, and sends every setting every time, so a change
            // to one normalized value resends the whole set.
            SetDeviceValue("mixerMode", (int)_MixerMode);
            foreach (MixerModeKind mode in Enum.GetValues(typeof(MixerModeKind)))
            {
                SetDeviceValue("inputVolume1." + mode, InputVolumes1[mode]);
                SetDeviceValue("inputVolume2." + mode, InputVolumes2[mode]);
            }
            SetDeviceValue("outputVolume", _OutputVolume);
            SetDeviceValue("monitor", _Monitor);
            SetDeviceValue("highpass", (int)_Highpass);
            SetDeviceValue("attenuation", (int)_Attenuation);
            // Sample rate and buffer size go through SendStreamFormat, which receives the cached
            // device values by reference.
            SendStreamFormat(_SampleRate, ref samplerateOnDev, _BufferSize, ref buffersizeOnDev);
        }

        /// <summary>
        /// Peak and RMS of both inputs and of the output pair; input_overflow holds one clip bit
        /// per input. meterErrorTicks counts the failed reads in a row.
        /// </summary>
        public override void ReadVolumes()
        {
            try
            {
                InputVolumePeak  = ReadMeters("inputVolumePeak", 2);
                InputVolumeRMS   = ReadMeters("inputVolumeRMS", 2);
                OutputVolumePeak = ReadMeters("outputVolumePeak", 2);
                OutputVolumeRMS  = ReadMeters("outputVolumeRMS", 2);
                // Example: an overflow word of 2 sets only InputClipping2; a word of 3 sets both.
                input_overflow = (UInt32)GetDeviceValue("inputOverflow");
                InputClipping1 = (input_overflow & 1) != 0;
                InputClipping2 = (input_overflow & 2) != 0;
                // The counter resets only after all five reads have succeeded; any
                // DeviceInterfaceException leaves it incremented and is rethrown to the caller.
                meterErrorTicks = 0;
            }
            catch (DeviceInterfaceException)
            {
                meterErrorTicks++;
                throw;
            }
        }

        #endregion methods



        #region properties
        public override String FW_URL_BASE
        {
            get
            {
                return "http://www.device-vendor.example";
            }
        }

        public override String FW_URL1
        {
            get
            {
                return "/driver/query?device=DGT650";
            }
        }

        public override String FW_URL2
        {
            get
            {
                return "/driver/download?uid={0}";
            }
        }

        public override String SUPPORT_URL
        {
            get
            {
                return "https://support.device-vendor.example/dgt650-support";
            }
        }

        public MixerModeKind MixerMode
        {
            get { return _MixerMode; }

            set
            {
                // Changing mode changes which dictionary entry the gain properties read, so all
                // gain properties are re-announced.
                if (value != _MixerMode)
                {
                    _MixerMode = value;
                    NotifySettingsChanged("MixerMode");
                    NotifySettingsChanged("MixerModeUi");

                    NotifyPropertyChanged("InputVolume1");
                    NotifyPropertyChanged("InputVolume2");
                    NotifyPropertyChanged("InputVolume1DB");
                    NotifyPropertyChanged("InputVolume2DB");
                }
            }
        }

        public override EnumMixerMode MixerModeUi
        {
            get
            {
                // LINE shows as STEREO_LINE; XY, and any value without a case, shows as XY.
                switch (_MixerMode)
                {
                    case MixerModeKind.CARDIOID:
                        return EnumMixerMode.CARDIOID;
                    case MixerModeKind.CARDIOID_LINE:
                        return EnumMixerMode.CARDIOID_LINE;
                    case MixerModeKind.LINE:
                        return EnumMixerMode.STEREO_LINE;
                }
                return EnumMixerMode.XY;
            }
            set
            {
                // Any EnumMixerMode other than the three listed sets XY, so the four handled modes
                // round-trip through getter and setter.
                switch (value)
                {
                    case EnumMixerMode.CARDIOID:
                        MixerMode = MixerModeKind.CARDIOID;
                        break;
                    case EnumMixerMode.CARDIOID_LINE:
                        MixerMode = MixerModeKind.CARDIOID_LINE;
                        break;
                    case EnumMixerMode.STEREO_LINE:
                        MixerMode = MixerModeKind.LINE;
                        break;
                    default:
                        MixerMode = MixerModeKind.XY;
                        break;
                }
            }
        }

        public double OutputVolumeNormal
        {
            get
            {
                // check if the value had been changed from the outside
                short v = (short)((_OutputVolumeNormal * 15360.0 - 15360.0 - 128.0) * (1.0 / 256.0)); // to internal value
                // Example: a stored normal of 0.5 gives (7680 - 15360 - 128) / 256 = -30.5,
                // truncated to -30. If _OutputVolume is -30 the stored value is kept; otherwise it
                // is rebuilt as (_OutputVolume * 256 + 15360) / 15360, so -30 maps back to 0.5.
                if (v != _OutputVolume)
                {
                    _OutputVolumeNormal = (_OutputVolume * 256.0 + 15360.0) / 15360.0; // to outside
                }
                return _OutputVolumeNormal;
            }
            set
            {
                // The raw value is stored before conversion, so the getter returns it unchanged
                // for as long as it still converts to _OutputVolume.
                _OutputVolumeNormal = value;
                // convert to internal value
                short v = (short)(((value * 15360.0 - 15360.0 - 128.0) * (1.0 / 256.0)));
                // Subtracting 128, half of one 256 step, before a cast that truncates toward zero
                // rounds negative results to the nearest step: -30.3 steps become -30 and -30.6
                // become -31. A value of 1.0 maps to 0.
                if (v != _OutputVolume)
                {
                    // Writes the field directly, so the OutputVolume setter's notifications are
                    // not raised here.
                    _OutputVolume = v;
                    SaveSettingsToDevice();
                }
            }
        }

        public override double MonitorNormal
        {
            get
            {
                // _Monitor * 1280 is integer arithmetic before the division by 25600.0; the result
                // is _Monitor / 20, so 20 maps to 1.0.
                return _Monitor * 1280 / 25600.0;
            }
            set
            {
                // convert to dB
                short v = (short)((value * 25600.0 + 640) / 1280);
                // Adding 640, half of 1280, before truncation rounds non-negative input to the
                // nearest step: 0.53 gives 10.6 + 0.5 = 11.1, stored as 11.
                if (v != _Monitor)
                {
                    _Monitor = v;
                    SaveSettingsToDevice();
                }
            }
        }

        public Int16 InputVolume1
        {
            // Reads the entry for the current MixerMode, so the same property shows a different
            // gain after a mode change.
            get { return InputVolumes1[MixerMode]; }
            set
            {
                if (value != InputVolumes1[MixerMode])
                {
                    InputVolumes1[MixerMode] = value;
                    NotifySettingsChanged("InputVolume1");
                    NotifyPropertyChanged("InputVolume1DB");
                }
            }
        }

        public String InputVolume1DB
        {
            get {
            // Calls the proxy, so it throws NullReferenceException before Open. In other modes the
            // gain is rounded to an even number with banker's rounding: 21 gives Math.Round(10.5)
            // = 10, shown as 20, and 23 gives 12, shown as 24.
            return MixerMode == MixerModeKind.CARDIOID ? "" :
                string.Format("{0}: {1} dB", proxy.GetSettingsProperty("inputGain1.text",this), Math.Round(InputVolume1 * 0.5) * 2.0); }
        }


        public Int16 InputVolume2
        {
            get { return InputVolumes2[MixerMode]; }
            set
            {
                if (value != InputVolumes2[MixerMode])
                {
                    InputVolumes2[MixerMode] = value;
                    NotifySettingsChanged("InputVolume2");
                    NotifyPropertyChanged("InputVolume2DB");
                }
            }
        }
        public String InputVolume2DB
        {
            // Unlike InputVolume1DB it builds a label in every mode. The same even rounding
            // applies, so 7 gives Math.Round(3.5) = 4, shown as 8.
            get { return string.Format("{0}: {1} dB", proxy.GetSettingsProperty("inputGain2.text",this), Math.Round(InputVolume2 * 0.5) * 2.0 ); }
        }

        public Int16 OutputVolume
        {
            get { return _OutputVolume; }
            set
            {
                if (value != _OutputVolume)
                {
                    _OutputVolume = value;
                    // Also announces OutputVolumeNormal, whose getter notices the new
                    // _OutputVolume and rebuilds its value.
                    NotifySettingsChanged("OutputVolume");
                    NotifyPropertyChanged("OutputVolumeDB");
                    NotifyPropertyChanged("OutputVolumeNormal");
                }
            }
        }

        public Int16 Monitor
        {
            get { return _Monitor; }
            set
            {
                if (value != _Monitor)
                {
                    _Monitor = value;
                    NotifySettingsChanged("Monitor");
                    NotifySettingsChanged("MonitorNormal");
                }
            }
        }

        public HighpassKind Highpass
        {
            get { return _Highpass; }
            set
            {
                if (value != _Highpass)
                {
                    _Highpass = value;
                    NotifySettingsChanged("Highpass");
                    NotifySettingsChanged("HighpassUi");
                }
            }
        }

        public override Int32 HighpassUi
        {
            get
            {
                return (Int32)_Highpass;
            }
            set
            {
                // The int is cast without a range check, so 5 would be stored as an unnamed
                // HighpassKind.
                Highpass = (HighpassKind)value;
            }
        }

        public AttenuationKind Attenuation
        {
            get { return _Attenuation; }
            set
            {
                if (value != _Attenuation)
                {
                    _Attenuation = value;
                    NotifySettingsChanged("Attenuation");
                    NotifySettingsChanged("AttenuationUi");
                }
            }
        }

        public override Int32 AttenuationUi
        {
            get
            {
                return (Int32)_Attenuation;
            }
            set
            {
                // Same unchecked cast as HighpassUi.
                Attenuation = (AttenuationKind)value;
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
                    // Reaches the device only through SendStreamFormat in SaveSettingsToDevice,
                    // together with BufferSize.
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



        #region backing fields

        /// <summary>
        /// Public backing fields. Writing them directly skips every notification, as the normalized
        /// setters and the storage and device loads do.
        /// </summary>
        public MixerModeKind           _MixerMode;



        public double                  _OutputVolumeNormal;

        /// <summary>
        /// Must hold an entry for every MixerModeKind, or the indexers in the gain properties and
        /// the device loops throw KeyNotFoundException.
        /// </summary>
        public System.Collections.Generic.Dictionary<MixerModeKind,Int16> InputVolumes1;
        public System.Collections.Generic.Dictionary<MixerModeKind,Int16> InputVolumes2;

        public Int16    _OutputVolume;
        public Int16    _Monitor;
        public HighpassKind    _Highpass;
        public AttenuationKind _Attenuation;
        public UInt32   _SampleRate;
        public UInt32   _BufferSize;

        #endregion


        #endregion

    }
}
