/*
 * Declares the SoloTarget choices and callbacks for changes to link flags, clip hold, monitoring
 * and recording mode.
 */
namespace Controls
{
	public enum SoloTarget
	{
		NONE,
		SPEAKER,
		HEADPHONE,
		BOTH
	}

	public interface ILinkSettings
	{
		void LinkMuteChanged(int idx, bool linked);
		void LinkSliderChanged(int idx, bool linked);
		void ClipHoldChanged(double clipHold);
		void MonitoringChanged(double monitoring);
		void RecordingModeChanged(int mode);
	}
}
