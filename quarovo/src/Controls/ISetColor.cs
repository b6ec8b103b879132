/*
 * Single callback that receives a colour as five byte channels.
 */
namespace Controls
{
	public interface	ISetColor
	{
		void SetColor(byte r, byte g, byte b, byte w, byte y);
	}
}
