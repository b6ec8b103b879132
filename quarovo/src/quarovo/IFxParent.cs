/*
 * Callbacks from the effect panels to their owner: global and per-effect enabling, bypass, opening
 * an effect window and closing a compressor window.
 */
namespace quarovo
{
	public interface IFxParent
	{
		void FxGlobalEnabled(bool enabled);
		void FxBypass(FxType fxType, int instance, bool enabled);
		void FxOpen(FxType fxType, int instance);
		void FxEnabled(FxType fxType, int instance, bool enabled);
		void FxCloseChild(CompressorWnd child);
	}
}
