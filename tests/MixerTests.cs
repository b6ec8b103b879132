/*
 * Checks the routing that Mixer6x2 and Mixer8x6 write through ISetMixer, using a recorder that
 * keeps the last weight per source and destination. UpdateMatrix turns a preset's monitor and
 * output weights into mix weights, applying mono, mutes and input link. RouteHw feeds each
 * hardware output from its selection, or, while the device reports solo, from the soloed source at
 * the solo level. GetMeterData, GetChannelType and getChannelIndex map pins to channel types and
 * indices.
 */
using System;
using System.Collections.Generic;
using PELNENIX.DGT.Interfaces;
using Xunit;
using CT = PELNENIX.DGT.Interfaces.MeterData.ChannelType;

namespace quarovo.Tests
{
    public class MixerTests
    {
        // Keeps the last weight written per (source, destination).
        class Recorder : ISetMixer
        {
            /// <summary>
            /// Keyed by a string such as "Inputs2&gt;Outputs3", built from both channel types and
            /// indices.
            /// </summary>
            public readonly Dictionary<string, double> weights = new Dictionary<string, double>();
            public bool solo;

            public void SetMixerWeightSafe(CT inType, int inIdx, CT outType, int outIdx, double weight)
            {
                weights[inType + "" + inIdx + ">" + outType + outIdx] = weight;
            }
            /// <summary>
            /// Attenuation calls are accepted but not recorded, since only weights are checked.
            /// </summary>
            public void SetOutAttenuationSafe(CT type, int idx, double linear) { }
            public void SetOutAttenuationSafe(CT type, int idx, double[] stages) { }
            /// <summary>
            /// solo stands for the device's solo state, which RouteHw asks for.
            /// </summary>
            public bool IsSolo() { return solo; }

            public double W(CT inType, int inIdx, CT outType, int outIdx)
            {
                // Throws KeyNotFoundException if the mixer never wrote that pair, so every assert
                // also checks that the pair was written.
                return weights[inType + "" + inIdx + ">" + outType + outIdx];
            }
        }

        /// <summary>
        /// Mono scales a channel's weight by 1/sqrt(2), so 0.5 becomes about 0.35355. These asserts
        /// compare to 12 decimal places.
        /// </summary>
        static readonly double rt2 = Math.Sqrt(2);

        [Fact]
        public void Mixer6x2MatrixFollowsMonoMuteAndLink()
        {
            var r = new Recorder();
            var p = new PresetData();
            p.weight[OutSelection.MONITOR][OutIn.In00] = 0.5;
            p.weight[OutSelection.OUTPUT][OutIn.In1] = 0.25;
            var m = new Mixer6x2(r);
            // false leaves the inputs unlinked, as opposed to the linked case further down.
            m.UpdateMatrix(p, false);
            // In1 L/R to MixA L/R (virtual 2/3), playback 1/2 to MixB L (virtual 4).
            Assert.Equal(0.5, r.W(CT.Inputs, 2, CT.Outputs, 2));
            // Unlinked and not mono, In1 left does not reach MixA right.
            Assert.Equal(0.0, r.W(CT.Inputs, 2, CT.Outputs, 3));
            Assert.Equal(0.5, r.W(CT.Inputs, 3, CT.Outputs, 3));
            Assert.Equal(0.25, r.W(CT.Outputs, 0, CT.Outputs, 4));
            // The headphone (hwSel1 = MixA) gets the monitor mix, In56 (hwSel3 = MixB) the output mix.
            Assert.Equal(0.5, r.W(CT.Inputs, 2, CT.Inputs, 0));
            Assert.Equal(0.25, r.W(CT.Outputs, 0, CT.Outputs, 0));

            p.monitorMono = true;
            m.UpdateMatrix(p, false);
            // With mono, In1 left also reaches MixA right, at 0.5/sqrt(2).
            Assert.Equal(0.5 / rt2, r.W(CT.Inputs, 2, CT.Outputs, 3), 12);

            p.input00MuteMon = true;
            m.UpdateMatrix(p, false);
            // input00MuteMon silences In1 on both channels of the monitor mix, even while mono is
            // on.
            Assert.Equal(0.0, r.W(CT.Inputs, 2, CT.Outputs, 2));
            Assert.Equal(0.0, r.W(CT.Inputs, 3, CT.Outputs, 3));

            // Linked: In1 left feeds MixA left, In2 left feeds MixA right, the right channels are off.
            p = new PresetData();
            p.weight[OutSelection.MONITOR][OutIn.In01] = 0.75;
            m.UpdateMatrix(p, true);
            // In1 left gets 1.0 even though this fresh preset sets no In00 weight. In01's 0.75
            // goes from In2 left to MixA right.
            Assert.Equal(1.0, r.W(CT.Inputs, 2, CT.Outputs, 2));
            Assert.Equal(0.75, r.W(CT.Inputs, 4, CT.Outputs, 3));
            Assert.Equal(0.0, r.W(CT.Inputs, 3, CT.Outputs, 3));
            Assert.Equal(0.0, r.W(CT.Inputs, 5, CT.Outputs, 3));
        }

