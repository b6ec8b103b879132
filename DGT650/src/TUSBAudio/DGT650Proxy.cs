/*
 * Answers named property queries from a settings screen for an audio device and returns every
 * answer as a string. The constructor stores a table of localized labels and format templates, a
 * raw key-value property table and an encoded firmware version. One GetSettingsProperty overload
 * takes the mixing mode as an integer and knows only the two input trackmax names. The other reads
 * the device's MixerMode for the mode-dependent names, builds labels and numbers from the string
 * table, and falls back to the key-value table for any name it does not recognize. Both overloads
 * derive their mic slider ranges from the version through GetMaxVolumeInMic.
 */
using PELNENIX.DGT.Interfaces;
using System;
using System.Collections.Generic;

namespace TUSBAudio
{
    /// <summary>
    /// Holds no device state of its own. Every call to the device overload reads MixerMode from its
    /// argument, so the answers follow mode changes without rebuilding the proxy.
    /// </summary>
    public class DGT650Proxy
    {
        /// <summary>
        /// Localized labels and format templates keyed by names such as Left, Mic, NumberDb or
        /// flat. Every lookup uses the indexer, so a missing key throws KeyNotFoundException
        /// instead of producing an empty answer. Whoever builds this table must supply every key
        /// used below.
        /// </summary>
        private Dictionary<string, string> stringDict;
        /// <summary>
        /// Raw property table, only read here. It answers every name the device overload does not
        /// handle itself. The presence of bufferSize.mode keys in it decides which buffer size
        /// entries are visible.
        /// </summary>
        private Dictionary<string, string> keyval;
        /// <summary>
        /// Assigned only in the constructor and read only by GetMaxVolumeInMic. Changing it
        /// therefore moves every mic trackmax and labelmax answer together.
        /// </summary>
        private uint version;

        /// <summary>
        /// version is the firmware version as major * 100 + minor * 10 + revision ("0541", 5.4.1, is 541).
        /// </summary>
        public DGT650Proxy(Dictionary<string, string> stringDict, Dictionary<string, string> keyval, uint version)
        {
            // The dictionaries are stored by reference, not copied, so entries the caller later
            // adds or removes are seen by later queries. A null table is not rejected here. It
            // only fails when a branch that uses it is reached.
            this.stringDict = stringDict;
            this.keyval = keyval;
            // The version is not validated. A value of 0 simply selects the older 10230 limit.
            this.version = version;
        }

        /// <summary>
        /// The maximum mic gain in raw device units depends on the firmware version: 541 and later
        /// allow 13950, earlier versions allow 10230. Every mic trackmax and labelmax below is
        /// derived from this value.
        /// </summary>
        private int GetMaxVolumeInMic()
        {
            // The comparison is inclusive: 541 itself already gets 13950, while 540 gets 10230.
            return (version >= 541) ? 13950 : 10230;
        }
        /// <summary>
        /// Returns gain slider limits for a mixing mode given as an integer (0 to 3) rather than
        /// read from a device. Unknown names and modes outside 0 to 3 return an empty string.
        /// </summary>
        public string GetSettingsProperty(string name, int mode)
        {
            // Starts empty, so any name other than the two trackmax names falls through to an
            // empty answer. This overload never consults keyval or stringDict, and it never needs
            // a device.
            string s = "";

            // In this overload only mode 3 gives input 2 the fixed 17. Modes 0 to 2 use the mic
            // range.
            if (name == "inputGain2.trackmax") // Pseudo property
            {
                // A mode such as 4 or -1 matches no case and leaves s empty.
                switch (mode)
                {
                    case 0:
                        // Dividing by 310 turns raw units into slider steps. Integer division
                        // gives 13950 / 310 = 45 on firmware 541 and later, and 10230 / 310 = 33
                        // before that.
                        s = string.Format("{0}", GetMaxVolumeInMic() / 310);
                        break;
                    case 1:
                        s = string.Format("{0}", GetMaxVolumeInMic() / 310);
                        break;

                    case 2:
                        s = string.Format("{0}", GetMaxVolumeInMic() / 310);
                        break;
                    case 3:
                        // A fixed 17 steps, independent of firmware version.
                        s = string.Format("{0}", (12 + 5));
                        break;
                }
            }
            else	if (name == "inputGain1.trackmax") // Pseudo property
                    {
                        // For input 1, modes 2 and 3 both get the fixed 17 steps, and modes 0 and
                        // 1 get the mic range.
                        switch (mode)
                        {
                            case 0:
                                s = string.Format("{0}", (GetMaxVolumeInMic() / 310));
                                break;
                            case 1:
                                s = string.Format("{0}", (GetMaxVolumeInMic() / 310));
                                break;
                            case 2:
                                s = string.Format("{0}", (12 + 5));
                                break;
                            case 3:
                                s = string.Format("{0}", (12 + 5));
                                break;
                        }
                    }

            // Yields a decimal step count such as "45", "33" or "17", or the empty string.
            return s;
        }

