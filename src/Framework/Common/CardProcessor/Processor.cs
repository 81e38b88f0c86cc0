using System;

namespace Brarovo.Framework.Common.CardProcessor
{
	/// <summary>
	/// A card reader as the front end drives it: CheckIsActive, Configurate, Attach, Claim, then
	/// Release and Detach; cards arrive through the CardRoll events.
	/// </summary>
	public abstract class Processor
	{
		public event EventHandler CardRollStarted;
		public event EventHandler<EventArgs<MagnetTrackData>> CardRollSucceeded;
		public event EventHandler<EventArgs<object>> CardRollFailed;
		public event EventHandler CardRollCompleted;

		public abstract bool CheckIsActive(ICardReaderConfig config);

		public virtual void Configurate(ICardReaderConfig config)
		{
		}

		public abstract void Attach();

		public abstract void Detach();

		public virtual bool Enabled { get; set; }

		public virtual void Claim()
		{
			Enabled = true;
		}

		public virtual void Release()
		{
			Enabled = false;
		}

		protected void OnCardRollStarted(object sender, System.EventArgs e)
		{
			CardRollStarted?.Invoke(sender, e);
		}

		protected void OnCardRollSucceeded(object sender, EventArgs<MagnetTrackData> e)
		{
			CardRollSucceeded?.Invoke(sender, e);
		}

		protected void OnCardRollFailed(object sender, EventArgs<object> e)
		{
			CardRollFailed?.Invoke(sender, e);
		}

		protected void OnCardRollCompleted(object sender, System.EventArgs e)
		{
			CardRollCompleted?.Invoke(sender, e);
		}
	}
}
