/*
 * Event arguments; the generic class carries a single value that is fixed at construction.
 */
namespace Brarovo.Framework.Common
{
	public class EventArgs : System.EventArgs
	{
	}

	public class EventArgs<T> : EventArgs
	{
		public EventArgs(T value)
		{
			Value = value;
		}

		public T Value { get; private set; }
	}
}
