/*
 * Holds one LED preset's settings: an index into the factory preset table, gain, speed, threshold
 * and five colour levels. It exposes them through the preset interface. Copy and DataEquals work
 * on the same fields, leaving out name. GetInfo lists the factory presets by name and reports
 * index as current. Apply forwards a name to the optional handler.
 */
using System.Collections.Generic;
using static System.Convert;
using Controls;

namespace quarovo
{
	public class PresetLedSettingsData : PresetDataBase, IPreset
	{
		public int index;
		public int gain;
		public int speed;
		public double threshold;
		public int colorRed;
		public int colorGreen;
		public int colorBlue;
		public int colorWhite;
		public int colorYellow;

		IApplyPreset iapplypreset;

		public PresetLedSettingsData(IApplyPreset iapplypreset = null)
		{
			// Starts on the first factory preset so that name and index 0 agree; an empty
			// LedSettingsCtrl.Presets would throw here.
			name = LedSettingsCtrl.Presets[0].name;
			index = 0;
			gain = 0;
			speed = 0;
			threshold = 0.0;
			colorRed = 0;
			colorGreen = 0;
			colorBlue = 0;
			colorWhite = 0;
			colorYellow = 0;

			this.iapplypreset = iapplypreset;
		}

		public PresetLedSettingsData(PresetLedSettingsData d)
		{
			// The copy shares the source's handler, so both apply presets to the same target; Copy
			// itself leaves name as it is.
			iapplypreset = d.iapplypreset;
			Copy(d);
		}

		public void Copy(PresetLedSettingsData l)
		{
			index = l.index;
			gain = l.gain;
			speed = l.speed;
			threshold = l.threshold;
			colorRed = l.colorRed;
			colorGreen = l.colorGreen;
			colorBlue = l.colorBlue;
			colorWhite = l.colorWhite;
			colorYellow = l.colorYellow;
		}

		public bool DataEquals(PresetLedSettingsData l)
		{
			bool ret = true;
			// Returns false at the first differing field; threshold is a double compared exactly,
			// so 0.1 + 0.2 and 0.3 count as different.
			if (index != l.index) ret = false;
			else if (gain != l.gain) ret = false;
			else if (speed != l.speed) ret = false;
			else if (threshold != l.threshold) ret = false;
			else if (colorRed != l.colorRed) ret = false;
			else if (colorGreen != l.colorGreen) ret = false;
			else if (colorBlue != l.colorBlue) ret = false;
			else if (colorWhite != l.colorWhite) ret = false;
			else if (colorYellow != l.colorYellow) ret = false;
			return ret;
		}

		public void GetInfo(out List<PresetDataBase> factoryList, out List<PresetDataBase> userList, out int current, out bool isFactory, out bool isDirty)
		{
			factoryList = new List<PresetDataBase>();
			// Only names are carried over; userList stays empty and the state is reported as
			// factory and not dirty.
			for (int i = 0; i < LedSettingsCtrl.Presets.Length; ++i)
			{
				factoryList.Add(new PresetDataBase(LedSettingsCtrl.Presets[i].name));
			}
			userList = new List<PresetDataBase>();
			current = index;
			isFactory = true;
			isDirty = false;
		}

		public void Apply(string name)
		{
			// Without a handler, Apply does nothing.
			if (iapplypreset != null)
			{
				iapplypreset.ApplyLedSettings(name);
			}
		}

		public bool RemoveAllowed(string name)
		{
			// Removal is refused for every name.
			return false;
		}

		public bool Remove(string name, string currentName)
		{
			return false;
		}

		public void Export(string path, string name)
		{

		}

		public bool Load(string path, out string name)
		{
			name = "";
			return false;
		}

		public bool Rename(string oldName, string newName, string currentName)
		{
			return false;
		}

		public bool Save(string name)
		{
			return false;
		}

		public void Shutdown()
		{

		}
	}
}
