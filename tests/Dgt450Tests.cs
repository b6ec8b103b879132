/*
 * Drives a DGT450 end to end through Devices and the in-memory stub driver. The setting lists the
 * DGT450 beside a device of another vendor and a vendor 29C2 device of product 0009, and only the
 * DGT450 comes back from Refresh. Open takes that single device and makes it active. The tests
 * then check that settings round trip through the driver and through the store slot, that the UI's
 * settings properties are filled, and that meters and FX limits work. They also check how a later
 * Refresh adds or drops devices while the open one is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELNENIX.DGT.Control;
using PELNENIX.DGT.Interfaces;
using Xunit;

namespace quarovo.Tests
{
    public class Dgt450Tests
    {
        const string Dgt450 = @"USB\VID_29C2&PID_0003\A450T01";
        /// <summary>
        /// Two entries that Refresh must not list: one of another vendor and one of product 0009.
        /// </summary>
        const string Others = @"USB\VID_046D&PID_0825\OTHER1=0100;USB\VID_29C2&PID_0009\D260T01=0100";

        /// <summary>
        /// Label texts the device formats its properties with. NumberDb and NumberHz are format
        /// strings, so "80 Hz" in the settings-property test is NumberHz applied to 80.
        /// </summary>
        static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
        {
            { "Cardioid", "Cardioid" }, { "SingerSong", "Singer/Song" }, { "Mic", "Mic" }, { "Line", "Line" },
            { "NumberDb", "{0} dB" }, { "NumberHz", "{0} Hz" }, { "flat", "flat" },
        };

        static Devices Refresh(string setting, RecordingHandler handler)
        {
            Environment.SetEnvironmentVariable("USBAUDIO_STUB_DEVICES", setting);
            var devices = new Devices(Strings, false, handler);
            devices.Refresh();
            return devices;
        }

        static DGT450 Open()
        {
            // Single fails unless exactly one device survives Refresh, so this also checks that
            // both entries in Others stay filtered out. Here the DGT450 is first, at driver index
            // 0.
            var d = (DGT450)Refresh(Dgt450 + "=0541;" + Others, new RecordingHandler()).Single();
            d.IsActive = true;
            return d;
        }

        /// <summary>
        /// Collects name.mode0, name.mode1 and so on, stopping at the first empty value. The list
        /// holds the values the device offers for that setting, in index order.
        /// </summary>
        static List<string> List(Device d, string name)
        {
            var list = new List<string>();
            for (int i = 0; d.GetSettingsProperty(name + ".mode" + i).Length > 0; i++)
                list.Add(d.GetSettingsProperty(name + ".mode" + i));
            return list;
        }

        [Fact]
        public void RefreshOpensTheDgt450WithItsSerialAndFirmware()
        {
            // The DGT450 is listed after the two skipped entries, at driver index 2, so detection
            // must not depend on its position.
            var devices = Refresh(Others + ";" + Dgt450 + "=0541", new RecordingHandler());

            var d = Assert.IsType<DGT450>(Assert.Single(devices));
            Assert.True(d.IsOpened());
            Assert.Equal(Dgt450, d.InstanceID);
            Assert.Equal("A450T01", d.SerialNumber);
            // The stub parses 0541 as hex (0x541), and the device shows it as 5.4.1.
            Assert.Equal("5.4.1", d.GetFirmwareVersion());
            Assert.Equal(EnumDeviceType.DGT450, d.DeviceType);
            Assert.NotNull(d.LibraryVersion);
            // The instance Devices enumerates with has its gain tables too.
            Assert.Equal(0, new DGT450(Strings, new RecordingHandler()).InputVolume1);
        }

        [Fact]
        public void ASettingChangedOnTheActiveDeviceReachesTheDeviceAndReadsBack()
        {
            var d = Open();
            // Picks a value that differs from the current one, so the assertion cannot pass just
            // because the value was already there. The sample rate on the next line is chosen the
            // same way.
            short volume = (short)(d.OutputVolume == -12 ? -13 : -12);
            uint rate = d.SampleRate == 48000 ? 96000u : 48000u;

            d.OutputVolume = volume;
            d.SampleRate = rate;
            // Zeroing the underscored fields means the asserts pass only if LoadSettingsFromDevice
            // restores the values from what the stub driver kept.
            d._OutputVolume = 0;
            d._SampleRate = 0;
            d.LoadSettingsFromDevice();

            Assert.Equal(volume, d.OutputVolume);
            Assert.Equal(rate, d.SampleRate);
        }

        [Fact]
        public void SettingsSavedToTheStoreSlotLoadBack()
        {
            var d = Open();
            d.MixerMode = DGT450.MixerModeKind.CARDIOID_LINE;
            d.InputVolume2 = 9;
            d.Monitor = 7;
            // Every value is changed between the save and the load: mixer mode, input 2 gain and
            // monitor. The asserts then show that the load brought back the saved ones.
            d.SaveSettingsToStorage(true);

            d.MixerMode = DGT450.MixerModeKind.CARDIOID;
            d.InputVolume2 = 30;
            d.Monitor = 3;
            d.LoadSettingsFromStorage(true);

            Assert.Equal(DGT450.MixerModeKind.CARDIOID_LINE, d.MixerMode);
            Assert.Equal(9, d.InputVolume2);
            Assert.Equal(7, d.Monitor);
        }

        [Fact]
        public void SettingsPropertiesComeFromTheProxyAndTheDriversLists()
        {
            var d = Open();
            d.MixerMode = DGT450.MixerModeKind.CARDIOID_LINE;

            // The line input 1 reaches 12, the mic input 2 reaches 44, as their labels say.
            Assert.Equal("12", d.GetSettingsProperty("inputGain1.trackmax"));
            Assert.Equal("44", d.GetSettingsProperty("inputGain2.trackmax"));
            // The second highpass entry is labelled through the NumberHz format string.
            Assert.Equal("80 Hz", d.GetSettingsProperty("highpass.item1"));
            Assert.Equal("", d.GetSettingsProperty("mixingMode.mode1"));
            Assert.Contains(d.BufferSize.ToString(), List(d, "bufferSize"));
            Assert.Equal("1", d.GetSettingsProperty("bufferSize.visible0"));
            Assert.Contains(d.SampleRate.ToString(), List(d, "sampleRate"));
            // Each sample rate's item label is its mode value with " Hz" appended, so modes and
            // items stay aligned by index.
            Assert.Equal(d.GetSettingsProperty("sampleRate.mode0") + " Hz", d.GetSettingsProperty("sampleRate.item0"));
        }

        [Fact]
        public unsafe void MetersReadWhatTheDeviceHoldsAndFxValuesAreLimited()
        {
            var d = Open();
            TUsbAudioApiDll* api = TUsbAudioApiDll.Load();
            uint handle;
            // Opens a second handle on the same simulated device. Its index is the DGT450's
            // position in the setting, 0 here. The stub keeps values per device rather than per
            // handle, so values set through this handle are what the device object reads.
            api->OpenDevice((uint)Array.IndexOf(Environment.GetEnvironmentVariable("USBAUDIO_STUB_DEVICES").Split(';'), Dgt450 + "=0541"), out handle);
            // An inputOverflow of 2 is expected to flag input 2 only as clipping, as the next two
            // asserts show.
            api->SetValue(handle, "inputOverflow", 2);
            api->SetValue(handle, "inputVolumePeak1", -6);

            d.ReadVolumes();

            Assert.False(d.InputClipping1);
            Assert.True(d.InputClipping2);
            // inputVolumePeak1 lands at index 1. The peak never written reads 0, the stub's value
            // for anything unwritten.
            Assert.Equal(new short[] { 0, -6 }, d.InputVolumePeak);
            // SetFx returns the value it kept: a compressor attack of 500 is limited to 200, and
            // GetFxDouble then reads back that limited value.
            Assert.Equal(200.0, d.SetFx(0, FxProp.CompressorAttack, 500.0));
            Assert.Equal(200.0, d.GetFxDouble(0, FxProp.CompressorAttack));
            // Only the extra handle is closed. The device object's own handle stays open.
            api->CloseDevice(handle);
        }

        [Fact]
        public void ADeviceArrivingLeavesTheOpenOneOpenActiveAndAsSet()
        {
            var devices = Refresh(Dgt450 + "=0541", new RecordingHandler());
            var d = (DGT450)devices.Single();
            d.IsActive = true;
            // The value again differs from the current one, so the assert at the end shows the
            // setting survived the refresh.
            short volume = (short)(d.OutputVolume == -7 ? -8 : -7);
            d.OutputVolume = volume;

            // A vendor 29C2 device of product 0011 arrives after the DGT450, which keeps index 0.
            Environment.SetEnvironmentVariable("USBAUDIO_STUB_DEVICES", Dgt450 + "=0541;" + @"USB\VID_29C2&PID_0011\B4X5T09=0201");
            devices.Refresh();

            Assert.Equal(2, devices.Count);
            // The same object is still opened and active, with the volume set before, so the
            // arrival does not disturb the device already open.
            Assert.True(d.IsOpened() && d.IsActive);
            Assert.Equal(volume, d.OutputVolume);
        }

        [Fact]
        public void ADeviceThatLeavesTheSettingIsRemovedOnTheNextRefresh()
        {
            var devices = Refresh(Dgt450 + "=0541;" + Others, new RecordingHandler());
            var d = devices.Single();

            // Only the two skipped entries remain, so the DGT450 is gone from the setting.
            Environment.SetEnvironmentVariable("USBAUDIO_STUB_DEVICES", Others);
            devices.Refresh();

            Assert.Empty(devices);
            // Removal on Refresh also closes the device object that was handed out before.
            Assert.False(d.IsOpened());
        }
    }
}
