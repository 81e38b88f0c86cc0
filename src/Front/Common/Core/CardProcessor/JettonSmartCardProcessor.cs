/*
 * Reads contactless tag IDs from one fixed PC/SC reader and reports them as jetton cards. Attach
 * subscribes to data and error events and opens the reader, and Detach closes it and unsubscribes.
 * Claim claims the device and turns on device and data events, and Release turns them off in
 * reverse order. Each data event yields the current tag ID with a trailing slash, and error
 * strings go to OnCardRollFailed.
 */
using System;
using JetBrains.Annotations;
using log4net;
using Microsoft.PointOfService;
using Brarovo.Framework.Common;
using Brarovo.Framework.POS;
using Brarovo.Framework.Common.CardProcessor;
using EventArgs = Brarovo.Framework.Common.EventArgs;

namespace Brarovo.Front.Common.Core.CardProcessor {
	[UsedImplicitly]
	public sealed class JettonSmartCardProcessor : Processor {
		private const string DeviceName = "OMNIKEY CardMan 5x21-CL 0";

		private readonly PCSCSmartCardReader scanner;

        public JettonSmartCardProcessor() {
			scanner = new PCSCSmartCardReader(DeviceName);
		}

		private readonly LogWrapper logWrapper = new LogWrapper(typeof (JettonSmartCardProcessor));
        private ILog LOG {
			get { return logWrapper.Log; }
		}

		/// <summary>
		/// The config is ignored; the processor is active only when the named device is available.
		/// </summary>
		public override bool CheckIsActive(ICardReaderConfig config) {
			return IsAvailable(DeviceName);
		}

		public override void Attach() {
			scanner.DataEvent += scanner_DataEvent;
			scanner.ErrorStringEvent += scanner_ErrorStringEvent;
			scanner.Open();
		}

        public override void Detach() {
			scanner.Close();
			scanner.ErrorStringEvent -= scanner_ErrorStringEvent;
			scanner.DataEvent -= scanner_DataEvent;
		}

        public override void Claim() {
			try {
				// The claim waits up to 1000 ms; any failure here is logged and swallowed, so
				// base.Claim runs only after the claim and both enables succeed.
				scanner.Claim(1000);
				scanner.DeviceEnabled = true;
				scanner.DataEventEnabled = true;
				base.Claim();
			}
			catch (Exception e) {
				LOG.Warn("Cannot claim jetton card reader.", e);
			}
		}

        public override void Release() {
			try {
				// The steps undo Claim in reverse order, and base.Release is skipped if any of
				// them throws.
				scanner.DataEventEnabled = false;
				scanner.DeviceEnabled = false;
				scanner.Release();
				base.Release();
			}
			catch (Exception e) {
				LOG.Warn("Cannot release jetton card reader (claimed by another application?).", e);
			}
		}

        private void scanner_DataEvent(object sender, DataEventArgs e) {
			// The trailing slash and the "jetton" third field match the form ComCardProcessor uses
			// when its trailing-slash option is on.
			var code = new MagnetTrackData(string.Empty, scanner.CurrentTagIdString + "/", "jetton");
			OnCardRollSucceeded(this, new EventArgs<MagnetTrackData>(code));
		}

		private void scanner_ErrorStringEvent(object sender, EventArgs<string> e) {
			OnCardRollFailed(this, new EventArgs<object>(e.Value));
		}

        [UsedImplicitly]
		public static bool IsAvailable(string device) {
			return PCSCSmartCardReader.IsAvailable(device);
		}
	}
}
