using System;

namespace Brarovo.Framework.Common
{
	public static class HexStringHelper
	{
		/// <summary>
		/// Upper-case hex digits, two a byte, with no separators.
		/// </summary>
		public static string ToHexString(byte[] bytes)
		{
			return Convert.ToHexString(bytes);
		}
	}
}
