namespace quarovo
{
	/// <summary>
	/// The effect chain of one instance: the global switch and its three effects, each of which
	/// is a preset of its own.
	/// </summary>
	public class PresetFxData : PresetFxBase<PresetFxData>
	{
		public bool enabled;
		public PresetFxCompressorData compressor;
		public PresetFxEqualizerData equalizer;
		public PresetFxReverbData reverb;

		public PresetFxData()
		{
			enabled = true;
			compressor = new PresetFxCompressorData();
			equalizer = new PresetFxEqualizerData();
			reverb = new PresetFxReverbData();
		}

		public PresetFxData(IApplyPreset iapplypreset)
		{
			this.iapplypreset = iapplypreset;
			enabled = true;
			compressor = new PresetFxCompressorData(iapplypreset);
			equalizer = new PresetFxEqualizerData(iapplypreset);
			reverb = new PresetFxReverbData(iapplypreset);
		}

		/// <summary>
		/// The effects take the source's values and preset names.
		/// </summary>
		public override void Copy(PresetFxData d)
		{
			enabled = d.enabled;
			compressor.Copy(d.compressor);
			compressor.name = d.compressor.name;
			equalizer.Copy(d.equalizer);
			equalizer.name = d.equalizer.name;
			reverb.Copy(d.reverb);
			reverb.name = d.reverb.name;
		}

		public override bool DataEquals(PresetFxData d)
		{
			return enabled == d.enabled && compressor.DataEquals(d.compressor) && equalizer.DataEquals(d.equalizer) && reverb.DataEquals(d.reverb);
		}
	}
}
