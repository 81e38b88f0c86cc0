// Stand-in for POS for .NET (Microsoft.PointOfService), which no package registry serves: only
// the members that this project calls. Its scanner of logical name N is a plain device that reads
// scans from the text file N, a line each, as lines are appended.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Microsoft.PointOfService
{
	public enum DeviceType
	{
		Scanner
	}

	public enum ErrorCode
	{
		NoHardware = 107
	}

	public class DataEventArgs : EventArgs
	{
		public DataEventArgs(int status)
		{
			Status = status;
		}

		public int Status { get; private set; }
	}

	public class DeviceErrorEventArgs : EventArgs
	{
		public DeviceErrorEventArgs(ErrorCode errorCode)
		{
			ErrorCode = errorCode;
		}

		public ErrorCode ErrorCode { get; private set; }
	}

	public delegate void DataEventHandler(object sender, DataEventArgs e);

	public delegate void DeviceErrorEventHandler(object sender, DeviceErrorEventArgs e);

	public class DeviceInfo
	{
		internal DeviceInfo(string logicalName)
		{
			LogicalName = logicalName;
		}

		internal string LogicalName { get; private set; }
	}

	public class PosExplorer
	{
		public DeviceInfo GetDevice(DeviceType type, string logicalName)
		{
			return new DeviceInfo(logicalName);
		}

		public Scanner CreateInstance(DeviceInfo device)
		{
			return new Scanner(device.LogicalName);
		}
	}

	public class Scanner
	{
		private readonly string file;
		private volatile bool open;

		internal Scanner(string file)
		{
			this.file = file;
		}

		public event DataEventHandler DataEvent;
		public event DeviceErrorEventHandler ErrorEvent;

		public bool DeviceEnabled { get; set; }
		public bool DataEventEnabled { get; set; }
		public bool DecodeData { get; set; }
		public byte[] ScanDataLabel { get; private set; }

		public void Open()
		{
			open = true;
			new Thread(Read) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Claim here does nothing and never throws; POS for .NET takes exclusive access and throws
		/// a PosControlException when it cannot get it within the timeout.
		/// </summary>
		public void Claim(int timeout)
		{
		}

		public void Release()
		{
		}

		public void Close()
		{
			open = false;
		}

		private void Read()
		{
			try
			{
				using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				{
					// Only what is appended after Open is scanned.
					reader.BaseStream.Seek(0, SeekOrigin.End);
					var line = new StringBuilder();
					while (open)
					{
						int c = reader.Read();
						if (c < 0)
						{
							Thread.Sleep(50);
						}
						else if (c != '\n')
						{
							line.Append((char)c);
						}
						else
						{
							Scan(line.ToString().TrimEnd('\r'));
							line.Clear();
						}
					}
				}
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				ErrorEvent?.Invoke(this, new DeviceErrorEventArgs(ErrorCode.NoHardware));
			}
		}

		private void Scan(string label)
		{
			if (!open || !DeviceEnabled || !DataEventEnabled)
			{
				return;
			}
			ScanDataLabel = Encoding.ASCII.GetBytes(label);
			DataEventEnabled = false;
			DataEvent?.Invoke(this, new DataEventArgs(0));
		}
	}
}
