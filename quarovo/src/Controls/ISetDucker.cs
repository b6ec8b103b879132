/*
 * Lets a control set ducker properties per instance and read its key levels, gain and depth. It
 * also chooses the key channel (INPUT1, INPUT2 or INPUT12) and gives access to the device.
 */
using PELNENIX.DGT.Interfaces;

namespace Controls
{
	public enum DuckerKeyChannel
	{
		INPUT1,
		INPUT2,
		INPUT12
	}

	public interface ISetDucker
	{
		void SetDuckerSafe(int instance, DuckerProp prop, bool value);
		void SetDuckerSafe(int instance, DuckerProp prop, double value);
		void SetDuckerResponseSafe(int instance, double value);

		double GetDuckerKey(int instance, DuckerKeyChannel ch);
		double GetDuckerGain(int instance);
		double GetDuckerDepth(int instance);
		void SetDuckerKeyChannel(int instance, DuckerKeyChannel ch);

		Device GetDevice();
	}
}
