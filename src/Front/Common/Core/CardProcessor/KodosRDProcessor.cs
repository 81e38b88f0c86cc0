/*
 * Reads card data from a serial reader whose port, prefix and suffix come from Configurate. Attach
 * opens the port with null bytes discarded and drops whatever is already waiting. On each
 * DataReceived it reads what has arrived, trims it, takes the part between the wildcard prefix and
 * suffix, and raises it with the raw text attached. Detach unsubscribes and closes the port, and
 * failures to open, read or close are only logged.
 */
using System;
using System.IO.Ports;
using System.Threading;
using JetBrains.Annotations;
using log4net;
using Brarovo.Framework.Common;
using Brarovo.Framework.Properties;
using Brarovo.Framework.Common.CardProcessor;
using System.Text.RegularExpressions;
using EventArgs = Brarovo.Framework.Common.EventArgs;

namespace Brarovo.Front.Common.Core.CardProcessor
{
	public class KodosRDProcessor : Processor
	{
		/// <summary>
		/// These defaults apply only until Configurate replaces them.
		/// </summary>
		private string comPortName = "COM3";
		private SerialPort serialPort;
		private string prefix = "";
		private string suffix = "";

		public override bool CheckIsActive(ICardReaderConfig config)
		{
			return !String.IsNullOrEmpty(config.KodosPortName);
		}

		public override void Configurate(ICardReaderConfig config)
		{
			comPortName = config.KodosPortName;
			prefix = config.KodosPrefix;
			suffix = config.KodosSuffix;
		}

		public override void Attach()
		{
			try
			{
				serialPort = new SerialPort { DiscardNull = true, PortName = comPortName };
				serialPort.Open();
				serialPort.ReadExisting();
				serialPort.DataReceived += SerialPortDataReceived;
			}
			catch (Exception exception)
			{
				LOG.Error("Cannot open Kodos RD device.", exception);
			}
		}

		public override void Detach()
		{
			try
			{
				serialPort.DataReceived -= SerialPortDataReceived;
				serialPort.Close();
			}
			catch (Exception exception)
			{
				LOG.Error("Cannot close Kodos RD device.", exception);
			}
		}

		private void SerialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			// The 50 ms pause lets more bytes arrive before ReadExisting takes what is buffered.
			Thread.Sleep(50);

			var data = String.Empty;
			var trackData = String.Empty;
			try
			{
				if (serialPort.IsOpen)
				{
					trackData = serialPort.ReadExisting().Trim();
					// These checks run on every read, so a bad prefix or suffix only shows up as a
					// logged error and no card is raised.
					if (prefix.EndsWith("*"))
					{
						throw new BrarovoException(Resources.KodosRDProcessor_SerialPortDataReceivedPrefix);
					}
					if (suffix.StartsWith("*"))
					{
						throw new BrarovoException(Resources.KodosRDProcessor_SerialPortDataReceivedSuffix);
					}

					// For example, prefix "%" and suffix "?" give ^%(?<track>.+).$, so "%1234?"
					// yields the track "1234".
					var match = Regex.Match(trackData, @"^" + ConvertWildcards(prefix) + @"(?<track>.+)" + ConvertWildcards(suffix) + "$");
					if (match.Groups["track"].Success)
						data = match.Groups["track"].Value;
				}
			}
			catch (Exception exception)
			{
				LOG.Error("Cannot read data from Kodos RD device.", exception);
			}

			// Data stays empty when the port is closed, nothing matches, or an exception was
			// logged, and then nothing is raised.
			if (!String.IsNullOrEmpty(data))
			{
				var code = new MagnetTrackData(string.Empty, data, string.Empty, trackData);
				OnCardRollSucceeded(this, new EventArgs<MagnetTrackData>(code));
			}
		}

		private static string ConvertWildcards(string pattern)
		{
			// Only * and ? are translated; every other character is used as regex syntax.
			return pattern.Replace("*", ".*").Replace("?", ".");
		}

		private static readonly ILog LOG = LogFactory.Instance.GetLogger(typeof(KodosRDProcessor));
	}
}
