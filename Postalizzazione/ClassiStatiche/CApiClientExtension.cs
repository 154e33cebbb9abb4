/*
 * Makes sure the client holds a usable access token before use, logging in again when needed, and
 * reports the step as an operation result titled for the postal connection. The result's
 * description records whether a login succeeded, failed or was skipped. Every path passes the
 * result to the logger before returning it.
 */
#region using

using TMaxCommon;
using RalneVel;
using System.Threading;
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using static Postalizzazione.DocumentiPostali.CPostalizzatoreDocumentiPostali;

#endregion

namespace Postalizzazione.ClassiStatiche
{
    internal static class CApiClientExtension
    {
        internal static async Task<CEsitoOperazione> GestisciConnessioneAsync(this CApiClient pClient, CancellationTokenSource pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione(EsitoOperazioneEnum.OK, CCostanti.NomePostalizzatoreDocumentiPostali) { titolo = CMessaggi.ConnessionePostalizzatore };

            // A login is forced both when the token has expired and when its expiration equals
            // DateTime.MaxValue, so a token with the maximum expiry is treated as not valid rather
            // than as never expiring.
            if (pClient.OAuth.AccessToken.Expiration < DateTime.Now || pClient.OAuth.AccessToken.Expiration == DateTime.MaxValue)
            {
                try
                {
                    pClient.Logger.LogInformation("AccessToken scaduto o non valido, effettuo login per ottenerne uno nuovo.");

                    risultato = await pClient.DoLogin();
                    if (risultato.IsOk)
                    {
                        risultato.descrizione = CMessaggi.SuccessfulConnection;
                    }
                    else
                    {
                        risultato.descrizione += string.Format(CMessaggi.FailedConnection, "al servizio di postalizzazione");
                    }
                }
                catch (Exception ex)
                {
                    risultato.AssegnaEsitoDaEccezione(ex);
                }
            }
            else
            {
                risultato.descrizione = CMessaggi.AlreadyConnected;
            }

            pClient.Logger.LoggaDaEsitoOperazione(risultato, CMessaggi.SuccessfulConnection);
            return risultato;
        }
    }
}
