/*
 * Reads card numbers from a serial-port card reader and raises them as MagnetTrackData. The nested
 * CardComDriver builds a regex from the config, either a user track pattern or a digit or hex
 * group wrapped in a wildcard prefix and suffix. It collects incoming bytes into a buffer and,
 * once a read is complete, matches it, optionally converts hex to decimal, and raises CodeScanned.
 * ComCardProcessor creates a fresh driver in Configurate, opens it in Attach, closes it in Detach,
 * and optionally appends a slash to each code. Enabled reads the driver, so Configurate must come
 * before Attach.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Threading;
using JetBrains.Annotations;
using log4net;
using Brarovo.Framework.Properties;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.CardProcessor;
using EventArgs = Brarovo.Framework.Common.EventArgs;

namespace Brarovo.Front.Common.Core.CardProcessor
{
	[UsedImplicitly]
	public sealed class ComCardProcessor : Processor
	{
		#region Nested classes

		/// <summary>
		/// Драйвер, считывающий карту через COM-порт
		/// </summary>
		internal sealed class CardComDriver
		{
		    /// <summary>
		    /// If more than this many milliseconds pass between chunks, the partial buffer is
		    /// treated as stale and discarded when the next chunk arrives.
		    /// </summary>
		    private const long IntercharacterTimeout = 200; // ms
            private const string TrackGroupName = "track";
		    private const string TrackBinGroupName = "trackBin";
			private readonly int baudRate;
			private readonly string comPort;
            private readonly string trackPattern;
            private readonly int minBytesToReceive;
            private readonly string dataPrefix;
            private readonly string dataSuffix;
			private readonly bool isDataHex;
		    /// <summary>
		    /// A value of 1 turns the whole hex number into decimal, and 2 turns each hex byte into
		    /// three decimal digits; null, zero or any other value leaves the code as read.
		    /// </summary>
		    private readonly int? dataHexToDec;
            private readonly bool isHardwareFlowControl;
            private readonly Regex trackRegex;

			public CardComDriver([NotNull] ICardReaderConfig config)
			{
				comPort = config.ComBraratroCardPort;
				// Defaults are 9600 baud and a minimum of 0 bytes; a minimum of 0 turns off the
				// length trigger, so only a line break ends a read.
				baudRate = config.ComCardReaderBaudrate ?? 9600;
                trackPattern = config.ComCardReaderTrackPattern;
                minBytesToReceive = config.ComCardReaderMinBytes ?? 0;
				dataPrefix = config.ComCardReaderPrefix;
				dataSuffix = config.ComCardReaderSuffix;
                isDataHex = config.ComCardReaderHex;
		        dataHexToDec = config.ComCardReaderHexToDec;
				isHardwareFlowControl = config.ComCardReaderIsHardwareFlowControl;

                string trackPatternToUse;
                if (!string.IsNullOrEmpty(trackPattern))
                {
                    trackPatternToUse = trackPattern;
                }
                else
                {
                    // Without a custom pattern, the track group captures decimal digits, or hex
                    // digits when the reader sends hex.
                    trackPatternToUse = isDataHex ? @"(?<" + TrackGroupName + ">[0-9a-fA-F]+)" : @"(?<" + TrackGroupName + @">\d+)";
                    if (!string.IsNullOrEmpty(dataPrefix) || !string.IsNullOrEmpty(dataSuffix))
                    {
                        // A prefix ending in * or a suffix starting in * is rejected with an
                        // exception from the constructor.
                        if (dataPrefix!= null && dataPrefix.EndsWith("*")) 
                        {
                            throw new BrarovoException(Resources.CardProcessorInvalidPrefix);
                        }
                        if (dataSuffix!= null && dataSuffix.StartsWith("*"))
                        {
                            throw new BrarovoException(Resources.CardProcessorInvalidSuffix);
                        }
                        // For example, prefix ";" and suffix "?" give ^;(?<track>\d+).$, because ?
                        // becomes a single-character wildcard.
                        trackPatternToUse = '^' + ConvertWildcards(dataPrefix) + trackPatternToUse + ConvertWildcards(dataSuffix) + '$';
                    }
                }
                try
                {
                    // An invalid user pattern raises ArgumentException here, which is rethrown as
                    // BrarovoException with the invalid-prefix message.
                    trackRegex = new Regex(trackPatternToUse, RegexOptions.Compiled | RegexOptions.Singleline);
                }
                catch (ArgumentException e)
				{
				    Log.ErrorFormat("Invalid ComCardProcessor pattern: {0}", e.Message);
					throw new BrarovoException(Resources.CardProcessorInvalidPrefix);
				}
			}

		    #region Port stuff

		    private readonly Stopwatch intercharacterTimer = new Stopwatch();
		    /// <summary>
		    /// The array is reused and only grows, and length counts the valid bytes in it;
		    /// ClearBuffer just sets length back to zero.
		    /// </summary>
		    private byte[] data;
            private int length;
		    private SerialPort port;

		    public bool Enabled
			{
				get { return port != null && port.IsOpen; }
			}

			public void Open()
			{
				if (Enabled)
				{
					return;
				}
				// Close also drops a port object whose earlier Open failed, so each attempt starts
				// with a new SerialPort.
				Close();

                port = new SerialPort(comPort, baudRate);
				if (isHardwareFlowControl)
				{
					port.Handshake = Handshake.RequestToSend;
					port.DtrEnable = true;
				}

				ClearBuffer();
				try
				{
					port.Open();
                    Log.Info("Port opened");
				}
				catch (Exception e)
				{
					// Access and IO errors are logged and leave the port unopened with no handlers
					// attached, so Enabled stays false and a later Open tries again.
					if (e is UnauthorizedAccessException || e is IOException)
					{
                        Log.Error("Cannot open port: " + e.Message);
						return;
					}
					throw;
				}

				// Handlers are attached only after a successful open.
				port.DataReceived += port_DataReceived;
				port.ErrorReceived += port_ErrorReceived;
			}

			public void Close()
			{
				if (port != null && port.IsOpen)
				{
					port.Close();
					Log.Info("Port is closed");
				}

				port = null;
			}

			private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
			{
			    // Close may run on another thread while this event is pending: the port is read
			    // once, and a closed or dropped one is left alone.
			    SerialPort serialPort = port;
			    // The local copy stays valid even if Close nulls the field meanwhile; a missing or
			    // closed port reads as zero bytes and the event is ignored.
			    int bytesCountToRead = serialPort != null && serialPort.IsOpen ? serialPort.BytesToRead : 0;
				if (e.EventType != SerialData.Chars || bytesCountToRead <= 0)
				{
					return;
				}
			    // For example, if 5 bytes are buffered and the next chunk comes 300 ms later,
			    // those 5 bytes are dropped before the new chunk is appended.
			    if (length > 0 && intercharacterTimer.ElapsedMilliseconds > IntercharacterTimeout)
			    {
                    Log.WarnFormat("{0} byte(s) in buffer discarded", length);
			        ClearBuffer();
			    }
				try
				{
                    if (data == null)
                    {
                        data = new byte[bytesCountToRead];
                    }
                    else if (data.Length < (length + bytesCountToRead))
				    {
				        Array.Resize(ref data, length + bytesCountToRead);
				    }
			        // Read can return fewer bytes than requested, so length advances by the count
			        // actually read.
			        length += serialPort.Read(data, length, bytesCountToRead);
			        intercharacterTimer.Restart();
				}
				catch (Exception exception)
				{
					if (exception is InvalidOperationException || exception is TimeoutException)
					{
					    Log.ErrorFormat("Failed to read data from port: {0}", exception.Message);
						ClearBuffer();
						return;
					}
					throw;
				}

			    // Each byte becomes the char with the same code, so no text encoding is applied.
			    string code = new string(data.Take(length).Select(Convert.ToChar).ToArray());
                // With the built-in pattern, the read only goes on once a CR or LF arrives or at
                // least minBytesToReceive bytes are buffered; otherwise it returns and keeps the
                // bytes for the next chunk.
                if (string.IsNullOrEmpty(trackPattern))
                {
                    if (code.Contains('\r') || code.Contains('\n') ||
                        minBytesToReceive > 0 && minBytesToReceive <= length)
                    {
                        // Nulls and line ends are trimmed so the anchored ^...$ pattern can match
                        // the bare line.
                        code = code.Trim('\0', '\r', '\n');
                        Log.Debug("Line from reader scanned " + code);
                    }
                    else
                    {
                        return;
                    }
                }
                
                Match match = trackRegex.Match(code);
			    try
			    {
			        // A track group match is used as text; a trackBin group, which only a custom
			        // pattern can define, has each character taken as a byte and written out as a
			        // hex string.
			        if (match.Groups[TrackGroupName].Success)
			        {
			            code = match.Groups[TrackGroupName].Value;
			        } 
                    else if (match.Groups[TrackBinGroupName].Success)
			        {
			            code = HexStringHelper.ToHexString(match.Groups[TrackBinGroupName].Value.Select(Convert.ToByte).ToArray());
			        }
			        else
			        {
				        // With no match, the method returns before ClearBuffer, so the bytes stay
				        // and later chunks are appended until a match or the intercharacter
				        // timeout.
				        return;
			        }
                    if (isDataHex && dataHexToDec != null && dataHexToDec > 0) 
                    {
                        Log.Debug("Line scanned before conversion: " + code);
                        if (dataHexToDec.Value == 1)
                        {
                            // The leading "0" keeps the value positive, because AllowHexSpecifier
                            // treats a high first digit as a sign; "FF" becomes "0FF" and then
                            // 255.
                            code = BigInteger.Parse("0" + code, NumberStyles.AllowHexSpecifier).ToString(CultureInfo.InvariantCulture);
                        }
                        else if (dataHexToDec.Value == 2)
                        {
                            // For example, "0A1F" becomes "010" followed by "031", giving
                            // "010031"; an odd-length code is logged and left in hex.
                            if ((code.Length % 2) == 0)
                            {
                                string decimalCode = string.Empty;
                                for (int i = 0; i <= (code.Length - 2); i+=2)
                                {
                                    decimalCode += int.Parse(code.Substring(i, 2), NumberStyles.HexNumber).ToString("D3", CultureInfo.InvariantCulture);
                                }

                                if (!string.IsNullOrEmpty(decimalCode))
                                {
                                    code = decimalCode;
                                }
                            }
                            else
                            {
                                Log.Warn("Conversion from HEX to DEC by bytes is impossible, line length is " + code.Length);
                            }
                        }
                    }
                    Log.Debug("Code scanned " + code);
                    if (codeScanned != null)
                    {
                        // The name argument is always empty from this driver.
                        codeScanned.Invoke(this, "", code);
                    }
                }
                catch (Exception exception)
                { 
                    // Parse errors are logged and the code is not raised; finally and ClearBuffer
                    // still run, so the bad data is dropped.
                    if (exception is FormatException || exception is OverflowException || exception is ArgumentOutOfRangeException)
                    {
                        Log.Error("Exception while parsing data: " , exception);
                    }
                    else
                    {
                        throw;
                    }
                }
                finally
			    {
			        intercharacterTimer.Restart();
			    }
			    ClearBuffer();
			}

			private void port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
			{
			    Log.Error("Port error: " + e.EventType);
				ClearBuffer();
			}

			private void ClearBuffer()
			{
			    length = 0;
			}

            private static string ConvertWildcards(string pattern)
            {
                if (string.IsNullOrEmpty(pattern))
                {
                    return string.Empty;
                }

                // For example, "AB*" becomes "AB.*" and "?" becomes "."; square brackets are
                // escaped, but other regex characters pass through as regex.
                return pattern.Replace("*", ".*").Replace("?", ".").Replace("[", @"\[").Replace("]", @"\]");
            }

		    #endregion

			#region Events

			public event CodeScannedHandler CodeScanned
			{
				// Lock-free add and remove: the handler is swapped in with CompareExchange and the
				// swap is retried if another thread changed codeScanned in between.
				add
				{
					CodeScannedHandler prev = codeScanned;
					CodeScannedHandler next;
					do
					{
						next = prev;
						prev = Interlocked.CompareExchange(ref codeScanned, next + value, next);
					} while (prev != next);
				}
				remove
				{
					CodeScannedHandler prev = codeScanned;
					CodeScannedHandler next;
					do
					{
						next = prev;
						prev = Interlocked.CompareExchange(ref codeScanned, next - value, next);
					} while (prev != next);
				}
			}

			private CodeScannedHandler codeScanned;

			public delegate void CodeScannedHandler(object sender, string name, string data);

			#endregion
		}

		#endregion

		private CardComDriver driver;
		private bool addTrailingSlash;

		public override bool CheckIsActive(ICardReaderConfig config)
		{
			// The processor is active only when a card COM port is configured.
			return !String.IsNullOrEmpty(config.ComBraratroCardPort);
		}

		public override bool Enabled
		{
			get { return driver.Enabled; }
			// Setting Enabled has no effect; the value only follows whether the driver's port is
			// open.
			set { }
		}

		public override void Attach()
		{
			if (Enabled)
			{
				return;
			}
			if (driver != null)
			{
				driver.Open();
			}
		}

		public override void Configurate(ICardReaderConfig config)
		{
			// The old driver gives up its port, so the next Attach can open it again.
			Detach();
            driver = new CardComDriver(config);
			driver.CodeScanned += driver_CodeScanned;
			addTrailingSlash = config.ComCardReaderAddTrailingSlash;
		}

		public override void Detach()
		{
			if (driver != null)
			{
				driver.Close();
			}
		}

        private void driver_CodeScanned(object sender, string name, string data)
        {
            // With the trailing-slash option, the code gets a "/" appended and "jetton" as its
            // third field; otherwise the third field is empty.
            var code = addTrailingSlash ? new MagnetTrackData(string.Empty, data + "/", "jetton") :
                                           new MagnetTrackData(string.Empty, data, string.Empty);
        	OnCardRollSucceeded(this, new EventArgs<MagnetTrackData>(code));
        	Log.Info("OnCardRolledEvent(this, new EventArgs<IMagnetTrackData>(trackData)) " + code.Track2);
        }

		private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof(ComCardProcessor));
	}
}
