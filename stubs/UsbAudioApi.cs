// Stand-in for the USB audio driver's API (TUsbAudioApiDll) and its iso-stream statistics struct.
// The driver and its devices are simulated in memory, shared by the process: the attached devices
// come from USBAUDIO_STUB_DEVICES (see StubDevices); every value written to a device is kept and
// read back, and values never written read 0.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public struct tagTUsbAudioIsoStreamStatistics
{
    public int inUse;
    public int errRestartInitiated;
    public int errInvalidPacketSize;
    public int errIsoBufferFailed;
    public int errIsoPacketFailed;
}

public unsafe struct TUsbAudioApiDll
{
    public const uint StatusOk = 0;
    public const uint StatusInvalidIndex = 1;
    public const uint StatusInvalidHandle = 2;

    private class UsbAudioDevice
    {
        public string InstanceID;
        public uint Firmware;
        public byte[] FirmwareImage;
        public Dictionary<string, double> Values = new Dictionary<string, double>();

        public double Read(string name, bool reset)
        {
            double value;
            Values.TryGetValue(name, out value);
            if (reset)
                Values[name] = 0;
            return value;
        }
    }

    private static TUsbAudioApiDll* instance;
    private static readonly uint[] sampleRates = { 44100, 48000, 88200, 96000 };
    private static readonly uint[] bufferSizes = { 64, 128, 256, 512, 1024, 2048 };
    private static readonly Dictionary<string, UsbAudioDevice> known = new Dictionary<string, UsbAudioDevice>();
    private static List<UsbAudioDevice> attached = new List<UsbAudioDevice>();
    private static readonly Dictionary<uint, UsbAudioDevice> opened = new Dictionary<uint, UsbAudioDevice>();
    private static uint lastHandle = 0;

    /// <summary>The driver, loaded once for the process.</summary>
    public static TUsbAudioApiDll* Load()
    {
        if (instance == null)
            instance = (TUsbAudioApiDll*)Marshal.AllocHGlobal(sizeof(TUsbAudioApiDll));
        return instance;
    }

    /// <summary>Handles are also closed from finalizers, on their own thread.</summary>
    private static UsbAudioDevice Find(uint handle)
    {
        UsbAudioDevice d;
        lock (opened)
            opened.TryGetValue(handle, out d);
        return d;
    }

    public string GetLibraryVersion()
    {
        return typeof(TUsbAudioApiDll).Assembly.GetName().Version.ToString();
    }

    public string GetStatusText(uint status)
    {
        switch (status)
        {
            case StatusOk: return "no error";
            case StatusInvalidIndex: return "invalid device index";
            case StatusInvalidHandle: return "invalid handle";
        }
        return String.Format("unknown status 0x{0:X8}", status);
    }

    /// <summary>Scans for devices again; a device seen before keeps its values.</summary>
    public uint EnumerateDevices()
    {
        attached = new List<UsbAudioDevice>();
        foreach (KeyValuePair<string, string> entry in StubDevices.Read())
        {
            UsbAudioDevice d;
            if (!known.TryGetValue(entry.Key, out d))
                known[entry.Key] = d = new UsbAudioDevice { InstanceID = entry.Key };
            d.Firmware = Convert.ToUInt32(entry.Value, 16);
            attached.Add(d);
        }
        return StatusOk;
    }

    public uint GetDeviceCount()
    {
        return (uint)attached.Count;
    }

    public uint GetDeviceInstanceId(uint index, out string instanceID)
    {
        instanceID = index < attached.Count ? attached[(int)index].InstanceID : null;
        return instanceID != null ? StatusOk : StatusInvalidIndex;
    }

    public uint GetSerialNumber(uint index, out string serial)
    {
        string id;
        uint status = GetDeviceInstanceId(index, out id);
        serial = id != null ? id.Substring(id.LastIndexOf('\\') + 1) : null;
        return status;
    }

    public uint GetFirmwareVersion(uint index, out uint version)
    {
        version = index < attached.Count ? attached[(int)index].Firmware : 0;
        return index < attached.Count ? StatusOk : StatusInvalidIndex;
    }

    public uint OpenDevice(uint index, out uint handle)
    {
        handle = 0;
        if (index >= attached.Count)
            return StatusInvalidIndex;
        lock (opened)
        {
            handle = ++lastHandle;
            opened[handle] = attached[(int)index];
        }
        return StatusOk;
    }

    public uint CloseDevice(uint handle)
    {
        lock (opened)
            return opened.Remove(handle) ? StatusOk : StatusInvalidHandle;
    }

    public uint DownloadFirmware(uint index, byte[] image)
    {
        if (index >= attached.Count)
            return StatusInvalidIndex;
        attached[(int)index].FirmwareImage = (byte[])image.Clone();
        return StatusOk;
    }

    public uint GetSampleRates(uint handle, out uint[] rates)
    {
        rates = Find(handle) != null ? (uint[])sampleRates.Clone() : null;
        return rates != null ? StatusOk : StatusInvalidHandle;
    }

    public uint GetBufferSizes(out uint[] sizes)
    {
        sizes = (uint[])bufferSizes.Clone();
        return StatusOk;
    }

    /// <summary>Reads a value of the device by name (a control, a meter, a counter...).</summary>
    public uint GetValue(uint handle, string name, out double value)
    {
        return GetCounter(handle, name, false, out value);
    }

    public uint SetValue(uint handle, string name, double value)
    {
        UsbAudioDevice d = Find(handle);
        if (d == null)
            return StatusInvalidHandle;
        d.Values[name] = value;
        return StatusOk;
    }

    /// <summary>Reads a value and, with reset, sets it back to 0.</summary>
    public uint GetCounter(uint handle, string name, bool reset, out double value)
    {
        UsbAudioDevice d = Find(handle);
        value = 0;
        if (d == null)
            return StatusInvalidHandle;
        value = d.Read(name, reset);
        return StatusOk;
    }

    /// <summary>The counters of one stream ("audioStreamIn", "audioStreamOut", "feedbackStreamIn").</summary>
    public uint GetIsoStreamStatistics(uint handle, string stream, tagTUsbAudioIsoStreamStatistics* stats, bool reset)
    {
        UsbAudioDevice d = Find(handle);
        if (d == null)
            return StatusInvalidHandle;
        stats->inUse = (int)d.Read(stream + ".inUse", reset);
        stats->errRestartInitiated = (int)d.Read(stream + ".errRestartInitiated", reset);
        stats->errInvalidPacketSize = (int)d.Read(stream + ".errInvalidPacketSize", reset);
        stats->errIsoBufferFailed = (int)d.Read(stream + ".errIsoBufferFailed", reset);
        stats->errIsoPacketFailed = (int)d.Read(stream + ".errIsoPacketFailed", reset);
        return StatusOk;
    }
}
