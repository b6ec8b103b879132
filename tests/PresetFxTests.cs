/*
 * Takes a compressor effect and the whole effect chain of PresetFxData through the preset
 * lifecycle: a clean factory start, a dirty flag after an edit, then saving, applying, renaming,
 * removing, exporting and loading back. A Recorder stands in for the apply callback and notes each
 * preset handed to it. User presets are kept under a temporary configuration folder that is
 * swapped in for the test and put back at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace quarovo.Tests
{
    public class PresetFxTests
    {
        /// <summary>
        /// Records each preset passed to ApplyFxSettings, in order, and ignores LED names.
        /// </summary>
        class Recorder : IApplyPreset
        {
            public readonly List<IPreset> applied = new List<IPreset>();
            public void ApplyLedSettings(string name) { }
            public void ApplyFxSettings(IPreset preset) { applied.Add(preset); }
        }

        /// <summary>
        /// Asks the preset for its lists and state, checks that the factory list is exactly the
        /// single Default entry, and returns only the user preset names.
        /// </summary>
        static List<string> Info(IPreset p, out int current, out bool isFactory, out bool isDirty)
        {
            List<PresetDataBase> factory, user;
            p.GetInfo(out factory, out user, out current, out isFactory, out isDirty);
            Assert.Equal(new[] { "Default" }, factory.ConvertAll(d => d.name));
            return user.ConvertAll(d => d.name);
        }

        [Fact]
        public void EffectPresetsAreSavedAppliedRenamedRemovedExportedAndLoaded()
        {
            // User presets go under a fresh application data folder (Mono reads XDG_CONFIG_HOME).
            string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            int current;
            bool isFactory, isDirty;
            var r = new Recorder();
            var fx = new PresetFxData(r);
            PresetFxCompressorData c = fx.compressor;

            Assert.Empty(Info(c, out current, out isFactory, out isDirty));
            // Before any save the only choice is the factory Default, at index 0, with nothing
            // changed.
            Assert.True(isFactory && current == 0 && !isDirty);
            c.attack = 50;
            Info(c, out current, out isFactory, out isDirty);
            Assert.True(isDirty);

            // Saving makes the values a user preset, the current one; the factory name is refused.
            Assert.False(c.Save("Default"));
            Assert.True(c.Save("Voice"));
            Assert.Equal(new[] { "Voice" }, Info(c, out current, out isFactory, out isDirty));
            Assert.True(!isFactory && current == 0 && !isDirty);

            c.Apply("Default");
            Assert.Equal(10.0, c.attack);
            // The first Apply has handed exactly this compressor to the callback once.
            Assert.Equal(new IPreset[] { c }, r.applied);
            c.Apply("Voice");
            // Voice kept the attack of 50 set before saving, while Default brought back 10.
            Assert.Equal(50.0, c.attack);

            // Renaming the current preset makes c.name follow to Speech, and renaming the factory
            // Default is refused.
            Assert.True(c.Rename("Voice", "Speech", "Voice"));
            Assert.Equal("Speech", c.name);
            Assert.False(c.Rename("Default", "Other", "Speech"));
            string file = Path.Combine(home, "Imported.xml");
            c.Export(file, "Speech");
            Assert.False(c.RemoveAllowed("Default"));
            // Removing the current user preset leaves Default as the name and an empty user list.
            Assert.True(c.Remove("Speech", "Speech"));
            Assert.Equal("Default", c.name);
            Assert.Empty(Info(c, out current, out isFactory, out isDirty));

            // A loaded file becomes the user preset named after it.
            string name;
            // The name comes from the file name without folder or .xml extension, so Imported.xml
            // gives Imported.
            Assert.True(c.Load(file, out name));
            Assert.Equal("Imported", name);
            // Applying Default first means the 50 read afterwards must come from the loaded preset
            // and not from values left over.
            c.Apply("Default");
            c.Apply("Imported");
            Assert.Equal(50.0, c.attack);

            // A chain preset carries its effects' values and preset names.
            fx.enabled = false;
            // Saves the chain with enabled off while the compressor sits on the Imported preset
            // with an attack of 50.
            Assert.True(fx.Save("Chain"));
            fx.Apply("Default");
            Assert.True(fx.enabled);
            Assert.Equal(new object[] { "Default", 10.0 }, new object[] { fx.compressor.name, fx.compressor.attack });
            fx.Apply("Chain");
            Assert.Equal(new object[] { false, "Imported", 50.0 }, new object[] { fx.enabled, fx.compressor.name, fx.compressor.attack });
            // Only compressor presets were saved, so the equalizer still has no user presets.
            Assert.Empty(Info(fx.equalizer, out current, out isFactory, out isDirty));

            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Directory.Delete(home, true);
        }
    }
}
