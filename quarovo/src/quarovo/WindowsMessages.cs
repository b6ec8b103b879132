using System;
using System.Runtime.InteropServices;

namespace quarovo
{
	/// <summary>
	/// user32's registered window messages, through which a later launch reaches the running one.
	/// </summary>
	public static class WindowsMessages
	{
		[DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
		public static extern int RegisterWindowMessage(string lpString);

		[DllImport("user32.dll", EntryPoint = "BroadcastSystemMessageW")]
		static extern int BroadcastSystemMessageW(int flags, ref int recipients, int msg, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// wParam and lParam are pointer sized in user32; App passes ints.
		/// </summary>
		public static int BroadcastSystemMessage(int flags, ref int recipients, int msg, int wParam, int lParam)
		{
			return BroadcastSystemMessageW(flags, ref recipients, msg, (IntPtr)wParam, (IntPtr)lParam);
		}
	}
}
