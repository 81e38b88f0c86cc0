/*
 * Open creates the PC/SC context and starts the poll thread; Claim and DeviceEnabled gate the
 * reads; Close stops the thread before freeing the context. Each read connects to the named
 * reader, sends the UID command and disconnects. A new UID becomes CurrentTagIdString and, if
 * DataEventEnabled is set, a DataEvent. Both events are raised on the poll thread, and IsAvailable
 * works without an instance.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.PointOfService;
using Brarovo.Framework.Common;

namespace Brarovo.Framework.POS
{
	/// <summary>
	/// An RFID reader on PC/SC (winscard), driven like a POS device: while it is claimed and
	/// enabled, a background poll reads the UID of the tag on the reader and reports each new tag.
	/// </summary>
	public sealed class PCSCSmartCardReader
	{
		private const int PollInterval = 250; // ms
		private const uint ScopeUser = 0;
		private const uint ShareShared = 2;
		private const uint ProtocolT0T1 = 3;
		private const uint LeaveCard = 0;
		/// <summary>
		/// These two connect results are taken as "no tag present". They clear lastTag, so a tag
		/// that is put back is reported again.
		/// </summary>
		private const uint NoSmartCard = 0x8010000C;
		private const uint RemovedCard = 0x80100069;
		/// <summary>
		/// Sent as is for every read; the reply holds the UID followed by a two-byte status word.
		/// </summary>
		private static readonly byte[] GetUidCommand = { 0xFF, 0xCA, 0x00, 0x00, 0x00 };

		private readonly string deviceName;
		private IntPtr context;
		private Thread poll;
		/// <summary>
		/// Written by Open and Close on the caller's thread and read by the poll thread.
		/// </summary>
		private volatile bool polling;
		private bool claimed;
		/// <summary>
		/// The hex UID from the last successful read, or null after the reader reported no tag. A
		/// tag left on the reader is therefore reported only once.
		/// </summary>
		private string lastTag;

		public PCSCSmartCardReader(string deviceName)
		{
			this.deviceName = deviceName;
		}

		public event DataEventHandler DataEvent;
		public event EventHandler<EventArgs<string>> ErrorStringEvent;

		public bool DeviceEnabled { get; set; }
		public bool DataEventEnabled { get; set; }
		public string CurrentTagIdString { get; private set; }

		public static bool IsAvailable(string deviceName)
		{
			IntPtr ctx;
			if (SCardEstablishContext(ScopeUser, IntPtr.Zero, IntPtr.Zero, out ctx) != 0)
			{
				return false;
			}
			try
			{
				int length = 0;
				// A null buffer asks only for the length needed; the second call fills a buffer of
				// that size.
				if (SCardListReaders(ctx, null, null, ref length) != 0)
				{
					return false;
				}
				var readers = new byte[length];
				// The reply is a list of names, each ended by a NUL. Splitting gives the names
				// plus empty entries, and deviceName must match one of them exactly.
				return SCardListReaders(ctx, null, readers, ref length) == 0 &&
					   Encoding.ASCII.GetString(readers, 0, length).Split('\0').Contains(deviceName);
			}
			finally
			{
				SCardReleaseContext(ctx);
			}
		}

		public void Open()
		{
			uint result = SCardEstablishContext(ScopeUser, IntPtr.Zero, IntPtr.Zero, out context);
			if (result != 0)
			{
				throw new BrarovoException("Cannot open PC/SC: 0x" + result.ToString("X8"));
			}
			// Set before Start, so the thread's first check of polling already sees true.
			polling = true;
			poll = new Thread(Poll) { IsBackground = true };
			poll.Start();
		}

		public void Close()
		{
			// Join waits for the current sleep and read to finish, so the context is released only
			// after ReadTag has stopped using it.
			polling = false;
			poll?.Join();
			SCardReleaseContext(context);
			context = IntPtr.Zero;
		}

		public void Claim(int timeout)
		{
			claimed = true;
		}

		public void Release()
		{
			claimed = false;
		}

		private void Poll()
		{
			while (polling)
			{
				// Reads need both Claim and DeviceEnabled; the loop still sleeps 250 ms per turn
				// while either is off.
				if (claimed && DeviceEnabled)
				{
					ReadTag();
				}
				Thread.Sleep(PollInterval);
			}
		}

		private void ReadTag()
		{
			IntPtr card;
			uint protocol;
			uint result = SCardConnect(context, deviceName, ShareShared, ProtocolT0T1, out card, out protocol);
			if (result == NoSmartCard || result == RemovedCard)
			{
				lastTag = null;
				return;
			}
			// Any other failure is reported as an error on every poll while it lasts.
			if (result != 0)
			{
				OnError("SCardConnect failed: 0x" + result.ToString("X8"));
				return;
			}
			try
			{
				// Length is the struct's own size in bytes, that is, two uints.
				var request = new IoRequest { Protocol = protocol, Length = 8 };
				// Room for 256 data bytes plus the two status bytes.
				var response = new byte[258];
				int length = response.Length;
				result = SCardTransmit(card, ref request, GetUidCommand, GetUidCommand.Length, IntPtr.Zero, response, ref length);
				// The reply must end in the success status 90 00; anything else is reported as an
				// error.
				if (result != 0 || length < 2 || response[length - 2] != 0x90 || response[length - 1] != 0x00)
				{
					OnError("Cannot read the tag id: 0x" + result.ToString("X8"));
					return;
				}
				// For example, the reply 04 A1 B2 C3 90 00, with length 6, gives the tag
				// "04A1B2C3".
				string tag = HexStringHelper.ToHexString(response.Take(length - 2).ToArray());
				if (tag == lastTag)
				{
					return;
				}
				lastTag = tag;
				// Set before the event, so a handler reads the new id.
				CurrentTagIdString = tag;
				// With data events off, the tag still counts as seen, so it is not raised later.
				if (DataEventEnabled)
				{
					DataEvent?.Invoke(this, new DataEventArgs(0));
				}
			}
			finally
			{
				// Runs even after a failed transmit; LeaveCard leaves the tag as it is.
				SCardDisconnect(card, LeaveCard);
			}
		}

		private void OnError(string message)
		{
			ErrorStringEvent?.Invoke(this, new EventArgs<string>(message));
		}

		/// <summary>
		/// Mirrors the native request header that SCardTransmit takes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct IoRequest
		{
			public uint Protocol;
			public uint Length;
		}

		[DllImport("winscard")]
		private static extern uint SCardEstablishContext(uint scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

		[DllImport("winscard")]
		private static extern uint SCardReleaseContext(IntPtr context);

		/// <summary>
		/// The ANSI entry point returns single-byte names, which is why IsAvailable decodes them as
		/// ASCII.
		/// </summary>
		[DllImport("winscard", EntryPoint = "SCardListReadersA")]
		private static extern uint SCardListReaders(IntPtr context, byte[] groups, byte[] readers, ref int length);

		[DllImport("winscard", EntryPoint = "SCardConnectA", CharSet = CharSet.Ansi)]
		private static extern uint SCardConnect(IntPtr context, string reader, uint shareMode, uint preferredProtocols, out IntPtr card, out uint activeProtocol);

		[DllImport("winscard")]
		private static extern uint SCardTransmit(IntPtr card, ref IoRequest sendPci, byte[] sendBuffer, int sendLength, IntPtr recvPci, byte[] recvBuffer, ref int recvLength);

		[DllImport("winscard")]
		private static extern uint SCardDisconnect(IntPtr card, uint disposition);
	}
}
