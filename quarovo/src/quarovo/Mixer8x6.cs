/*
 * Drives a device mixer through ISetMixer for a layout of fourteen routable input rows and twelve
 * output channels. Two stereo buses are built here: MixA from the preset's monitor weights and
 * MixB from its output weights. Four stereo output pairs can each carry a bus, one input pair, or
 * silence. UpdateMatrix fills the cached bus columns while writing them to the device, then calls
 * RouteHw to copy those columns onto outputs that select a bus or In12; RouteHw builds the cache
 * first if it never has been. SetupDevice is the full setup path: it clears fixed routes, wires
 * the FX inputs, then applies attenuation and the matrix.
 */
namespace quarovo
{
	using System;

	using PELNENIX.DGT.Control;
	using PELNENIX.DGT.Interfaces;

	/// <summary>
	/// Every device write goes through isetmixer as a source (channel type, index), destination
	/// (channel type, index) and value; the MixerChannel tables below supply both ends of each
	/// call.
	/// </summary>
	public class Mixer8x6 : Mixer
	{
		/// <summary>
		/// Left-side MixA weight per input row, indexed by the MixerIO input constants.
		/// SetupMonitorMatrix writes it and RouteHw replays it onto an output pair.
		/// </summary>
		private double[] matmixa0;
		/// <summary>
		/// Right-side MixA weight per input row, filled and read the same way as matmixa0.
		/// </summary>
		private double[] matmixa1;
		/// <summary>
		/// Left-side MixB weight per input row, written by SetupOutputMatrix and replayed by
		/// RouteHw.
		/// </summary>
		private double[] matmixb0;
		/// <summary>
		/// Right-side MixB weight per input row. For the phone and Out pairs, the crossed entries
		/// are set to 0 here without being sent to the device.
		/// </summary>
		private double[] matmixb1;
		/// <summary>
		/// Set by UpdateMatrix once the four caches hold preset values. RouteHw checks it so the
		/// caches are built on the first MixA or MixB routing; nothing in this class clears it
		/// again.
		/// </summary>
		private bool matmixinitialized;

		/// <summary>
		/// Device interface for every weight write, attenuation write and solo query; it is
		/// supplied by the constructor.
		/// </summary>
		private ISetMixer isetmixer;

		private class IdxIn
		{
			public const int In1 = 0;
			public const int In2 = 1;
			public const int Phone = 2;
			public const int Out12 = 3;
			public const int Out34 = 4;
			public const int Out56 = 5;

			public const int _count = 6;
		}

		/// <summary>
		/// Logical output slots, used to index presetData.attenuation.
		/// </summary>
		private class IdxOut
		{
			public const int MixA = 0;
			public const int MixB = 1;
			public const int Speaker = 2;
			public const int Headphone = 3;
			public const int Phone = 4;
			public const int In56 = 5;

			public const int _count = 6;
		}

		/// <summary>
		/// Index constants for four separate tables: the in* names index i, the out* names index o,
		/// the outApp* names index oapp, and the inMeter* names index imeter. Values repeat across
		/// groups, so each constant is only meaningful with its own table.
		/// </summary>
		private class MixerIO
		{
			/// <summary>
			/// Positions 0 to 7 in i are device Inputs 0 to 7, and positions 8 to 13 are
			/// OutputRouting 0 to 5.
			/// </summary>
			public const int inIn0Direct = 0;
			public const int inIn1Direct = 1;
			public const int inIn0Left = 2;
			public const int inIn0Right = 3;
			public const int inIn1Left = 4;
			public const int inIn1Right = 5;
			public const int inPhone0 = 6;
			public const int inPhone1 = 7;
			public const int inOut120 = 8;
			public const int inOut121 = 9;
			public const int inOut340 = 10;
			public const int inOut341 = 11;
			public const int inOut560 = 12;
			public const int inOut561 = 13;

			/// <summary>
			/// Positions 0 to 7 in o are the four output pairs handled by RouteHw and
			/// UpdateAttenuation. Positions 8 to 11 are the two mix buses.
			/// </summary>
			public const int outLoudsp0 = 0;
			public const int outLoudsp1 = 1;
			public const int outHeadph0 = 2;
			public const int outHeadph1 = 3;
			public const int outPhone0 = 4;
			public const int outPhone1 = 5;
			public const int outIn560 = 6;
			public const int outIn561 = 7;

			public const int outMixA0 = 8;
			public const int outMixA1 = 9;
			public const int outMixB0 = 10;
			public const int outMixB1 = 11;

			/// <summary>
			/// These restart at 0 because they index the four-entry oapp table, not o.
			/// </summary>
			public const int outAppIn0 = 0;
			public const int outAppIn1 = 1;
			public const int outAppPhone0 = 2;
			public const int outAppPhone1 = 3;

			/// <summary>
			/// Used only by GetMeterData to pick an imeter entry.
			/// </summary>
			public const int inMeterIn0 = 0;
			public const int inMeterIn1 = 1;
			public const int inMeterPhone0 = 2;
			public const int inMeterPhone1 = 3;
			public const int inMeterOut120 = 4;
			public const int inMeterOut121 = 5;
			public const int inMeterOut340 = 6;
			public const int inMeterOut341 = 7;
			public const int inMeterOut560 = 8;
			public const int inMeterOut561 = 9;
		}

