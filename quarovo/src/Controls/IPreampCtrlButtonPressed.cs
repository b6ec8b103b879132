/*
 * Callback pair for presses of the preamp control button and its LEDs button.
 */
namespace Controls
{
	public interface IPreampCtrlButtonPressed
	{
		void onPreampCtrlButtonPressed();
		void onPreampCtrlLedsButtonPressed();
	}
}
