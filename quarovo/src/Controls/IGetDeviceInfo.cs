/*
 * Gives callers the device list, current device, preset data and IsDGT check.
 */
using quarovo;
using PELNENIX.DGT.Control;
using PELNENIX.DGT.Interfaces;

namespace Controls
{
	public interface IGetDeviceInfo
	{
		Devices GetDevices();
		Device GetDevice();
		PresetData GetPreset();
		bool IsDGT();
	}
}