		/// <summary>
		/// One end of a mixer call: the channel type and index passed unchanged to ISetMixer, and
		/// copied into MeterData by GetMeterData.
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
		/// Source rows in MixerIO order. For example, inOut340 is 10, which resolves to
		/// (OutputRouting, 2). The matmix caches hold one weight per entry, 14 in all.
		/// </summary>
		private readonly MixerChannel[] i = {
			new MixerChannel(MeterData.ChannelType.Inputs, 0),
			new MixerChannel(MeterData.ChannelType.Inputs, 1),
			new MixerChannel(MeterData.ChannelType.Inputs, 2),
			new MixerChannel(MeterData.ChannelType.Inputs, 3),
			new MixerChannel(MeterData.ChannelType.Inputs, 4),
			new MixerChannel(MeterData.ChannelType.Inputs, 5),
			new MixerChannel(MeterData.ChannelType.Inputs, 6),
			new MixerChannel(MeterData.ChannelType.Inputs, 7),
			new MixerChannel(MeterData.ChannelType.OutputRouting, 0),
			new MixerChannel(MeterData.ChannelType.OutputRouting, 1),
			new MixerChannel(MeterData.ChannelType.OutputRouting, 2),
			new MixerChannel(MeterData.ChannelType.OutputRouting, 3),
			new MixerChannel(MeterData.ChannelType.OutputRouting, 4),
			new MixerChannel(MeterData.ChannelType.OutputRouting, 5),
		};
		/// <summary>
		/// Destination channels in MixerIO output order. For example, outMixA0 is 8, which resolves
		/// to (OutputRouting, 2), and outLoudsp0 is 0, which resolves to (Inputs, 0).
		/// </summary>
		private readonly MixerChannel[] o = {
			new MixerChannel(MeterData.ChannelType.Inputs,         0),
			new MixerChannel(MeterData.ChannelType.Inputs,         1),
			new MixerChannel(MeterData.ChannelType.Inputs,         2),
			new MixerChannel(MeterData.ChannelType.Inputs,         3),
			new MixerChannel(MeterData.ChannelType.Inputs,         4),
			new MixerChannel(MeterData.ChannelType.Inputs,         5),
			new MixerChannel(MeterData.ChannelType.OutputRouting, 0),
			new MixerChannel(MeterData.ChannelType.OutputRouting, 1),
			new MixerChannel(MeterData.ChannelType.OutputRouting, 2),
			new MixerChannel(MeterData.ChannelType.OutputRouting, 3),
			new MixerChannel(MeterData.ChannelType.OutputRouting, 4),
			new MixerChannel(MeterData.ChannelType.OutputRouting, 5),
		};
		/// <summary>
		/// FX input destinations, written only by SetupDevice: slots 0 and 1 take the two direct
		/// inputs, and slots 2 and 3 take the phone pair.
		/// </summary>
		private readonly MixerChannel[] oapp = {
			new MixerChannel(MeterData.ChannelType.FxInputs, 0),
			new MixerChannel(MeterData.ChannelType.FxInputs, 1),
			new MixerChannel(MeterData.ChannelType.FxInputs, 2),
			new MixerChannel(MeterData.ChannelType.FxInputs, 3),
		};
		/// <summary>
		/// Meter sources. For example, inMeterOut120 is 4, which resolves to (OutputRouting, 0).
		/// </summary>
		private readonly MixerChannel[] imeter = {
			new MixerChannel(MeterData.ChannelType.Inputs, 0),
			new MixerChannel(MeterData.ChannelType.Inputs, 1),
			new MixerChannel(MeterData.ChannelType.Inputs, 2),
			new MixerChannel(MeterData.ChannelType.Inputs, 3),
			new MixerChannel(MeterData.ChannelType.OutputRouting, 0),
			new MixerChannel(MeterData.ChannelType.OutputRouting, 1),
			new MixerChannel(MeterData.ChannelType.OutputRouting, 2),
			new MixerChannel(MeterData.ChannelType.OutputRouting, 3),
			new MixerChannel(MeterData.ChannelType.OutputRouting, 4),
			new MixerChannel(MeterData.ChannelType.OutputRouting, 5),
		};

		/// <summary>
		/// Sizes every cache to i.Length (14), so each input row has a slot, including the two
		/// direct rows that stay 0. The caches start at 0, and matmixinitialized stays false until
		/// UpdateMatrix runs.
		/// </summary>
		public Mixer8x6(ISetMixer isetmixer)
		{
			matmixa0 = new double[i.Length];
			matmixa1 = new double[i.Length];
			matmixb0 = new double[i.Length];
			matmixb1 = new double[i.Length];

			this.isetmixer = isetmixer;
		}

		/// <summary>
		/// Writes all 14 input weights for both sides of one output pair: idxHw 0 to 3 picks the
		/// pair and idxMode picks the source. Rows not named by the mode are written as 0, so one
		/// call fully replaces what the pair received before. Non-zero weights are multiplied by
		/// soloLevel, which stays 1.0 unless the pair is in solo.
		/// </summary>
		public override void RouteHw(PresetData presetData, bool deviceLinked, int idxHw, OutSelectionHW idxMode)
		{
			// 1/sqrt(2) is about 0.7071. It is used only in the unlinked In12 case, where two
			// inputs are summed onto each side.
			double monoGain = 1.0 / Math.Sqrt(2);
			MixerChannel outl;
			MixerChannel outr;

			double soloLevel = 1.0;

			// Solo applies only to idxHw 0 and 1. It discards the caller's idxMode for the mode
			// from getSoloMode, which is Mute if nothing is soloed. Example: speaker solo with
			// input2Solo set routes Out34 at presetData.soloLevel.
			if (idxHw == 0 && IsSoloSpeaker(presetData))
			{
				idxMode = getSoloMode(presetData, idxHw);
				soloLevel = presetData.soloLevel;
			}
			else if (idxHw == 1 && IsSoloHeadphone(presetData))
			{
				idxMode = getSoloMode(presetData, idxHw);
				soloLevel = presetData.soloLevel;
			}

			// idxHw 0 to 3 selects the outLoudsp, outHeadph, outPhone or outIn56 pair of o. Any
			// other value is logged and nothing is written.
			if (idxHw == 0)
			{
				outl = o[MixerIO.outLoudsp0];
				outr = o[MixerIO.outLoudsp1];
			}
			else if (idxHw == 1)
			{
				outl = o[MixerIO.outHeadph0];
				outr = o[MixerIO.outHeadph1];
			}
			else if (idxHw == 2)
			{
				outl = o[MixerIO.outPhone0];
				outr = o[MixerIO.outPhone1];
			}
			else if (idxHw == 3)
			{
				outl = o[MixerIO.outIn560];
				outr = o[MixerIO.outIn561];
			}
			else
			{
				Logger.GetInstance().Err(string.Format("RouteHw(): Invalid index (idxHw={0}, idxMode={1}).\n", idxHw, idxMode));
				return;
			}

			switch (idxMode)
			{
			case OutSelectionHW.MixA:
				// UpdateMatrix sets matmixinitialized before calling RouteHw, so this nested call
				// does not come back here. UpdateMatrix also routes every pair that selects MixA,
				// MixB or In12; this call then still writes its own pair.
				if (!matmixinitialized)
				{
					this.UpdateMatrix(presetData, deviceLinked);
				}

				// Copies the cached MixA columns. Example: a weight of 0.8 on the inOut120 row
				// with soloLevel 0.5 gives outl 0.4 from that row.
				for (var x = 0; x < i.Length; x++)
				{
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, matmixa0[x] * soloLevel);
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, matmixa1[x] * soloLevel);
				}
				break;
			case OutSelectionHW.MixB:
				// Same lazy build as MixA, since both caches are filled by one UpdateMatrix call.
				if (!matmixinitialized)
				{
					this.UpdateMatrix(presetData, deviceLinked);
				}

