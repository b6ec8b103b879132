namespace Controls
{
	/* Notifiziert auf Wertänderungen eines Controls */
	public interface INotifySliderValue
	{
		/// <summary>
		/// Sender is the control whose value changed; value is its new value.
		/// </summary>
		void NotifySliderValue(object Sender, double value);
	}
}
