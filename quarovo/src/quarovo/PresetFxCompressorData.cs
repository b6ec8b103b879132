/*
 * Holds compressor settings as plain public fields. Settings are copied one field at a time and
 * compared one field at a time against another instance of the same type.
 */
namespace quarovo
{
	public class PresetFxCompressorData : PresetFxBase<PresetFxCompressorData>
	{
		public bool enabled;
		public bool bypass;
		public bool autoMakeUp;
		public bool character;
		public double attack;
		public double release;
		public double threshold;
		public double compression;
		public double makeUpGain;

		public PresetFxCompressorData()
		{
			enabled = false;
			bypass = true;
			autoMakeUp = false;
			character = false;
			attack = 10.0;
			release = 100.0;
			threshold = -20.0;
			compression = 4.0;
			makeUpGain = 0.0;
		}

		/// <summary>
		/// Chains to the parameterless constructor, so the defaults are set before the iapplypreset
		/// reference is stored.
		/// </summary>
		public PresetFxCompressorData(IApplyPreset iapplypreset) : this()
		{
			this.iapplypreset = iapplypreset;
		}

		/// <summary>
		/// Copies every setting but never touches iapplypreset, so the target keeps its own
		/// reference.
		/// </summary>
		public override void Copy(PresetFxCompressorData d)
		{
			enabled = d.enabled;
			bypass = d.bypass;
			autoMakeUp = d.autoMakeUp;
			character = d.character;
			attack = d.attack;
			release = d.release;
			threshold = d.threshold;
			compression = d.compression;
			makeUpGain = d.makeUpGain;
		}

		/// <summary>
		/// Uses exact double equality, so an attack of 10.0 and one of 10.0000001 count as
		/// different.
		/// </summary>
		public override bool DataEquals(PresetFxCompressorData d)
		{
			return enabled == d.enabled && bypass == d.bypass && autoMakeUp == d.autoMakeUp && character == d.character &&
				attack == d.attack && release == d.release && threshold == d.threshold &&
				compression == d.compression && makeUpGain == d.makeUpGain;
		}
	}
}