				// Replays the MixB cache built by SetupOutputMatrix, scaled the same way.
				for (var x = 0; x < i.Length; x++)
				{
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, matmixb0[x] * soloLevel);
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, matmixb1[x] * soloLevel);
				}
				break;
			// Pass-through of the Out12 rows: left row to outl and right row to outr at soloLevel,
			// with every other row at 0. The cases that follow use the same pattern with their own
			// row pair.
			case OutSelectionHW.Out12:
				for (var x = 0; x < i.Length; x++)
				{
					if (x == MixerIO.inOut120)
					{
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, soloLevel);
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, 0);
					}
					else if (x == MixerIO.inOut121)
					{
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, 0);
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, soloLevel);
					}
					else
					{
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, 0);
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, 0);
					}
				}
				break;
			case OutSelectionHW.Out34:
				for (var x = 0; x < i.Length; x++)
				{
					if (x == MixerIO.inOut340)
					{
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, soloLevel);
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, 0);
					}
					else if (x == MixerIO.inOut341)
					{
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, 0);
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, soloLevel);
					}
					else
					{
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, 0);
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, 0);
					}
				}
				break;
			case OutSelectionHW.Out56:
				for (var x = 0; x < i.Length; x++)
				{
					if (x == MixerIO.inOut560)
					{
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, soloLevel);
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, 0);
					}
					else if (x == MixerIO.inOut561)
					{
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, 0);
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, soloLevel);
					}
					else
					{
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, 0);
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, 0);
					}
				}
				break;
			// In1 takes the inIn0Left and inIn0Right rows (positions 2 and 3); the direct row
			// inIn0Direct is written 0 like every other row.
			case OutSelectionHW.In1:
				for (var x = 0; x < i.Length; x++)
				{
					if (x == MixerIO.inIn0Left)
					{
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, soloLevel);
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, 0);
					}
					else if (x == MixerIO.inIn0Right)
					{
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, 0);
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, soloLevel);
					}
					else
					{
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, 0);
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, 0);
					}
				}
				break;
			// In2 takes the inIn1Left and inIn1Right rows (positions 4 and 5).
			case OutSelectionHW.In2:
				for (var x = 0; x < i.Length; x++)
				{
					if (x == MixerIO.inIn1Left)
					{
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, soloLevel);
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, 0);
					}
					else if (x == MixerIO.inIn1Right)
					{
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, 0);
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, soloLevel);
					}
					else
					{
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, 0);
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, 0);
					}
				}
				break;
			// When linked, In1's left channel goes left and In2's left channel goes right. When
			// unlinked, both inputs' left channels sum on outl and both right channels sum on
			// outr, each at 0.7071.
			case OutSelectionHW.In12:
				if (deviceLinked)
				{
					// Linked routing uses only the two left rows, so both right rows are written 0
					// on both sides.
					for (var x = 0; x < i.Length; x++)
					{
						if (x == MixerIO.inIn0Left)
						{
							isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, soloLevel);
							isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, 0);
						}
						else if (x == MixerIO.inIn1Left)
						{
							isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, 0);
							isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, soloLevel);
						}
						else
						{
							isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, 0);
							isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, 0);
						}
					}
				}
				else
				{
					for (var x = 0; x < i.Length; x++)
					{
						if (x == MixerIO.inIn0Left || x == MixerIO.inIn1Left)
						{
							isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, monoGain * soloLevel);
							isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, 0);
						}
						else if (x == MixerIO.inIn0Right || x == MixerIO.inIn1Right)
						{
							isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, 0);
							isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, monoGain * soloLevel);
						}
						else
						{
							isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, 0);
							isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, 0);
						}
					}
				}
				break;
			// In34 takes the phone rows inPhone0 and inPhone1.
			case OutSelectionHW.In34:
				for (var x = 0; x < i.Length; x++)
				{
					if (x == MixerIO.inPhone0)
					{
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, soloLevel);
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, 0);
					}
					else if (x == MixerIO.inPhone1)
					{
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, 0);
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, soloLevel);
					}
					else
					{
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, 0);
						isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, 0);
					}
				}
				break;

			// Zeroes all 28 weights of the pair. This is also what a solo pair gets from
			// getSoloMode when solo is on but no source is soloed.
			case OutSelectionHW.Mute:
				for (var x = 0; x < i.Length; x++)
				{
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outl.ch, outl.idx, 0);
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outr.ch, outr.idx, 0);
				}
				break;

			// Any other selection is logged, and the pair's current weights are left as they were.
			default:
				Logger.GetInstance().Err(string.Format("RouteHw(): Invalid index (idxHw={0}, idxMode={1}).\n", idxHw, idxMode));
				return;
			}
		}

		/// <summary>
		/// Rebuilds both bus caches and writes them to the device, marks them initialised, then
		/// re-routes outputs whose weights depend on the caches or on deviceLinked. Pass-through
		/// selections such as Out12 are not re-routed, because their weights do not change with the
		/// matrix.
		/// </summary>
		public override void UpdateMatrix(PresetData presetData, bool deviceLinked)
		{
			SetupMonitorMatrix(presetData, deviceLinked);
			SetupOutputMatrix(presetData, deviceLinked);
			// Must be set before the RouteHw calls below; otherwise RouteHw would see the flag
			// clear and call UpdateMatrix again without end.
			matmixinitialized = true;

			// hwSel0 to hwSel3 correspond to idxHw 0 to 3. RouteHw may still swap the selection
			// for a solo mode on idxHw 0 and 1.
			if (presetData.hwSel0 == OutSelectionHW.MixA || presetData.hwSel0 == OutSelectionHW.MixB || presetData.hwSel0 == OutSelectionHW.In12)
			{
				RouteHw(presetData, deviceLinked, 0, presetData.hwSel0);
			}
			if (presetData.hwSel1 == OutSelectionHW.MixA || presetData.hwSel1 == OutSelectionHW.MixB || presetData.hwSel1 == OutSelectionHW.In12)
			{
				RouteHw(presetData, deviceLinked, 1, presetData.hwSel1);
			}
			if (presetData.hwSel2 == OutSelectionHW.MixA || presetData.hwSel2 == OutSelectionHW.MixB || presetData.hwSel2 == OutSelectionHW.In12)
			{
				RouteHw(presetData, deviceLinked, 2, presetData.hwSel2);
			}
			if (presetData.hwSel3 == OutSelectionHW.MixA || presetData.hwSel3 == OutSelectionHW.MixB || presetData.hwSel3 == OutSelectionHW.In12)
			{
				RouteHw(presetData, deviceLinked, 3, presetData.hwSel3);
			}
		}

		/// <summary>
		/// Sends output attenuation for both buses and the four output pairs, giving both channels
		/// of a pair the same value. A bus mute flag replaces that bus's slider with 0; the matrix
		/// weights are not touched.
		/// </summary>
		public override void UpdateAttenuation(PresetData presetData)
		{
			MixerChannel ch0 = o[MixerIO.outMixA0], ch1 = o[MixerIO.outMixA1];
			// monitorMute governs MixA and outputMute governs MixB; the sliders are read from
			// attenuation by the IdxOut slots.
			var attenuationMixA = presetData.monitorMute ? 0.0 : presetData.attenuation[IdxOut.MixA];
			isetmixer.SetOutAttenuationSafe(ch0.ch, ch0.idx, attenuationMixA);
			isetmixer.SetOutAttenuationSafe(ch1.ch, ch1.idx, attenuationMixA);
			ch0 = o[MixerIO.outMixB0];
			ch1 = o[MixerIO.outMixB1];
			var attenuationMixB = presetData.outputMute ? 0.0 : presetData.attenuation[IdxOut.MixB];
			isetmixer.SetOutAttenuationSafe(ch0.ch, ch0.idx, attenuationMixB);
			isetmixer.SetOutAttenuationSafe(ch1.ch, ch1.idx, attenuationMixB);

			ch0 = o[MixerIO.outLoudsp0];
			ch1 = o[MixerIO.outLoudsp1];
			// The speaker pair reads out2Mute and outPad2, the headphone pair out3, the phone pair
			// out4 and the In56 pair out5. Each number is two higher than the pair's idxHw.
			UpdateAttenuationHW(presetData, ch0, ch1, presetData.hwSel0, IdxOut.Speaker, presetData.out2Mute, presetData.outPad2);

			ch0 = o[MixerIO.outHeadph0];
			ch1 = o[MixerIO.outHeadph1];
			UpdateAttenuationHW(presetData, ch0, ch1, presetData.hwSel1, IdxOut.Headphone, presetData.out3Mute, presetData.outPad3);

			ch0 = o[MixerIO.outPhone0];
			ch1 = o[MixerIO.outPhone1];
			UpdateAttenuationHW(presetData, ch0, ch1, presetData.hwSel2, IdxOut.Phone, presetData.out4Mute, presetData.outPad4);

			ch0 = o[MixerIO.outIn560];
			ch1 = o[MixerIO.outIn561];
			// The In56 pair uses UpdateAttenuationVirt, which stacks its own slider with the bus
			// value instead of replacing it, and does not consult solo.
			UpdateAttenuationVirt(presetData, ch0, ch1, presetData.hwSel3, IdxOut.In56, presetData.out5Mute, presetData.outPad5);
		}

		/// <summary>
		/// Full setup: clears bus routes that the matrix builders do not send, connects the FX
		/// inputs, then calls UpdateAttenuation and UpdateMatrix. UpdateMatrix also routes the
		/// pairs selecting MixA, MixB or In12; pairs with pass-through selections are not routed
		/// here.
		/// </summary>
		public override void SetupDevice(PresetData presetData, bool deviceLinked)
		{
			MixerChannel outmixal, outmixbl;
			MixerChannel outmixar, outmixbr;
			MixerChannel outapppcmlr;
			MixerChannel outappuacmlr;

			outmixal = o[MixerIO.outMixA0];
			outmixbl = o[MixerIO.outMixB0];
			outmixar = o[MixerIO.outMixA1];
			outmixbr = o[MixerIO.outMixB1];

			MixerChannel ch0, ch1;

			// The direct inputs are kept off both mix buses.
			ch0 = i[MixerIO.inIn0Direct];
			ch1 = i[MixerIO.inIn1Direct];
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixal.ch, outmixal.idx, 0);
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixar.ch, outmixar.idx, 0);
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixbl.ch, outmixbl.idx, 0);
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixbr.ch, outmixbr.idx, 0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixal.ch, outmixal.idx, 0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixar.ch, outmixar.idx, 0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixbl.ch, outmixbl.idx, 0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixbr.ch, outmixbr.idx, 0);

			// For each stereo pair, the crossed entries (left row to the right bus side, right row
			// to the left side) are zeroed. SetupOutputMatrix sends only the straight entries for
			// these rows, so this is what sets the crossed MixB entries on the device.
			ch0 = i[MixerIO.inPhone0];
			ch1 = i[MixerIO.inPhone1];
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixar.ch, outmixar.idx, 0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixal.ch, outmixal.idx, 0);
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixbr.ch, outmixbr.idx, 0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixbl.ch, outmixbl.idx, 0);

			ch0 = i[MixerIO.inOut120];
			ch1 = i[MixerIO.inOut121];
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixar.ch, outmixar.idx, 0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixal.ch, outmixal.idx, 0);
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixbr.ch, outmixbr.idx, 0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixbl.ch, outmixbl.idx, 0);

			ch0 = i[MixerIO.inOut340];
			ch1 = i[MixerIO.inOut341];
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixar.ch, outmixar.idx, 0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixal.ch, outmixal.idx, 0);
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixbr.ch, outmixbr.idx, 0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixbl.ch, outmixbl.idx, 0);

			ch0 = i[MixerIO.inOut560];
			ch1 = i[MixerIO.inOut561];
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixar.ch, outmixar.idx, 0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixal.ch, outmixal.idx, 0);
			isetmixer.SetMixerWeightSafe(ch0.ch, ch0.idx, outmixbr.ch, outmixbr.idx, 0);
			isetmixer.SetMixerWeightSafe(ch1.ch, ch1.idx, outmixbl.ch, outmixbl.idx, 0);

			// Direct input 0 feeds FX input 0 and direct input 1 feeds FX input 1, both at 1.
			// Every other row is written 0 to both, so nothing else reaches these FX inputs.
			outapppcmlr = oapp[MixerIO.outAppIn0];
			outappuacmlr = oapp[MixerIO.outAppIn1];
			for (var x = 0; x < i.Length; x++)
			{
				if (x == MixerIO.inIn0Direct)
				{
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outapppcmlr.ch, outapppcmlr.idx, 1);
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outappuacmlr.ch, outappuacmlr.idx, 0);
				}
				else if (x == MixerIO.inIn1Direct)
				{
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outapppcmlr.ch, outapppcmlr.idx, 0);
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outappuacmlr.ch, outappuacmlr.idx, 1);
				}
				else
				{
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outapppcmlr.ch, outapppcmlr.idx, 0);
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outappuacmlr.ch, outappuacmlr.idx, 0);
				}
			}

			// Same pattern for the phone rows onto FX inputs 2 and 3.
			outapppcmlr = oapp[MixerIO.outAppPhone0];
			outappuacmlr = oapp[MixerIO.outAppPhone1];
			for (var x = 0; x < i.Length; x++)
			{
				if (x == MixerIO.inPhone0)
				{
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outapppcmlr.ch, outapppcmlr.idx, 1);
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outappuacmlr.ch, outappuacmlr.idx, 0);
				}
				else if (x == MixerIO.inPhone1)
				{
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outapppcmlr.ch, outapppcmlr.idx, 0);
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outappuacmlr.ch, outappuacmlr.idx, 1);
				}
				else
				{
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outapppcmlr.ch, outapppcmlr.idx, 0);
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, outappuacmlr.ch, outappuacmlr.idx, 0);
				}
			}

			// Attenuation goes out before the matrix. UpdateMatrix then rebuilds the caches and
			// routes the pairs that depend on them.
			UpdateAttenuation(presetData);
			UpdateMatrix(presetData, deviceLinked);
		}

		/// <summary>
		/// Maps a Pin to the channel it meters and the position it is read at. Every listed pin
		/// yields a dB meter, and an unlisted pin returns null rather than throwing.
		/// </summary>
		public override MeterData GetMeterData(Pin pin)
		{
			var type = MeterData.MeterType.Db;
			MixerChannel ch = null;
			var md = new MeterData();
			switch (pin)
			{
			case Pin.inMeterIn0:
				ch = imeter[MixerIO.inMeterIn0];
				md.meterPos = MeterData.MeterPos.InputLevel;
				break;
			case Pin.inMeterIn1:
				ch = imeter[MixerIO.inMeterIn1];
				md.meterPos = MeterData.MeterPos.InputLevel;
				break;
			case Pin.inMeterPhone0:
				ch = imeter[MixerIO.inMeterPhone0];
				md.meterPos = MeterData.MeterPos.InputLevel;
				break;
			case Pin.inMeterPhone1:
				ch = imeter[MixerIO.inMeterPhone1];
				md.meterPos = MeterData.MeterPos.InputLevel;
				break;
			case Pin.inMeterOut120:
				ch = imeter[MixerIO.inMeterOut120];
				md.meterPos = MeterData.MeterPos.InputLevel;
				break;
			case Pin.inMeterOut121:
				ch = imeter[MixerIO.inMeterOut121];
				md.meterPos = MeterData.MeterPos.InputLevel;
				break;
			case Pin.inMeterOut340:
				ch = imeter[MixerIO.inMeterOut340];
				md.meterPos = MeterData.MeterPos.InputLevel;
				break;
			case Pin.inMeterOut341:
				ch = imeter[MixerIO.inMeterOut341];
				md.meterPos = MeterData.MeterPos.InputLevel;
				break;
			case Pin.inMeterOut560:
				ch = imeter[MixerIO.inMeterOut560];
				md.meterPos = MeterData.MeterPos.InputLevel;
				break;
			case Pin.inMeterOut561:
				ch = imeter[MixerIO.inMeterOut561];
				md.meterPos = MeterData.MeterPos.InputLevel;
				break;
			case Pin.outMixA0:
				ch = o[MixerIO.outMixA0];
				md.meterPos = MeterData.MeterPos.OutputLevel;
				break;
			case Pin.outMixA1:
				ch = o[MixerIO.outMixA1];
				md.meterPos = MeterData.MeterPos.OutputLevel;
				break;
			case Pin.outMixB0:
				ch = o[MixerIO.outMixB0];
				md.meterPos = MeterData.MeterPos.OutputLevel;
				break;
			case Pin.outMixB1:
				ch = o[MixerIO.outMixB1];
				md.meterPos = MeterData.MeterPos.OutputLevel;
				break;
			case Pin.outLoudsp0:
				ch = o[MixerIO.outLoudsp0];
				md.meterPos = MeterData.MeterPos.OutputLevel;
				break;
			case Pin.outLoudsp1:
				ch = o[MixerIO.outLoudsp1];
				md.meterPos = MeterData.MeterPos.OutputLevel;
				break;
			case Pin.outHeadph0:
				ch = o[MixerIO.outHeadph0];
				md.meterPos = MeterData.MeterPos.OutputLevel;
				break;
			case Pin.outHeadph1:
				ch = o[MixerIO.outHeadph1];
				md.meterPos = MeterData.MeterPos.OutputLevel;
				break;
			// Only the left phone channel, o[outPhone0], is metered for Pin.outPhone.
			case Pin.outPhone:
				ch = o[MixerIO.outPhone0];
				md.meterPos = MeterData.MeterPos.OutputLevel;
				break;
			case Pin.outIn0:
				ch = o[MixerIO.outIn560];
				md.meterPos = MeterData.MeterPos.OutputLevel;
				break;
			case Pin.outIn1:
				ch = o[MixerIO.outIn561];
				md.meterPos = MeterData.MeterPos.OutputLevel;
				break;
			// The three FX pin pairs reuse imeter slots 0 and 1, and only meterPos differs: FX1
			// reads FxReturns, FX2 FxSends and FX3 MixControl on the same channels.
			case Pin.inFx1In0:
				ch = imeter[MixerIO.inMeterIn0];
				md.meterPos = MeterData.MeterPos.FxReturns;
				break;
			case Pin.inFx1In1:
				ch = imeter[MixerIO.inMeterIn1];
				md.meterPos = MeterData.MeterPos.FxReturns;
				break;
			case Pin.inFx2In0:
				ch = imeter[MixerIO.inMeterIn0];
				md.meterPos = MeterData.MeterPos.FxSends;
				break;
			case Pin.inFx2In1:
				ch = imeter[MixerIO.inMeterIn1];
				md.meterPos = MeterData.MeterPos.FxSends;
				break;
			case Pin.inFx3In0:
				ch = imeter[MixerIO.inMeterIn0];
				md.meterPos = MeterData.MeterPos.MixControl;
				break;
			case Pin.inFx3In1:
				ch = imeter[MixerIO.inMeterIn1];
				md.meterPos = MeterData.MeterPos.MixControl;
				break;
			default:
				md = null;
				break;
			}

			// Every case that leaves md set also sets ch, so this check only skips the null
			// default.
			if (md != null && ch != null)
			{
				md.channelIndex = (uint)ch.idx;
				md.channelType = ch.ch;
				md.meterType = type;
			}
			return md;
		}

		/// <summary>
		/// Supports five input pins and throws for any other. Example: Pin.inOut120 reads i[8],
		/// whose type is OutputRouting, and Pin.inPhone0 reads i[6], whose type is Inputs.
		/// </summary>
		public override MeterData.ChannelType GetChannelType(Pin pin)
		{
			var retval = MeterData.ChannelType.Inputs;
			switch (pin)
			{
			case Pin.inPhone0:
				retval = i[MixerIO.inPhone0].ch;
				break;
			case Pin.inOut120:
				retval = i[MixerIO.inOut120].ch;
				break;
			case Pin.inOut340:
				retval = i[MixerIO.inOut340].ch;
				break;

			case Pin.inIn0Left:
				retval = i[MixerIO.inIn0Left].ch;
				break;
			case Pin.inIn1Left:
				retval = i[MixerIO.inIn0Left].ch;
				break;

			default:
				throw new Exception(string.Format("Unimplemented pin {0}", pin));
			}
			return retval;
		}

		/// <summary>
		/// Covers the same five pins as GetChannelType and throws for the rest. Pin.inOut340 gives
		/// i[10].idx = 2, and Pin.inIn1Left gives i[4].idx = 4.
		/// </summary>
		public override int getChannelIndex(Pin pin)
		{
			var index = 0;
			switch (pin)
			{
			case Pin.inPhone0:
				index = i[MixerIO.inPhone0].idx;
				break;
			case Pin.inOut120:
				index = i[MixerIO.inOut120].idx;
				break;
			case Pin.inOut340:
				index = i[MixerIO.inOut340].idx;
				break;

			case Pin.inIn0Left:
				index = i[MixerIO.inIn0Left].idx;
				break;
			case Pin.inIn1Left:
				index = i[MixerIO.inIn1Left].idx;
				break;

			default:
				throw new Exception(string.Format("Unimplemented pin {0}", pin));
			}
			return index;
		}

		/// <summary>
		/// Zeroes every i-to-o weight, 14 × 12 = 168 calls, including the bus rows. FX routes,
		/// attenuation, the matmix caches and matmixinitialized are left as they are, so a later
		/// MixA or MixB RouteHw replays the previous weights.
		/// </summary>
		public override void MuteAll()
		{
			for (var x = 0; x < i.Length; x++)
			{
				for (var y = 0; y < o.Length; y++)
				{
					isetmixer.SetMixerWeightSafe(i[x].ch, i[x].idx, o[y].ch, o[y].idx, 0);
				}
			}
		}

		/// <summary>
		/// Returns the same nine labels, looked up in ResourceStrings.Dict, whatever type and mode
		/// are passed.
		/// </summary>
		public override string[] GetHWNames(EnumDeviceType type, EnumMixerMode mode)
		{
			var ret = new string[]
			{
				ResourceStrings.Dict["TextMixA"],
				ResourceStrings.Dict["TextMixB"],
				ResourceStrings.Dict["TextOut12"],
				ResourceStrings.Dict["TextOut34"],
				ResourceStrings.Dict["TextOut56"],
				ResourceStrings.Dict["TextIn1"],
				ResourceStrings.Dict["TextIn2"],
				ResourceStrings.Dict["TextIn12"],
				ResourceStrings.Dict["TextIn34"],
			};

			return ret;
		}

		public override bool IsSoloSpeaker(PresetData presetData)
		{
			// Solo needs both the preset's soloSpeaker flag and the device reporting solo through
			// IsSolo.
			return (presetData.soloSpeaker && isetmixer.IsSolo());
		}

		public override bool IsSoloHeadphone(PresetData presetData)
		{
			// Same rule as IsSoloSpeaker, using the preset's soloHeadphone flag.
			return (presetData.soloHeadphone && isetmixer.IsSolo());
		}

		/// <summary>
		/// Builds the monitor bus (MixA). In stereo, a left source feeds outl and a right source
		/// feeds outr at the preset weight. In mono, each source feeds both sides at weight/sqrt(2);
		/// for example, weight 1.0 gives 0.7071 on each side. Input mute zeroes both sides.
		/// </summary>
		private void SetupMonitorMatrix(PresetData presetData, bool deviceLinked)
		{
			var rt2 = Math.Sqrt(2);
			// Every weight in this method comes from the MONITOR column of presetData.weight and
			// the *MuteMon flags; SetupOutputMatrix uses OUTPUT and *MuteOut.
			var selout = OutSelection.MONITOR;
			double weight;
			MixerChannel outl, outr;

			outl = o[MixerIO.outMixA0];
			outr = o[MixerIO.outMixA1];

			// The direct rows never reach the bus. They are zeroed in the cache only, and their
			// device zeros are written by SetupDevice.
			matmixa0[MixerIO.inIn0Direct] = 0;
			matmixa1[MixerIO.inIn0Direct] = 0;
			matmixa0[MixerIO.inIn1Direct] = 0;
			matmixa1[MixerIO.inIn1Direct] = 0;

			var row = MixerIO.inIn0Left;
			bool mute_in00 = presetData.input00MuteMon;
			if (mute_in00)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In00] / rt2;
			else
				weight = presetData.weight[selout][OutIn.In00];
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			// In stereo the In00 left row does not reach outr. In mono it appears there at the
			// same /sqrt(2) weight as on outl.
			if (mute_in00)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In00] / rt2;
			else
				weight = 0;
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);

			// When linked, In1's right channel is silent on the bus, and In2's left channel
			// supplies the right side instead (see the outr weight for inIn1Left).
			row = MixerIO.inIn0Right;
			if (mute_in00)
				weight = 0;
			else if (presetData.monitorMono && deviceLinked == false)
				weight = presetData.weight[selout][OutIn.In00] / rt2;
			else
				weight = 0;
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			// Unlinked, the In00 right row carries In00's weight to outr. Linked, it is 0 on both
			// sides, in mono as well.
			if (mute_in00)
				weight = 0;
			else if (deviceLinked == false)
			{
				if (presetData.monitorMono)
					weight = presetData.weight[selout][OutIn.In00] / rt2;
				else
					weight = presetData.weight[selout][OutIn.In00];
			}
			else
				weight = 0;
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);

			row = MixerIO.inIn1Left;
			bool mute_in01 = presetData.input01MuteMon;
			// In linked stereo none of these branches assigns, so weight keeps the 0 left by the
			// outr step just above; the In01 left row then adds nothing to outl. Reordering those
			// steps changes this value.
			if (mute_in01)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In01] / rt2;
			else if (deviceLinked == false)
				weight = presetData.weight[selout][OutIn.In01];
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			// Linked stereo sends the In01 left row to outr at In01's weight, so the bus plays
			// In00 left and In01 right. Unlinked stereo sends nothing from this row to outr.
			if (mute_in01)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In01] / rt2;
			else if (deviceLinked)
				weight = presetData.weight[selout][OutIn.In01];
			else
				weight = 0;
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);

			// Linked, the In01 right row is silent on both sides, like the In00 right row.
			row = MixerIO.inIn1Right;
			if (mute_in01)
				weight = 0;
			else if (presetData.monitorMono && deviceLinked == false)
				weight = presetData.weight[selout][OutIn.In01] / rt2;
			else
				weight = 0;
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			if (mute_in01)
				weight = 0;
			else if (deviceLinked == false)
			{
				if (presetData.monitorMono)
					weight = presetData.weight[selout][OutIn.In01] / rt2;
				else
					weight = presetData.weight[selout][OutIn.In01];
			}
			else
				weight = 0;
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);

			// Each stereo pair below follows the same pattern: its own weight and mute flag, left
			// to outl, right to outr, or both sides at /sqrt(2) in mono.
			row = MixerIO.inPhone0;
			bool mute_in02 = presetData.input02MuteMon;
			if (mute_in02)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In02] / rt2;
			else
				weight = presetData.weight[selout][OutIn.In02];
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			if (mute_in02)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In02] / rt2;
			else
				weight = 0;
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);

			row = MixerIO.inPhone1;
			if (mute_in02)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In02] / rt2;
			else
				weight = 0;
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			if (mute_in02)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In02] / rt2;
			else
				weight = presetData.weight[selout][OutIn.In02];
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);

			row = MixerIO.inOut120;
			// The Out12 rows use input1MuteMon and the In1 weight; Out34 uses In2 and Out56 uses
			// In3.
			bool mute_in1 = presetData.input1MuteMon;
			if (mute_in1)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In1] / rt2;
			else
				weight = presetData.weight[selout][OutIn.In1];
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			if (mute_in1)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In1] / rt2;
			else
				weight = 0;
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);

			row = MixerIO.inOut121;
			if (mute_in1)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In1] / rt2;
			else
				weight = 0;
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			if (mute_in1)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In1] / rt2;
			else
				weight = presetData.weight[selout][OutIn.In1];
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);

			row = MixerIO.inOut340;
			bool mute_in2 = presetData.input2MuteMon;
			if (mute_in2)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In2] / rt2;
			else
				weight = presetData.weight[selout][OutIn.In2];
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			if (mute_in2)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In2] / rt2;
			else
				weight = 0;
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);

			row = MixerIO.inOut341;
			if (mute_in2)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In2] / rt2;
			else
				weight = 0;
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			if (mute_in2)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In2] / rt2;
			else
				weight = presetData.weight[selout][OutIn.In2];
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);

			row = MixerIO.inOut560;
			bool mute_in3 = presetData.input3MuteMon;
			if (mute_in3)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In3] / rt2;
			else
				weight = presetData.weight[selout][OutIn.In3];
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			if (mute_in3)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In3] / rt2;
			else
				weight = 0;
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);

			row = MixerIO.inOut561;
			if (mute_in3)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In3] / rt2;
			else
				weight = 0;
			matmixa0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			if (mute_in3)
				weight = 0;
			else if (presetData.monitorMono)
				weight = presetData.weight[selout][OutIn.In3] / rt2;
			else
				weight = presetData.weight[selout][OutIn.In3];
			matmixa1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
		}

		/// <summary>
		/// Builds the MixB cache from the OUTPUT weights and *MuteOut flags. Unlike the monitor bus
		/// it has no mono mode, so each left row goes to outl and each right row to outr. For the
		/// phone and Out pairs only the straight entry is sent to the device; the crossed entry is
		/// set to 0 in the cache alone.
		/// </summary>
		private void SetupOutputMatrix(PresetData presetData, bool deviceLinked)
		{
			double weight;
			MixerChannel outl, outr;

			outl = o[MixerIO.outMixB0];
			outr = o[MixerIO.outMixB1];

			matmixb0[MixerIO.inIn0Direct] = 0;
			matmixb1[MixerIO.inIn0Direct] = 0;
			matmixb0[MixerIO.inIn1Direct] = 0;
			matmixb1[MixerIO.inIn1Direct] = 0;

			var row = MixerIO.inIn0Left;
			bool mute_in00 = presetData.input00MuteOut;
			if (mute_in00)
				weight = 0;
			else
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In00];
			matmixb0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			// The In00 left row never reaches outr on MixB, linked or not.
			weight = 0;
			matmixb1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);

			row = MixerIO.inIn0Right;
			weight = 0;
			matmixb0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			// Unlinked, the In00 right row feeds outr. Linked, it is 0, and the In01 left row
			// takes its place.
			if (mute_in00)
				weight = 0;
			else if (deviceLinked == false)
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In00];
			else
				weight = 0;
			matmixb1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);

			row = MixerIO.inIn1Left;
			bool mute_in01 = presetData.input01MuteOut;
			// Linked and not muted, no branch assigns, so weight keeps the 0 set for the In00
			// right row above. The In01 left row's outl entry is therefore 0 whenever linked.
			if (mute_in01)
				weight = 0;
			else if (deviceLinked == false)
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In01];
			matmixb0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			// Linked, the In01 left row supplies outr at In01's weight.
			if (mute_in01)
				weight = 0;
			else if (deviceLinked)
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In01];
			else
				weight = 0;
			matmixb1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);

			row = MixerIO.inIn1Right;
			weight = 0;
			matmixb0[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			if (mute_in01)
				weight = 0;
			else if (deviceLinked == false)
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In01];
			else
				weight = 0;
			matmixb1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);

			row = MixerIO.inPhone0;
			bool mute_in02 = presetData.input02MuteOut;
			if (mute_in02)
				weight = 0;
			else
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In02];
			matmixb0[row] = weight;
			// Only the cache gets this crossed 0; the device entry for inPhone0 to outr is written
			// by SetupDevice.
			matmixb1[row] = 0;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			row = MixerIO.inPhone1;
			if (mute_in02)
				weight = 0;
			else
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In02];
			// Mirror of inPhone0: the right row is sent to outr only, and its outl cache entry is
			// 0.
			matmixb0[row] = 0;
			matmixb1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);

			row = MixerIO.inOut120;
			bool mute_in1 = presetData.input1MuteOut;
			if (mute_in1)
				weight = 0;
			else
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In1];
			matmixb0[row] = weight;
			matmixb1[row] = 0;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			row = MixerIO.inOut121;
			if (mute_in1)
				weight = 0;
			else
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In1];
			matmixb0[row] = 0;
			matmixb1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);

			row = MixerIO.inOut340;
			bool mute_in2 = presetData.input2MuteOut;
			if (mute_in2)
				weight = 0;
			else
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In2];
			matmixb0[row] = weight;
			matmixb1[row] = 0;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			row = MixerIO.inOut341;
			if (mute_in2)
				weight = 0;
			else
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In2];
			matmixb0[row] = 0;
			matmixb1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);

			row = MixerIO.inOut560;
			bool mute_in3 = presetData.input3MuteOut;
			if (mute_in3)
				weight = 0;
			else
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In3];
			matmixb0[row] = weight;
			matmixb1[row] = 0;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outl.ch, outl.idx, weight);

			row = MixerIO.inOut561;
			if (mute_in3)
				weight = 0;
			else
				weight = presetData.weight[OutSelection.OUTPUT][OutIn.In3];
			matmixb0[row] = 0;
			matmixb1[row] = weight;
			isetmixer.SetMixerWeightSafe(i[row].ch, i[row].idx, outr.ch, outr.idx, weight);
		}

		/// <summary>
		/// Chooses one attenuation for a hardware pair by priority: the pair's mute gives 0, solo
		/// gives 1.0, a muted selected bus gives 0, and otherwise the selected bus's slider
		/// applies. Any selection other than MixA or MixB keeps the default 1.0. Example: MixB
		/// selected, unmuted, attenuation[MixB] 0.5, no solo gives 0.5 on both channels.
		/// </summary>
		private void UpdateAttenuationHW(PresetData presetData, MixerChannel ch0, MixerChannel ch1, OutSelectionHW hwsel, int idxOut, bool mute, bool pad)
		{
			double att = 1.0;
			bool solo = false;

			// Solo counts only for the Speaker and Headphone slots; idxOut is used for nothing
			// else here.
			if ((idxOut == IdxOut.Speaker && IsSoloSpeaker(presetData)) ||
				(idxOut == IdxOut.Headphone && IsSoloHeadphone(presetData)))
			{
				solo = true;
			}

			if (mute == true)
				att = 0;
			else if (solo == true)
				att = 1.0;
			else if ((hwsel == OutSelectionHW.MixA && presetData.monitorMute == true) ||
				(hwsel == OutSelectionHW.MixB && presetData.outputMute == true))
				att = 0;
			else if (hwsel == OutSelectionHW.MixA)
				att = presetData.attenuation[IdxOut.MixA];
			else if (hwsel == OutSelectionHW.MixB)
				att = presetData.attenuation[IdxOut.MixB];

			// With the pad on, ISetMixer gets a two-value array: the chosen attenuation and a
			// fixed -20 dB converted by dbToLin. Without the pad, it gets the single value.
			if (pad == true)
			{
				var attenuation = new double[2];
				attenuation[0] = att;
				attenuation[1] = Controls.SliderCtrl.dbToLin(-20.0);
				isetmixer.SetOutAttenuationSafe(ch0.ch, ch0.idx, attenuation);
				isetmixer.SetOutAttenuationSafe(ch1.ch, ch1.idx, attenuation);
			}
			else
			{
				isetmixer.SetOutAttenuationSafe(ch0.ch, ch0.idx, att);
				isetmixer.SetOutAttenuationSafe(ch1.ch, ch1.idx, att);
			}
		}

		/// <summary>
		/// Keeps the pair's own slider, attenuation[idxOut], as the first value and appends the
		/// selected bus slider and the pad as further values, using -1 to mean absent. Solo is not
		/// consulted.
		/// </summary>
		private void UpdateAttenuationVirt(PresetData presetData, MixerChannel ch0, MixerChannel ch1, OutSelectionHW hwsel, int idxOut, bool mute, bool pad)
		{
			var att = presetData.attenuation[idxOut];
			var attmix = -1.0;
			var attpad = -1.0;

			// A pair mute or a muted selected bus sets the own value to 0 and leaves attmix at -1,
			// so only the pad may still be appended.
			if (mute == true || ((hwsel == OutSelectionHW.MixA && presetData.monitorMute == true) ||
				(hwsel == OutSelectionHW.MixB && presetData.outputMute == true)))
				att = 0;
			else if (hwsel == OutSelectionHW.MixA)
				attmix = presetData.attenuation[IdxOut.MixA];
			else if (hwsel == OutSelectionHW.MixB)
				attmix = presetData.attenuation[IdxOut.MixB];

			if (pad == true)
				attpad = Controls.SliderCtrl.dbToLin(-20.0);

			// Example: MixB selected, unmuted, pad on gives [attenuation[In56], attenuation[MixB],
			// pad]. MixA selected with the pad off gives two values, and neither bus nor pad gives
			// the single own value. A bus slider below 0 would count as absent under these checks.
			if (attmix >= 0 && attpad >= 0)
			{
				var attenuation = new double[3];
				attenuation[0] = att;
				attenuation[1] = attmix;
				attenuation[2] = attpad;
				isetmixer.SetOutAttenuationSafe(ch0.ch, ch0.idx, attenuation);
				isetmixer.SetOutAttenuationSafe(ch1.ch, ch1.idx, attenuation);
			}
			else if (attmix >= 0 || attpad >= 0)
			{
				var attenuation = new double[2];
				attenuation[0] = att;
				if (attmix >= 0)
					attenuation[1] = attmix;
				else
					attenuation[1] = attpad;
				isetmixer.SetOutAttenuationSafe(ch0.ch, ch0.idx, attenuation);
				isetmixer.SetOutAttenuationSafe(ch1.ch, ch1.idx, attenuation);
			}
			else
			{
				isetmixer.SetOutAttenuationSafe(ch0.ch, ch0.idx, att);
				isetmixer.SetOutAttenuationSafe(ch1.ch, ch1.idx, att);
			}
		}

		/// <summary>
		/// Returns the first soloed source in a fixed priority: the In00/In01 pair, In02, then the
		/// In1, In2 and In3 sources as Out12, Out34 and Out56, the monitor bus, and the output bus.
		/// It returns Mute if none is soloed, and idxHw does not affect the result. Example:
		/// input02Solo and input1Solo both set gives In34.
		/// </summary>
		private OutSelectionHW getSoloMode(PresetData presetData, int idxHw)
		{
			OutSelectionHW soloMode = OutSelectionHW.Mute;

			// With input0Link set, soloing either In00 or In01 gives In12, which RouteHw then
			// sends linked or unlinked according to deviceLinked. Without the link, In00 takes
			// priority over In01.
			if (presetData.input0Link && (presetData.input00Solo || presetData.input01Solo))
			{
				soloMode = OutSelectionHW.In12;
			}
			else if (!presetData.input0Link && presetData.input00Solo)
			{
				soloMode = OutSelectionHW.In1;
			}
			else if (!presetData.input0Link && presetData.input01Solo)
			{
				soloMode = OutSelectionHW.In2;
			}
			else if (presetData.input02Solo)
			{
				soloMode = OutSelectionHW.In34;
			}
			else if (presetData.input1Solo)
			{
				soloMode = OutSelectionHW.Out12;
			}
			else if (presetData.input2Solo)
			{
				soloMode = OutSelectionHW.Out34;
			}
			else if (presetData.input3Solo)
			{
				soloMode = OutSelectionHW.Out56;
			}
			else if (presetData.monitorSolo)
			{
				soloMode = OutSelectionHW.MixA;
			}
			else if (presetData.outputSolo)
			{
				soloMode = OutSelectionHW.MixB;
			}

			return soloMode;
		}
	}
}
