/*
 * Forwards barcode scans from several scanner drivers to the card-processor events. Configurate
 * builds one driver for each configured OPOS scanner name and COM port, plus an optional keyboard
 * driver, and wires all of them to the same handlers. Attach opens every driver, Detach closes
 * them, and Enabled reads and writes the flag across the whole list. Each scan becomes a
 * MagnetTrackData raised through OnCardRollSucceeded, and OPOS scanner errors go to
 * OnCardRollFailed. Configurate has to run before Attach, because the driver list starts empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using log4net;
using Brarovo.Front.Common.Core.CardProcessor.BarcodeDrivers;
using Brarovo.Framework.Properties;
using Brarovo.Framework.Common;
using EventArgs = Brarovo.Framework.Common.EventArgs;
using Brarovo.Framework.Common.CardProcessor;

namespace Brarovo.Front.Common.Core.CardProcessor
{
	[UsedImplicitly]
	public sealed class BarcodeProcessor : Processor
	{
		public override bool CheckIsActive(ICardReaderConfig config)
		{
			// The processor is active when at least one OPOS name or COM port is listed, or
			// keyboard scanning is on; a null list counts as empty.
			return (config.OPOSBarcodeScanerName != null && config.OPOSBarcodeScanerName.Count > 0) || (config.ComBarcodeScanerPort != null && config.ComBarcodeScanerPort.Count > 0) || (config.UseKeyboardBarcodeScaner);
		}

		public BarcodeProcessor()
		{
		}

		private readonly List<BarcodeDriver> drivers = new List<BarcodeDriver>();

		public override bool Enabled
		{
		    // All returns true for an empty list, so Enabled reads true before Configurate, and
		    // Attach then returns without opening anything.
		    get { return drivers.All(driver => driver.Enabled); }
		    set { drivers.ForEach(driver => driver.Enabled = value); }
		}

	    public override void Attach()
		{
			// Attach only skips when every driver is enabled; if just some are, Open is called
			// again on all of them.
			if (Enabled)
			{
				return;
			}

		    Log.Info("Attach");
		    foreach (var driver in drivers)
			{
				driver.Open();
			}
		}

	    public override void Configurate([NotNull] ICardReaderConfig config)
		{
            Log.Info("Configurate");
		    // Closing and dropping the drivers from a previous Configurate comes first, so the new
		    // list never mixes old and new drivers.
		    ClearDrivers();
		    
			foreach (string barcodeScanerName in config.OPOSBarcodeScanerName)
			{
				var driverOPOS = new BarcodeOPOSDriver(barcodeScanerName);
				driverOPOS.BarcodeScanned += driver_BarcodeScanned;
				driverOPOS.ScanerError += driver_ScanerError;
				drivers.Add(driverOPOS);
			    Log.Info("Add Driver " + driverOPOS.Name);
			}

			foreach (string barcodeScanerPort in config.ComBarcodeScanerPort)
			{
				var driverCOM = new BarcodeComDriver(barcodeScanerPort);
				driverCOM.BarcodeScanned += driver_BarcodeScanned;
				drivers.Add(driverCOM);
                Log.Info("Add Driver COM-port");
			}

            // NOTE: Этот драйвер должен быть последним!
			if (config.UseKeyboardBarcodeScaner)
			{
			    var driverKeyboard = new BarcodeKeyboardDriver(config.Configured, config.CardReaderPrefix, config.CardReaderSuffix, config.Timeout);
				driverKeyboard.BarcodeScanned += driver_BarcodeScanned;
				drivers.Add(driverKeyboard);
                Log.Info("Add Driver Keyboard");
			}
		}

		public override void Detach()
		{
		    Log.Info("Detach");
            foreach (var driver in drivers)
            {
                driver.Close();
            }
		}

        public override void Claim()
        {
            base.Claim();
            Log.Info("Claim");
        }

        public override void Release()
        {
            base.Release();
            Log.Info("Release");
        }

	    private void ClearDrivers()
		{
		    Detach();
            drivers.Clear();
		}

		private void driver_BarcodeScanned(object sender, string name, string data)
		{
			Log.Info("BarcodeScanned - name=" + name + "; data=" + data);
			// The first field wraps the sending driver's string form in a barcode element; the
			// scanned data fills both the second and fourth fields, and the driver name goes in
			// between.
			var code = new MagnetTrackData(string.Concat("<barcode class=\"", sender, "\"/>"), data, name, data);
			OnCardRollSucceeded(this, new EventArgs<MagnetTrackData>(code));
		}

		private void driver_ScanerError(object sender, string data)
		{
            Log.Error("ScanerError - data=" + data);
			OnCardRollFailed(this, new EventArgs<object>(data));
		}

		private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof (BarcodeProcessor));
	}
}
