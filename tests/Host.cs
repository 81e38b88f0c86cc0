using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Brarovo.Example;
using Brarovo.Framework.Common.CardProcessor;

namespace Brarovo.Tests
{
	/// <summary>
	/// Starts a processor as the example does and collects what it reports.
	/// </summary>
	public sealed class Host : IDisposable
	{
		private readonly Processor processor;
		public readonly BlockingCollection<MagnetTrackData> Cards = new BlockingCollection<MagnetTrackData>();
		public readonly BlockingCollection<object> Failures = new BlockingCollection<object>();

		public Host(Processor processor, params string[] settings)
		{
			this.processor = processor;
			var config = new CardReaderConfig();
			foreach (string setting in settings)
			{
				config.Set(setting);
			}
			processor.CardRollSucceeded += (sender, e) => Cards.Add(e.Value);
			processor.CardRollFailed += (sender, e) => Failures.Add(e.Value);
			processor.Configurate(config);
			processor.Attach();
			processor.Claim();
		}

		public MagnetTrackData NextCard()
		{
			MagnetTrackData card;
			return Cards.TryTake(out card, 5000) ? card : null;
		}

		public void Dispose()
		{
			processor.Release();
			processor.Detach();
		}
	}

	/// <summary>
	/// A socat pty pair: the program opens Port, the test writes as the device on the other end.
	/// </summary>
	public sealed class PtyPair : IDisposable
	{
		private static int count;
		private readonly Process socat;
		private readonly string device;
		public readonly string Port;

		public PtyPair()
		{
			string name = Path.Combine(Path.GetTempPath(), "pty" + Environment.ProcessId + "-" + Interlocked.Increment(ref count));
			Port = name + "a";
			device = name + "b";
			socat = Process.Start("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + device);
			for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(device)); i++)
			{
				Thread.Sleep(50);
			}
		}

		/// <summary>
		/// Writes each char as the byte of its code.
		/// </summary>
		public void Write(string text)
		{
			File.WriteAllBytes(device, Encoding.Latin1.GetBytes(text));
		}

		public void Dispose()
		{
			socat.Kill();
			socat.WaitForExit();
		}
	}
}
