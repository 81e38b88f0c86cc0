/*
 * Open hooks the thread's message filter only when configured; from then on, each key message goes
 * to an AnsiMessageProcessor while Enabled is true. Its answer decides whether the window still
 * gets the message, whether a timer starts, and whether kept keys are posted back. A read that
 * gets no suffix before the timer fires is posted back to the window. A complete read is raised as
 * BarcodeScanned under the name "Keyboard".
 */
using System;
using System.Windows.Interop;
using Brarovo.Framework.Common;

namespace Brarovo.Front.Common.Core.CardProcessor.BarcodeDrivers
{
	/// <summary>
	/// A scanner that types its barcode between a prefix and a suffix, read from the thread's
	/// keyboard messages as KeysProcessor reads a card; Windows only.
	/// </summary>
	public sealed class BarcodeKeyboardDriver : BarcodeDriver
	{
		private readonly bool configured;
		private readonly uint timeout;
		private readonly KeyboardMessageProcessor processor = new AnsiMessageProcessor();
		private IntPtr idTimer = IntPtr.Zero;
		/// <summary>
		/// Set during a call, so a nested call, such as one from a BarcodeScanned handler that
		/// pumps messages, lets its message through unfiltered.
		/// </summary>
		private bool inHandler;

		public BarcodeKeyboardDriver(bool configured, string prefix, string suffix, uint timeout)
		{
			this.configured = configured;
			this.timeout = timeout;
			processor.SetupPrefixAndSuffix(prefix, suffix);
		}

		public override void Open()
		{
			if (configured)
			{
				ComponentDispatcher.ThreadFilterMessage += FilterMessage;
			}
		}

		public override void Close()
		{
			ComponentDispatcher.ThreadFilterMessage -= FilterMessage;
			StopTimer();
		}

		private void FilterMessage(ref MSG msg, ref bool handled)
		{
			if (inHandler || !Enabled)
				return;

			inHandler = true;
			try
			{
				if (msg.message >= WinApi.WM_KEYFIRST && msg.message <= WinApi.WM_KEYLAST)
				{
					var result = processor.ProcessMessage(msg);
					// On RESEND_BUFFER the system key reaches the window now, and the kept keys
					// are posted after it.
					handled = result != KeyboardProcessResult.MESSAGE_NOT_HANDLED && result != KeyboardProcessResult.RESEND_BUFFER;
					switch (result)
					{
						case KeyboardProcessResult.START_TIMER:
							// A window-less timer, in milliseconds: its WM_TIMER arrives on this
							// thread with the id in wParam, which is checked below.
							idTimer = WinApi.SetTimer(IntPtr.Zero, IntPtr.Zero, timeout, IntPtr.Zero);
							break;

						case KeyboardProcessResult.RESEND_BUFFER:
						case KeyboardProcessResult.RESEND_BUFFER_HANDLED:
							ResendBuffer();
							break;

						case KeyboardProcessResult.RESEND_BUFFER_REPOST:
							ResendBuffer();
							// Posted after the buffer, so the window gets the keys in the order
							// they were typed.
							WinApi.PostMessage(msg.hwnd, msg.message, msg.wParam, msg.lParam);
							break;

						case KeyboardProcessResult.CARD_RECEIVED:
							StopTimer();
							// Card must be read before ResetCard, which sets it to null.
							OnBarcodeScanned("Keyboard", processor.Card);
							processor.ResetCard();
							break;
					}
				}
				else if (msg.message == WinApi.WM_TIMER && msg.wParam == idTimer && msg.hwnd == IntPtr.Zero)
				{
					ResendBuffer();
				}
			}
			finally
			{
				inHandler = false;
			}
		}

		private void StopTimer()
		{
			if (idTimer != IntPtr.Zero)
			{
				WinApi.KillTimer(IntPtr.Zero, idTimer);
				idTimer = IntPtr.Zero;
			}
		}

		private void ResendBuffer()
		{
			StopTimer();
			processor.ResendBuffer();
		}
	}
}
