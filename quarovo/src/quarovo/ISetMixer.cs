using PELNENIX.DGT.Interfaces;

namespace quarovo
{
	public interface ISetMixer
	{
		void SetMixerWeightSafe(MeterData.ChannelType inType, int inIdx, MeterData.ChannelType outType, int outIdx, double weight);

		void SetOutAttenuationSafe(MeterData.ChannelType type, int idx, double linear);

		/// <summary>
		/// Stages, linear, applied one after the other: own level, bus level, pad.
		/// </summary>
		void SetOutAttenuationSafe(MeterData.ChannelType type, int idx, double[] stages);

		bool IsSolo();
	}
}
