/*
 * Picks card reads out of the keyboard message stream of the dispatcher thread. PreprocessMessage,
 * hooked to ComponentDispatcher.ThreadFilterMessage, passes each key message to a Unicode or ANSI
 * message processor chosen in Configurate. It then acts on that processor's verdict: start a read
 * timer, swallow the message, replay buffered keys, or raise the finished card. A window-less
 * Win32 timer ends an unfinished read after the configured timeout and replays the buffer. Until
 * Configurate runs, messages pass through untouched.
 */
using System;
using System.Windows.Interop;
using JetBrains.Annotations;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.CardProcessor;

namespace Brarovo.Front.Common.Core.CardProcessor
{
	[UsedImplicitly]
	public class KeysProcessor : Processor
	{
		private KeyboardMessageProcessor processor;
		private bool inHandler;
		private bool timerStarted;
		private IntPtr idTimer = IntPtr.Zero;
		/// <summary>
		/// The timeout is in milliseconds, as SetTimer takes it; it stays at 200 until Configurate
		/// overwrites it.
		/// </summary>
		private uint cardTimeout = 200;

		// Делегат вызывается гарантированно только для потока в котором запущен гланый цикл(Dispatcher).
		// Получается гарантированно не поддерживается перепосылка сообщений из других потоков.
		// На этом делегате регистрировать нельзя, потому что после обработки данные будут посылаться в другой поток.
		// Но на FilterMessages мы зарегистрируем его, т.к. FilterMessages вызывается из ThreadFilterMessage.
		[UsedImplicitly]
		private void PreprocessMessage(ref MSG msg, ref Boolean handled)
		{
			handled = false;
			// When disabled or not yet configured, the message passes through with handled left
			// false.
			if (inHandler || !Enabled || processor == null)
				return; //предотвращенние зацикливания

			inHandler = true;
			try
			{
				//если сообщение от клавиатуры
				if (msg.message >= WinApi.WM_KEYFIRST && msg.message <= WinApi.WM_KEYLAST)
				{
					var result = processor.ProcessMessage(msg);
					switch (result)
					{
						case KeyboardProcessResult.START_TIMER:
							OnCardRollStarted(this, System.EventArgs.Empty);
							timerStarted = true;
							handled = true;
							// The timer has no window, so its WM_TIMER arrives with hwnd zero and
							// wParam equal to this id, which the timer branch below checks.
							idTimer = WinApi.SetTimer(IntPtr.Zero, IntPtr.Zero, cardTimeout, IntPtr.Zero);
							break;

						case KeyboardProcessResult.MESSAGE_HANDLED:
							handled = true;
							break;

						case KeyboardProcessResult.MESSAGE_NOT_HANDLED:
							break;

						case KeyboardProcessResult.RESEND_BUFFER:
							ResendBuffer();
							break;

						case KeyboardProcessResult.RESEND_BUFFER_HANDLED:
							handled = true;
							ResendBuffer();
							break;

						case KeyboardProcessResult.RESEND_BUFFER_REPOST:
							handled = true;
							ResendBuffer();
							// After the buffered keys are replayed, the current message is posted
							// again to its own window, since handled keeps it from going on now.
							WinApi.PostMessage(msg.hwnd, msg.message, msg.wParam, msg.lParam);
							break;


						case KeyboardProcessResult.CARD_RECEIVED:
							handled = true;
							StopTimer();
							var code = new MagnetTrackData(string.Empty, processor.Card, string.Empty);
							OnCardRollSucceeded(this, new EventArgs<MagnetTrackData>(code));
							// The card is reset before the completed event, so the next read
							// starts from an empty card.
							processor.ResetCard();
							OnCardRollCompleted(this, System.EventArgs.Empty);
							break;
					}
				}
					//если таймер
				else if (msg.message == WinApi.WM_TIMER && msg.wParam == idTimer &&
						 msg.hwnd == IntPtr.Zero)
				{
					OnCardRollFailed(this, new EventArgs<object>("Таймаут считывания карты"));
					// ResendBuffer stops the timer first, so one timeout fires at most once per
					// read.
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
				timerStarted = false;
			}
		}

		private void ResendBuffer()
		{
			StopTimer();
			processor.ResendBuffer();
		}

		public override bool CheckIsActive(ICardReaderConfig config)
		{
			// The processor is active whenever the config does not mark a POS card reader.
			return !config.IsPOSCardReader;
		}

		public override void Configurate(ICardReaderConfig config)
		{
			processor = config.IsUnicode
							? new UnicodeMessageProcessor()
							: new AnsiMessageProcessor();

			processor.SetupPrefixAndSuffix(config.CardReaderPrefix, config.CardReaderSuffix);
			cardTimeout = config.Timeout;
		}

		public override void Attach()
		{
			ComponentDispatcher.ThreadFilterMessage += PreprocessMessage;
		}

		public override void Detach()
		{
			ComponentDispatcher.ThreadFilterMessage -= PreprocessMessage;
		}
	}
}
