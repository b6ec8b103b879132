/*
 * Answers the Stream4x5 user interface's string-keyed setting queries with fixed answers: a single
 * hardware-stereo mixing mode, gain ranges where only the second gain is enabled, attenuation and
 * high-pass option lists, and volume and monitor ranges. Unlike the DGT450 proxy it never reads
 * the device argument, so each answer depends only on the name, the isPre185 flag, the stringDict
 * templates and keyval. Buffer-size visibility follows the bufferSize.modeN entries in keyval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Timers;
using PELNENIX.DGT.Interfaces;

namespace TUSBAudio
{
    /// <summary>
    /// Answers the user interface's setting queries for this device. Most answers are fixed;
    /// anything not listed here falls through to the keyval table.
    /// </summary>
    public unsafe class Stream4x5Proxy
    {
        /// <summary>
        /// Localized templates, used only by the attenuation and high-pass item answers.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> stringDict;
        /// <summary>
        /// Also holds the bufferSize.modeN entries that decide buffer-size visibility.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> keyval;
        
        /// <summary>
        /// Fixed at construction; there is no setter, so a changed value needs a new proxy.
        /// </summary>
        private bool isPre185;

        /// <summary>
        /// The dictionaries are kept as references, so later additions to them show up in later
        /// queries.
        /// </summary>
        public Stream4x5Proxy(Dictionary<string, string> stringDict, Dictionary<string, string> keyval, [MarshalAs(UnmanagedType.U1)] bool isPre185)
        {
            this.stringDict = stringDict;
            this.keyval = keyval;
            this.isPre185 = isPre185;
        }

        /**
         * This proxy handles property requests in such ways that the old interface can work with the new one.
         */
        public string GetSettingsProperty(string name, PELNENIX.DGT.Interfaces.Stream4x5 device) {
            string retVal;
            string val;
            int index;
            // Starts empty, so a default-branch name missing from keyval returns an empty string,
            // never null.
            retVal = "";
            // The names are matched as exact, case-sensitive strings, so renaming a key on the UI
            // side silently falls to the default branch.
            if(name == "mixingMode.mode0") {
                retVal = String.Format( "{0}", 3); // EnumMixerMode.RMM_HardwareStereo
            }
            else if(name == "mixingMode.item0") {
                retVal = ""; // not used
            }
            else if(name == "inputGain2.text") {
                retVal = "";
            }
            else if(name == "inputGain1.text") {
                retVal = "";
            }
            else if(name == "inputGain2.trackmax") {
                // Only the second gain is enabled and labelled, with 48 as both its slider and
                // label maximum; the first gain gets empty text and an empty label.
                retVal = String.Format( "{0}", 48);
            }
            else if(name == "inputGain1.trackmax") {
                retVal = String.Format( "{0}", 48);
            }
            else if(name == "inputGain2.labelmax") {
                retVal = String.Format( "{0}", 48);
            }
            else if(name == "inputGain1.labelmax") {
                retVal = "";
            }
            else if(name == "inputGain2.enabled") {
                retVal = "1";
            }
            else if(name == "inputGain1.enabled") {
                retVal = "0";
            }
            else if(name == "inputGain.locked") {
                retVal = "0";
            }
            else if(name == "inputGain.lockEnabled") {
                retVal = "0";
            }
            else if(name == "attenuation1.show") {
                retVal = "1";
            }
            else if(name == "attenuation2.show") {
                retVal = "1";
            }
            else if(name == "inputVolume.trackmin") {
                // Doubles are formatted with the current culture's general format, so -7.0 becomes
                // -7 and 1.0 becomes 1. The output volume and monitor ranges therefore have a
                // minimum and maximum that are both 1.
                retVal = String.Format( "{0}", -7.0);
            }
            else if(name == "outputVolume.trackmin") {
                retVal = String.Format( "{0}", 1.0);
            }
            else if(name == "outputVolume.trackmax") {
                retVal = String.Format( "{0}", 1.0);
            }
            else if(name == "monitor.trackmin") {
                retVal = String.Format( "{0}", 1.0);
            }
            else if(name == "monitor.trackmax") {
                retVal = String.Format( "{0}", 1.0);
            }
            else if(name == "attenuation.mode0") {
                // The attenuation modes answer the literal text <undefined> instead of a number,
                // while the high-pass modes answer 0, 1 and 2.
                retVal = "<undefined>";
            }
            else if(name == "attenuation.item0") {
                // stringDict must contain NumberDb and NumberHz, and flat for the high-pass entry,
                // or the indexer throws KeyNotFoundException.
                retVal = String.Format( stringDict["NumberDb"], 0);
            }
            else if(name == "attenuation.visible0") {
                retVal = "1";
            }
            else if(name == "attenuation.mode1") {
                retVal = "<undefined>";
            }
            else if(name == "attenuation.item1") {
                // The NumberDb template's {0} receives the number, so item1 carries -10; item2 is
                // formatted but answered as not visible.
                retVal = String.Format( stringDict["NumberDb"], -10);
            }
            else if(name == "attenuation.visible1") {
                retVal = "1";
            }
            else if(name == "attenuation.mode2") {
                retVal = "<undefined>";
            }
            else if(name == "attenuation.item2") {
                retVal = String.Format( stringDict["NumberDb"], 0);
            }
            else if(name == "attenuation.visible2") {
                retVal = "0";
            }
            else if(name == "highpass.mode0") {
                retVal = String.Format( "{0}", 0);
            }
            else if(name == "highpass.item0") {
                retVal = stringDict["flat"];
            }
            else if(name == "highpass.visible0") {
                retVal = "1";
            }
            else if(name == "highpass.mode1") {
                retVal = String.Format( "{0}", 1);
            }
            else if(name == "highpass.item1") {
                retVal = String.Format( stringDict["NumberHz"], 80);
            }
            else if(name == "highpass.visible1") {
                retVal = "1";
            }
            else if(name == "highpass.mode2") {
                retVal = String.Format( "{0}", 2);
            }
            else if(name == "highpass.item2") {
                retVal = String.Format( stringDict["NumberHz"], 0);
            }
            else if(name == "highpass.visible2") {
                retVal = "0";
            }
            else if(name.IndexOf("bufferSize.visible") == 0) {
                var prefix = "bufferSize.visible";
                // Example: bufferSize.visible2 gives index 2 and a lookup of bufferSize.mode2; a
                // suffix that is not an integer makes Int32.Parse throw FormatException.
                index = Int32.Parse(name.Substring(prefix.Length));
                retVal = "0";
                if(keyval.TryGetValue( String.Format( "bufferSize.mode{0}", index), out val)) {
                    // Only the presence of the key matters; val is discarded.
                    retVal = "1";
                }
            }
            else if(name == "mixingMode.ktvlink0") {
                retVal = "2"; // EnumPrivacyQuarovoShared
            }
            else if(name == "isPre185") {
                // Exposes the constructor flag as 1 or 0, so the interface can query it like any
                // other setting.
                retVal = (isPre185 ? "1" : "0");
            }
            else { // default
                // Names that no branch handles, such as mixingMode.mode1 or mixingMode.ktvlink1,
                // reach this lookup.
                if(keyval.TryGetValue( name, out val)) {
                    retVal = val;
                }
            }

            return retVal;
        }
    }
    
}
