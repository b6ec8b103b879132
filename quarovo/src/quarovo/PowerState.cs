/*
 * Power events that can be acted on: session ending, resume and suspend.
 */
namespace quarovo
{
	public enum PowerState
	{
		SESSION_ENDING,
		RESUME,
		SUSPEND
	}
}
