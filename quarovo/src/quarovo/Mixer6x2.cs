/*
 * Mixer6x2 drives a device mixer through ISetMixer by writing a weight for each
 * source-to-destination route and an attenuation for each output pair. Sources are the twelve
 * channels in i (Inputs 0–5, then Outputs 0–5), destinations the eight in o, and the MixerIO
 * constants name each slot. UpdateMatrix computes the monitor mix (MixA) and the output mix (MixB)
 * from PresetData, writes them to their own output pairs and caches them in the matmix arrays.
 * RouteHw then copies a cached mix, one source pair or silence onto the headphone pair or the In34
 * pair. SetupDevice is the full initialisation: it clears fixed weights, feeds the app channels,
 * then runs UpdateAttenuation and UpdateMatrix in that order.
 */
using System;
using PELNENIX.DGT.Control;
using PELNENIX.DGT.Interfaces;

namespace quarovo
{
	/// <summary>
	/// After construction, the only state this class changes besides the hardware is the four
	/// cached mix columns and matmixinitialized, all written by UpdateMatrix through its two
	/// Setup*Matrix helpers.
	/// </summary>
	public class Mixer6x2 : Mixer
	{
		/// <summary>
		/// Five index constants, with _count giving how many there are; the methods in this class
		/// index their arrays through MixerIO instead.
		/// </summary>
		private class IdxIn
		{
			public const int In1 = 0;
			public const int In2 = 1;
			public const int Out12 = 2;
			public const int Out34 = 3;
			public const int Out56 = 4;
			public const int _count = 5;
		}

		/// <summary>
		/// Four index constants, with _count giving how many there are.
		/// </summary>
		private class IdxOut
		{
			public const int MixA = 0;
			public const int MixB = 1;
			public const int Headphone = 2;
			public const int In56 = 3;
			public const int _count = 4;
		}

		/// <summary>
		/// Slot numbers into the channel arrays: in* constants index i (0–11), out* constants index
		/// o (0–7), outApp* index oapp and inMeter* index imeter. Values repeat across groups, so a
		/// constant only means something with its own array.
		/// </summary>
		private class MixerIO
		{
			public const int inIn0Direct = 0;
			public const int inIn1Direct = 1;
			public const int inIn0Left = 2;
			public const int inIn0Right = 3;
			public const int inIn1Left = 4;
			public const int inIn1Right = 5;
			public const int inOut120 = 6;
			public const int inOut121 = 7;
			public const int inOut340 = 8;
			public const int inOut341 = 9;
			public const int inOut560 = 10;
			public const int inOut561 = 11;
			/// <summary>
			/// The out* values restart at 0 because they index o, not i.
			/// </summary>
			public const int outHeadph0 = 0;
			public const int outHeadph1 = 1;
			public const int outIn340 = 2;
			public const int outIn341 = 3;
			public const int outMixA0 = 4;
			public const int outMixA1 = 5;
			public const int outMixB0 = 6;
			public const int outMixB1 = 7;
			public const int outAppIn0 = 0;
			public const int outAppIn1 = 1;
			public const int inMeterIn0 = 0;
			public const int inMeterIn1 = 1;
			public const int inMeterOut120 = 2;
			public const int inMeterOut121 = 3;
			public const int inMeterOut340 = 4;
			public const int inMeterOut341 = 5;
			public const int inMeterOut560 = 6;
			public const int inMeterOut561 = 7;
		}

		/// <summary>
		/// Addresses one device channel as a channel type plus an index within that type;
		/// SetMixerWeightSafe and SetOutAttenuationSafe take both parts.
		/// </summary>
		private class MixerChannel
		{
			public MeterData.ChannelType ch;
			public int idx;

			public MixerChannel(MeterData.ChannelType ch, int idx)
			{
				this.ch = ch;
				this.idx = idx;
			}
		}

		/// <summary>
		/// Mixer sources, one per matrix row: slots 0–5 are Inputs 0–5 and slots 6–11 are Outputs
		/// 0–5, so inOut120 (6) resolves to Outputs 0. The matmix arrays take their length from
		/// this array, so its order fixes the row layout every loop relies on.
		/// </summary>
		private readonly MixerChannel[] i = new MixerChannel[] { new MixerChannel(MeterData.ChannelType.Inputs, 0), new MixerChannel(MeterData.ChannelType.Inputs, 1), new MixerChannel(MeterData.ChannelType.Inputs, 2), new MixerChannel(MeterData.ChannelType.Inputs, 3), new MixerChannel(MeterData.ChannelType.Inputs, 4), new MixerChannel(MeterData.ChannelType.Inputs, 5), new MixerChannel(MeterData.ChannelType.Outputs, 0), new MixerChannel(MeterData.ChannelType.Outputs, 1), new MixerChannel(MeterData.ChannelType.Outputs, 2), new MixerChannel(MeterData.ChannelType.Outputs, 3), new MixerChannel(MeterData.ChannelType.Outputs, 4), new MixerChannel(MeterData.ChannelType.Outputs, 5) };

		/// <summary>
		/// Mixer destinations: headphone pair at Inputs 0/1, In34 pair at Outputs 0/1, MixA at
		/// Outputs 2/3 and MixB at Outputs 4/5. Because the headphone pair uses the Inputs type,
		/// the type and the index together pick the destination.
		/// </summary>
		private readonly MixerChannel[] o = new MixerChannel[] { new MixerChannel(MeterData.ChannelType.Inputs, 0), new MixerChannel(MeterData.ChannelType.Inputs, 1), new MixerChannel(MeterData.ChannelType.Outputs, 0), new MixerChannel(MeterData.ChannelType.Outputs, 1), new MixerChannel(MeterData.ChannelType.Outputs, 2), new MixerChannel(MeterData.ChannelType.Outputs, 3), new MixerChannel(MeterData.ChannelType.Outputs, 4), new MixerChannel(MeterData.ChannelType.Outputs, 5) };

