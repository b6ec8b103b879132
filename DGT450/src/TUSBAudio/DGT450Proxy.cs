/*
 * Answers the DGT450 user interface's string-keyed setting queries, such as mixing-mode list
 * entries, gain slider ranges and labels, and attenuation and high-pass options. Most answers are
 * fixed strings or localized templates from stringDict. The gain answers read device.MixerMode on
 * every call, so they follow mode changes without a new proxy. The cableBox flag, set by the
 * constructor and later by SetCableBox, adds a second mixing-mode entry, and buffer-size
 * visibility is decided by the bufferSize.modeN entries in keyval.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PELNENIX.DGT.Interfaces;

namespace TUSBAudio
{
    /// <summary>
    /// Holds no device reference; the device is passed to each query, so one proxy can answer for
    /// whichever DGT450 it is given.
    /// </summary>
    public class DGT450Proxy
    {

        #region members
        /// <summary>
        /// Localized text and format templates. The indexer throws KeyNotFoundException when a
        /// queried key such as Cardioid, SingerSong, Mic, Line, NumberDb, NumberHz or flat is
        /// missing.
        /// </summary>
        private Dictionary<string,string> stringDict;
        /// <summary>
        /// Fallback answers for unlisted names, and the source of the bufferSize.modeN entries that
        /// decide buffer-size visibility.
        /// </summary>
        private Dictionary<string,string> keyval;

        /// <summary>
        /// Gates the mixingMode.mode1, item1 and ktvlink1 answers; while it is false those names
        /// fail their tests and are looked up in keyval instead.
        /// </summary>
        private bool cableBox               = false;

        #endregion

        #region constructors
        /// <summary>
        /// The dictionaries are kept as references, so entries added to them later show up in later
        /// queries.
        /// </summary>
        public DGT450Proxy(Dictionary<string,string> stringDict, Dictionary<string,string> keyval, [MarshalAs(UnmanagedType.U1)] bool cableBox)
        {
            this.stringDict = stringDict;
            this.keyval = keyval;
            this.cableBox = cableBox;
        }
        #endregion

        #region methods
        /// <summary>
        /// Names that match no branch fall through to the keyval lookup; names not found there and
        /// modes without a branch give an empty string, never null.
        /// </summary>
        public string GetSettingsProperty(string name, PELNENIX.DGT.Interfaces.DGT450 device)
        {
            // value and bufferSizeMode only receive TryGetValue results; for buffer-size
            // visibility only whether the lookup succeeds matters.
            string   value = null;
            String   ret = "";
            String   prefix;
            String   bufferSizeMode;
            int      index;

            
            // Exact names are tested first, in order, and the bufferSize.visible prefix test runs
            // only after all of them have failed; the first match wins.
            if (name == "mixingMode.mode0")
                ret = String.Format("{0}", 1);
            else if (name == "mixingMode.item0")
                ret = stringDict["Cardioid"];
            else if ((name == "mixingMode.mode1") && (cableBox == true))
                ret = String.Format("{0}", 2);
            else if ((name == "mixingMode.item1") && (cableBox == true))
                ret = stringDict["SingerSong"];
            else if (name == "inputGain2.text")
            {
                // Only CARDIOID and CARDIOID_LINE have answers in these per-mode branches; any
                // other mode leaves ret as the empty string.
                DGT450.MixerModeKind mode = device.MixerMode;
                if (mode == DGT450.MixerModeKind.CARDIOID)
                    ret = stringDict["Mic"];
                else if (mode == DGT450.MixerModeKind.CARDIOID_LINE)
                    ret = stringDict["Mic"];
            }
            else if (name == "inputGain1.text")
            {
                DGT450.MixerModeKind mode = device.MixerMode;
                // In CARDIOID only the second gain is labelled, as Mic; the first gets no text,
                // and CARDIOID_LINE labels it Line.
                if (mode == DGT450.MixerModeKind.CARDIOID)
                    ret = "";
                else if (mode == DGT450.MixerModeKind.CARDIOID_LINE)
                    ret = stringDict["Line"];
            }
            else if (name == "inputGain1.trackmax")
            {
                DGT450.MixerModeKind mode = device.MixerMode;
                // Example: CARDIOID gives the string 44 and CARDIOID_LINE gives 12, matching the
                // labelmax answers below.
                if (mode == DGT450.MixerModeKind.CARDIOID)
                    ret = String.Format("{0}", 44);
                else if (mode == DGT450.MixerModeKind.CARDIOID_LINE)
                    ret = String.Format("{0}", 12);
            }
            else if (name == "inputGain2.trackmax")
            {
                DGT450.MixerModeKind mode = device.MixerMode;
                if (mode == DGT450.MixerModeKind.CARDIOID)
                    ret = String.Format("{0}", 44);
                else if (mode == DGT450.MixerModeKind.CARDIOID_LINE)
                    ret = String.Format("{0}", 44);
            }
            else if (name == "inputGain2.labelmax")
            {
                DGT450.MixerModeKind mode = device.MixerMode;
                if (mode == DGT450.MixerModeKind.CARDIOID)
                    ret = String.Format("{0}", 44);
                else if (mode == DGT450.MixerModeKind.CARDIOID_LINE)
                    ret = String.Format("{0}", 44);
            }
            else if (name == "inputGain1.labelmax")
            {
                DGT450.MixerModeKind mode = device.MixerMode;
                // 6 * 2 is 12, the same maximum as the CARDIOID_LINE trackmax; in CARDIOID the
                // first gain has no maximum label.
                if (mode == DGT450.MixerModeKind.CARDIOID)
                    ret = "";
                else if (mode == DGT450.MixerModeKind.CARDIOID_LINE)
                    ret = String.Format("{0}", 6 * 2);
            }
            else if (name == "inputGain2.enabled")
            {
                DGT450.MixerModeKind mode = device.MixerMode;
                if (mode == DGT450.MixerModeKind.CARDIOID)
                    ret = "1";
                else if (mode == DGT450.MixerModeKind.CARDIOID_LINE)
                    ret = "1";
            }
            else if (name == "inputGain1.enabled")
            {
                DGT450.MixerModeKind mode = device.MixerMode;
                // The first gain is disabled in CARDIOID, where it also has no label, and enabled
                // in CARDIOID_LINE.
                if (mode == DGT450.MixerModeKind.CARDIOID)
                    ret = "0";
                else if (mode == DGT450.MixerModeKind.CARDIOID_LINE)
                    ret = "1";
            }
            else if (name == "inputGain.locked")
            {
                DGT450.MixerModeKind mode = device.MixerMode;
                // inputGain.locked and inputGain.lockEnabled both answer 0 in both handled modes.
                if (mode == DGT450.MixerModeKind.CARDIOID)
                    ret = "0";
                else if (mode == DGT450.MixerModeKind.CARDIOID_LINE)
                    ret = "0";
            }
            else if (name == "inputGain.lockEnabled")
            {
                DGT450.MixerModeKind mode = device.MixerMode;
                if (mode == DGT450.MixerModeKind.CARDIOID)
                    ret = "0";
                else if (mode == DGT450.MixerModeKind.CARDIOID_LINE)
                    ret = "0";
            }
            else if (name == "attenuation1.show")
            {
                DGT450.MixerModeKind mode = device.MixerMode;
                // The first attenuation control is shown only in CARDIOID; the second is shown in
                // both handled modes.
                if (mode == DGT450.MixerModeKind.CARDIOID)
                    ret = "1";
                else if (mode == DGT450.MixerModeKind.CARDIOID_LINE)
                    ret = "0";
            }
            else if (name == "attenuation2.show")
            {
                DGT450.MixerModeKind mode = device.MixerMode;
                if (mode == DGT450.MixerModeKind.CARDIOID)
                    ret = "1";
                else if (mode == DGT450.MixerModeKind.CARDIOID_LINE)
                    ret = "1";
            }
            else if (name == "inputVolume.trackmin")
                ret = String.Format("{0}", 0);
            else if (name == "outputVolume.trackmin")
                ret = String.Format("{0}", -60);
            else if (name == "outputVolume.trackmax")
                ret = String.Format("{0}", 0);
            else if (name == "monitor.trackmin")
                ret = String.Format("{0}", 0);
            else if (name == "monitor.trackmax")
                ret = String.Format("{0}", 20);
            else if (name == "attenuation.mode0")
                ret = String.Format("{0}", 0);
            else if (name == "attenuation.item0")
                ret = String.Format(stringDict["NumberDb"],0);
            else if (name == "attenuation.visible0")
                ret = "1";
            else if (name == "attenuation.mode1")
                ret = String.Format("{0}", 1);
            else if (name == "attenuation.item1")
                ret = String.Format(stringDict["NumberDb"], - 10);
            else if (name == "attenuation.visible1")
                ret = "1";
            else if (name == "attenuation.mode2")
                ret = String.Format("{0}", 2);
            else if (name == "attenuation.item2")
                ret = String.Format(stringDict["NumberDb"], 0);
            else if (name == "attenuation.visible2")
                ret = "0";
            else if (name == "highpass.mode0")
                ret = String.Format("{0}", 0);
            else if (name == "highpass.item0")
                ret = stringDict["flat"];
            else if (name == "highpass.visible0")
                ret = "1";
            else if (name == "highpass.mode1")
                ret = String.Format("{0}", 1);
            else if (name == "highpass.item1")
                ret = String.Format(stringDict["NumberHz"],80);
            else if (name == "highpass.visible1")
                ret = "1";
            else if (name == "highpass.mode2")
                ret = String.Format("{0}", 2);
            else if (name == "highpass.item2")
                ret = String.Format(stringDict["NumberHz"], 0);
            else if (name == "highpass.visible2")
                ret = "0";
            else if ( (name.IndexOf("bufferSize.visible") == 0) )
            {
                // Example: bufferSize.visible3 gives index 3 and a lookup of bufferSize.mode3 in
                // keyval.
                prefix = "bufferSize.visible";
                // A suffix that is not an integer, including no suffix at all, makes int.Parse
                // throw FormatException out of this method.
                index = int.Parse(name.Substring(prefix.Length));
                ret = "0";
                // Visible exactly when keyval has a matching bufferSize.modeN entry.
                if (keyval.TryGetValue(String.Format("bufferSize.mode{0}",index), out bufferSizeMode) == true)
                    ret = "1";
            }
            else if (name == "mixingMode.ktvlink0")
                ret = "1";
            else if ((name == "mixingMode.ktvlink1") && (cableBox== true))
                ret = "0";
            else
            {
                // Also reached by the cableBox-gated names while cableBox is false, so keyval can
                // answer them then.
                if (keyval.TryGetValue(name, out value) == true)
                    ret = value;
            }
            return ret;
        }

        /// <summary>
        /// Only later queries see the new value; strings already returned do not change.
        /// </summary>
        public void SetCableBox( [MarshalAs(UnmanagedType.U1)] bool connected)
        {
            cableBox = connected;
        }
        #endregion
    };
}
