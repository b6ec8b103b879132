/*
 * Tests the Stream4x5 model as found by Devices.Refresh, with the device list supplied through an
 * environment variable as semicolon-separated entries of a device path, an equals sign and a
 * firmware number. The tests cover detection, first-run defaults, writes that read back from the
 * device, the registry store round trip and the firmware-based isPre185 flag. Three of the tests
 * share the serial B4X5T01.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using PELNENIX.DGT.Control;
using PELNENIX.DGT.Interfaces;
using Xunit;

namespace quarovo.Tests
{
    public class Stream4x5Tests
    {
        const string Stream = @"USB\VID_29C2&PID_0011\B4X5T01";

        static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
        {
            { "NumberDb", "{0} dB" }, { "NumberHz", "{0} Hz" }, { "flat", "flat" },
        };

        /// <summary>
        /// Each call builds a new Devices from the given list, so tests share no device objects,
        /// and returns it after Refresh has enumerated.
        /// </summary>
        static Devices Refresh(string setting)
        {
            Environment.SetEnvironmentVariable("USBAUDIO_STUB_DEVICES", setting);
            var devices = new Devices(Strings, false, new RecordingHandler());
            devices.Refresh();
            return devices;
        }

        static Stream4x5 Open()
        {
            // Single fails unless exactly one device is listed; the path ends in the serial and
            // 0201 is the firmware number.
            var d = (Stream4x5)Refresh(Stream + "=0201").Single();
            d.IsActive = true;
            return d;
        }

        [Fact]
        public void RefreshOpensTheStream4x5WithItsSerialAndFirmware()
        {
            // The other vendor's entry is skipped, 0201 reads as version 2.0.1, and the serial is
            // the last path segment.
            var d = Assert.IsType<Stream4x5>(Assert.Single(Refresh(@"USB\VID_046D&PID_0825\OTHER1=0100;" + Stream + "=0201")));

            Assert.True(d.IsOpened());
            Assert.Equal("B4X5T01", d.SerialNumber);
            Assert.Equal("2.0.1", d.GetFirmwareVersion());
            Assert.Equal(EnumDeviceType.STREAM4x5, d.DeviceType);
            Assert.Equal("48", d.GetSettingsProperty("inputGain1.trackmax"));
        }

        [Fact]
        public void AFirstRunStartsAtTheBottomOfTheGainAndVolumeRanges()
        {
            // Clears any stored settings for serial B4X5T03, without throwing when there are none,
            // so the device starts as on a first run.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Pelnenix GmbH\quarovo\Devices\Stream4x5#B4X5T03", false);
            var d = (Stream4x5)Refresh(@"USB\VID_29C2&PID_0011\B4X5T03=0201").Single();

            Assert.Equal(d.GetSettingsProperty("inputVolume.trackmin"), d.InputVolume2.ToString());
            Assert.Equal(0.0, d.OutputVolumeNormal56);
        }

        [Fact]
        public void PhantomPowerAndGainReachTheDeviceAndReadBack()
        {
            var d = Open();
            bool phantom = !d.PhantomPower2;
            // Picks 21 when the gain is already 20 and 20 otherwise, so the write always changes
            // the value.
            short gain = (short)(d.InputVolume1 == 20 ? 21 : 20);

            d.PhantomPower2 = phantom;
            d.InputVolume1 = gain;
            // Overwriting the backing fields hides the values just set, so only a read from the
            // device can bring them back.
            d._PhantomPower2 = !phantom;
            d._InputVolume1 = 0;
            d.LoadSettingsFromDevice();

            Assert.Equal(phantom, d.PhantomPower2);
            Assert.Equal(gain, d.InputVolume1);
        }

        [Fact]
        public void StoreRoundTripCapsInput34AndReplacesAZeroSampleRate()
        {
            var d = Open();
            d.InputVolume34 = 7;
            d.Highpass1 = d.Highpass1 == 1 ? 0 : 1;
            int highpass = d.Highpass1;
            d.SaveSettingsToStorage(true);
            // Puts a zero sample rate into the stored settings directly, bypassing the object.
            Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Pelnenix GmbH\quarovo\Devices\Stream4x5#B4X5T01\store", true).SetValue("SampleRate", 0, RegistryValueKind.DWord);

            // Changing values after the save makes the load visible: Highpass1 must return to the
            // saved value, InputVolume34's 7 comes back as 3, and the stored 0 rate comes back as
            // 44100 rather than the 96000 set here.
            d.Highpass1 = 1 - highpass;
            d.SampleRate = 96000;
            d.LoadSettingsFromStorage(true);

            Assert.Equal(3, d.InputVolume34);
            Assert.Equal(highpass, d.Highpass1);
            Assert.Equal(44100u, d.SampleRate);
        }

        [Fact]
        public void IsPre185IsReadFromTheHexFirmwareVersion()
        {
            var devices = Refresh(@"USB\VID_29C2&PID_0011\B4X5OLD=0184;USB\VID_29C2&PID_0011\B4X5NEW=01A0");

            // The firmware numbers are hex, so 0x0184 is below 0x0185 and gives 1, while 0x01A0
            // (416) is above 0x0185 (389) and gives 0.
            Assert.Equal("1", devices.Single(d => d.SerialNumber == "B4X5OLD").GetSettingsProperty("isPre185"));
            Assert.Equal("0", devices.Single(d => d.SerialNumber == "B4X5NEW").GetSettingsProperty("isPre185"));
        }
    }
}
