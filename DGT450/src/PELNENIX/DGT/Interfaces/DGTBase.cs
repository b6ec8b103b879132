/*
 * Abstract base for devices driven through a native USB audio API table. It holds the API pointer
 * and a native handle, where a non-zero handle means the device is open. It also gives derived
 * classes shared helpers: FxLimit clamps effect values and logs when it does, and CheckStatus
 * turns non-zero native status codes into DeviceInterfaceException. Derived classes supply the
 * open logic, settings storage, device properties and device instance ID lookup.
 */
using System;
using System.Runtime.InteropServices;

namespace PELNENIX.DGT.Interfaces
{
    public abstract partial class DGTBase : Device
    {
        protected unsafe TUsbAudioApiDll* api;
        protected EnumDeviceType deviceType;
        /// <summary>
        /// Zero means not opened, and IsOpened tests exactly this value.
        /// </summary>
        internal uint handle             = 0;

        internal bool reload             = false;
        internal int meterErrorTicks = 0;
        /// <summary>
        /// In the code here, only the instance CheckStatus sets this, and IsDeviceError reports it.
        /// </summary>
        internal bool deviceError        = false;

        // pure virtual functions (needs to be implemented in derived)
        protected abstract void Open(UInt32 version, [MarshalAs(UnmanagedType.U1)] bool reload);

        public abstract override void LoadSettingsFromStorage([MarshalAs(UnmanagedType.U1)] bool store);
        public abstract override void SaveSettingsToStorage([MarshalAs(UnmanagedType.U1)] bool store);

        public abstract override void LoadSettingsFromDevice();
        public abstract override void SaveSettingsToDevice();

        public abstract override string GetSettingsProperty(String name);

        public abstract override void ReadVolumes();

        public abstract override String FW_URL1 { get; }
        public abstract override String FW_URL2 { get; }
        public abstract override UInt32 SampleRate { get; set; }
        public abstract override UInt32 BufferSize { get; set; }
        public abstract override Int32 HighpassUi { get; set; }
        public abstract override Int32 AttenuationUi { get; set; }
        public abstract override EnumMixerMode MixerModeUi { get; set; }
        public abstract override double MonitorNormal { get; set; }

        public unsafe TUsbAudioApiDll* GetApi()
        {
            return api;
        }

        [return:MarshalAs(UnmanagedType.U1)]
        public override bool IsOpened()
        {
            return handle != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool HasLeds()
        {
            return false;
        }


        /// <summary>
        /// bool fx values are not supported, always throws
        /// </summary>
        /// <param name="instance"> 0 = default </param>
        /// <param name="prop"> key for obtaining the fx </param>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool GetFxBool(int instance, FxProp prop)
        {
            // Always throws, whatever the arguments, because bool effect values are not supported
            // by this base.
            throw new Exception(String.Format("GetFx(): instance= {0}, prop= {1} not supported for bool", instance, prop));
        }
        
      

        public override int SetLedSettings(LedSettings settings)
        {
            if (ExceptionHandler != null)
                ExceptionHandler.Log(String.Format("SetLedSettings(): Not implemented for {0}.\n", Description));
            // Returns -1 to signal the operation is unsupported, and logs only when an
            // ExceptionHandler is set.
            return -1;
        }

      
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool IsDeviceError()
        {
            return deviceError;
        }

        public override EnumDeviceType DeviceType
        {
            get
            {
                return deviceType;
            }
        }

        #region derived class utility functions
        // limit value to a given range. If this happens type and range of limitation is logged
        internal double FxLimit(int fxType, int fxKey, double min, double max, double value)
        {
            // Example: with min 0, max 10 and value 12, the second branch logs 12 limited to 10
            // and returns 10.
            if (value < min)
            {
                if (ExceptionHandler != null)
                    ExceptionHandler.Log(String.Format("PELNENIX::DGT::Interfaces::DGTBase::FxLimit(): fxType= {0}, fxKey= {1}, value= {2} limited to {3}.\n", fxType, fxKey, value, min));
                return min;
            }
            else if (value > max)
            {
                if (ExceptionHandler != null)
                    ExceptionHandler.Log(String.Format("PELNENIX::DGT::Interfaces::DGTBase::FxLimit(): fxType= {0}, fxKey= {1}, value= {2} limited to {3}.\n", fxType, fxKey, value, max));
                return max;
            }
            // A NaN value fails both comparisons and is returned unchanged, without logging.
            return value;
        }

        /// <summary>
        /// This static overload uses the API pointer passed in and does not touch deviceError, so
        /// it works without a device instance.
        /// </summary>
        internal unsafe static void CheckStatus(TUsbAudioApiDll* api, UInt32 status, String errorMessage)
        {
            // A status of 0 is success; any other value throws, with text from GetStatusCodeString
            // for that status.
            if (0 != status)
            {
                throw new DeviceInterfaceException(errorMessage, GetStatusCodeString(api, status));
            }
        }

        internal unsafe void CheckStatus(UInt32 status, String errorMessage)
        {
            if (0 != status)
            {
                // The flag is set before throwing, so it stays set even if the caller catches the
                // exception.
                deviceError = true;
                throw new DeviceInterfaceException(errorMessage, GetStatusCodeString(api, status));
            }
        }
        #endregion

        #region internal utility functions
        private static unsafe UsbAudioIsoStreamStatistics GetIsoStreamStatistics(tagTUsbAudioIsoStreamStatistics* ts)
        {
            UsbAudioIsoStreamStatistics stats = new UsbAudioIsoStreamStatistics();
            // Reads the native statistics as five consecutive 32-bit integers in field order, at
            // offsets 0 to 4, and reinterprets each as unsigned.
            stats.inUse = (uint)*((int*)ts + 0);
            stats.errRestartInitiated = (uint)*((int*)ts + 1);
            stats.errInvalidPacketSize = (uint)*((int*)ts + 2);
            stats.errIsoBufferFailed = (uint)*((int*)ts + 3);
            stats.errIsoPacketFailed = (uint)*((int*)ts + 4);
            return stats;
        }

        protected abstract string[] GetNewDeviceInstanceIDs(int deviceCount);

        protected abstract string[] GetDeviceInstanceIDs();


        #endregion
    }
}
