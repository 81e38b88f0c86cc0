/*
 * Open finds the scanner through PosExplorer, subscribes to it, opens it and claims it with a 1000
 * ms timeout. Enabled then switches the device, data events and decoding together. Each scan is
 * decoded as ASCII and raised as BarcodeScanned with the logical name. Device errors go to
 * ScanerError as "name: code".
 */
using System;
using System.Text;
using Microsoft.PointOfService;

namespace Brarovo.Front.Common.Core.CardProcessor.BarcodeDrivers
{
	/// <summary>
	/// A scanner of POS for .NET, found by its logical name.
	/// </summary>
	public sealed class BarcodeOPOSDriver : BarcodeDriver
	{
		private Scanner scanner;

		public BarcodeOPOSDriver(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }

		public event Action<object, string> ScanerError;

		public override bool Enabled
		{
			get { return scanner != null && scanner.DeviceEnabled; }
			set
			{
				// Before Open or after Close there is no scanner, so a write does nothing and the
				// getter gives false.
				if (scanner == null)
				{
					return;
				}
				scanner.DeviceEnabled = value;
				scanner.DataEventEnabled = value;
				scanner.DecodeData = value;
			}
		}

		public override void Open()
		{
			// Closing first means a second Open does not leave the previous scanner subscribed and
			// claimed.
			Close();
			var explorer = new PosExplorer();
			scanner = (Scanner)explorer.CreateInstance(explorer.GetDevice(DeviceType.Scanner, Name));
			scanner.DataEvent += scanner_DataEvent;
			scanner.ErrorEvent += scanner_ErrorEvent;
			scanner.Open();
			scanner.Claim(1000);
		}

		public override void Close()
		{
			if (scanner == null)
			{
				return;
			}
			// Unsubscribes before Release and Close, so this driver handles no more events from
			// the scanner.
			scanner.DataEvent -= scanner_DataEvent;
			scanner.ErrorEvent -= scanner_ErrorEvent;
			scanner.Release();
			scanner.Close();
			scanner = null;
		}

		private void scanner_DataEvent(object sender, DataEventArgs e)
		{
			var device = (Scanner)sender;
			OnBarcodeScanned(Name, Encoding.ASCII.GetString(device.ScanDataLabel));
			// A data event turns DataEventEnabled off until it is set again.
			device.DataEventEnabled = true;
		}

		private void scanner_ErrorEvent(object sender, DeviceErrorEventArgs e)
		{
			ScanerError?.Invoke(this, Name + ": " + e.ErrorCode);
		}
	}
}
