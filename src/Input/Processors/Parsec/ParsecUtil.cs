using System;
using System.Runtime.InteropServices;
using System.Threading;
using log4net;
using Brarovo.Framework.Common;

namespace Brarovo.Input.Processors.Parsec
{
	/// <summary>
	/// Reads a Parsec reader through the maker's 32-bit prx08.dll: Open connects and polls it on a
	/// background thread, and each newly presented card raises CardDetected with its code.
	/// </summary>
	public sealed class ParsecUtil
	{
		private const int PollInterval = 200; // ms
		private Thread poll;
		private volatile bool polling;

		public event EventHandler<EventArgs<string>> CardDetected;

		public bool IsReaderHex { get; set; }

		public void Open()
		{
			if (polling)
			{
				return;
			}
			int result = prx_open();
			if (result != 0)
			{
				Log.Error("Cannot open Parsec reader: " + result);
				return;
			}
			polling = true;
			poll = new Thread(Poll) { IsBackground = true };
			poll.Start();
		}

		public void Close()
		{
			if (!polling)
			{
				return;
			}
			polling = false;
			poll.Join();
			prx_close();
		}

		private void Poll()
		{
			uint lastCode = 0;
			while (polling)
			{
				uint code;
				// Zero is no card: the next card, even the same one again, is new.
				if (prx_read_card(out code) != 0)
				{
					code = 0;
				}
				if (code != 0 && code != lastCode)
				{
					CardDetected?.Invoke(this, new EventArgs<string>(IsReaderHex ? code.ToString("X8") : code.ToString()));
				}
				lastCode = code;
				Thread.Sleep(PollInterval);
			}
		}

		// The reader maker's exports as this code calls them: open, read the card code (0 for none),
		// close; a nonzero result is a failure.
		[DllImport("prx08.dll")]
		private static extern int prx_open();

		[DllImport("prx08.dll")]
		private static extern int prx_read_card(out uint code);

		[DllImport("prx08.dll")]
		private static extern void prx_close();

		private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof(ParsecUtil));
	}
}
