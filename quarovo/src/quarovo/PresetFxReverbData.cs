/*
 * Reverb preset with a single enabled flag, the only value Copy and DataEquals handle.
 */
namespace quarovo
{
	public class PresetFxReverbData : PresetFxBase<PresetFxReverbData>
	{
		public bool enabled;

		public PresetFxReverbData()
		{
			enabled = false;
		}

		/// <summary>
		/// Chains to the default constructor, then stores iapplypreset.
		/// </summary>
		public PresetFxReverbData(IApplyPreset iapplypreset) : this()
		{
			this.iapplypreset = iapplypreset;
		}

		public override void Copy(PresetFxReverbData d)
		{
			enabled = d.enabled;
		}

		public override bool DataEquals(PresetFxReverbData d)
		{
			return enabled == d.enabled;
		}
	}
}
