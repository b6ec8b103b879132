/*
 * Names the three effects of a chain; MainFrame uses their order 0 to 2 to compute meter pin
 * indices.
 */
namespace quarovo
{
	public enum FxType
	{
		FX_COMPRESSOR,
		FX_EQUALIZER,
		FX_REVERB
	}
}
