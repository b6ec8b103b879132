namespace quarovo
{
	public interface IApplyPreset
	{
		void ApplyLedSettings(string name);

		/// <summary>
		/// preset (a PresetFxData or one of its parts) already holds the applied values; they are
		/// sent to the device of the instance it belongs to.
		/// </summary>
		void ApplyFxSettings(IPreset preset);
	}
}