        /// <summary>
        /// Answers the settings screen's property queries for a device, using its current mixer
        /// mode. Names not matched here fall back to the keyval table. A name that is not found
        /// there, or a mixer mode not listed in a switch, yields an empty string.
        /// </summary>
        public string GetSettingsProperty(string name, DGT650 device)
        {
            // Empty by default. Each branch either overwrites it or, for an unlisted mixer mode,
            // leaves it empty. The chain is tested from top to bottom and stops at the first
            // match, so a name handled here is never looked up in keyval, even when keyval has an
            // entry with the same name.
            var s = "";


            // Each mixingMode entry pairs a numeric mode with a label. Mode 0 is StereoMic, 1 is
            // Cardioid, 2 is SingerSong and 3 is StereoLine.
            if (name == "mixingMode.mode0")
            {
                // No mixingMode answer reads device, so these names work even when device is null.
                s = string.Format("{0}", (0));
            }
            else if (name == "mixingMode.item0")
            {
                // The stringDict indexer throws KeyNotFoundException if the localized label is
                // missing.
                s = stringDict["StereoMic"];
            }
            else if (name == "mixingMode.mode3")
            {
                s = string.Format("{0}", (3));
            }
            else if (name == "mixingMode.item3")
            {
                s = stringDict["StereoLine"];
            }
            else if (name == "mixingMode.mode2")
            {
                s = string.Format("{0}", (2));
            }
            else if (name == "mixingMode.item2")
            {
                s = stringDict["SingerSong"];
            }
            else if (name == "mixingMode.mode1")
            {
                s = string.Format("{0}", (1));
            }
            else if (name == "mixingMode.item1")
            {
                s = stringDict["Cardioid"];
            }
            else if (name == "inputGain2.text") // Pseudo property
            {
                // The labels for the two gain sliders depend on the mixer mode. Both cardioid
                // modes label input 2 "Mic".
                switch (device.MixerMode)
                {
                    // Input 2 takes the left channel in XY and input 1 takes the right. The two
                    // text switches must be edited together to keep the channel labels paired.
                    case DGT650.MixerModeKind.XY:
                        s = stringDict["Left"];
                        break;
                    case DGT650.MixerModeKind.CARDIOID:
                    case DGT650.MixerModeKind.CARDIOID_LINE:
                        s = stringDict["Mic"];
                        break;
                    case DGT650.MixerModeKind.LINE:
                        s = stringDict["LineL"];
                        break;
                }
            }
            else if (name == "inputGain1.text") // Pseudo property
            {
                // device.MixerMode is read here and in every other mode-dependent branch. A null
                // device throws NullReferenceException only for these names, because the fixed
                // answers never touch device.
                switch (device.MixerMode)
                {
                    case DGT650.MixerModeKind.XY:
                        s = stringDict["Right"];
                        break;
                    case DGT650.MixerModeKind.CARDIOID:
                        // In CARDIOID mode input 1 has no label. It is also reported as disabled
                        // further down.
                        s = "";
                        break;
                    // In CARDIOID_LINE input 1 carries the Line label, while input 2 keeps the Mic
                    // label.
                    case DGT650.MixerModeKind.CARDIOID_LINE:
                        s = stringDict["Line"];
                        break;
                    case DGT650.MixerModeKind.LINE:
                        s = stringDict["LineR"];
                        break;
                }
            }
            else if (name == "inputGain2.trackmax") // Pseudo property
            {
                // As in the integer-mode overload, input 2 uses the mic range in every mode except
                // LINE.
                switch (device.MixerMode)
                {
                    // Every mic case gives the same firmware-dependent value, for example "45" on
                    // version 541 or later.
                    case DGT650.MixerModeKind.XY:
                        s = string.Format("{0}", (GetMaxVolumeInMic() / 310));
                        break;
                    case DGT650.MixerModeKind.CARDIOID:
                        s = string.Format("{0}", (GetMaxVolumeInMic() / 310));
                        break;
                    case DGT650.MixerModeKind.CARDIOID_LINE:
                        s = string.Format("{0}", (GetMaxVolumeInMic() / 310));
                        break;
                    case DGT650.MixerModeKind.LINE:
                        s = string.Format("{0}", (12 + 5));
                        break;
                }
            }
            else if (name == "inputGain1.trackmax") // Pseudo property
            {
                // Input 1 keeps the mic range in XY and CARDIOID, and is a line input with the
                // fixed 17 steps in CARDIOID_LINE and LINE.
                switch (device.MixerMode)
                {
                    case DGT650.MixerModeKind.XY:
                        s = string.Format("{0}", (GetMaxVolumeInMic() / 310));
                        break;
                    case DGT650.MixerModeKind.CARDIOID:
                        s = string.Format("{0}", (GetMaxVolumeInMic() / 310));
                        break;
                    case DGT650.MixerModeKind.CARDIOID_LINE:
                        // For input 1, the trackmax, labelmax and attenuation1.show answers all
                        // switch from mic to line at CARDIOID_LINE and LINE. A new mode has to be
                        // added to each of them in the same way, or the slider range, label and
                        // controls disagree.
                        s = string.Format("{0}", (12 + 5));
                        break;
                    case DGT650.MixerModeKind.LINE:
                        s = string.Format("{0}", (12 + 5));
                        break;
                }
            }
            else if (name == "inputGain2.labelmax") // Pseudo property
            {
                // labelmax is the number printed at the top of the slider. Multiplying by
                // 0.00390625, which is 1/256, gives 13950 / 256 = 54.49, rounded to 54, on newer
                // firmware, and 10230 / 256 = 39.96, rounded to 40, on older firmware.
                switch (device.MixerMode)
                {
                    case DGT650.MixerModeKind.XY:
                        // Math.Round returns a double, and formatting it with {0} prints 54 or 40
                        // with no fractional part. The default rounding of midpoints to even never
                        // matters here, because neither 54.4921875 nor 39.9609375 ends in exactly
                        // .5.
                        s = string.Format("{0}", (Math.Round(GetMaxVolumeInMic() * 0.00390625)));
                        break;
                    case DGT650.MixerModeKind.CARDIOID:
                        s = string.Format("{0}", (Math.Round(GetMaxVolumeInMic() * 0.00390625)));
                        break;
                    case DGT650.MixerModeKind.CARDIOID_LINE:
                        s = string.Format("{0}", (Math.Round(GetMaxVolumeInMic() * 0.00390625)));
                        break;
                    case DGT650.MixerModeKind.LINE:
                        // Math.Round(10.29296875) is 10, so line inputs always show 20.
                        s = string.Format("{0}", (Math.Round(10.29296875) * 2));
                        break;
                }
            }
            else if (name == "inputGain1.labelmax") // Pseudo property
            {
                switch (device.MixerMode)
                {
                    case DGT650.MixerModeKind.XY:
                        // This is the same computation as for input 2 in XY, so the two slider
                        // tops agree whenever both inputs carry a mic.
                        s = string.Format("{0}", (Math.Round(GetMaxVolumeInMic() * 0.00390625)));
                        break;
                    case DGT650.MixerModeKind.CARDIOID:
                        // Empty in CARDIOID, to match the unlabeled and disabled input 1 in that
                        // mode.
                        s = "";
                        break;
                    case DGT650.MixerModeKind.CARDIOID_LINE:
                        // Input 1 shows the line top of 20 in both line modes, in step with its
                        // fixed 17-step trackmax there.
                        s = string.Format("{0}", (Math.Round(10.29296875) * 2));
                        break;
                    case DGT650.MixerModeKind.LINE:
                        s = string.Format("{0}", (Math.Round(10.29296875) * 2));
                        break;
                }
            }
            else		if (name == "inputGain2.enabled") // Pseudo property
                    {
                        // Input 2 is enabled in every listed mode.
                        switch (device.MixerMode)
                        {
                            // All four cases answer "1". A mode not listed still yields the empty
                            // string rather than "1".
                            case DGT650.MixerModeKind.XY:
                                s = "1";
                                break;
                            case DGT650.MixerModeKind.CARDIOID:
                                s = "1";
                                break;
                            case DGT650.MixerModeKind.CARDIOID_LINE:
                                s = "1";
                                break;
                            case DGT650.MixerModeKind.LINE:
                                s = "1";
                                break;
                        }
                    }
                    else		if (name == "inputGain1.enabled") // Pseudo property
                            {
                                // Input 1 is disabled only in CARDIOID. A "0" here must stay
                                // consistent with the empty text and labelmax answers for that
                                // mode.
                                switch (device.MixerMode)
                                {
                                    case DGT650.MixerModeKind.XY:
                                        s = "1";
                                        break;
                                    case DGT650.MixerModeKind.CARDIOID:
                                        s = "0";
                                        break;
                                    case DGT650.MixerModeKind.CARDIOID_LINE:
                                        s = "1";
                                        break;
                                    case DGT650.MixerModeKind.LINE:
                                        s = "1";
                                        break;
                                }
                            }
                            else		if (name == "inputGain.locked") // Pseudo property
                                    {
                                        // The gain link starts locked in XY and LINE, the
                                        // two-channel stereo modes. The lockEnabled answer below
                                        // uses the same pattern, so the lock can only be toggled
                                        // in those modes.
                                        switch (device.MixerMode)
                                        {
                                            case DGT650.MixerModeKind.XY:
                                                s = "1";
                                                break;
                                            case DGT650.MixerModeKind.CARDIOID:
                                                s = "0";
                                                break;
                                            case DGT650.MixerModeKind.CARDIOID_LINE:
                                                s = "0";
                                                break;
                                            case DGT650.MixerModeKind.LINE:
                                                s = "1";
                                                break;
                                        }
                                    }

                                    else		if (name == "inputGain.lockEnabled") // Pseudo property
                                            {
                                                switch (device.MixerMode)
                                                {
                                                    case DGT650.MixerModeKind.XY:
                                                        s = "1";
                                                        break;
                                                    case DGT650.MixerModeKind.CARDIOID:
                                                        s = "0";
                                                        break;
                                                    case DGT650.MixerModeKind.CARDIOID_LINE:
                                                        s = "0";
                                                        break;
                                                    case DGT650.MixerModeKind.LINE:
                                                        s = "1";
                                                        break;
                                                }
                                            }
                                            else		if (name == "attenuation1.show") // Pseudo property
                                                    {

                                                        // The attenuation controls are shown only for inputs
                                                        // carrying a mic. Input 1 has one in XY and
                                                        // CARDIOID, input 2 in every mode except LINE.
                                                        switch (device.MixerMode)
                                                        {
                                                            case DGT650.MixerModeKind.XY:
                                                                s = "1";
                                                                break;
                                                            case DGT650.MixerModeKind.CARDIOID:
                                                                s = "1";
                                                                break;
                                                            case DGT650.MixerModeKind.CARDIOID_LINE:
                                                                s = "0";
                                                                break;
                                                            case DGT650.MixerModeKind.LINE:
                                                                s = "0";
                                                                break;
                                                        }
                                                    }
                                                    else		if (name == "attenuation2.show") // Pseudo property
                                                            {
                                                                switch (device.MixerMode)
                                                                {
                                                                    case DGT650.MixerModeKind.XY:
                                                                        s = "1";
                                                                        break;
                                                                    case DGT650.MixerModeKind.CARDIOID:
                                                                        s = "1";
                                                                        break;
                                                                    case DGT650.MixerModeKind.CARDIOID_LINE:
                                                                        s = "1";
                                                                        break;
                                                                    case DGT650.MixerModeKind.LINE:
                                                                        // LINE is the only mode that hides the attenuation
                                                                        // control of input 2. This matches its fixed line
                                                                        // trackmax and labelmax in that mode.
                                                                        s = "0";
                                                                        break;
                                                                }
                                                            }
                                                            else if (name == "inputVolume.trackmin")
                                                            {
                                                                // The volume and monitor slider bounds are
                                                                // constants. They depend neither on the mixer mode
                                                                // nor on the firmware version.
                                                                s = string.Format("{0}", (0));
                                                            }
                                                            else if (name == "outputVolume.trackmin")
                                                            {
                                                                // Output volume runs from -60 to 0, while input
                                                                // volume and monitor start at 0.
                                                                s = string.Format("{0}", (-60));
                                                            }
                                                            else if (name == "outputVolume.trackmax")
                                                            {
                                                                // Output volume tops out at 0, so its whole range is
                                                                // zero or below.
                                                                s = string.Format("{0}", (0));
                                                            }
                                                            else if (name == "monitor.trackmin")
                                                            {
                                                                s = string.Format("{0}", (0));
                                                            }
                                                            else if (name == "monitor.trackmax")
                                                            {
                                                                // Monitor runs from 0 to 20, the same top value that
                                                                // the line labelmax answers print.
                                                                s = string.Format("{0}", (20));
                                                            }
                                                            else if (name == "attenuation.mode0")
                                                            {
                                                                // Attenuation offers three fixed entries, modes 0, 1
                                                                // and 2, for 0, -10 and -20, and each is always
                                                                // visible.
                                                                s = string.Format("{0}", (0));
                                                            }
                                                            else if (name == "attenuation.item0")
                                                            {
                                                                // NumberDb and NumberHz are format strings from
                                                                // stringDict, and the value is passed in as argument
                                                                // {0}. A template without {0} drops the number, and
                                                                // malformed braces make string.Format throw.
                                                                s = string.Format(stringDict["NumberDb"], 0);
                                                            }
                                                            else if (name == "attenuation.visible0")
                                                            {
                                                                s = "1";
                                                            }
                                                            else if (name == "attenuation.mode1")
                                                            {
                                                                s = string.Format("{0}", (1));
                                                            }
                                                            else if (name == "attenuation.item1")
                                                            {
                                                                // If the template were "{0} dB", this would give
                                                                // "-10 dB". The number is formatted with the current
                                                                // culture.
                                                                s = string.Format(stringDict["NumberDb"], -10);
                                                            }
                                                            else if (name == "attenuation.visible1")
                                                            {
                                                                s = "1";
                                                            }
                                                            else if (name == "attenuation.mode2")
                                                            {
                                                                s = string.Format("{0}", (2));
                                                            }
                                                            else if (name == "attenuation.item2")
                                                            {
                                                                s = string.Format(stringDict["NumberDb"], -20);
                                                            }
                                                            else if (name == "attenuation.visible2")
                                                            {
                                                                s = "1";
                                                            }
                                                            else if (name == "highpass.mode0")
                                                            {
                                                                s = string.Format("{0}", (0));
                                                            }
                                                            else if (name == "highpass.item0")
                                                            {
                                                                // The first high-pass entry is a plain label, not a
                                                                // formatted number. It therefore needs a "flat" key
                                                                // in stringDict rather than the NumberHz template.
                                                                s = stringDict["flat"];
                                                            }
                                                            else if (name == "highpass.visible0")
                                                            {
                                                                s = "1";
                                                            }
                                                            else if (name == "highpass.mode1")
                                                            {
                                                                s = string.Format("{0}", (1));
                                                            }
                                                            else if (name == "highpass.item1")
                                                            {
                                                                // Entries 1 and 2 format 80 and 160 through the same
                                                                // NumberHz template, in the same way as the
                                                                // attenuation items use NumberDb.
                                                                s = string.Format(stringDict["NumberHz"], 80);
                                                            }
                                                            else if (name == "highpass.visible1")
                                                            {
                                                                s = "1";
                                                            }
                                                            else if (name == "highpass.mode2")
                                                            {
                                                                s = string.Format("{0}", (2));
                                                            }
                                                            else if (name == "highpass.item2")
                                                            {
                                                                s = string.Format(stringDict["NumberHz"], 160);
                                                            }
                                                            else if (name == "highpass.visible2")
                                                            {
                                                                s = "1";
                                                            }
                                                            else if (name.IndexOf("bufferSize.visible") == 0)
                                                            {
                                                                // IndexOf(...) == 0 acts as a prefix test, so every
                                                                // name starting with bufferSize.visible lands here.
                                                                // The text after the prefix selects the entry.
                                                                var prefix = "bufferSize.visible";
                                                                var suffix = name.Substring(prefix.Length);
                                                                // Int32.Parse throws FormatException when the suffix
                                                                // is empty or not a number, for example for
                                                                // bufferSize.visible alone. It throws
                                                                // OverflowException for values beyond the Int32
                                                                // range, and neither exception is caught. Leading
                                                                // zeros are accepted, so bufferSize.visible03 parses
                                                                // to 3.
                                                                var i = Int32.Parse(suffix);

                                                                // Receives the matched value only because
                                                                // TryGetValue requires an out argument.
                                                                string bufferSizeMode = null;
                                                                // The entry is hidden unless the lookup below
                                                                // succeeds.
                                                                s = "0";
                                                                // A buffer size entry is visible only when keyval
                                                                // holds a matching bufferSize.mode entry. The value
                                                                // itself is not used here.
                                                                if (keyval.TryGetValue(string.Format("bufferSize.mode{0}", i), out bufferSizeMode))
                                                                {
                                                                    // The key is rebuilt from the parsed integer, so
                                                                    // bufferSize.visible03 checks bufferSize.mode3, not
                                                                    // bufferSize.mode03.
                                                                    s = "1";
                                                                }
                                                            }
                                                            else if (name == "mixingMode.ktvlink0")
                                                            {
                                                                // The ktvlink answers are constants for each mixing
                                                                // mode and ignore device.
                                                                s = "1";
                                                            }
                                                            else if (name == "mixingMode.ktvlink3")
                                                            {
                                                                s = "1";
                                                            }
                                                            else if (name == "mixingMode.ktvlink2")
                                                            {
                                                                // Only mode 2 (SingerSong) answers "0" for ktvlink.
                                                                // Modes 0, 1 and 3 answer "1".
                                                                s = "0";
                                                            }
                                                            else if (name == "mixingMode.ktvlink1")
                                                            {
                                                                s = "1";
                                                            }
                                                            else
                                                            {
                                                                // TryGetValue sets value to null when the key is
                                                                // missing. That is why s, which is still empty at
                                                                // that point, is what gets returned.
                                                                var value = "";
                                                                // Any property not handled above is read straight
                                                                // from keyval. A name missing there returns an empty
                                                                // string, not null.
                                                                if (keyval.TryGetValue(name, out value))
                                                                {
                                                                    // A null stored under an existing key is passed
                                                                    // through as null. Only a missing key yields the
                                                                    // empty string.
                                                                    s = value;
                                                                }
                                                            }

            // The result is a decimal number, a "0" or "1" flag, a localized label, a raw keyval
            // value or the empty string.
            return s;
        }



    }
}
