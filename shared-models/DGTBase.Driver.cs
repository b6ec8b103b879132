/*
 * Connects one instance to the USB audio driver and to its named device values. Enumerate fills
 * the instance-ID list, Open finds this instance's position in that list, opens it and hands the
 * firmware version to the model's Open(version, reload), which ends with SyncSettings. After that
 * every member reads or writes values through GetDeviceValue and SetDeviceValue, whose names are
 * built from the integer values of the enums. Those two calls use the api pointer and handle set
 * by Open, so Open must come first; each driver status goes through CheckStatus.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PELNENIX.DGT.Interfaces
{
    /// <summary>
    /// The part of DGTBase all models share: constructors, enumerate/open/close through the driver,
    /// and the values every model keeps on the device by name.
    /// </summary>
    public abstract partial class DGTBase
    {
        /// <summary>
        /// Set on every Open(reload, deviceToStorage) call; SyncSettings reads it to choose the
        /// direction of the copy.
        /// </summary>
        internal bool deviceToStorage = false;
        /// <summary>
        /// False until the first SyncSettings. After that, storage is not read again, so a reopened
        /// device gets the values kept in memory.
        /// </summary>
        private bool settingsLoaded = false;

        #region constructors
        public DGTBase(EnumDeviceType type, String instanceID, Dictionary<String, String> strDict, IExceptionHandler handler) : base(instanceID, strDict, handler)
        {
            deviceType = type;
        }

        public DGTBase(EnumDeviceType type, Dictionary<String, String> strDict, IExceptionHandler handler) : base(strDict, handler)
        {
            deviceType = type;
        }
        #endregion constructors

        #region driver
        internal static unsafe String GetStatusCodeString(TUsbAudioApiDll* api, UInt32 status)
        {
            return api->GetStatusText(status);
        }

        public override unsafe void Enumerate(Dictionary<String, String> strDict)
        {
            // The pointer from Load is kept in api; every other member calls the driver through
            // it.
            api = TUsbAudioApiDll.Load();
            CheckStatus(api->EnumerateDevices(), "Enumerate(): {0}");
            // The array returned for the device count is filled in place, one ID per driver index,
            // starting at 0.
            String[] ids = GetNewDeviceInstanceIDs((int)api->GetDeviceCount());
            for (uint i = 0; i < ids.Length; i++)
                CheckStatus(api->GetDeviceInstanceId(i, out ids[i]), "Enumerate(): {0}");
        }

        /// <summary>
        /// Opens the device with our InstanceID in the last enumeration, reads its identity and
        /// hands the firmware version to the model's Open(version, reload).
        /// </summary>
        public override unsafe void Open([MarshalAs(UnmanagedType.U1)] bool reload, [MarshalAs(UnmanagedType.U1)] bool deviceToStorage = false)
        {
            String serial;
            UInt32 version;

            api = TUsbAudioApiDll.Load();
            // The index is this InstanceID's position in the enumerated list. If the ID is
            // missing, IndexOf gives -1, which becomes 4294967295 as a uint and is passed on as
            // is.
            uint index = (uint)Array.IndexOf(GetDeviceInstanceIDs(), InstanceID);
            CheckStatus(api->OpenDevice(index, out handle), "Open(): {0}");
            CheckStatus(api->GetSerialNumber(index, out serial), "Open(): {0}");
            CheckStatus(api->GetFirmwareVersion(index, out version), "Open(): {0}");
            Description = GetType().Name;
            SerialNumber = serial;
            // Four hex digits, for example 0x0102 gives "0102"; GetUsbAudioDeviceStatistics parses
            // this string back with base 16.
            FirmwareVersion = String.Format("{0:X4}", version);
            // Stored before the model's Open runs, because SyncSettings at its end reads it.
            this.deviceToStorage = deviceToStorage;
            Open(version, reload);
        }

        public override unsafe void Close()
        {
            if (handle != 0)
            {
                // The handle is cleared before the status is checked, so a second Close sees 0 and
                // does not call CloseDevice again.
                UInt32 status = api->CloseDevice(handle);
                handle = 0;
                CheckStatus(status, "Close(): {0}");
            }
        }

        public override void Cleanup()
        {
            Close();
        }

        public override unsafe void CheckLibraryVersion()
        {
            LibraryVersion = api->GetLibraryVersion();
        }

        /// <summary>
        /// The device is closed while its firmware is downloaded, so it is addressed by index.
        /// </summary>
        public override unsafe void DownloadFirmware(byte[] buf)
        {
            // The same lookup as Open, by position in the enumerated list, since no handle is used
            // here.
            uint index = (uint)Array.IndexOf(GetDeviceInstanceIDs(), InstanceID);
            CheckStatus(api->DownloadFirmware(index, buf), "DownloadFirmware(): {0}");
        }

        /// <summary>
        /// sampleRate.modeN/itemN and bufferSize.modeN/itemN for the proxies, from what the driver offers.
        /// </summary>
        protected unsafe Dictionary<String, String> GetKeyValues()
        {
            Dictionary<String, String> keyval = new Dictionary<String, String>();
            UInt32[] rates;
            UInt32[] sizes;

            CheckStatus(api->GetSampleRates(handle, out rates), "GetSampleRates(): {0}");
            for (int i = 0; i < rates.Length; i++)
            {
                // "mode" holds the raw number and "item" the display text, with keys numbered in
                // driver order. For example, rates {44100, 48000} give sampleRate.mode1 = "48000"
                // and sampleRate.item1 formatted with NumberHz.
                keyval["sampleRate.mode" + i] = rates[i].ToString();
                keyval["sampleRate.item" + i] = String.Format(StringDict["NumberHz"], rates[i]);
            }
            // Buffer sizes are asked for without the handle, and mode and item carry the same
            // text.
            CheckStatus(api->GetBufferSizes(out sizes), "GetBufferSizes(): {0}");
            for (int i = 0; i < sizes.Length; i++)
            {
                keyval["bufferSize.mode" + i] = sizes[i].ToString();
                keyval["bufferSize.item" + i] = sizes[i].ToString();
            }
            return keyval;
        }

        /// <summary>
        /// The last step of every model's Open: the last stored settings go into the device, or
        /// with deviceToStorage the device's settings go into storage. A device opened again (after
        /// an enumeration or a firmware update) gets the settings it had.
        /// </summary>
        protected void SyncSettings()
        {
            // The device is the source here: its values are read and then written to storage.
            if (deviceToStorage)
            {
                LoadSettingsFromDevice();
                SaveSettingsToStorage(false);
            }
            else
            {
                // Storage is read only on the first sync. A later reopen sends the settings in
                // memory, which carry any changes made since.
                if (!settingsLoaded)
                    LoadSettingsFromStorage(false);
                SaveSettingsToDevice();
            }
            // Set in both branches, so even a device-to-storage sync stops later opens from
            // reading storage.
            settingsLoaded = true;
        }

        /// <summary>
        /// Sample rate and buffer size restart the stream, so they are sent only when they differ
        /// from what the device has.
        /// </summary>
        protected void SendStreamFormat(UInt32 sampleRate, ref UInt32 samplerateOnDev, UInt32 bufferSize, ref UInt32 buffersizeOnDev)
        {
            if (sampleRate != samplerateOnDev)
            {
                // The cached device value is updated only after SetDeviceValue returns, so a
                // failing send leaves the cache unchanged.
                SetDeviceValue("sampleRate", sampleRate);
                samplerateOnDev = sampleRate;
            }
            if (bufferSize != buffersizeOnDev)
            {
                SetDeviceValue("bufferSize", bufferSize);
                buffersizeOnDev = bufferSize;
            }
        }

        /// <summary>
        /// The meter values name0 to name{count-1} of the device.
        /// </summary>
        protected Int16[] ReadMeters(String name, int count)
        {
            Int16[] values = new Int16[count];
            for (int i = 0; i < count; i++)
                values[i] = Convert.ToInt16(GetDeviceValue(name + i));
            return values;
        }

        internal unsafe double GetDeviceValue(String name)
        {
            double value;
            CheckStatus(api->GetValue(handle, name, out value), "GetValue(" + name + "): {0}");
            return value;
        }

        internal unsafe void SetDeviceValue(String name, double value)
        {
            CheckStatus(api->SetValue(handle, name, value), "SetValue(" + name + "): {0}");
        }
        #endregion driver

        #region meters, mixer, ducker, fx
        public override void UpdateMeter(MeterData data)
        {
            // The key is built from the enum integers, for example channel type 1, index 0,
            // position 2 and type 0 give "meter.1.0.2.0". pcount counts the reads.
            data.val = GetDeviceValue(String.Format("meter.{0}.{1}.{2}.{3}", (int)data.channelType, data.channelIndex, (int)data.meterPos, (int)data.meterType));
            data.pcount++;
        }

        public override void SetOutAttenuation(MeterData.ChannelType channelType, int channelIndex, double value)
        {
            // The same key serves both GetOutAttenuation and SetOutAttenuation, so a read returns
            // what was last set on the device under that channel.
            SetDeviceValue(String.Format("outAttenuation.{0}.{1}", (int)channelType, channelIndex), value);
        }

        public override double GetOutAttenuation(MeterData.ChannelType channelType, int channelIndex)
        {
            return GetDeviceValue(String.Format("outAttenuation.{0}.{1}", (int)channelType, channelIndex));
        }

        public override void SetMixerWeight(MeterData.ChannelType inType, int inIndex, MeterData.ChannelType outType, int outIndex, double value)
        {
            // Four parts: input type and index, then output type and index, for example
            // "mixerWeight.0.3.1.0".
            SetDeviceValue(String.Format("mixerWeight.{0}.{1}.{2}.{3}", (int)inType, inIndex, (int)outType, outIndex), value);
        }

        public override double GetMixerWeight(MeterData.ChannelType inType, int inIndex, MeterData.ChannelType outType, int outIndex)
        {
            return GetDeviceValue(String.Format("mixerWeight.{0}.{1}.{2}.{3}", (int)inType, inIndex, (int)outType, outIndex));
        }

        public override void SetDucker(int instance, DuckerProp prop, [MarshalAs(UnmanagedType.U1)] bool value)
        {
            // A bool is stored as 1.0 or 0.0, and GetDuckerBool reads any nonzero value back as
            // true.
            SetDucker(instance, prop, value ? 1.0 : 0.0);
        }

        public override void SetDucker(int instance, DuckerProp prop, double value)
        {
            SetDeviceValue(String.Format("ducker{0}.{1}", instance, (int)prop), value);
        }

        public override void SetDucker(int instance, DuckerProp prop, MeterData.ChannelType ch, int idx, int cnt)
        {
            // A channel range is stored as three values, .ch, .idx and .cnt, which
            // GetDuckerChannel reads back under the same names.
            SetDeviceValue(String.Format("ducker{0}.{1}.ch", instance, (int)prop), (int)ch);
            SetDeviceValue(String.Format("ducker{0}.{1}.idx", instance, (int)prop), idx);
            SetDeviceValue(String.Format("ducker{0}.{1}.cnt", instance, (int)prop), cnt);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool GetDuckerBool(int instance, DuckerProp prop)
        {
            return GetDuckerDouble(instance, prop) != 0;
        }

        public override double GetDuckerDouble(int instance, DuckerProp prop)
        {
            return GetDeviceValue(String.Format("ducker{0}.{1}", instance, (int)prop));
        }

        public override ChannelArray GetDuckerChannel(int instance, DuckerProp prop)
        {
            ChannelArray channels = new ChannelArray();
            // The double is cast to int before the enum, so a stored 2.0 becomes channel type 2.
            channels.ch = (MeterData.ChannelType)(int)GetDeviceValue(String.Format("ducker{0}.{1}.ch", instance, (int)prop));
            channels.idx = (int)GetDeviceValue(String.Format("ducker{0}.{1}.idx", instance, (int)prop));
            channels.cnt = (int)GetDeviceValue(String.Format("ducker{0}.{1}.cnt", instance, (int)prop));
            return channels;
        }

        public override void SetFx(int instance, FxProp prop, [MarshalAs(UnmanagedType.U1)] bool value)
        {
            // Effect switches use the same 1.0/0.0 encoding as the ducker, under the "fx" key.
            SetDeviceValue(String.Format("fx{0}.{1}", instance, (int)prop), value ? 1.0 : 0.0);
        }

        /// <summary>
        /// Compressor values are limited to the ranges of the compressor window (fxType 0); the
        /// value that reached the device is returned.
        /// </summary>
        public override double SetFx(int instance, FxProp prop, double value)
        {
            // Only the five compressor properties go through FxLimit, with fxType 0 and their
            // minimum and maximum. For example, a threshold of -60 is passed with -40.0 and 0.0.
            // Every other property is sent as given.
            switch (prop)
            {
                case FxProp.CompressorAttack:
                    value = FxLimit(0, (int)prop, 0.5, 200.0, value);
                    break;
                case FxProp.CompressorRelease:
                    value = FxLimit(0, (int)prop, 10.0, 400.0, value);
                    break;
                case FxProp.CompressorThreshold:
                    value = FxLimit(0, (int)prop, -40.0, 0.0, value);
                    break;
                case FxProp.CompressorCompression:
                    value = FxLimit(0, (int)prop, 1.0, 16.0, value);
                    break;
                case FxProp.CompressorMakeUpGain:
                    value = FxLimit(0, (int)prop, 0.0, 20.0, value);
                    break;
            }
            SetDeviceValue(String.Format("fx{0}.{1}", instance, (int)prop), value);
            // The returned value is the one after FxLimit, so a caller can show what the device
            // actually got.
            return value;
        }

        public override double GetFxDouble(int instance, FxProp prop)
        {
            return GetDeviceValue(String.Format("fx{0}.{1}", instance, (int)prop));
        }
        #endregion

        #region statistics, streaming
        public override PerfCounters GetPerfCounters()
        {
            PerfCounters counters = new PerfCounters();
            // Each public field of PerfCounters is read from "perf." plus its name, for example a
            // field x from "perf.x", then converted to the field's type by Convert.ChangeType.
            foreach (System.Reflection.FieldInfo field in typeof(PerfCounters).GetFields())
                field.SetValue(counters, Convert.ChangeType(GetDeviceValue("perf." + field.Name), field.FieldType));
            return counters;
        }

        public override unsafe UsbAudioDeviceStatistics GetUsbAudioDeviceStatistics([MarshalAs(UnmanagedType.U1)] bool reset)
        {
            tagTUsbAudioIsoStreamStatistics ts;
            double value;
            UsbAudioDeviceStatistics stats = new UsbAudioDeviceStatistics();

            stats.infUsbVendorId = Control.Devices.GetVendorID(InstanceID);
            stats.infUsbProductId = ProductID;
            // This reverses the hex formatting done in Open, for example "0102" gives 258.
            stats.infUsbRevisionId = Convert.ToUInt32(FirmwareVersion, 16);
            stats.infSerialNumberString = SerialNumber;
            // One struct is reused for all three streams. Each result is converted by
            // GetIsoStreamStatistics before the next call overwrites it, and reset is passed to
            // each call.
            CheckStatus(api->GetIsoStreamStatistics(handle, "audioStreamIn", &ts, reset), "GetUsbAudioDeviceStatistics(): {0}");
            stats.audioStreamIn = GetIsoStreamStatistics(&ts);
            CheckStatus(api->GetIsoStreamStatistics(handle, "audioStreamOut", &ts, reset), "GetUsbAudioDeviceStatistics(): {0}");
            stats.audioStreamOut = GetIsoStreamStatistics(&ts);
            CheckStatus(api->GetIsoStreamStatistics(handle, "feedbackStreamIn", &ts, reset), "GetUsbAudioDeviceStatistics(): {0}");
            stats.feedbackStreamIn = GetIsoStreamStatistics(&ts);
            CheckStatus(api->GetCounter(handle, "errAsioOutTooLate", reset, out value), "GetUsbAudioDeviceStatistics(): {0}");
            // The counter arrives as a double and is truncated to UInt32.
            stats.errAsioOutTooLate = (UInt32)value;
            CheckStatus(api->GetCounter(handle, "errNoBufferFromKS", reset, out value), "GetUsbAudioDeviceStatistics(): {0}");
            stats.errNoBufferFromKS = (UInt32)value;
            return stats;
        }

        /// <summary>
        /// A device in error is not kept streaming.
        /// </summary>
        public override void SetStreamingMode([MarshalAs(UnmanagedType.U1)] bool alwaysOn)
        {
            // 1.0 is sent only when alwaysOn is true and deviceError is false; every other case
            // sends 0.0.
            SetDeviceValue("streamingAlwaysOn", alwaysOn && !deviceError ? 1.0 : 0.0);
        }
        #endregion
    }
}
