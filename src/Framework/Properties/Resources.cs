/*
 * Constant English messages saying that a card reader's or Kodos RD's prefix must not end with "*"
 * and its suffix must not start with it.
 */
namespace Brarovo.Framework.Properties
{
	public static class Resources
	{
		public const string CardProcessorInvalidPrefix = "The card reader prefix must not end with \"*\".";
		public const string CardProcessorInvalidSuffix = "The card reader suffix must not start with \"*\".";
		public const string KodosRDProcessor_SerialPortDataReceivedPrefix = "The Kodos RD prefix must not end with \"*\".";
		public const string KodosRDProcessor_SerialPortDataReceivedSuffix = "The Kodos RD suffix must not start with \"*\".";
	}
}
