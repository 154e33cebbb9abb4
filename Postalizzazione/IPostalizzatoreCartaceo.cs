using System;
using System.Collections.Generic;
using System.Linq;
using TMaxCommon;
using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Invii;

namespace Postalizzazione
{
	/// <summary>
	/// Contract for senders that produce paper mail: allowed carriers and postage types, and the
	/// print options shared by a batch.
	/// </summary>
	interface IPostalizzatoreCartaceo
	{
		List<Vettore> VettoriPostaliConsentiti { get; }
		List<Affrancatura> AffrancatureConsentite { get; }
		IEnumMapper<Affrancatura> MapperAffrancature { get; }

		bool EnsureSameSet { get; }
		bool UsaLogo { get; }
		
		/// <summary>
		/// The result starts as OK with no sub-results; each send whose print options differ from
		/// the reference adds one failed sub-result, which makes the whole result an error.
		/// </summary>
		CEsitoOperazione EnsureStesseOpzioniStampa(List<CInvioPostale> pInviiPostali)
		{
			CEsitoOperazione lEsito = new CEsitoOperazione("Validazione Opzioni Stampa", EsitoOperazioneEnum.OK);

			// An empty list returns the initial result straight away, with no sub-results.
			if (pInviiPostali.Count == 0)
				return lEsito;

			// The first non-null print options become the reference; null options on a later send
			// count as a mismatch through Equals.
			COpzioniStampa? lOpzioniStampa = pInviiPostali.Select(x => x.OpzioniStampa).FirstOrDefault(opz => opz != null);
			if (lOpzioniStampa == null)
				return lEsito.AssegnaEsito(EsitoOperazioneEnum.ERRORE, TipoErroreEnum.Generico, "Opzioni di Stampa non definite per gli Invii Postali.");

			foreach (var lInvioPostale in pInviiPostali)
			{
				if (!lOpzioniStampa.Equals(lInvioPostale.OpzioniStampa))
				{//Invii con Opzioni di Stampa differenti
					lEsito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, "Opzioni di Stampa diverse tra Invii Postali"));
				}
			}
			return lEsito;
		}

	}
}
