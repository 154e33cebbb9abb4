/*
 * Writes an operation result tree to a logger: each error node is logged as an error and each
 * warning node as a warning, walking the sub-results in pre-order.
 */
#region using

using System;
using TMaxCommon;
using Microsoft.Extensions.Logging;

#endregion

namespace Postalizzazione.ClassiStatiche
{
	internal static class ILoggerExtension
	{
		internal static void LoggaDaEsitoOperazione(this ILogger pLogger, CEsitoOperazione pEsito, string pMessaggioSuccesso = null)
		{
			if (pLogger == null)
				return;

			if (pEsito == null)
			{
				pLogger.LogWarning("Tentativo di log per un CEsitoOperazione nullo.");
				return;
			}

			try
			{
				bool issuesFound = false;
				// The lambda captures issuesFound, so the success line is written only when no
				// node in the whole tree was an error or a warning.
				CEsitoOperazioneExtension.EseguiPerOgniEsito(pEsito, esito =>
				{
					if (esito.esito == EsitoOperazioneEnum.ERRORE || esito.esito == EsitoOperazioneEnum.AVVISO)
					{
						issuesFound = true;

						string message = string.IsNullOrEmpty(esito.titolo)
							? esito.descrizione
							: (string.IsNullOrEmpty(esito.descrizione) ? esito.titolo : esito.titolo + " | " + esito.descrizione);

						if (string.IsNullOrEmpty(message))
						{
							pLogger.LogWarning($"Trovato esito di tipo '{esito.esito}' senza {nameof(esito.titolo)} e {nameof(esito.descrizione)}.");
							return;
						}

						if (esito.IsErrore)
							pLogger.LogError(message);
						else
							pLogger.LogWarning(message);
					}
				});

				if (!issuesFound && !string.IsNullOrEmpty(pMessaggioSuccesso))
					pLogger.LogInformation("Successo:" + pMessaggioSuccesso);
			}
			catch (Exception ex)
			{
				// Failures inside the walk are logged and not rethrown, so logging does not break
				// the caller's flow.
				pLogger.LogError(ex, "Errore durante l'esecuzione di LoggaDaEsitoOperazione.");
			}
		}
	}
}
