/*
 * Applies LED settings, with SetLedsAction selecting PRESET, LED or BOTH.
 */
using quarovo;
using PELNENIX.DGT.Interfaces;

namespace Controls
{
	public enum	SetLedsAction
	{
		PRESET,
		LED,
		BOTH
	}

	public interface ISetLeds
	{
		int SetLedsSafe(LedSettings settings, PresetLedSettingsData data, SetLedsAction action);
	}
}