        [Fact]
        public void Mixer8x6MatrixFollowsMonoMuteAndLink()
        {
            var r = new Recorder();
            var p = new PresetData();
            p.weight[OutSelection.MONITOR][OutIn.In02] = 0.5;
            p.weight[OutSelection.OUTPUT][OutIn.In3] = 0.25;
            var m = new Mixer8x6(r);
            m.UpdateMatrix(p, false);
            // Phone L to MixA L (routing 2), playback 5/6 R to MixB R (routing 5).
            Assert.Equal(0.5, r.W(CT.Inputs, 6, CT.OutputRouting, 2));
            // Not mono, so phone left stays off MixA right.
            Assert.Equal(0.0, r.W(CT.Inputs, 6, CT.OutputRouting, 3));
            Assert.Equal(0.25, r.W(CT.OutputRouting, 5, CT.OutputRouting, 5));
            // Speaker and headphone carry MixA, phone and In56 carry MixB.
            Assert.Equal(0.5, r.W(CT.Inputs, 6, CT.Inputs, 0));
            Assert.Equal(0.5, r.W(CT.Inputs, 6, CT.Inputs, 2));
            Assert.Equal(0.25, r.W(CT.OutputRouting, 5, CT.Inputs, 5));
            Assert.Equal(0.25, r.W(CT.OutputRouting, 5, CT.OutputRouting, 1));
            // Phone left reaches routing 4 at 1.0, although the preset sets no output weight for
            // it. input02MuteOut turns this to 0 below.
            Assert.Equal(1.0, r.W(CT.Inputs, 6, CT.OutputRouting, 4));

            p.monitorMono = true;
            p.input02MuteOut = true;
            m.UpdateMatrix(p, false);
            Assert.Equal(0.5 / rt2, r.W(CT.Inputs, 6, CT.OutputRouting, 3), 12);
            Assert.Equal(0.0, r.W(CT.Inputs, 6, CT.OutputRouting, 4));

            p.input02MuteMon = true;
            // Now linked as well as mono and muted: the phone leaves MixA, and MixA right takes
            // index 4 instead of 3, at the mono level.
            m.UpdateMatrix(p, true);
            Assert.Equal(0.0, r.W(CT.Inputs, 6, CT.OutputRouting, 2));
            Assert.Equal(0.0, r.W(CT.Inputs, 3, CT.OutputRouting, 3));
            Assert.Equal(1.0 / rt2, r.W(CT.Inputs, 4, CT.OutputRouting, 3), 12);
        }

