using System;

namespace Brarovo.Front.Common.Core.CardProcessor.BarcodeDrivers
{
	/// <summary>
	/// One barcode scanner; each scan comes as BarcodeScanned(sender, scanner name, barcode).
	/// </summary>
	public abstract class BarcodeDriver
	{
		public event Action<object, string, string> BarcodeScanned;

		public virtual bool Enabled { get; set; }

		public abstract void Open();

		public abstract void Close();

		protected void OnBarcodeScanned(string name, string data)
		{
			BarcodeScanned?.Invoke(this, name, data);
		}
	}
}
