/*
 * Key messages run from WM_KEYFIRST to WM_KEYLAST, a range the keyboard driver tests, and
 * WM_KEYDOWN shares the first value. SetTimer with no window posts WM_TIMER to the calling thread,
 * with the returned id in wParam.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Brarovo.Framework.Common
{
	/// <summary>
	/// The user32 messages and calls of the keyboard readers; Windows only.
	/// </summary>
	public static class WinApi
	{
		public const int WM_KEYFIRST = 0x0100;
		public const int WM_KEYDOWN = 0x0100;
		public const int WM_CHAR = 0x0102;
		public const int WM_SYSKEYDOWN = 0x0104;
		/// <summary>
		/// A message from WM_SYSKEYDOWN to WM_SYSDEADCHAR during a read makes
		/// KeyboardMessageProcessor give the kept keys back.
		/// </summary>
		public const int WM_SYSDEADCHAR = 0x0107;
		public const int WM_KEYLAST = 0x0109;
		public const int WM_TIMER = 0x0113;

		[DllImport("user32.dll")]
		public static extern IntPtr SetTimer(IntPtr hWnd, IntPtr nIDEvent, uint uElapse, IntPtr lpTimerFunc);

		[DllImport("user32.dll")]
		public static extern bool KillTimer(IntPtr hWnd, IntPtr uIDEvent);

		[DllImport("user32.dll")]
		public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		public static extern bool TranslateMessage(ref MSG msg);
	}
}
