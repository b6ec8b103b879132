/*
 * Checks DuckerResponse. On first use it installs duckerResponse.xml into the user's configuration
 * folder. GetTick answers by level: levels between table points are interpolated, and levels
 * beyond the table take the end values, as the asserts for -80 and 6 show. A stored file of
 * another version, or one that is not XML, is overwritten with the installed resource.
 */
using System;
using System.IO;
using Xunit;

namespace quarovo.Tests
{
    public class DuckerResponseTests
    {
        [Fact]
        public void TicksAreInterpolatedClippedAndABadFileIsReinstalled()
        {
            // XmlHelper's folder goes under a fresh application data folder (Mono reads XDG_CONFIG_HOME).
            string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // The variable is process-wide, so its old value is kept and put back after the last
            // assert.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            string xml = Path.Combine(home, "Pelnenix", "quarovo", "DGT650", "duckerResponse.xml");

            var d = new DuckerResponse(XmlHelper.EnumDeviceType.DGT650);
            Assert.True(File.Exists(xml));
            var t = d.GetTick(-20);
            Assert.Equal(new[] { 20.0, 10.0, 300.0 }, new[] { t.delayMs, t.attackMs, t.releaseMs });
            t = d.GetTick(-40);
            Assert.Equal(new[] { 15.0, 7.5, 400.0 }, new[] { t.delayMs, t.attackMs, t.releaseMs });
            Assert.Equal(10.0, d.GetTick(-80).delayMs);
            Assert.Equal(40.0, d.GetTick(6).delayMs);

            // A file of another version, or one that is not XML, is replaced by the installed one.
            File.WriteAllText(xml, Properties.Resources.duckerResponse.Replace("version=\"1.0\"", "version=\"2.0\"").Replace("<delay>20<", "<delay>99<"));
            Assert.Equal(20.0, new DuckerResponse(XmlHelper.EnumDeviceType.DGT650).GetTick(-20).delayMs);
            // The stored file ends up equal to the resource text, not only read over.
            Assert.Equal(Properties.Resources.duckerResponse, File.ReadAllText(xml));
            File.WriteAllText(xml, "broken");
            Assert.Equal(20.0, new DuckerResponse(XmlHelper.EnumDeviceType.DGT650).GetTick(-20).delayMs);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Directory.Delete(home, true);
        }
    }
}
