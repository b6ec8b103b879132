/*
 * Checks what Devices.Refresh reports after detection. Before each refresh the attached devices
 * are set through the stub's USBAUDIO_STUB_DEVICES variable. A device of another vendor is
 * skipped. A vendor 29C2 device whose model library is missing leaves the list empty, sets
 * IsRefreshError and sends an install-drivers message to the handler. An empty setting gives no
 * devices, no error and no handler output.
 */
using System;
using System.Collections.Generic;
using PELNENIX.DGT.Control;
using Xunit;

namespace quarovo.Tests
{
    public class DetectionTests
    {
        static Devices Refresh(string setting, RecordingHandler handler)
        {
            Environment.SetEnvironmentVariable("USBAUDIO_STUB_DEVICES", setting);
            var devices = new Devices(new Dictionary<string, string>(), false, handler);
            devices.Refresh();
            return devices;
        }

        [Fact]
        public void OtherVendorsAreSkippedAndAMissingModelLibraryIsAnError()
        {
            var handler = new RecordingHandler();
            // The first entry has another vendor ID, so it is skipped. The second is vendor 29C2,
            // product 0009, the one that has no model library.
            var devices = Refresh(@"USB\VID_046D&PID_0825\OTHER1=0100;USB\VID_29C2&PID_0009\D260001=0100", handler);

            Assert.Empty(devices);
            Assert.True(devices.IsRefreshError);
            // The error reaches the handler's recorded lines as well as the IsRefreshError flag.
            Assert.Contains(handler.Lines, l => l.Contains("please install drivers first"));
        }

        [Fact]
        public void NoDevicesIsNoError()
        {
            var handler = new RecordingHandler();
            var devices = Refresh("", handler);

            Assert.Empty(devices);
            Assert.False(devices.IsRefreshError);
            Assert.Empty(handler.Lines);
        }
    }
}
