/*
 * Checks the static parsers Devices.GetVendorID and GetProductID. Each reads the hex digits after
 * VID_ or PID_ in a PnP instance ID, and gives 0 when the tag is missing or its digits are not
 * hex.
 */
using PELNENIX.DGT.Control;
using Xunit;

namespace quarovo.Tests
{
    public class DeviceIdTests
    {
        [Fact]
        public void VendorAndProductAreReadFromTheInstanceId()
        {
            const string id = @"USB\VID_29C2&PID_0011\B4X5001";
            Assert.Equal(0x29C2u, Devices.GetVendorID(id));
            Assert.Equal(0x0011u, Devices.GetProductID(id));
        }

        [Fact]
        public void MissingTagOrNonHexDigitsGiveZero()
        {
            // This ID has neither a VID_ nor a PID_ tag.
            Assert.Equal(0u, Devices.GetVendorID(@"HID\ABC_0001\1"));
            Assert.Equal(0u, Devices.GetProductID(@"HID\ABC_0001\1"));
            // ZZ12 and 00G1 hold non-hex digits, so each gives 0 rather than a partial value.
            Assert.Equal(0u, Devices.GetVendorID(@"USB\VID_ZZ12&PID_00G1\1"));
            Assert.Equal(0u, Devices.GetProductID(@"USB\VID_ZZ12&PID_00G1\1"));
        }
    }
}
