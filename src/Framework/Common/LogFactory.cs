/*
 * Hands out log4net loggers, keyed by type, through one shared instance; LogWrapper fetches its
 * logger once, in its constructor.
 */
using System;
using log4net;

namespace Brarovo.Framework.Common
{
	public sealed class LogFactory
	{
		public static readonly LogFactory Instance = new LogFactory();

		public ILog GetLogger(Type type)
		{
			return LogManager.GetLogger(type);
		}
	}

	public sealed class LogWrapper
	{
		public LogWrapper(Type type)
		{
			Log = LogFactory.Instance.GetLogger(type);
		}

		public ILog Log { get; private set; }
	}
}
