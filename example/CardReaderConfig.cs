/*
 * A settable implementation of ICardReaderConfig that the example and the tests fill from
 * "Name=Value" strings through Set before handing it to processors. Set finds each property by
 * reflection, so a name must match exactly, case included. Every setting not named keeps its
 * initial value, such as Timeout 200.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Brarovo.Framework.Common.CardProcessor;

namespace Brarovo.Example
{
	/// <summary>
	/// The host's settings; strings default to empty and lists to no item.
	/// </summary>
	public sealed class CardReaderConfig : ICardReaderConfig
	{
		public bool Configured { get; set; }
		public bool IsPOSCardReader { get; set; }
		public bool IsUnicode { get; set; }
		public string CardReaderPrefix { get; set; } = string.Empty;
		public string CardReaderSuffix { get; set; } = string.Empty;
		public uint Timeout { get; set; } = 200;

		public string ComBraratroCardPort { get; set; } = string.Empty;
		public int? ComCardReaderBaudrate { get; set; }
		public string ComCardReaderTrackPattern { get; set; } = string.Empty;
		public int? ComCardReaderMinBytes { get; set; }
		public string ComCardReaderPrefix { get; set; } = string.Empty;
		public string ComCardReaderSuffix { get; set; } = string.Empty;
		public bool ComCardReaderHex { get; set; }
		public int? ComCardReaderHexToDec { get; set; }
		public bool ComCardReaderIsHardwareFlowControl { get; set; }
		public bool ComCardReaderAddTrailingSlash { get; set; }

		public IList<string> OPOSBarcodeScanerName { get; set; } = new List<string>();
		public IList<string> ComBarcodeScanerPort { get; set; } = new List<string>();
		public bool UseKeyboardBarcodeScaner { get; set; }

		public string KodosPortName { get; set; } = string.Empty;
		public string KodosPrefix { get; set; } = string.Empty;
		public string KodosSuffix { get; set; } = string.Empty;

		public bool ParsecReaderEnabled { get; set; }
		public bool ParsecReaderHex { get; set; }

		/// <summary>
		/// Sets the property of a "Name=Value" argument; a list takes comma-separated values.
		/// </summary>
		public void Set(string argument)
		{
			// Splits at the first '=', so the value may itself contain '='. An argument with no
			// '=' gives -1 here, and Substring(0, -1) then throws.
			int split = argument.IndexOf('=');
			// An unknown or misspelt name gives null, and reading PropertyType on the next line
			// then throws NullReferenceException.
			var property = typeof(CardReaderConfig).GetProperty(argument.Substring(0, split));
			string value = argument.Substring(split + 1);
			// Unwraps int? to int. For example, "ComCardReaderBaudrate=9600" converts "9600" to
			// the int 9600, which is then stored in the int? property. An empty value cannot be
			// parsed, so such a property cannot be set back to null this way.
			var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
			// A list is replaced, not appended to: "OPOSBarcodeScanerName=a,,b" gives [a, b]. A
			// bool takes "true" or "False" in any case, and the invariant culture makes numbers
			// parse the same on every locale.
			property.SetValue(this, type == typeof(IList<string>)
				? new List<string>(value.Split(',', StringSplitOptions.RemoveEmptyEntries))
				: Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
		}
	}
}