		/// <summary>
		/// App-side destinations; SetupDevice addresses slots 0 and 1 of these four.
		/// </summary>
		private readonly MixerChannel[] oapp = new MixerChannel[] { new MixerChannel(MeterData.ChannelType.App, 0), new MixerChannel(MeterData.ChannelType.App, 1), new MixerChannel(MeterData.ChannelType.App, 2), new MixerChannel(MeterData.ChannelType.App, 3) };

		/// <summary>
		/// Meter taps: the same channels as i slots 0, 1 and 6–11, indexed by the inMeter*
		/// constants, so inMeterOut340 (4) resolves to Outputs 2.
		/// </summary>
		private readonly MixerChannel[] imeter = new MixerChannel[] { new MixerChannel(MeterData.ChannelType.Inputs, 0), new MixerChannel(MeterData.ChannelType.Inputs, 1), new MixerChannel(MeterData.ChannelType.Outputs, 0), new MixerChannel(MeterData.ChannelType.Outputs, 1), new MixerChannel(MeterData.ChannelType.Outputs, 2), new MixerChannel(MeterData.ChannelType.Outputs, 3), new MixerChannel(MeterData.ChannelType.Outputs, 4), new MixerChannel(MeterData.ChannelType.Outputs, 5) };

		/// <summary>
		/// Cached MixA left weight per source row; matmixa1 holds the right side and
		/// matmixb0/matmixb1 the two MixB sides. RouteHw copies these when a hardware pair follows
		/// MixA or MixB.
		/// </summary>
		private double[] matmixa0;

		private double[] matmixa1;

		private double[] matmixb0;

		private double[] matmixb1;

		/// <summary>
		/// False until the first UpdateMatrix; RouteHw checks it so a MixA or MixB route never
		/// copies the all-zero columns of a fresh instance.
		/// </summary>
		private bool matmixinitialized;

		private ISetMixer isetmixer;

		/// <summary>
		/// Sizes each of the four columns to twelve rows; every weight is 0.0 until UpdateMatrix
		/// runs.
		/// </summary>
		public Mixer6x2(ISetMixer isetmixer)
		{
			matmixa0 = new double[i.Length];
			matmixa1 = new double[i.Length];
			matmixb0 = new double[i.Length];
			matmixb1 = new double[i.Length];
			this.isetmixer = isetmixer;
		}

