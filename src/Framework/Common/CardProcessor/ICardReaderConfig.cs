/*
 * A read-only view of the reader settings, which processors get through CheckIsActive and
 * Configurate. The members fall into groups: general keyboard-reader settings, the serial card
 * reader, barcode scanners, the Kodos port and the Parsec reader.
 */
using System.Collections.Generic;

namespace Brarovo.Framework.Common.CardProcessor
{
	public interface ICardReaderConfig
	{
		bool Configured { get; }
		bool IsPOSCardReader { get; }
		bool IsUnicode { get; }
		string CardReaderPrefix { get; }
		string CardReaderSuffix { get; }
		uint Timeout { get; }

		string ComBraratroCardPort { get; }
		int? ComCardReaderBaudrate { get; }
		string ComCardReaderTrackPattern { get; }
		int? ComCardReaderMinBytes { get; }
		string ComCardReaderPrefix { get; }
		string ComCardReaderSuffix { get; }
		bool ComCardReaderHex { get; }
		int? ComCardReaderHexToDec { get; }
		bool ComCardReaderIsHardwareFlowControl { get; }
		bool ComCardReaderAddTrailingSlash { get; }

		/// <summary>
		/// Each entry names one scanner; CardReaderConfig.Set fills these lists from a
		/// comma-separated value.
		/// </summary>
		IList<string> OPOSBarcodeScanerName { get; }
		IList<string> ComBarcodeScanerPort { get; }
		bool UseKeyboardBarcodeScaner { get; }

		string KodosPortName { get; }
		string KodosPrefix { get; }
		string KodosSuffix { get; }

		bool ParsecReaderEnabled { get; }
		bool ParsecReaderHex { get; }
	}
}
