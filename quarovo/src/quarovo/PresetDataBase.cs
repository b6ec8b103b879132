/*
 * Base for named presets; the parameterless constructor leaves name null.
 */
namespace quarovo
{
	public class PresetDataBase
	{
		public string name;

		public PresetDataBase()
		{
		}

		public PresetDataBase(string name)
		{
			this.name = name;
		}
	}
}
