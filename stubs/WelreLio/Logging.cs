// Stand-in for the maker's logging library (WelreLio.Sys.Logging), which can't be had: named loggers
// that write level, logger name, time and message to standard error.
using System;
using System.Runtime.CompilerServices;

namespace WelreLio.Sys.Logging
{
	public interface ILogger
	{
		void Debug(LogMessage message, [CallerLineNumber] int lineNumber = 0);
		void Info(LogMessage message, [CallerLineNumber] int lineNumber = 0);
		void Warn(LogMessage message, [CallerLineNumber] int lineNumber = 0);
		void Error(LogMessage message, [CallerLineNumber] int lineNumber = 0);
	}

	public class LogMessage
	{
		public string Text { get; private set; }

		/// <summary>
		/// The text is kept as given when there are no arguments: messages hold braces and exception text.
		/// </summary>
		public static LogMessage Create(string message, params object[] args)
		{
			return new LogMessage { Text = args == null || args.Length == 0 ? message : string.Format(message, args) };
		}

		public override string ToString()
		{
			return Text;
		}
	}

	public static class LogManager
	{
		private static readonly object writeLock = new object();

		public static ILogger GetLogger(string name)
		{
			return new StandardErrorLogger(name);
		}

		private class StandardErrorLogger : ILogger
		{
			private readonly string name;

			public StandardErrorLogger(string name)
			{
				this.name = name;
			}

			public void Debug(LogMessage message, int lineNumber = 0) { Write("DEBUG", message, lineNumber); }
			public void Info(LogMessage message, int lineNumber = 0) { Write("INFO", message, lineNumber); }
			public void Warn(LogMessage message, int lineNumber = 0) { Write("WARN", message, lineNumber); }
			public void Error(LogMessage message, int lineNumber = 0) { Write("ERROR", message, lineNumber); }

			private void Write(string level, LogMessage message, int lineNumber)
			{
				try
				{
					lock (writeLock)
					{
						Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {name}:{lineNumber} {message}");
					}
				}
				catch (Exception)
				{
					// Logging never throws.
				}
			}
		}
	}
}
