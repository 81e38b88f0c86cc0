/*
 * Arguments become settings through CardReaderConfig.Set. Every concrete Processor subclass in the
 * framework assembly is then built and kept only if its CheckIsActive accepts the settings. Each
 * kept processor gets console handlers and then Configurate, Attach and Claim, in that order. A
 * BrarovoException from Configurate drops it from the list, and after Enter only the processors
 * still listed get Release and then Detach.
 */
using System;
using System.Linq;
using log4net.Config;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.CardProcessor;

namespace Brarovo.Example
{
	/// <summary>
	/// The host's part: every card-reader processor of the library that is active for the settings
	/// is started as the front end starts it, and its card events are printed until Enter.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			// From here on, log4net writes to the console, including the drivers' error logs.
			BasicConfigurator.Configure();
			var config = new CardReaderConfig();
			foreach (string argument in args)
			{
				config.Set(argument);
			}

			// Activator.CreateInstance needs a public parameterless constructor; a subclass
			// without one makes this line throw.
			var processors = typeof(Processor).Assembly.GetTypes()
				.Where(type => type.IsSubclassOf(typeof(Processor)) && !type.IsAbstract)
				.Select(type => (Processor)Activator.CreateInstance(type))
				.Where(processor => processor.CheckIsActive(config))
				.ToList();
			// Loops over a copy, because a refused processor is removed from the list inside the
			// loop.
			foreach (var processor in processors.ToList())
			{
				string name = processor.GetType().Name;
				processor.CardRollStarted += (sender, e) => Console.WriteLine(name + " CardRollStarted");
				processor.CardRollSucceeded += (sender, e) => Console.WriteLine(name + " CardRollSucceeded Track1=" + e.Value.Track1 +
					" Track2=" + e.Value.Track2 + " Track3=" + e.Value.Track3 + " RawData=" + e.Value.RawData);
				processor.CardRollFailed += (sender, e) => Console.WriteLine(name + " CardRollFailed " + e.Value);
				processor.CardRollCompleted += (sender, e) => Console.WriteLine(name + " CardRollCompleted");
				try
				{
					processor.Configurate(config);
				}
				catch (BrarovoException e)
				{
					Console.WriteLine(name + " refused: " + e.Message);
					// Removing it here keeps the Release and Detach loop below from touching a
					// processor that was never attached.
					processors.Remove(processor);
					continue;
				}
				processor.Attach();
				processor.Claim();
				Console.WriteLine(name + " started");
			}

			Console.ReadLine();
			foreach (var processor in processors)
			{
				processor.Release();
				processor.Detach();
			}
		}
	}
}
