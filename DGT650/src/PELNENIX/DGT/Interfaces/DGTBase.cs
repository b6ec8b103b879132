/*
 * The abstract base for USB audio devices reached through a native API table (`api`) and a device
 * handle, where a nonzero handle means the device is open. The instance `CheckStatus` turns
 * nonzero native status codes into `DeviceInterfaceException`s and sets the error flag that
 * `IsDeviceError` reports. `FxLimit` clamps effect parameter values into range and logs each
 * correction. Features this base does not support answer with false, -1 or an exception.
 * Subclasses supply opening, settings storage and transfer, and the abstract properties.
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
        /// Zero means no device is open, and `IsOpened` tests exactly this.
        /// </summary>
        internal uint handle;
        internal bool reload;
        internal int meterErrorTicks;
        /// <summary>
        /// Only the instance `CheckStatus` sets this, on any nonzero status, and nothing here
        /// clears it.
        /// </summary>
        internal bool deviceError;

        public unsafe TUsbAudioApiDll* GetApi()
        {
            return this.api;
        }

        protected abstract void Open(uint version, [MarshalAs(UnmanagedType.U1)] bool reload);

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool IsOpened()
        {
            return this.handle != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool HasLeds()
        {
            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool GetFxBool(int instance, PELNENIX.DGT.Interfaces.FxProp prop)
        {
            // This throws for every instance and prop, so a subclass must override it to support
            // any bool effect property.
            throw new Exception(string.Format("GetFx(): instance= {0}, prop= {1} not supported for bool", instance, prop));
        }

        public override int SetLedSettings(LedSettings settings)
        {
            if (this.ExceptionHandler != null)
                this.ExceptionHandler.Log(string.Format("SetLedSettings(): Not implemented for {0}.\n", this.Description));
            // The -1 result always signals the call was unsupported; the log entry is written only
            // when an `ExceptionHandler` is attached.
            return -1;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool IsDeviceError()
        {
            return this.deviceError;
        }

        public abstract override void LoadSettingsFromStorage([MarshalAs(UnmanagedType.U1)] bool store);

        public abstract override void SaveSettingsToStorage([MarshalAs(UnmanagedType.U1)] bool store);

        public abstract override void LoadSettingsFromDevice();

        public abstract override void SaveSettingsToDevice();

        public abstract override string GetSettingsProperty(string name);

        public abstract override void ReadVolumes();

        public abstract override string FW_URL1 { get; }

        public abstract override string FW_URL2 { get; }

        public abstract override uint SampleRate { get; set; }

        public abstract override uint BufferSize { get; set; }

        public abstract override int HighpassUi { get; set; }

        public abstract override int AttenuationUi { get; set; }

        public abstract override EnumMixerMode MixerModeUi { get; set; }

        public abstract override double MonitorNormal { get; set; }

        public override EnumDeviceType DeviceType
        {
            get
            {
                return this.deviceType;
            }
        }

        /// <summary>
        /// With min 0, max 10 and value 12, this logs and returns 10. A NaN value fails both
        /// comparisons and is returned unchanged and unlogged.
        /// </summary>
        internal double FxLimit(int fxType, int fxKey, double min, double max, double value)
        {
            if (value < min)
            {
                if (this.ExceptionHandler != null)
                    this.ExceptionHandler.Log(string.Format("PELNENIX::DGT::Interfaces::DGTBase::FxLimit(): fxType= {0}, fxKey= {1}, value= {2} limited to {3}.\n", fxType, fxKey, value, min));
                return min;
            }
            if (value > max)
            {
                if (this.ExceptionHandler != null)
                    this.ExceptionHandler.Log(string.Format("PELNENIX::DGT::Interfaces::DGTBase::FxLimit(): fxType= {0}, fxKey= {1}, value= {2} limited to {3}.\n", fxType, fxKey, value, max));
                return max;
            }
            return value;
        }

        /// <summary>
        /// Status 0 is success; this static form takes the API explicitly and leaves `deviceError`
        /// untouched.
        /// </summary>
        internal static unsafe void CheckStatus(TUsbAudioApiDll* api, uint status, string errorMessage)
        {
            if (status != 0)
                throw new DeviceInterfaceException(errorMessage, DGTBase.GetStatusCodeString(api, status));
        }

        internal unsafe void CheckStatus(uint status, string errorMessage)
        {
            if (status == 0)
                return;
            // The flag is set before throwing so that `IsDeviceError` still reports true after a
            // caller catches the exception.
            this.deviceError = true;
            throw new DeviceInterfaceException(errorMessage, DGTBase.GetStatusCodeString(this.api, status));
        }

        /// <summary>
        /// This reads five consecutive 32-bit ints at byte offsets 0, 4, 8, 12 and 16 of the native
        /// struct, reinterpreting each as uint.
        /// </summary>
        private static unsafe UsbAudioIsoStreamStatistics GetIsoStreamStatistics(tagTUsbAudioIsoStreamStatistics* ts)
        {
            return new UsbAudioIsoStreamStatistics()
            {
                inUse = (uint)*(int*)ts,
                errRestartInitiated = (uint)*(int*)((IntPtr)ts + 4),
                errInvalidPacketSize = (uint)*(int*)((IntPtr)ts + 8),
                errIsoBufferFailed = (uint)*(int*)((IntPtr)ts + 12),
                errIsoPacketFailed = (uint)*(int*)((IntPtr)ts + 16)
            };
        }

        protected abstract string[] GetNewDeviceInstanceIDs(int deviceCount);

        protected abstract string[] GetDeviceInstanceIDs();
    }
}
