/*
 * Firmware update hooks: begin and end calls, access to devices and the updater, and a completion
 * callback.
 */
using PELNENIX.DGT.Control;
using PELNENIX.DGT.Interfaces;

namespace Controls
{
	public interface IUpdate
	{
		int BeginFirmwareUpdate();
		int EndFirmwareUpdate();
		Devices GetDevices();
		Device GetDevice();
		Updater GetUpdater();
		void UpdateCompleted(Updater.State state, bool success);
	}
}
