/*
 * An immutable record of three tracks and optional raw data, carried by CardRollSucceeded; RawData
 * stays null unless it is given.
 */
namespace Brarovo.Framework.Common.CardProcessor
{
	public class MagnetTrackData
	{
		public MagnetTrackData(string track1, string track2, string track3, string rawData = null)
		{
			Track1 = track1;
			Track2 = track2;
			Track3 = track3;
			RawData = rawData;
		}

		public string Track1 { get; private set; }
		public string Track2 { get; private set; }
		public string Track3 { get; private set; }
		public string RawData { get; private set; }
	}
}