        [Fact]
        public void RouteHwPlaysTheSoloedSourceAtSoloLevel()
        {
            var r = new Recorder();
            var p = new PresetData();
            // soloLevel is the weight the soloed source gets. With soloSpeaker on and
            // soloHeadphone off, solo applies to the speaker (output 0) only.
            p.soloLevel = 0.5;
            p.soloSpeaker = true;
            p.soloHeadphone = false;
            p.input02Solo = true;
            var m8 = new Mixer8x6(r);
            // Without the device's solo the selection stands: playback 1/2 to the speaker.
            m8.RouteHw(p, false, 0, OutSelectionHW.Out12);
            // With the device not soloing, playback 1/2 feeds the speaker's left at full weight
            // and the soloed phone input stays off.
            Assert.Equal(1.0, r.W(CT.OutputRouting, 0, CT.Inputs, 0));
            Assert.Equal(0.0, r.W(CT.Inputs, 6, CT.Inputs, 0));

            r.solo = true;
            m8.RouteHw(p, false, 0, OutSelectionHW.Out12);
            // Once the device solos, phone left and right (6, 7) replace the playback on the
            // speaker's two channels at 0.5.
            Assert.Equal(0.5, r.W(CT.Inputs, 6, CT.Inputs, 0));
            Assert.Equal(0.5, r.W(CT.Inputs, 7, CT.Inputs, 1));
            Assert.Equal(0.0, r.W(CT.OutputRouting, 0, CT.Inputs, 0));
            // soloSpeaker only: the headphone keeps its selection.
            m8.RouteHw(p, false, 1, OutSelectionHW.Out12);
            // The headphone's left channel is destination 2, and it still carries playback 1/2 at
            // 1.0.
            Assert.Equal(1.0, r.W(CT.OutputRouting, 0, CT.Inputs, 2));

            // Mixer6x2 solos on the headphone whenever the device solos; a linked input solos as In12.
            var m6 = new Mixer6x2(r);
            p.input02Solo = false;
            p.input01Solo = true;
            p.input0Link = true;
            m6.RouteHw(p, true, 1, OutSelectionHW.Mute);
            Assert.Equal(0.5, r.W(CT.Inputs, 2, CT.Inputs, 0));
            Assert.Equal(0.5, r.W(CT.Inputs, 4, CT.Inputs, 1));
            // The solo at 0.5 also overrides the Mute selection. Input 5 (In2 right) stays off,
            // because linking takes In2 left (4) for the right side.
            Assert.Equal(0.0, r.W(CT.Inputs, 5, CT.Inputs, 1));

            // Linked, In12 on the phone pair takes In2's left channel on the right, as the mixes do.
            m8.RouteHw(p, true, 2, OutSelectionHW.In12);
            // Destination 5 is the phone pair's right channel, fed from In2 left (4) rather than
            // In2 right (5).
            Assert.Equal(1.0, r.W(CT.Inputs, 4, CT.Inputs, 5));
            Assert.Equal(0.0, r.W(CT.Inputs, 5, CT.Inputs, 5));
        }

        [Fact]
        public void MeterPinsMapToChannels()
        {
            var r = new Recorder();
            var m6 = new Mixer6x2(r);
            var md = m6.GetMeterData(Pin.outHeadph1);
            Assert.Equal(CT.DEVICE, md.channelType);
            Assert.Equal(1u, md.channelIndex);
            Assert.Equal(MeterData.MeterPos.OUTPUT, md.meterPos);
            Assert.Equal(MeterData.MeterType.PEAK, md.meterType);
            md = m6.GetMeterData(Pin.inFx2In1);
            Assert.Equal(CT.DEVICE, md.channelType);
            Assert.Equal(1u, md.channelIndex);
            Assert.Equal(MeterData.MeterPos.FX2, md.meterPos);
            // A pin the 6x2 does not meter gives null rather than an exception.
            Assert.Null(m6.GetMeterData(Pin.outLoudsp0));

            var m8 = new Mixer8x6(r);
            md = m8.GetMeterData(Pin.inMeterOut340);
            Assert.Equal(CT.VIRTUAL, md.channelType);
            Assert.Equal(2u, md.channelIndex);
            Assert.Equal(MeterData.MeterPos.INPUT, md.meterPos);
            Assert.Equal(MeterData.MeterType.RMS, md.meterType);
            // The 8x6 likewise gives null for an input pin it does not meter.
            Assert.Null(m8.GetMeterData(Pin.inIn0Left));

            Assert.Equal(CT.DEVICE, m8.GetChannelType(Pin.inPhone0));
            // inPhone0 is device channel 6 on the 8x6, the same index the phone input takes in the
            // matrices above.
            Assert.Equal(6, m8.getChannelIndex(Pin.inPhone0));
            Assert.Equal(CT.VIRTUAL, m6.GetChannelType(Pin.inOut340));
            Assert.Equal(2, m6.getChannelIndex(Pin.inOut340));
            // getChannelIndex throws for a pin the 6x2 lacks, unlike GetMeterData, which returns
            // null. Assert.Throws matches the exact type, so it must be a plain Exception.
            Assert.Throws<Exception>(() => m6.getChannelIndex(Pin.inPhone0));
        }
    }
}
