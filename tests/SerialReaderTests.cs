/*
 * Tests drive each card processor by writing bytes to the PtyPair port, whose name a Host receives
 * as a setting, then checking the card that Host.NextCard returns. Settings are "Name=value"
 * strings, and the Host is disposed before the PtyPair because of the nested using blocks.
 */
using Brarovo.Framework.Common;
using Brarovo.Framework.Properties;
using Brarovo.Front.Common.Core.CardProcessor;
using Xunit;

namespace Brarovo.Tests
{
	public class SerialReaderTests
	{
		[Fact]
		public void ComCardProcessorReadsCardsInARow()
		{
			using (var pty = new PtyPair())
			using (var host = new Host(new ComCardProcessor(), "ComBraratroCardPort=" + pty.Port))
			{
				// Two writes in a row check that reading goes on after the first card is returned.
				pty.Write("1234567\r\n");
				Assert.Equal("1234567", host.NextCard().Track2);
				pty.Write("7654321\r\n");
				Assert.Equal("7654321", host.NextCard().Track2);
			}
		}

		/// <summary>
		/// The expectations trace the rules: with prefix "A?", "AB123[x]" yields "123"; with
		/// HexToDec=2, bytes 0A and FF become "010" and "255", giving "010255".
		/// </summary>
		[Theory]
		[InlineData("ComCardReaderPrefix=A?,ComCardReaderSuffix=[x]", "AB123[x]\r\n", "123", "")]
		[InlineData("ComCardReaderHex=true,ComCardReaderHexToDec=1", "FF\r\n", "255", "")]
		[InlineData("ComCardReaderHex=true,ComCardReaderHexToDec=2", "0AFF\r\n", "010255", "")]
		[InlineData("ComCardReaderTrackPattern=^(?<trackBin>...)$", "\u0001\u00AB\u007F", "01AB7F", "")]
		[InlineData("ComCardReaderAddTrailingSlash=true", "42\r\n", "42/", "jetton")]
		public void ComCardProcessorRules(string settings, string input, string track2, string track3)
		{
			// The settings are split on commas, so no value in InlineData may contain a comma.
			using (var pty = new PtyPair())
			using (var host = new Host(new ComCardProcessor(), (settings + ",ComBraratroCardPort=" + pty.Port).Split(',')))
			{
				pty.Write(input);
				var card = host.NextCard();
				Assert.Equal(track2, card.Track2);
				Assert.Equal(track3, card.Track3);
			}
		}

		[Fact]
		public void ComCardProcessorRefusesPrefixEndingInStar()
		{
			// The invalid prefix must already be refused while the Host is being constructed.
			var e = Assert.Throws<BrarovoException>(() => new Host(new ComCardProcessor(), "ComBraratroCardPort=none", "ComCardReaderPrefix=A*"));
			Assert.Equal(Resources.CardProcessorInvalidPrefix, e.Message);
		}

		[Fact]
		public void KodosRDProcessorReadsTrackBetweenPrefixAndSuffix()
		{
			using (var pty = new PtyPair())
			using (var host = new Host(new KodosRDProcessor(), "KodosPortName=" + pty.Port, "KodosPrefix=A?", "KodosSuffix=Z"))
			{
				pty.Write("AX123Z\r\n");
				var card = host.NextCard();
				Assert.Equal("123", card.Track2);
				// RawData keeps the prefix and suffix, while Track2 keeps only the text between
				// them; in both, the trailing CR LF is dropped.
				Assert.Equal("AX123Z", card.RawData);
			}
		}
	}
}
