/*
 * Equalizer preset with only an enabled flag, copied and compared like the other effect presets.
 */
namespace quarovo
{
	public class PresetFxEqualizerData : PresetFxBase<PresetFxEqualizerData>
	{
		public bool enabled;

		public PresetFxEqualizerData()
		{
			enabled = false;
		}

		/// <summary>
		/// Runs the default constructor first, so enabled is false before iapplypreset is set.
		/// </summary>
		public PresetFxEqualizerData(IApplyPreset iapplypreset) : this()
		{
			this.iapplypreset = iapplypreset;
		}

		public override void Copy(PresetFxEqualizerData d)
		{
			enabled = d.enabled;
		}

		public override bool DataEquals(PresetFxEqualizerData d)
		{
			return enabled == d.enabled;
		}
	}
}
