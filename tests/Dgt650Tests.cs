/*
 * Checks the DGT650 through Devices and the stub driver, mainly how mixer mode and firmware set
 * the input gain limits. Each test sets the stub setting and refreshes a new Devices. Open then
 * activates the single DGT650. Limits reads input 1 trackmax, input 2 trackmax, input 1 labelmax
 * and input 2 labelmax, in that order, and the expected arrays follow that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELNENIX.DGT.Control;
using PELNENIX.DGT.Interfaces;
using Xunit;

namespace quarovo.Tests
{
    public class Dgt650Tests
    {
        const string Dgt650 = @"USB\VID_29C2&PID_0001\A650T01";
        /// <summary>
        /// Same model under another serial. The firmware test lists it with firmware 0540.
        /// </summary>
        const string Older = @"USB\VID_29C2&PID_0001\A650T02";

        static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
        {
            { "StereoMic", "Stereo Mic" }, { "StereoLine", "Stereo Line" }, { "SingerSong", "Singer/Song" },
            { "Cardioid", "Cardioid" }, { "Left", "Left" }, { "Right", "Right" }, { "Mic", "Mic" }, { "Line", "Line" },
            { "LineL", "Line L" }, { "LineR", "Line R" }, { "NumberDb", "{0} dB" }, { "NumberHz", "{0} Hz" }, { "flat", "flat" },
        };

        static Devices Refresh(string setting)
        {
            Environment.SetEnvironmentVariable("USBAUDIO_STUB_DEVICES", setting);
            var devices = new Devices(Strings, false, new RecordingHandler());
            devices.Refresh();
            return devices;
        }

        static DGT650 Open()
        {
            var d = (DGT650)Refresh(Dgt650 + "=0541").Single();
            d.IsActive = true;
            return d;
        }

        static string[] Limits(Device d)
        {
            return new[] { "inputGain1.trackmax", "inputGain2.trackmax", "inputGain1.labelmax", "inputGain2.labelmax" }
                .Select(d.GetSettingsProperty).ToArray();
        }

        [Fact]
        public void RefreshOpensTheDgt650()
        {
            var d = Assert.IsType<DGT650>(Assert.Single(Refresh(@"USB\VID_046D&PID_0825\OTHER1=0100;" + Dgt650 + "=0541")));

            Assert.True(d.IsOpened());
            Assert.StartsWith("DGT650", d.Description);
            Assert.Equal(EnumDeviceType.DGT650, d.DeviceType);
            Assert.Equal("A650T01", d.SerialNumber);
            Assert.Equal("5.4.1", d.GetFirmwareVersion());
            // A DGT650 built directly, outside Devices, also starts with an input 1 gain of 0.
            Assert.Equal(0, new DGT650(Strings, new RecordingHandler()).InputVolume1);
        }

        [Fact]
        public void AMixerModeChangeChangesTheGainLimitsAndKeepsEachModesGains()
        {
            var d = Open();
            d.MixerMode = DGT650.MixerModeKind.XY;
            d.InputVolume1 = 30;
            Assert.Equal(new[] { "45", "45", "54", "54" }, Limits(d));

            // Singer/song: input 1 is the line input, input 2 the mic.
            d.MixerMode = DGT650.MixerModeKind.CARDIOID_LINE;
            Assert.Equal(new[] { "17", "45", "20", "54" }, Limits(d));

            // Choosing stereo line in the UI selects the LINE mixer mode, which gives both inputs
            // the line limits 17 and 20.
            d.MixerModeUi = EnumMixerMode.STEREO_LINE;
            d.InputVolume1 = 6;
            Assert.Equal(DGT650.MixerModeKind.LINE, d.MixerMode);
            Assert.Equal(new[] { "17", "17", "20", "20" }, Limits(d));
            // In this mode input 1 is labelled as the right line channel, built from the LineR and
            // NumberDb strings.
            Assert.Equal("Line R: 6 dB", d.InputVolume1DB);

            d.MixerModeUi = EnumMixerMode.XY;
            // Back in XY, input 1 gets the 30 set there, not the 6 set in line mode, because gains
            // are kept per mode.
            Assert.Equal(30, d.InputVolume1);
        }

        [Fact]
        public void FirmwareBefore541HasTheSmallerMicRange()
        {
            // Firmware values are hex: 0540 is below 0x541, 0541 equals it and 054A (0x54A) is
            // above it. Only A650T02 gets the smaller range. The appended X makes the third entry
            // a separate device with serial A650T01X.
            var devices = Refresh(Older + "=0540;" + Dgt650 + "=0541;" + Dgt650 + "X=054A").Cast<DGT650>().ToList();
            devices.ForEach(d => { d.IsActive = true; d.MixerMode = DGT650.MixerModeKind.CARDIOID; });

            // The empty third entry shows that in cardioid mode input 1 has no label maximum.
            // Input 2's label maximum is 40 on older firmware and 54 otherwise.
            Assert.Equal(new[] { "33", "33", "", "40" }, Limits(devices.Single(d => d.SerialNumber == "A650T02")));
            Assert.Equal(new[] { "45", "45", "", "54" }, Limits(devices.Single(d => d.SerialNumber == "A650T01")));
            Assert.Equal(new[] { "45", "45", "", "54" }, Limits(devices.Single(d => d.SerialNumber == "A650T01X")));
        }

        [Fact]
        public void SettingsSavedToTheStoreSlotLoadBack()
        {
            var d = Open();
            d.MixerMode = DGT650.MixerModeKind.CARDIOID_LINE;
            d.InputVolume2 = 9;
            // UI choice 2 stands for HP_160 for the highpass and ATTEN_20 for the attenuation, as
            // the asserts after the load show.
            d.HighpassUi = 2;
            d.AttenuationUi = 2;
            d.SaveSettingsToStorage(true);

            d.MixerMode = DGT650.MixerModeKind.XY;
            // Writes the cardioid-line gain straight into the per-mode table while XY is selected,
            // so only the load can bring back 9.
            d.InputVolumes2[DGT650.MixerModeKind.CARDIOID_LINE] = 30;
            d.HighpassUi = 0;
            d.AttenuationUi = 0;
            d.LoadSettingsFromStorage(true);

            Assert.Equal(DGT650.MixerModeKind.CARDIOID_LINE, d.MixerMode);
            Assert.Equal(9, d.InputVolume2);
            Assert.Equal(DGT650.HighpassKind.HP_160, d.Highpass);
            Assert.Equal(DGT650.AttenuationKind.ATTEN_20, d.Attenuation);
        }
    }
}
