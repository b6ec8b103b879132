/*
 * Flags for which effect sections have changed: overall, compressor, equalizer and reverb. All
 * flags start false.
 */
namespace quarovo
{
	public class PresetFxDirty
	{
		public bool fxDirty;
		public bool fxCompressorDirty;
		public bool fxEqualizerDirty;
		public bool fxReverbDirty;
	}
}
