/*
 * The tests drive the readers through files. A socat pty pair stands in for the serial scanner's
 * port, an appended temp file for the POS scanner that is named by that file, and winscard.tag for
 * the jetton reader. Each card is awaited for up to 5 seconds.
 */
using System.IO;
using System.Threading;
using Brarovo.Front.Common.Core.CardProcessor;
using Xunit;

namespace Brarovo.Tests
{
	public class BarcodeAndJettonTests
	{
		[Fact]
		public void SerialScannerSendsBarcodeLines()
		{
			using (var pty = new PtyPair())
			using (var host = new Host(new BarcodeProcessor(), "ComBarcodeScanerPort=" + pty.Port))
			{
				// The CR ends the barcode; the LF after it finds nothing buffered and adds
				// nothing.
				pty.Write("ABC-42\r\n");
				var card = host.NextCard();
				Assert.Equal("<barcode class=\"Brarovo.Front.Common.Core.CardProcessor.BarcodeDrivers.BarcodeComDriver\"/>", card.Track1);
				Assert.Equal("ABC-42", card.Track2);
				Assert.Equal(pty.Port, card.Track3);
				Assert.Equal("ABC-42", card.RawData);
			}
		}

		[Fact]
		public void OPOSScannerSendsAppendedLines()
		{
			string file = Path.GetTempFileName();
			using (var host = new Host(new BarcodeProcessor(), "OPOSBarcodeScanerName=" + file))
			{
				// The temp file starts empty, and only lines appended after the scanner opened are
				// read.
				File.AppendAllText(file, "4006381333931\n");
				var card = host.NextCard();
				Assert.Equal("4006381333931", card.Track2);
				Assert.Equal(file, card.Track3);
				// A second scan arrives only because the driver turns DataEventEnabled back on
				// after each data event.
				File.AppendAllText(file, "5901234123457\n");
				Assert.Equal("5901234123457", host.NextCard().Track2);
			}
		}

		[Fact]
		public void OPOSScannerWithoutItsFileFails()
		{
			using (var host = new Host(new BarcodeProcessor(), "OPOSBarcodeScanerName=/nonexistent/scanner"))
			{
				object failure;
				// Waits up to 5 seconds for the failure caused by the missing file.
				Assert.True(host.Failures.TryTake(out failure, 5000));
				Assert.Contains("/nonexistent/scanner", (string)failure);
			}
		}

		[Fact]
		public void JettonReaderReportsEachNewTag()
		{
			File.WriteAllText("winscard.tag", "");
			var processor = new JettonSmartCardProcessor();
			Assert.True(processor.CheckIsActive(null));
			using (var host = new Host(processor))
			{
				File.WriteAllText("winscard.tag", "04A1B2C3\n");
				var card = host.NextCard();
				Assert.Equal("04A1B2C3/", card.Track2);
				Assert.Equal("jetton", card.Track3);
				File.WriteAllText("winscard.tag", "04D5E6F7\n");
				Assert.Equal("04D5E6F7/", host.NextCard().Track2);
				// Emptying the file for a second lets the reader see no tag, so the same tag shown
				// again is expected to be reported again.
				File.WriteAllText("winscard.tag", "");
				Thread.Sleep(1000);
				File.WriteAllText("winscard.tag", "04D5E6F7\n");
				Assert.Equal("04D5E6F7/", host.NextCard().Track2);
			}
		}
	}
}
