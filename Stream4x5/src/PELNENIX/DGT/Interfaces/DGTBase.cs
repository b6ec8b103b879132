using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;

namespace PELNENIX.DGT.Interfaces
{
    public unsafe abstract partial class DGTBase : Device
    {
        /// <summary>
        /// Every native call to the USB audio library goes through this table, so it must be set
        /// before any method that passes it on is used.
        /// </summary>
        protected unsafe TUsbAudioApiDll* api; // pointer to all DLL function pointer

        protected EnumDeviceType deviceType;

        /// <summary>
        /// Zero means no device is open; IsOpened relies on that.
        /// </summary>
        internal uint handle; // handle to our device
        internal bool reload; // reload after firmware update? 
        internal int meterErrorTicks; // ticks IdentifyDevice failed
        /// <summary>
        /// Set by the instance CheckStatus as soon as a native call reports an error, so streaming
        /// is not started on a device in a failed state.
        /// </summary>
        internal bool deviceError; // if true, our device has problems, then we don't stream



        protected abstract void Open(uint version, [MarshalAs(UnmanagedType.U1)] bool reload);


        /// <summary>
        /// Load Settings from either local reg or store and reflect the value in the sound device
        /// </summary>
        /// <param name="store">true/false; true→ load from PELNENIX/DGT/Store, false→ load from PELNENIX/DGT/LastValues</param>
        public abstract override void LoadSettingsFromStorage([MarshalAs(UnmanagedType.U1)] bool store);


        /// <summary>
        /// Saves the current setting in the registry. 
        /// </summary>
        /// <param name="store">true/false; true → save in PELNENIX/DGT/Store, false → in PELNENIX/DGT/LastValues</param>
        public abstract override void SaveSettingsToStorage([MarshalAs(UnmanagedType.U1)] bool store);

        public abstract override void LoadSettingsFromDevice();




        /// <summary>
        /// Stores the current settings in the device. Call this after each change
        /// </summary>
        public abstract override void SaveSettingsToDevice();


        /// <summary>
        /// Hands out the raw native table. It is only valid while this object still holds it.
        /// </summary>
        public unsafe TUsbAudioApiDll* GetApi()
        {
            return this.api;
        }

        /// <summary>
        /// Get the settings property. Not the DSPNext value, but the property that defined in FloatValue and TextValue part in DGTSettings dictionary.
        /// </summary>
        /// <param name="name">The required setting name</param>
        /// <returns>The string of the property</returns>
        public abstract override string GetSettingsProperty(string name);

        public abstract override void ReadVolumes();

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool IsOpened()
        {
            // A handle of 0 is treated as closed, so Open must leave a non-zero handle on success.
            return this.handle != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool HasLeds()
        {
            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool GetFxBool(int instance, FxProp prop)
        {
            // No bool effect properties exist for this device family, so every request fails
            // loudly rather than returning a made-up value.
            throw new Exception(String.Format("GetFx(): instance= {0}, prop= {1} not supported for bool", instance, prop));
        }

        public override int SetLedSettings(LedSettings settings)
        {
            // Reports -1 to callers and only logs, because these devices have no LEDs (see
            // HasLeds).
            if(ExceptionHandler != null) ExceptionHandler.Log(String.Format( "SetLedSettings(): Not implemented for {0}.\n", Description));
            return -1;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool IsDeviceError()
        {
            return this.deviceError;
        }

        public abstract override String FW_URL1 { get; }
        public abstract override String FW_URL2 { get; }

        public override EnumDeviceType DeviceType
        {
            get { return deviceType;  }
        }

        public abstract override UInt32 SampleRate
        {
            get;
            set;
        }

        public abstract override UInt32 BufferSize
        {
            get;
            set;
        }

        public abstract override int HighpassUi
        {
            get;
            set;
        }

        public abstract override int AttenuationUi
        {
            get;
            set;
        }

        public abstract override EnumMixerMode MixerModeUi
        {
            get;
            set;
        }

        public abstract override double MonitorNormal
        {
            get;
            set;
        }



        /**
         * Helper function for fx parameter checkings
         */
        internal double FxLimit(int fxType, int fxKey, double min, double max, double value)
        {
            // Clamps an effect value into [min, max] and logs when it had to. For example, 1.3
            // with min 0 and max 1 gives 1 plus a log line; NaN fails both tests and is returned
            // unchanged.
            if (value < min)
            {
                if(ExceptionHandler != null) ExceptionHandler.Log(String.Format("PELNENIX::DGT::Interfaces::DGTBase::FxLimit(): fxType= {0}, fxKey= {1}, value= {2} limited to {3}.\n", fxType, fxKey, value, min));
                return min;
            }
            else if (value > max)
            {
                if(ExceptionHandler != null) ExceptionHandler.Log(String.Format("PELNENIX::DGT::Interfaces::DGTBase::FxLimit(): fxType= {0}, fxKey= {1}, value= {2} limited to {3}.\n", fxType, fxKey, value, max));
                return max;
            }
            else
            {
                return value;
            }
        }


        /**
         * Check error status. Throw an exception is given status is not 0
         */
        internal static unsafe void CheckStatus(TUsbAudioApiDll* api, UInt32 status, string errorMessage)
        {
            // Zero is the only success code; any other status becomes a DeviceInterfaceException
            // carrying the library's text for that code. This static form leaves deviceError
            // alone.
            if (status != 0)
            {
                throw new DeviceInterfaceException(errorMessage, GetStatusCodeString(api, status));
            }
        }

        protected abstract String[] GetNewDeviceInstanceIDs(int deviceCount);
        protected abstract String[] GetDeviceInstanceIDs();
        /**
         * @overload
         */
        internal unsafe void CheckStatus(UInt32 status, string errorMessage)
        {
            if (status != 0)
            {
                // The flag is set before throwing, so the device stays marked as failed even if
                // the caller catches the exception.
                this.deviceError = true; // so we don't stream
                throw new DeviceInterfaceException(errorMessage, GetStatusCodeString(api, status));
            }
        }


        
        /// <summary>
        /// Copies the native statistics block field by field, as five consecutive 32-bit integers
        /// at byte offsets 0, 4, 8, 12 and 16. That layout must match the native struct exactly.
        /// </summary>
        private static unsafe UsbAudioIsoStreamStatistics GetIsoStreamStatistics(tagTUsbAudioIsoStreamStatistics* ts)
        {
            var stat= new UsbAudioIsoStreamStatistics();

            // tagTUsbAudioIsoStreamStatistics struct
            stat.inUse = (UInt32)(*((int*)(ts)));
            stat.errRestartInitiated = (UInt32)(*((int*)((byte*) ts + 4)));
            stat.errInvalidPacketSize = (UInt32)(*((int*)((byte*) ts + (2*4))));
            stat.errIsoBufferFailed = (UInt32)(*((int*)((byte*)ts + (3*4))));
            stat.errIsoPacketFailed = (UInt32)(*((int*)((byte*)ts + (4*4))));

            return stat;
        }
    }
}
