/*
 * Walks a tree of operation results, where each result may hold a list of sub-results, either to
 * flatten their messages into text or to run an action on every node.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using TMaxCommon;

#endregion

namespace Postalizzazione.ClassiStatiche
{
	internal static class CEsitoOperazioneExtension
	{
		//Recupera i messaggi da un esito ricorsivamente (gestendo quindi i sotto-esiti).
		internal static string ElaboraSottoEsiti(this CEsitoOperazione pRisultato, bool pSoloErrori)
		{
			if (pRisultato == null)
				return string.Empty;

			// The root's line is always included, even when only errors are requested; the filter
			// applies to sub-results only.
			List<string> messaggiRaccolti = new List<string>
			{
				pRisultato.titolo + (string.IsNullOrEmpty(pRisultato.descrizione) ? "" : " | " + pRisultato.descrizione)
			};

			RaccogliMessaggiRicorsivo(pRisultato.listaSottoEsiti, pSoloErrori, messaggiRaccolti);

			return string.Join(Environment.NewLine, messaggiRaccolti);
		}

		private static void RaccogliMessaggiRicorsivo(List<CEsitoOperazione> listaEsiti, bool pSoloErrori, List<string> messaggiRaccolti)
		{
			if (listaEsiti == null)
				return;

			foreach (CEsitoOperazione esito in listaEsiti)
			{
				// A filtered-out result still has its children visited, so an error nested under a
				// non-error parent is still collected, in depth-first order.
				if (!pSoloErrori || esito.IsErrore)
				{
					string messaggio = esito.titolo;
					if (!string.IsNullOrEmpty(esito.descrizione))
						messaggio += " | " + esito.descrizione;

					messaggiRaccolti.Add(messaggio);
				}

				if (esito.listaSottoEsiti != null && esito.listaSottoEsiti.Count > 0)
					RaccogliMessaggiRicorsivo(esito.listaSottoEsiti, pSoloErrori, messaggiRaccolti);
			}
		}

		internal static void EseguiPerOgniEsito(CEsitoOperazione pEsito, Action<CEsitoOperazione> pAzione)
		{
			if (pEsito == null)
				return;

			// The action runs on a node before its sub-results, in pre-order, and null sub-results
			// are skipped by the null check at the top.
			pAzione(pEsito);

			if (pEsito.listaSottoEsiti == null)
				return;

			foreach (CEsitoOperazione sottoEsito in pEsito.listaSottoEsiti)
				EseguiPerOgniEsito(sottoEsito, pAzione);
		}
	}
}
