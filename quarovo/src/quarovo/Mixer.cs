using PELNENIX.DGT.Interfaces;

namespace quarovo
{
	/// <summary>
	/// Source of a hardware output pair; the order is the order of GetHWNames.
	/// </summary>
	public enum OutSelectionHW
	{
		MixA,
		MixB,
		Out12,
		Out34,
		Out56,
		In1,
		In2,
		In12,
		In34,
		Mute
	}

	/// <summary>
	/// Bus of PresetData.weight: MONITOR is MixA, OUTPUT is MixB.
	/// </summary>
	public enum OutSelection
	{
		MONITOR,
		OUTPUT
	}

	/// <summary>
	/// Input slots of a PresetData.weight row.
	/// </summary>
	public static class OutIn
	{
		public const int In00 = 0;
		public const int In01 = 1;
		public const int In02 = 2;
		public const int In1 = 3;
		public const int In2 = 4;
		public const int In3 = 5;
		public const int _count = 6;
	}

	public enum Pin
	{
		inMeterIn0,
		inMeterIn1,
		inMeterPhone0,
		inMeterPhone1,
		inMeterOut120,
		inMeterOut121,
		inMeterOut340,
		inMeterOut341,
		inMeterOut560,
		inMeterOut561,
		outMixA0,
		outMixA1,
		outMixB0,
		outMixB1,
		outLoudsp0,
		outLoudsp1,
		outHeadph0,
		outHeadph1,
		outPhone,
		outIn0,
		outIn1,
		inFx1In0,
		inFx1In1,
		inFx2In0,
		inFx2In1,
		inFx3In0,
		inFx3In1,
		inIn0Left,
		inIn1Left,
		inPhone0,
		inOut120,
		inOut340
	}

	/// <summary>
	/// Routing of one device layout; Mixer6x2 and Mixer8x6 implement it.
	/// </summary>
	public abstract class Mixer
	{
		public abstract void RouteHw(PresetData presetData, bool deviceLinked, int idxHw, OutSelectionHW idxMode);

		public abstract void UpdateMatrix(PresetData presetData, bool deviceLinked);

		public abstract void UpdateAttenuation(PresetData presetData);

		public abstract void SetupDevice(PresetData presetData, bool deviceLinked);

		public abstract MeterData GetMeterData(Pin pin);

		public abstract MeterData.ChannelType GetChannelType(Pin pin);

		public abstract int getChannelIndex(Pin pin);

		public abstract void MuteAll();

		public abstract string[] GetHWNames(EnumDeviceType type, EnumMixerMode mode);

		public abstract bool IsSoloSpeaker(PresetData presetData);

		public abstract bool IsSoloHeadphone(PresetData presetData);
	}
}
