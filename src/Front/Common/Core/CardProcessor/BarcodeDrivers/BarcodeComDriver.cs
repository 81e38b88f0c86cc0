/*
 * Open opens the named port and listens to DataReceived. Characters gather in one buffer across
 * events until a CR or LF, and each non-empty line is raised with the port name. A port that
 * cannot be opened is logged and leaves the driver disabled; other exceptions from opening reach
 * the caller.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using log4net;
using Brarovo.Framework.Common;

namespace Brarovo.Front.Common.Core.CardProcessor.BarcodeDrivers
{
	/// <summary>
	/// A serial-port scanner that sends each barcode as a line.
	/// </summary>
	public sealed class BarcodeComDriver : BarcodeDriver
	{
		private readonly string portName;
		private readonly StringBuilder line = new StringBuilder();
		private SerialPort port;

		public BarcodeComDriver(string port)
		{
			portName = port;
		}

		public override bool Enabled
		{
			get { return port != null && port.IsOpen; }
			// Writes are ignored: Enabled only reflects whether the port is open.
			set { }
		}

		public override void Open()
		{
			// Closing first keeps a second Open from leaving the previous port open.
			Close();
			port = new SerialPort(portName);
			try
			{
				port.Open();
			}
			catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
			{
				Log.Error("Cannot open port " + portName + ": " + e.Message);
				port = null;
				return;
			}
			port.DataReceived += port_DataReceived;
		}

		public override void Close()
		{
			if (port != null)
			{
				port.Close();
				port = null;
			}
		}

		private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			// For example, "ABC-42\r\n" raises "ABC-42" at the CR; the LF then finds the buffer
			// empty and is skipped.
			foreach (char c in ((SerialPort)sender).ReadExisting())
			{
				if (c != '\r' && c != '\n')
				{
					line.Append(c);
				}
				else if (line.Length > 0)
				{
					OnBarcodeScanned(portName, line.ToString());
					line.Clear();
				}
			}
		}

		private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof(BarcodeComDriver));
	}
}
