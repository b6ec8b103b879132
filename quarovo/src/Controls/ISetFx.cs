/*
 * Gives effect controls per-instance preset and dirty data, metering sources with input and output
 * meter specs, and the compressor meter and link state. It also sets effect properties; a
 * MeteringSource fills a MeterData.
 */
using quarovo;
using PELNENIX.DGT.Interfaces;

namespace Controls
{
	public interface	MeteringSource
	{
		void GetValue(MeterData meterSpec);
	}

	public interface	ISetFx
	{
		PresetFxData GetFxPreset(int instance);
		PresetFxDirty GetFxDirty(int instance);
		void GetFxMeteringSource(FxType fxtype, int instance, out MeteringSource src, out MeterData inspec, out MeterData outspec);
		double GetFxCompressorMeter(int instance);
		bool GetFxLinked();

		void SetFxSafe(int instance, FxProp prop, bool value);
		void SetFxSafe(int instance, FxProp prop, double value);
	}
}
