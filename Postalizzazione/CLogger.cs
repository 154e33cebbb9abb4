using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace Postalizzazione
{
	/// <summary>
	/// Classe base per un logger minimale che scrive su file
	/// </summary>
	internal class CLogger : ILogger
	{
		/// <summary>
		/// The log file, in the temporary folder.
		/// </summary>
		private string? LogFileName = Path.Combine(Path.GetTempPath(), "Postalizzazione.log");

		// Oggetto di lock statico per garantire l'accesso thread-safe al file di log.
		private static readonly object _lock = new object();

		#region Metodi ILogger

		/// <summary>
		/// Scopes are not supported; one shared no-op instance avoids an allocation on each call.
		/// </summary>
		public IDisposable BeginScope<TState>(TState state) => NullScope.Instance;

		/// <summary>
		/// Every level is enabled, so the check in Log never filters anything.
		/// </summary>
		public bool IsEnabled(LogLevel logLevel)
		{
			return true;
		}

		public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
		{
			if (!IsEnabled(logLevel))
			{
				return;
			}

			var message = formatter(state, exception);
			// Local time with milliseconds, for example "2024-01-31 14:05:09.123".
			var logEntryTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
			var entry = $"[{logEntryTimestamp}] [{logLevel}] {message}";

			// Se il path del log è specificato, scrive sul file in modo thread-safe.
			if (LogFileName != null)
			{
				var entryToFile = entry + Environment.NewLine;

				// Aggiunge le informazioni sull'eccezione se presente
				if (exception != null)
				{
					entryToFile += exception.ToString() + Environment.NewLine;
				}

				// Blocco per rendere la scrittura su file thread-safe e per evitare corruzioni del log in scenari multi-thread.
				lock (_lock)
				{
					// The file is opened, appended to and closed on each entry.
					File.AppendAllText(LogFileName, entryToFile);
				}
			}
		}

		// Classe helper per BeginScope (nascondi dettagli di implementazione).
		private class NullScope : IDisposable
		{
			public static readonly NullScope Instance = new NullScope();
			public void Dispose()
			{
			}
		}
		#endregion
	}
}
