/*
 * Checks that a PresetData written by XmlHelper.Save for the STREAM4x5 device type reads back
 * through XmlHelper.Load with the set fields changed and the rest at their defaults. It also
 * checks that Load gives null both before any file exists and after the stored file is cut short.
 * The configuration folder is pointed at a temporary directory first and restored at the end.
 */
using System;
using System.IO;
using PELNENIX.DGT.Interfaces;
using Xunit;

namespace quarovo.Tests
{
    public class PresetDataTests
    {
        [Fact]
        public void SavedSettingsLoadBackAndAMissingOrBrokenFileGivesNull()
        {
            // XmlHelper's folder goes under a fresh application data folder (Mono reads XDG_CONFIG_HOME).
            string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The old value is kept so it can be put back later; if it was unset, setting null
            // removes the variable again.
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            var t = XmlHelper.EnumDeviceType.STREAM4x5;
            // Nothing has been saved under the new folder yet, so Load must report the missing
            // file as null.
            Assert.Null(XmlHelper.Load<PresetData>(t, "PresetData.xml"));

            var p = new PresetData();
            p.deviceMode = EnumMixerMode.XY;
            p.hwSel2 = OutSelectionHW.In34;
            p.weight[OutSelection.OUTPUT][OutIn.In3] = 0.25;
            p.attenuation[5] = 0.5;
            p.input02Solo = true;
            p.preampGainCardioidLine1 = 12.5;
            p.duckerKeyChannel = Controls.DuckerKeyChannel.INPUT2;
            XmlHelper.Save(t, "PresetData.xml", p);
            PresetData q = XmlHelper.Load<PresetData>(t, "PresetData.xml");
            Assert.Equal(EnumMixerMode.XY, q.deviceMode);
            Assert.Equal(OutSelectionHW.In34, q.hwSel2);
            Assert.Equal(0.25, q.weight[OutSelection.OUTPUT][OutIn.In3]);
            // Only the OUTPUT weight was changed, and the MONITOR entry for In3 staying at 1.0
            // shows the other table kept its default.
            Assert.Equal(1.0, q.weight[OutSelection.MONITOR][OutIn.In3]);
            Assert.Equal(new[] { 1.0, 1.0, 1.0, 1.0, 1.0, 0.5 }, q.attenuation);
            Assert.True(q.input02Solo && !q.input01Solo && q.soloHeadphone);
            Assert.Equal(12.5, q.preampGainCardioidLine1);
            Assert.Equal(Controls.DuckerKeyChannel.INPUT2, q.duckerKeyChannel);

            // Overwrites the file at the path the test expects Save to have used with an unclosed
            // root element, so Load must turn the parse failure into null.
            File.WriteAllText(Path.Combine(home, "Pelnenix", "quarovo", "STREAM4x5", "PresetData.xml"), "<PresetData>");
            Assert.Null(XmlHelper.Load<PresetData>(t, "PresetData.xml"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Directory.Delete(home, true);
        }
    }
}
