/*
 * Shared helpers for API calls: checking responses, building requests, converting and grossing up
 * costs, annotating results and formatting counts. Several helpers report problems by changing the
 * result object they receive rather than by throwing.
 */
#region using

using System.Threading;
using System;
using TMaxCommon;
using RalneVel;
using System.Collections.Generic;
using System.Collections;
using Postalizzazione.ResponsesUnificate;

#endregion

namespace Postalizzazione.ClassiStatiche
{
	internal static class CUtilities
	{
		/// <summary>
		/// Valid means an OK outcome with non-null data; EsitoOperazione is read without a null
		/// test, so the response must carry one.
		/// </summary>
		internal static bool IsResponseValida<T>(this CApiResponse<T> pResponse)
		{
			return pResponse.EsitoOperazione.IsOk && pResponse.Dati != null;
		}

		/// <summary>
		/// On an invalid response, the response's outcome is attached to risultato as a sub-result.
		/// On valid data with a null or empty recipient collection, risultato becomes an error
		/// naming the send id. Only a true return leaves risultato untouched.
		/// </summary>
		internal static bool IsResponseValidaConDestinatari<T>(this CApiResponse<T> pResponse, Func<T, ICollection> pGetRecipients, string pInvioId, CEsitoOperazione risultato)
		{
			if (!IsResponseValida(pResponse))
			{
				risultato.AggiungiSottoEsito(pResponse.EsitoOperazione, true);
				return false;
			}

			ICollection listaDestinatari = pGetRecipients.Invoke(pResponse.Dati);
			if (listaDestinatari == null || listaDestinatari.Count ==0)
			{
				risultato.esito = EsitoOperazioneEnum.ERRORE;
				risultato.descrizione = "Flusso " + pInvioId + " non trovato";
				return false;
			}

			return true;
		}

		/// <summary>
		/// The body and the multipart content type are set only when requested, and each header
		/// pair is added in the dictionary's enumeration order.
		/// </summary>
		internal static CApiRequest PreparaRichiestaApi(string pEndpoint, MetodoHttpEnum pMetodo, object pRequestBody = null, bool pNecessitaOAuth = true, Dictionary<string, string> authenticationHeader = null, bool multipartForm = false)
		{
			CApiRequest richiesta = new CApiRequest(pEndpoint, pMetodo);
			if (pRequestBody != null)
				richiesta.RequestBody = pRequestBody;

			richiesta.NecessitaOAuth=pNecessitaOAuth;

			if (multipartForm)
				richiesta.HttpContentType = new CApiRequestContentType(HttpContentTypeEnum.MultiPartFormData);

			if(authenticationHeader !=null )
			{
				foreach(var singolaCoppia in authenticationHeader)
					richiesta.AddHeader(singolaCoppia.Key, singolaCoppia.Value);
			}

			return richiesta;
		}

		internal static decimal ConvertiCosto(object pCosto, CEsitoOperazione pRisultato, string pContestoErrore = null)
		{
			try
			{
				// Only decimal and string are accepted; strings go through Convert.ToDecimal,
				// which follows the current culture's number format.
				decimal convertedCosto =
				   pCosto switch
				   {
					   decimal decimalCosto => decimalCosto,
					   string stringCosto => Convert.ToDecimal(stringCosto),
					   _ => throw new Exception("Tipo di costo non supportato: " + pCosto.GetType().Name),
				   };

				return convertedCosto;
			}
			catch (Exception ex)
			{
				// Any failure becomes a warning sub-result that quotes the original value, and
				// zero is returned so callers can go on.
				string contestoErrore = pContestoErrore != null ? " per " + pContestoErrore : string.Empty;
				pRisultato.AggiungiSottoEsito(new CEsitoOperazione("Errore nella conversione del costo.", EsitoOperazioneEnum.AVVISO, descrizione: $"Errore nella conversione del costo{contestoErrore} ({ex.Message}): il valore originale era '{pCosto}'"), true);
				return 0.0M;
			}
		}

		/// <summary>
		/// VAT is a whole percentage; for example, net 10 with 22 gives 10 × 1.22 = 12.20.
		/// </summary>
		internal static decimal CalcolaCostoLordo(decimal pCostoNetto, int pIva)
		{
			return pCostoNetto * (1 + (decimal)pIva / 100);
		}

		/// <summary>
		/// A null channel or a known subtype leaves the result unchanged. Otherwise the result is
		/// set to a warning, and a line naming either the send or the recipient, chosen by pFlusso,
		/// is appended.
		/// </summary>
		internal static void GestisciAffrancaturaSconosciuta(CCanale? pCanale, CEsitoOperazione pRisultato, bool pFlusso, string pIdentificativo)
		{
			if (pCanale?.SottoTipo == CCanale.SottotipoCanaleEnum.TipoSconosciuto)
			{
				pRisultato.esito = EsitoOperazioneEnum.AVVISO;
				pRisultato.descrizione += $"\nAttenzione: non è stato possibile mappare correttamente l'affrancatura per {(pFlusso? "Invio":"Destinatario")} con {(pFlusso ? "IdInvio" : "Identificativo")} {pIdentificativo}.";
			}
		}

		internal static string GetConteggioFlussi(this CFlussiInviati? pFlussiInviati)
		{
			// A null container or list counts as zero flussi; any count above one uses the plural
			// text.
			return (pFlussiInviati?.Flussi?.Count ?? 0) switch
			{
				0 => "Non sono stati ottenuti flussi.",
				1 => "Ottenuto 1 flusso.",
				_ => $"Ottenuti {pFlussiInviati!.Flussi!.Count} flussi."
			};
		}

		/// <summary>
		/// An exception takes priority; otherwise the status code is appended to the existing
		/// description, and a missing result is created as an error with the message and the raw
		/// response.
		/// </summary>
		internal static void ValorizzaEsitoNonDeserializzato<T>(this CApiResponse<T> pResponse, string pMessaggioEccezione)
		{
			if (pResponse.Exception != null)
			{
				pResponse.EsitoOperazione.AssegnaEsitoDaEccezione(pResponse.Exception);
				return;
			}

			if (pResponse.EsitoOperazione != null)
			{
				pResponse.EsitoOperazione.descrizione += $"Status Code: {(int)pResponse.StatusCode} ({pResponse.StatusCode})";
				return;
			}

			pResponse.EsitoOperazione = new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, pMessaggioEccezione + "\n" + pResponse.RawResponse);
		}

		internal static CancellationToken GetCancellationToken(this CancellationTokenSource pCancellationToken)
		{
			return pCancellationToken == null ? CancellationToken.None : pCancellationToken.Token;
		}
	}
}