		/// <summary>
		/// Routes one hardware output pair: idxHw 1 is the headphone pair, idxHw 3 the In34 pair,
		/// and any other index logs and returns without writing. Each handled mode writes both the
		/// left and right weight for all twelve sources, 24 calls, so the previous route is fully
		/// replaced. For the headphones, an active headphone solo swaps idxMode for getSoloMode's
		/// choice and scales every nonzero weight by soloLevel.
		/// </summary>
		public override void RouteHw(PresetData presetData, bool deviceLinked, int idxHw, OutSelectionHW idxMode)
		{
			// 1/√2, about 0.7071: the gain for each source when two sources share one side in
			// unlinked In12.
			double monoGain = 1.0 / Math.Sqrt(2.0);
			double level = 1.0;
			// Solo only affects the headphone pair. level then multiplies each written weight,
			// e.g. a cached MixA weight of 0.8 with soloLevel 0.5 is written as 0.4.
			if (idxHw == 1 && IsSoloHeadphone(presetData))
			{
				idxMode = getSoloMode(presetData, idxHw);
				level = presetData.soloLevel;
			}
			MixerChannel outl;
			MixerChannel outr;
			if (idxHw == 1)
			{
				outl = o[MixerIO.outHeadph0];
				outr = o[MixerIO.outHeadph1];
			}
			else
			{
				// Only 1 and 3 are accepted; the error path returns before outl and outr are read.
				if (idxHw != 3)
				{
					Logger.GetInstance().Err($"RouteHw(): Invalid index (idxHw={idxHw}, idxMode={idxMode}).\n");
					return;
				}
				outl = o[MixerIO.outIn340];
				outr = o[MixerIO.outIn341];
			}
			switch (idxMode)
			{
				// Any mode not handled below logs an error and returns, leaving this pair's
				// existing weights untouched.
				default:
					Logger.GetInstance().Err($"RouteHw(): Invalid index (idxHw={idxHw}, idxMode={idxMode}).\n");
					return;
				case OutSelectionHW.MixA:
					// Builds the columns on first use. UpdateMatrix sets matmixinitialized before
					// its own RouteHw calls, so this call cannot come back here.
					if (!matmixinitialized)
					{
						UpdateMatrix(presetData, deviceLinked);
					}
					// Copies the cached MixA columns onto this pair, each scaled by level.
					for (int j = 0; j < i.Length; j++)
					{
						isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, matmixa0[j] * level);
						isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, matmixa1[j] * level);
					}
					break;
				case OutSelectionHW.MixB:
					if (!matmixinitialized)
					{
						UpdateMatrix(presetData, deviceLinked);
					}
					for (int j = 0; j < i.Length; j++)
					{
						isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, matmixb0[j] * level);
						isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, matmixb1[j] * level);
					}
					break;
				// Passes Outputs 0 straight to the left side and Outputs 1 to the right at level,
				// and zeroes every other source; Out34 and Out56 follow the same pattern for their
				// own pairs.
				case OutSelectionHW.Out12:
					{
						for (int j = 0; j < i.Length; j++)
						{
							if (j == MixerIO.inOut120)
							{
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, level);
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, 0.0);
							}
							else if (j == MixerIO.inOut121)
							{
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, 0.0);
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, level);
							}
							else
							{
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, 0.0);
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, 0.0);
							}
						}
						break;
					}
				case OutSelectionHW.Out34:
					{
						for (int j = 0; j < i.Length; j++)
						{
							if (j == MixerIO.inOut340)
							{
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, level);
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, 0.0);
							}
							else if (j == MixerIO.inOut341)
							{
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, 0.0);
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, level);
							}
							else
							{
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, 0.0);
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, 0.0);
							}
						}
						break;
					}
				case OutSelectionHW.Out56:
					{
						for (int j = 0; j < i.Length; j++)
						{
							if (j == MixerIO.inOut560)
							{
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, level);
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, 0.0);
							}
							else if (j == MixerIO.inOut561)
							{
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, 0.0);
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, level);
							}
							else
							{
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, 0.0);
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, 0.0);
							}
						}
						break;
					}
				// Input pair 0 in stereo: source slot 2 to the left, slot 3 to the right.
				case OutSelectionHW.In1:
					{
						for (int j = 0; j < i.Length; j++)
						{
							if (j == MixerIO.inIn0Left)
							{
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, level);
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, 0.0);
							}
							else if (j == MixerIO.inIn0Right)
							{
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, 0.0);
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, level);
							}
							else
							{
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, 0.0);
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, 0.0);
							}
						}
						break;
					}
				// Input pair 1 in stereo: source slot 4 to the left, slot 5 to the right.
				case OutSelectionHW.In2:
					{
						for (int j = 0; j < i.Length; j++)
						{
							if (j == MixerIO.inIn1Left)
							{
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, level);
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, 0.0);
							}
							else if (j == MixerIO.inIn1Right)
							{
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, 0.0);
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, level);
							}
							else
							{
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, 0.0);
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, 0.0);
							}
						}
						break;
					}
				case OutSelectionHW.In12:
					{
						// With the device linked, source 2 feeds the left output and source 4 the
						// right, each at full level, giving a stereo pair from both inputs.
						if (deviceLinked)
						{
							for (int j = 0; j < i.Length; j++)
							{
								if (j == MixerIO.inIn0Left)
								{
									isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, level);
									isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, 0.0);
								}
								else if (j == MixerIO.inIn1Left)
								{
									isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, 0.0);
									isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, level);
								}
								else
								{
									isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, 0.0);
									isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, 0.0);
								}
							}
							break;
						}
						// Unlinked: the left members (slots 2 and 4) sum on the left and the right
						// members (slots 3 and 5) sum on the right, each at monoGain·level, e.g.
						// 0.7071 when level is 1.0.
						for (int j = 0; j < i.Length; j++)
						{
							if (j == MixerIO.inIn0Left || j == MixerIO.inIn1Left)
							{
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, monoGain * level);
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, 0.0);
							}
							else if (j == MixerIO.inIn0Right || j == MixerIO.inIn1Right)
							{
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, 0.0);
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, monoGain * level);
							}
							else
							{
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, 0.0);
								isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, 0.0);
							}
						}
						break;
					}
				// Silences the pair by zeroing all twelve source weights on both sides.
				case OutSelectionHW.Mute:
					{
						for (int j = 0; j < i.Length; j++)
						{
							isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outl.ch, outl.idx, 0.0);
							isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outr.ch, outr.idx, 0.0);
						}
						break;
					}
			}
		}

		/// <summary>
		/// Rebuilds and writes both mix matrices, then re-routes the hardware pairs whose weights
		/// depend on them. MixA and MixB copy the columns, and In12 depends on deviceLinked. Pairs
		/// on Out12, Out34, Out56, In1, In2 or Mute keep their weights, since those routes use
		/// neither the columns nor the linkage.
		/// </summary>
		public override void UpdateMatrix(PresetData presetData, bool deviceLinked)
		{
			SetupMonitorMatrix(presetData, deviceLinked);
			SetupOutputMatrix(presetData, deviceLinked);
			// Must be set before the RouteHw calls below: RouteHw calls UpdateMatrix while this is
			// false, so setting it afterwards would make the two call each other without end.
			matmixinitialized = true;
			if (presetData.hwSel1 == OutSelectionHW.MixA || presetData.hwSel1 == OutSelectionHW.MixB || presetData.hwSel1 == OutSelectionHW.In12)
			{
				RouteHw(presetData, deviceLinked, 1, presetData.hwSel1);
			}
			if (presetData.hwSel3 == OutSelectionHW.MixA || presetData.hwSel3 == OutSelectionHW.MixB || presetData.hwSel3 == OutSelectionHW.In12)
			{
				RouteHw(presetData, deviceLinked, 3, presetData.hwSel3);
			}
		}

		/// <summary>
		/// The MixA and MixB pairs get their master attenuation, or 0.0 when that mix is muted. The
		/// headphone and In34 pairs go through helpers that also weigh the mix they follow and
		/// their pad, and, for the headphones only, solo.
		/// </summary>
		public override void UpdateAttenuation(PresetData presetData)
		{
			MixerChannel ch0 = o[MixerIO.outMixA0];
			MixerChannel ch1 = o[MixerIO.outMixA1];
			double linAtt = (presetData.monitorMute ? 0.0 : presetData.attenuation[0]);
			isetmixer.SetOutAttenuationSafe(ch0.ch, ch0.idx, linAtt);
			isetmixer.SetOutAttenuationSafe(ch1.ch, ch1.idx, linAtt);
			ch0 = o[MixerIO.outMixB0];
			ch1 = o[MixerIO.outMixB1];
			linAtt = (presetData.outputMute ? 0.0 : presetData.attenuation[1]);
			isetmixer.SetOutAttenuationSafe(ch0.ch, ch0.idx, linAtt);
			isetmixer.SetOutAttenuationSafe(ch1.ch, ch1.idx, linAtt);
			ch0 = o[MixerIO.outHeadph0];
			ch1 = o[MixerIO.outHeadph1];
			// Argument 3 is the value that makes UpdateAttenuationHW check headphone solo; the 5
			// passed below is the attenuation index UpdateAttenuationVirt reads for the In34
			// pair's own level.
			UpdateAttenuationHW(presetData, ch0, ch1, presetData.hwSel1, 3, presetData.out3Mute, presetData.outPad3);
			ch0 = o[MixerIO.outIn340];
			ch1 = o[MixerIO.outIn341];
			UpdateAttenuationVirt(presetData, ch0, ch1, presetData.hwSel3, 5, presetData.out5Mute, presetData.outPad5);
		}

		/// <summary>
		/// Full initialisation. It zeroes the direct inputs (slots 0 and 1) into both mixes, and
		/// the opposite-side weight of each output pair into both mixes, e.g. Outputs 0 into MixA
		/// right. Neither matrix method writes the direct-input weights, and SetupOutputMatrix
		/// never writes the MixB opposite-side weights, so these writes are what clear them on the
		/// device.
		/// </summary>
		public override void SetupDevice(PresetData presetData, bool deviceLinked)
		{
			MixerChannel outmixal = o[MixerIO.outMixA0];
			MixerChannel outmixar = o[MixerIO.outMixA1];
			MixerChannel outmixbl = o[MixerIO.outMixB0];
			MixerChannel outmixbr = o[MixerIO.outMixB1];
			MixerChannel ch0 = i[MixerIO.inIn0Direct];
			MixerChannel ch1 = i[MixerIO.inIn1Direct];
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixal.ch, outmixal.idx, 0.0);
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixar.ch, outmixar.idx, 0.0);
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixbl.ch, outmixbl.idx, 0.0);
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixbr.ch, outmixbr.idx, 0.0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixal.ch, outmixal.idx, 0.0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixar.ch, outmixar.idx, 0.0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixbl.ch, outmixbl.idx, 0.0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixbr.ch, outmixbr.idx, 0.0);
			ch0 = i[MixerIO.inOut120];
			ch1 = i[MixerIO.inOut121];
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixar.ch, outmixar.idx, 0.0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixal.ch, outmixal.idx, 0.0);
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixbr.ch, outmixbr.idx, 0.0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixbl.ch, outmixbl.idx, 0.0);
			ch0 = i[MixerIO.inOut340];
			ch1 = i[MixerIO.inOut341];
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixar.ch, outmixar.idx, 0.0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixal.ch, outmixal.idx, 0.0);
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixbr.ch, outmixbr.idx, 0.0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixbl.ch, outmixbl.idx, 0.0);
			ch0 = i[MixerIO.inOut560];
			ch1 = i[MixerIO.inOut561];
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixar.ch, outmixar.idx, 0.0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixal.ch, outmixal.idx, 0.0);
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixbr.ch, outmixbr.idx, 0.0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixbl.ch, outmixbl.idx, 0.0);
			// Direct input slot 0 feeds app channel 0 and slot 1 feeds app channel 1 at unity;
			// every other source is zeroed on both.
			MixerChannel outapppcmlr = oapp[MixerIO.outAppIn0];
			MixerChannel outappuacmlr = oapp[MixerIO.outAppIn1];
			for (int j = 0; j < i.Length; j++)
			{
				if (j == MixerIO.inIn0Direct)
				{
					isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outapppcmlr.ch, outapppcmlr.idx, 1.0);
					isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outappuacmlr.ch, outappuacmlr.idx, 0.0);
				}
				else if (j == MixerIO.inIn1Direct)
				{
					isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outapppcmlr.ch, outapppcmlr.idx, 0.0);
					isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outappuacmlr.ch, outappuacmlr.idx, 1.0);
				}
				else
				{
					isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outapppcmlr.ch, outapppcmlr.idx, 0.0);
					isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, outappuacmlr.ch, outappuacmlr.idx, 0.0);
				}
			}
			// UpdateMatrix comes last, so the mix columns, and the hardware routes that copy them,
			// are rebuilt from this preset.
			UpdateAttenuation(presetData);
			UpdateMatrix(presetData, deviceLinked);
		}

		/// <summary>
		/// Maps a meter pin to a device channel and tap position. Input pins tap at PreInput and
		/// output pins at PostOutput. The Fx pins reuse Inputs 0 and 1 at UserDefined positions
		/// 1–3. Unknown pins return null, and every returned meter is mono.
		/// </summary>
		public override MeterData GetMeterData(Pin pin)
		{
			MeterData.MeterType meterType = MeterData.MeterType.Mono;
			MixerChannel mixerChannel = null;
			MeterData meterData = new MeterData();
			switch (pin)
			{
				case Pin.inMeterIn0:
					mixerChannel = imeter[MixerIO.inMeterIn0];
					meterData.meterPos = MeterData.MeterPos.PreInput;
					break;
				case Pin.inMeterIn1:
					mixerChannel = imeter[MixerIO.inMeterIn1];
					meterData.meterPos = MeterData.MeterPos.PreInput;
					break;
				case Pin.inMeterOut120:
					mixerChannel = imeter[MixerIO.inMeterOut120];
					meterData.meterPos = MeterData.MeterPos.PreInput;
					break;
				case Pin.inMeterOut121:
					mixerChannel = imeter[MixerIO.inMeterOut121];
					meterData.meterPos = MeterData.MeterPos.PreInput;
					break;
				case Pin.inMeterOut340:
					mixerChannel = imeter[MixerIO.inMeterOut340];
					meterData.meterPos = MeterData.MeterPos.PreInput;
					break;
				case Pin.inMeterOut341:
					mixerChannel = imeter[MixerIO.inMeterOut341];
					meterData.meterPos = MeterData.MeterPos.PreInput;
					break;
				case Pin.inMeterOut560:
					mixerChannel = imeter[MixerIO.inMeterOut560];
					meterData.meterPos = MeterData.MeterPos.PreInput;
					break;
				case Pin.inMeterOut561:
					mixerChannel = imeter[MixerIO.inMeterOut561];
					meterData.meterPos = MeterData.MeterPos.PreInput;
					break;
				case Pin.outMixA0:
					mixerChannel = o[MixerIO.outMixA0];
					meterData.meterPos = MeterData.MeterPos.PostOutput;
					break;
				case Pin.outMixA1:
					mixerChannel = o[MixerIO.outMixA1];
					meterData.meterPos = MeterData.MeterPos.PostOutput;
					break;
				case Pin.outMixB0:
					mixerChannel = o[MixerIO.outMixB0];
					meterData.meterPos = MeterData.MeterPos.PostOutput;
					break;
				case Pin.outMixB1:
					mixerChannel = o[MixerIO.outMixB1];
					meterData.meterPos = MeterData.MeterPos.PostOutput;
					break;
				case Pin.outHeadph0:
					mixerChannel = o[MixerIO.outHeadph0];
					meterData.meterPos = MeterData.MeterPos.PostOutput;
					break;
				case Pin.outHeadph1:
					mixerChannel = o[MixerIO.outHeadph1];
					meterData.meterPos = MeterData.MeterPos.PostOutput;
					break;
				// outIn0 and outIn1 meter the In34 pair, Outputs 0 and 1.
				case Pin.outIn0:
					mixerChannel = o[MixerIO.outIn340];
					meterData.meterPos = MeterData.MeterPos.PostOutput;
					break;
				case Pin.outIn1:
					mixerChannel = o[MixerIO.outIn341];
					meterData.meterPos = MeterData.MeterPos.PostOutput;
					break;
				case Pin.inFx1In0:
					mixerChannel = imeter[MixerIO.inMeterIn0];
					meterData.meterPos = MeterData.MeterPos.UserDefined1;
					break;
				case Pin.inFx1In1:
					mixerChannel = imeter[MixerIO.inMeterIn1];
					meterData.meterPos = MeterData.MeterPos.UserDefined1;
					break;
				case Pin.inFx2In0:
					mixerChannel = imeter[MixerIO.inMeterIn0];
					meterData.meterPos = MeterData.MeterPos.UserDefined2;
					break;
				case Pin.inFx2In1:
					mixerChannel = imeter[MixerIO.inMeterIn1];
					meterData.meterPos = MeterData.MeterPos.UserDefined2;
					break;
				case Pin.inFx3In0:
					mixerChannel = imeter[MixerIO.inMeterIn0];
					meterData.meterPos = MeterData.MeterPos.UserDefined3;
					break;
				case Pin.inFx3In1:
					mixerChannel = imeter[MixerIO.inMeterIn1];
					meterData.meterPos = MeterData.MeterPos.UserDefined3;
					break;
				// Null marks an unsupported pin; the check below then skips filling it in.
				default:
					meterData = null;
					break;
			}
			if (meterData != null && mixerChannel != null)
			{
				meterData.channelIndex = (uint)mixerChannel.idx;
				meterData.channelType = mixerChannel.ch;
				meterData.meterType = meterType;
			}
			return meterData;
		}

		/// <summary>
		/// Handles four pins and throws for the rest, so the Inputs default is never returned.
		/// </summary>
		public override MeterData.ChannelType GetChannelType(Pin pin)
		{
			MeterData.ChannelType result = MeterData.ChannelType.Inputs;
			switch (pin)
			{
				case Pin.inOut120:
					result = i[MixerIO.inOut120].ch;
					break;
				case Pin.inOut340:
					result = i[MixerIO.inOut340].ch;
					break;
				case Pin.inIn0Left:
					result = i[MixerIO.inIn0Left].ch;
					break;
				case Pin.inIn1Left:
					// This returns inIn0Left's ch while getChannelIndex uses inIn1Left; both are Inputs, so
					// the type returned is the same.
					result = i[MixerIO.inIn0Left].ch;
					break;
				default:
					throw new Exception($"Unimplemented pin {pin}");
			}
			return result;
		}

		/// <summary>
		/// Same four pins as GetChannelType: inOut120 gives 0, inOut340 gives 2, inIn0Left gives 2
		/// and inIn1Left gives 4. inOut340 and inIn0Left share index 2 but differ in type.
		/// </summary>
		public override int getChannelIndex(Pin pin)
		{
			int result = 0;
			switch (pin)
			{
				case Pin.inOut120:
					result = i[MixerIO.inOut120].idx;
					break;
				case Pin.inOut340:
					result = i[MixerIO.inOut340].idx;
					break;
				case Pin.inIn0Left:
					result = i[MixerIO.inIn0Left].idx;
					break;
				case Pin.inIn1Left:
					result = i[MixerIO.inIn1Left].idx;
					break;
				default:
					throw new Exception($"Unimplemented pin {pin}");
			}
			return result;
		}

		/// <summary>
		/// Zeroes every source-to-destination weight, 12 × 8 = 96 calls. The app destinations are
		/// left alone, and the matmix cache and matmixinitialized keep their values, so a later
		/// MixA or MixB route copies the old weights back.
		/// </summary>
		public override void MuteAll()
		{
			for (int j = 0; j < i.Length; j++)
			{
				for (int k = 0; k < o.Length; k++)
				{
					isetmixer.SetMixerWeightSafe(i[j].ch, i[j].idx, o[k].ch, o[k].idx, 0.0);
				}
			}
		}

		/// <summary>
		/// Returns six names, or eight unless the mode is Mode2x2; the extra two are In2 and In12.
		/// Slot 5 reads as a single input for OneX devices and as In1 otherwise.
		/// </summary>
		public override string[] GetHWNames(EnumDeviceType type, EnumMixerMode mode)
		{
			int count = 6;
			if (mode != EnumMixerMode.Mode2x2)
			{
				count += 2;
			}
			string[] names = new string[count];
			names[0] = ResourceStrings.Dict["TextMixA"];
			names[1] = ResourceStrings.Dict["TextMixB"];
			names[2] = ResourceStrings.Dict["TextOut12"];
			names[3] = ResourceStrings.Dict["TextOut34"];
			names[4] = ResourceStrings.Dict["TextOut56"];
			if (type == EnumDeviceType.OneX)
			{
				names[5] = ResourceStrings.Dict["TextInput"];
			}
			else
			{
				names[5] = ResourceStrings.Dict["TextIn1"];
			}
			if (count > 6)
			{
				names[6] = ResourceStrings.Dict["TextIn2"];
				names[7] = ResourceStrings.Dict["TextIn12"];
			}
			return names;
		}

		/// <summary>
		/// Speaker solo is never reported, so only the headphone path in RouteHw and
		/// UpdateAttenuationHW reacts to solo.
		/// </summary>
		public override bool IsSoloSpeaker(PresetData presetData)
		{
			return false;
		}

		/// <summary>
		/// The answer comes from isetmixer, not from the preset.
		/// </summary>
		public override bool IsSoloHeadphone(PresetData presetData)
		{
			return isetmixer.IsSolo();
		}

		/// <summary>
		/// Builds MixA from the MONITOR weights and writes each value both to the cache and to the
		/// device. Each source pair has one weight. In stereo the left member goes only left and
		/// the right member only right. With monitorMono both members go to both sides at
		/// weight/√2, e.g. 1.0 becomes about 0.7071 in all four places. Direct rows 0 and 1 are
		/// zeroed in the cache only.
		/// </summary>
		private void SetupMonitorMatrix(PresetData presetData, bool deviceLinked)
		{
			double sqrt2 = Math.Sqrt(2.0);
			OutSelection selout = OutSelection.MONITOR;
			double weight;
			MixerChannel outl = o[MixerIO.outMixA0];
			MixerChannel outr = o[MixerIO.outMixA1];
			int row = MixerIO.inIn0Direct;
			matmixa0[row] = 0.0;
			matmixa1[row] = 0.0;
			row = MixerIO.inIn1Direct;
			matmixa0[row] = 0.0;
			matmixa1[row] = 0.0;
			row = MixerIO.inIn0Left;
			bool mute_in00 = presetData.input00MuteMon;
			if (mute_in00)
			{
				weight = 0.0;
			}
			else if (presetData.monitorMono)
			{
				weight = presetData.weight[selout][OutIn.In00] / sqrt2;
			}
			else
			{
				weight = presetData.weight[selout][OutIn.In00];
			}
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);
			// Right side of slot 2: only mono mode puts anything here, at the same weight/√2 as
			// the left.
			if (mute_in00)
			{
				weight = 0.0;
			}
			else if (presetData.monitorMono)
			{
				weight = presetData.weight[selout][OutIn.In00] / sqrt2;
			}
			else
			{
				weight = 0.0;
			}
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
			row = MixerIO.inIn0Right;
			// Linked mode uses one weight slot for the whole pair, sources 2 and 4, so source 3 is
			// silent; unlinked, source 3 is the right half of pair 0.
			if (mute_in00)
			{
				weight = 0.0;
			}
			else if (presetData.monitorMono && !deviceLinked)
			{
				weight = presetData.weight[selout][OutIn.In00] / sqrt2;
			}
			else
			{
				weight = 0.0;
			}
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);
			if (mute_in00)
			{
				weight = 0.0;
			}
			else if (!deviceLinked)
			{
				if (presetData.monitorMono)
				{
					weight = presetData.weight[selout][OutIn.In00] / sqrt2;
				}
				else
				{
					weight = presetData.weight[selout][OutIn.In00];
				}
			}
			else
			{
				weight = 0.0;
			}
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
			row = MixerIO.inIn1Left;
			bool mute_in01 = presetData.input01MuteMon;
			// Linked stereo gives slot 4 the In01 weight on the right only. In that case no branch
			// assigns the left weight, so it keeps the previous step's value, which is 0.0
			// whenever deviceLinked is true; reordering these steps would break that.
			if (mute_in01)
			{
				weight = 0.0;
			}
			else if (presetData.monitorMono)
			{
				weight = presetData.weight[selout][OutIn.In01] / sqrt2;
			}
			else if (!deviceLinked)
			{
				weight = presetData.weight[selout][OutIn.In01];
			}
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);
			if (mute_in01)
			{
				weight = 0.0;
			}
			else if (presetData.monitorMono)
			{
				weight = presetData.weight[selout][OutIn.In01] / sqrt2;
			}
			else if (deviceLinked)
			{
				weight = presetData.weight[selout][OutIn.In01];
			}
			else
			{
				weight = 0.0;
			}
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
			// Slot 5 mirrors slot 3: silent when linked, otherwise the right member of pair 1.
			row = MixerIO.inIn1Right;
			if (mute_in01)
			{
				weight = 0.0;
			}
			else if (presetData.monitorMono && !deviceLinked)
			{
				weight = presetData.weight[selout][OutIn.In01] / sqrt2;
			}
			else
			{
				weight = 0.0;
			}
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);
			if (mute_in01)
			{
				weight = 0.0;
			}
			else if (!deviceLinked)
			{
				if (presetData.monitorMono)
				{
					weight = presetData.weight[selout][OutIn.In01] / sqrt2;
				}
				else
				{
					weight = presetData.weight[selout][OutIn.In01];
				}
			}
			else
			{
				weight = 0.0;
			}
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
			// Output pairs have no linked form. In stereo slot 6 (Outputs 0) goes left and slot 7
			// right, both at the In1 weight. Slots 8–11 repeat this with In2 and In3.
			row = MixerIO.inOut120;
			bool mute_in1 = presetData.input1MuteMon;
			if (mute_in1)
			{
				weight = 0.0;
			}
			else if (presetData.monitorMono)
			{
				weight = presetData.weight[selout][OutIn.In1] / sqrt2;
			}
			else
			{
				weight = presetData.weight[selout][OutIn.In1];
			}
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);
			if (mute_in1)
			{
				weight = 0.0;
			}
			else if (presetData.monitorMono)
			{
				weight = presetData.weight[selout][OutIn.In1] / sqrt2;
			}
			else
			{
				weight = 0.0;
			}
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
			row = MixerIO.inOut121;
			if (mute_in1)
			{
				weight = 0.0;
			}
			else if (presetData.monitorMono)
			{
				weight = presetData.weight[selout][OutIn.In1] / sqrt2;
			}
			else
			{
				weight = 0.0;
			}
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);
			if (mute_in1)
			{
				weight = 0.0;
			}
			else if (presetData.monitorMono)
			{
				weight = presetData.weight[selout][OutIn.In1] / sqrt2;
			}
			else
			{
				weight = presetData.weight[selout][OutIn.In1];
			}
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
			row = MixerIO.inOut340;
			bool mute_in2 = presetData.input2MuteMon;
			if (mute_in2)
			{
				weight = 0.0;
			}
			else if (presetData.monitorMono)
			{
				weight = presetData.weight[selout][OutIn.In2] / sqrt2;
			}
			else
			{
				weight = presetData.weight[selout][OutIn.In2];
			}
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);
			if (mute_in2)
			{
				weight = 0.0;
			}
			else if (presetData.monitorMono)
			{
				weight = presetData.weight[selout][OutIn.In2] / sqrt2;
			}
			else
			{
				weight = 0.0;
			}
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
			row = MixerIO.inOut341;
			if (mute_in2)
			{
				weight = 0.0;
			}
			else if (presetData.monitorMono)
			{
				weight = presetData.weight[selout][OutIn.In2] / sqrt2;
			}
			else
			{
				weight = 0.0;
			}
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);
			if (mute_in2)
			{
				weight = 0.0;
			}
			else if (presetData.monitorMono)
			{
				weight = presetData.weight[selout][OutIn.In2] / sqrt2;
			}
			else
			{
				weight = presetData.weight[selout][OutIn.In2];
			}
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
			row = MixerIO.inOut560;
			bool mute_in3 = presetData.input3MuteMon;
			if (mute_in3)
			{
				weight = 0.0;
			}
			else if (presetData.monitorMono)
			{
				weight = presetData.weight[selout][OutIn.In3] / sqrt2;
			}
			else
			{
				weight = presetData.weight[selout][OutIn.In3];
			}
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);
			if (mute_in3)
			{
				weight = 0.0;
			}
			else if (presetData.monitorMono)
			{
				weight = presetData.weight[selout][OutIn.In3] / sqrt2;
			}
			else
			{
				weight = 0.0;
			}
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
			row = MixerIO.inOut561;
			if (mute_in3)
			{
				weight = 0.0;
			}
			else if (presetData.monitorMono)
			{
				weight = presetData.weight[selout][OutIn.In3] / sqrt2;
			}
			else
			{
				weight = 0.0;
			}
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);
			if (mute_in3)
			{
				weight = 0.0;
			}
			else if (presetData.monitorMono)
			{
				weight = presetData.weight[selout][OutIn.In3] / sqrt2;
			}
			else
			{
				weight = presetData.weight[selout][OutIn.In3];
			}
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
		}

		/// <summary>
		/// Builds MixB from the OUTPUT weights using the Out mute flags; there is no mono option.
		/// Unlinked, slot 2 goes left and slot 3 right at In00, and slot 4 left and slot 5 right at
		/// In01. Linked, slot 2 goes left and slot 4 right, with slots 3 and 5 silent.
		/// </summary>
		private void SetupOutputMatrix(PresetData presetData, bool deviceLinked)
		{
			double weight;
			MixerChannel outl = o[MixerIO.outMixB0];
			MixerChannel outr = o[MixerIO.outMixB1];
			int row = MixerIO.inIn0Direct;
			matmixb0[row] = 0.0;
			matmixb1[row] = 0.0;
			row = MixerIO.inIn1Direct;
			matmixb0[row] = 0.0;
			matmixb1[row] = 0.0;
			bool mute_in00 = presetData.input00MuteOut;
			row = MixerIO.inIn0Left;
			if (mute_in00)
			{
				weight = 0.0;
			}
			else
			{
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In00];
			}
			matmixb0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);
			weight = 0.0;
			matmixb1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
			row = MixerIO.inIn0Right;
			weight = 0.0;
			matmixb0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);
			if (mute_in00)
			{
				weight = 0.0;
			}
			else if (!deviceLinked)
			{
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In00];
			}
			else
			{
				weight = 0.0;
			}
			matmixb1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
			bool mute_in01 = presetData.input01MuteOut;
			row = MixerIO.inIn1Left;
			// With deviceLinked and no mute, no branch assigns weight, so it keeps 0.0 from the
			// previous step, the linked right weight of slot 3.
			if (mute_in01)
			{
				weight = 0.0;
			}
			else if (!deviceLinked)
			{
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In01];
			}
			matmixb0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);
			if (mute_in01)
			{
				weight = 0.0;
			}
			else if (deviceLinked)
			{
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In01];
			}
			else
			{
				weight = 0.0;
			}
			matmixb1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
			row = MixerIO.inIn1Right;
			weight = 0.0;
			matmixb0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);
			if (mute_in01)
			{
				weight = 0.0;
			}
			else if (!deviceLinked)
			{
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In01];
			}
			else
			{
				weight = 0.0;
			}
			matmixb1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
			// For each output pair only the nonzero side is sent to the device. The zero on the
			// other side is cached only, so clearing that hardware weight depends on SetupDevice.
			row = MixerIO.inOut120;
			bool mute_in1 = presetData.input1MuteOut;
			if (mute_in1)
			{
				weight = 0.0;
			}
			else
			{
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In1];
			}
			matmixb0[row] = weight;
			matmixb1[row] = 0.0;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);
			row = MixerIO.inOut121;
			if (mute_in1)
			{
				weight = 0.0;
			}
			else
			{
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In1];
			}
			matmixb0[row] = 0.0;
			matmixb1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
			row = MixerIO.inOut340;
			bool mute_in2 = presetData.input2MuteOut;
			if (mute_in2)
			{
				weight = 0.0;
			}
			else
			{
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In2];
			}
			matmixb0[row] = weight;
			matmixb1[row] = 0.0;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);
			row = MixerIO.inOut341;
			if (mute_in2)
			{
				weight = 0.0;
			}
			else
			{
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In2];
			}
			matmixb0[row] = 0.0;
			matmixb1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
			row = MixerIO.inOut560;
			bool mute_in3 = presetData.input3MuteOut;
			if (mute_in3)
			{
				weight = 0.0;
			}
			else
			{
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In3];
			}
			matmixb0[row] = weight;
			matmixb1[row] = 0.0;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);
			row = MixerIO.inOut561;
			if (mute_in3)
			{
				weight = 0.0;
			}
			else
			{
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In3];
			}
			matmixb0[row] = 0.0;
			matmixb1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
		}

		/// <summary>
		/// Attenuation for the headphone pair, picked in priority order. The pair's own mute gives
		/// 0.0, and an active headphone solo gives unity whatever the mix mutes. A muted followed
		/// mix gives 0.0, a followed mix gives its master value, and any other route stays at 1.0.
		/// </summary>
		private void UpdateAttenuationHW(PresetData presetData, MixerChannel ch0, MixerChannel ch1, OutSelectionHW hwsel, int idxOut, bool mute, bool pad)
		{
			double linAtt = 1.0;
			bool solo = false;
			// Solo counts only when called with 3, the headphone slot.
			if (idxOut == 3 && IsSoloHeadphone(presetData))
			{
				solo = true;
			}
			if (mute)
			{
				linAtt = 0.0;
			}
			else if (solo)
			{
				linAtt = 1.0;
			}
			else if ((hwsel == OutSelectionHW.MixA && presetData.monitorMute) || (hwsel == OutSelectionHW.MixB && presetData.outputMute))
			{
				linAtt = 0.0;
			}
			else if (hwsel == OutSelectionHW.MixA)
			{
				linAtt = presetData.attenuation[0];
			}
			else if (hwsel == OutSelectionHW.MixB)
			{
				linAtt = presetData.attenuation[1];
			}
			// With the pad on, the level and the −20 dB pad value are sent together as a
			// two-element list to both channels.
			if (pad)
			{
				double[] linAtts = new double[2]
				{
					linAtt,
					Controls.SliderCtrl.dbToLin(-20.0)
				};
				isetmixer.SetOutAttenuationSafe(ch0.ch, ch0.idx, linAtts);
				isetmixer.SetOutAttenuationSafe(ch1.ch, ch1.idx, linAtts);
			}
			else
			{
				isetmixer.SetOutAttenuationSafe(ch0.ch, ch0.idx, linAtt);
				isetmixer.SetOutAttenuationSafe(ch1.ch, ch1.idx, linAtt);
			}
		}

		/// <summary>
		/// Attenuation for the In34 pair. Unlike the headphones it starts from its own
		/// attenuation[idxOut] and ignores solo. mixAtt and padAtt start at −1.0, and only values ≥
		/// 0 are sent, so −1.0 means that stage is left out.
		/// </summary>
		private void UpdateAttenuationVirt(PresetData presetData, MixerChannel ch0, MixerChannel ch1, OutSelectionHW hwsel, int idxOut, bool mute, bool pad)
		{
			double linAtt = presetData.attenuation[idxOut];
			double mixAtt = -1.0;
			double padAtt = -1.0;
			// A mute sets the level to 0.0 and leaves mixAtt at −1.0, so a muted pair sends no mix
			// stage, only the pad if it is on.
			if (mute || (hwsel == OutSelectionHW.MixA && presetData.monitorMute) || (hwsel == OutSelectionHW.MixB && presetData.outputMute))
			{
				linAtt = 0.0;
			}
			else if (hwsel == OutSelectionHW.MixA)
			{
				mixAtt = presetData.attenuation[0];
			}
			else if (hwsel == OutSelectionHW.MixB)
			{
				mixAtt = presetData.attenuation[1];
			}
			if (pad)
			{
				padAtt = Controls.SliderCtrl.dbToLin(-20.0);
			}
			// Sends the stages that are present, in the order level, mix, pad. For example,
			// following MixB with attenuation[5] = 0.5, attenuation[1] = 0.8 and no pad sends
			// [0.5, 0.8]; with the pad on it sends [0.5, 0.8, pad].
			if (mixAtt >= 0.0 && padAtt >= 0.0)
			{
				double[] linAtts = new double[3]
				{
					linAtt,
					mixAtt,
					padAtt
				};
				isetmixer.SetOutAttenuationSafe(ch0.ch, ch0.idx, linAtts);
				isetmixer.SetOutAttenuationSafe(ch1.ch, ch1.idx, linAtts);
			}
			else if (mixAtt >= 0.0 || padAtt >= 0.0)
			{
				double[] linAtts = new double[2];
				linAtts[0] = linAtt;
				if (mixAtt >= 0.0)
				{
					linAtts[1] = mixAtt;
				}
				else
				{
					linAtts[1] = padAtt;
				}
				isetmixer.SetOutAttenuationSafe(ch0.ch, ch0.idx, linAtts);
				isetmixer.SetOutAttenuationSafe(ch1.ch, ch1.idx, linAtts);
			}
			else
			{
				isetmixer.SetOutAttenuationSafe(ch0.ch, ch0.idx, linAtt);
				isetmixer.SetOutAttenuationSafe(ch1.ch, ch1.idx, linAtt);
			}
		}

		/// <summary>
		/// Picks the route a headphone solo uses. The first matching flag wins, and Mute is
		/// returned when none is set. With input pair 0 linked, soloing either member picks In12;
		/// unlinked, In1 is checked before In2. After those come In34 for input02Solo, the three
		/// output pairs, then monitorSolo for MixA and outputSolo for MixB.
		/// </summary>
		private OutSelectionHW getSoloMode(PresetData presetData, int idxHw)
		{
			OutSelectionHW result = OutSelectionHW.Mute;
			if (presetData.input0Link && (presetData.input00Solo || presetData.input01Solo))
			{
				result = OutSelectionHW.In12;
			}
			else if (!presetData.input0Link && presetData.input00Solo)
			{
				result = OutSelectionHW.In1;
			}
			else if (!presetData.input0Link && presetData.input01Solo)
			{
				result = OutSelectionHW.In2;
			}
			else if (presetData.input02Solo)
			{
				result = OutSelectionHW.In34;
			}
			else if (presetData.input1Solo)
			{
				result = OutSelectionHW.Out12;
			}
			else if (presetData.input2Solo)
			{
				result = OutSelectionHW.Out34;
			}
			else if (presetData.input3Solo)
			{
				result = OutSelectionHW.Out56;
			}
			else if (presetData.monitorSolo)
			{
				result = OutSelectionHW.MixA;
			}
			else if (presetData.outputSolo)
			{
				result = OutSelectionHW.MixB;
			}
			return result;
		}
	}
}
