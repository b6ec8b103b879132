/*
 * Contract of a preset store. GetInfo reports the factory and user lists and the current entry
 * with its dirty state. Apply, Save, Rename, Remove, Export and Load act by name, and the bool
 * results report whether the store allowed the action.
 */
using System.Collections.Generic;

namespace quarovo
{
	public interface IPreset
	{
		void GetInfo(out List<PresetDataBase> factoryList, out List<PresetDataBase> userList, out int current, out bool isFactory, out bool isDirty);
		void Apply(string name);
		bool RemoveAllowed(string name);
		bool Remove(string name, string currentName);
		void Export(string path, string name);
		bool Load(string path, out string name);
		bool Rename(string oldName, string newName, string currentName);
		bool Save(string name);
		void Shutdown();
	}
}
