using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Interop;
using Brarovo.Framework.Common;

namespace Brarovo.Front.Common.Core.CardProcessor
{
	public enum KeyboardProcessResult
	{
		MESSAGE_NOT_HANDLED,
		MESSAGE_HANDLED,
		START_TIMER,
		CARD_RECEIVED,
		RESEND_BUFFER,
		RESEND_BUFFER_HANDLED,
		RESEND_BUFFER_REPOST
	}

	/// <summary>
	/// Tells a keyboard-wedge reader, which types prefix, card and suffix, from a typist: the keys of
	/// a read are kept from the window, and given back in their typed order when they are no card.
	/// </summary>
	public abstract class KeyboardMessageProcessor
	{
		private readonly List<MSG> buffer = new List<MSG>();
		private readonly StringBuilder text = new StringBuilder();
		private string prefix = string.Empty;
		private string suffix = string.Empty;
		// Characters translated from kept key-downs: resending those key-downs brings them again.
		private int translated;
		// Resent messages still to come back; they are let through untouched.
		private int resent;

		public string Card { get; private set; }

		public void SetupPrefixAndSuffix(string cardPrefix, string cardSuffix)
		{
			prefix = cardPrefix ?? string.Empty;
			suffix = cardSuffix ?? string.Empty;
		}

		protected abstract char ToChar(IntPtr wParam);

		public KeyboardProcessResult ProcessMessage(MSG msg)
		{
			if (resent > 0)
			{
				resent--;
				return KeyboardProcessResult.MESSAGE_NOT_HANDLED;
			}
			if (buffer.Count == 0)
			{
				if (msg.message != WinApi.WM_CHAR || prefix.Length == 0 || ToChar(msg.wParam) != prefix[0])
					return KeyboardProcessResult.MESSAGE_NOT_HANDLED;
				buffer.Add(msg);
				text.Append(prefix[0]);
				return KeyboardProcessResult.START_TIMER;
			}
			if (msg.message >= WinApi.WM_SYSKEYDOWN && msg.message <= WinApi.WM_SYSDEADCHAR)
				return KeyboardProcessResult.RESEND_BUFFER;
			if (msg.message != WinApi.WM_CHAR)
			{
				// A kept key-down is translated here, as the message loop no longer does it.
				if (msg.message == WinApi.WM_KEYDOWN)
					WinApi.TranslateMessage(ref msg);
				buffer.Add(msg);
				return KeyboardProcessResult.MESSAGE_HANDLED;
			}

			bool keyKept = buffer[buffer.Count - 1].message == WinApi.WM_KEYDOWN;
			if (keyKept)
				translated++;
			else
				buffer.Add(msg);
			char c = ToChar(msg.wParam);
			if (text.Length < prefix.Length && c != prefix[text.Length])
			{
				if (keyKept)
					return KeyboardProcessResult.RESEND_BUFFER_HANDLED;
				// The caller posts this key again after the buffer.
				buffer.RemoveAt(buffer.Count - 1);
				resent++;
				return KeyboardProcessResult.RESEND_BUFFER_REPOST;
			}
			text.Append(c);
			if (suffix.Length > 0 && text.Length >= prefix.Length + suffix.Length && text.ToString().EndsWith(suffix, StringComparison.Ordinal))
			{
				Card = text.ToString(prefix.Length, text.Length - prefix.Length - suffix.Length);
				return KeyboardProcessResult.CARD_RECEIVED;
			}
			return KeyboardProcessResult.MESSAGE_HANDLED;
		}

		public void ResendBuffer()
		{
			foreach (var msg in buffer)
			{
				WinApi.PostMessage(msg.hwnd, msg.message, msg.wParam, msg.lParam);
			}
			resent += buffer.Count + translated;
			ResetCard();
		}

		public void ResetCard()
		{
			buffer.Clear();
			text.Clear();
			translated = 0;
			Card = null;
		}
	}

	public sealed class AnsiMessageProcessor : KeyboardMessageProcessor
	{
		protected override char ToChar(IntPtr wParam)
		{
			return (char)(byte)wParam;
		}
	}

	public sealed class UnicodeMessageProcessor : KeyboardMessageProcessor
	{
		protected override char ToChar(IntPtr wParam)
		{
			return (char)wParam;
		}
	}
}
