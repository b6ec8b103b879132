using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace quarovo
{
	/// <summary>
	/// Preset handling shared by the effect presets. The one factory preset holds the values of
	/// the parameterless constructor. User presets are XML files named after the preset, in
	/// {SpecialFolder.ApplicationData}\Pelnenix\quarovo\Presets\{type}.
	/// </summary>
	public abstract class PresetFxBase<T> : PresetDataBase, IPreset where T : PresetFxBase<T>, new()
	{
		public const string FactoryName = "Default";

		protected IApplyPreset iapplypreset;

		protected PresetFxBase()
		{
			name = FactoryName;
		}

		/// <summary>
		/// Copies the setting fields only; name and the apply target are left unchanged.
		/// </summary>
		public abstract void Copy(T d);

		/// <summary>
		/// Name is not compared.
		/// </summary>
		public abstract bool DataEquals(T d);

		private static string UserFolder
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelnenix", "quarovo", "Presets", typeof(T).Name); }
		}

		private static string UserFile(string name)
		{
			return Path.Combine(UserFolder, name + ".xml");
		}

		private static T Read(string path)
		{
			using (FileStream f = File.OpenRead(path))
			{
				return (T)new XmlSerializer(typeof(T)).Deserialize(f);
			}
		}

		private static void Write(string path, T d)
		{
			using (FileStream f = File.Create(path))
			{
				new XmlSerializer(typeof(T)).Serialize(f, d);
			}
		}

		/// <summary>
		/// The factory or user preset of that name, or null.
		/// </summary>
		private static T Find(string name)
		{
			if (name == FactoryName)
			{
				return new T();
			}
			if (name != null && File.Exists(UserFile(name)))
			{
				return Read(UserFile(name));
			}
			return null;
		}

		public void GetInfo(out List<PresetDataBase> factoryList, out List<PresetDataBase> userList, out int current, out bool isFactory, out bool isDirty)
		{
			factoryList = new List<PresetDataBase>();
			factoryList.Add(new PresetDataBase(FactoryName));
			userList = new List<PresetDataBase>();
			if (Directory.Exists(UserFolder))
			{
				string[] files = Directory.GetFiles(UserFolder, "*.xml");
				Array.Sort(files, StringComparer.OrdinalIgnoreCase);
				foreach (string file in files)
				{
					userList.Add(new PresetDataBase(Path.GetFileNameWithoutExtension(file)));
				}
			}
			isFactory = name == FactoryName;
			current = isFactory ? 0 : userList.FindIndex(p => p.name == name);
			// A current name that no preset has any more counts as dirty.
			T d = current < 0 ? null : Find(name);
			isDirty = d == null || !DataEquals(d);
		}

		public void Apply(string name)
		{
			T d = Find(name);
			if (d != null)
			{
				Copy(d);
				this.name = name;
				if (iapplypreset != null)
				{
					iapplypreset.ApplyFxSettings(this);
				}
			}
		}

		public bool RemoveAllowed(string name)
		{
			return name != FactoryName && name != null && File.Exists(UserFile(name));
		}

		public bool Remove(string name, string currentName)
		{
			if (!RemoveAllowed(name))
			{
				return false;
			}
			File.Delete(UserFile(name));
			if (name == currentName)
			{
				this.name = FactoryName;
			}
			return true;
		}

		public void Export(string path, string name)
		{
			try
			{
				T d = Find(name);
				if (d != null)
				{
					Write(path, d);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Adds the file as the user preset named after the file.
		/// </summary>
		public bool Load(string path, out string name)
		{
			name = Path.GetFileNameWithoutExtension(path);
			if (name == FactoryName)
			{
				return false;
			}
			try
			{
				T d = Read(path);
				Directory.CreateDirectory(UserFolder);
				Write(UserFile(name), d);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public bool Rename(string oldName, string newName, string currentName)
		{
			if (!RemoveAllowed(oldName) || newName == FactoryName || newName.Length == 0)
			{
				return false;
			}
			try
			{
				// Move fails when a preset of the new name exists.
				File.Move(UserFile(oldName), UserFile(newName));
			}
			catch (Exception)
			{
				return false;
			}
			if (oldName == currentName)
			{
				name = newName;
			}
			return true;
		}

		/// <summary>
		/// Stores the current values as the user preset of that name, which becomes the current
		/// one. The factory name cannot be saved.
		/// </summary>
		public bool Save(string name)
		{
			if (name == FactoryName || name.Length == 0)
			{
				return false;
			}
			try
			{
				Directory.CreateDirectory(UserFolder);
				Write(UserFile(name), (T)this);
			}
			catch (Exception)
			{
				return false;
			}
			this.name = name;
			return true;
		}

		public void Shutdown()
		{

		}
	}
}
