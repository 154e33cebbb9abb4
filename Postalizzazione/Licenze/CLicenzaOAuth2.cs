/*
 * Represents a mail license for an OAuth2 provider, made of the base sender address, an optional
 * reply-to and the provider kind. IsValido gathers one combined result whose sub-results cover the
 * sender address, the reply-to when present, and the provider.
 */
using Postalizzazione.OggettiPerFlusso.Emails;
using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.ClassiStatiche;


using TMaxCommon;

using Postalizzazione.ResponsesUnificate;
using EmailAddress = Postalizzazione.OggettiPerFlusso.Entità.CIndirizzoEmail;

namespace Postalizzazione.Licenze
{
    public class CLicenzaOAuth2 : CLicenza
    {
        internal eOAuth2Provider Provider { get; set; }

        /// <summary>
        /// The base constructor rejects a null address with ArgumentNullException before the
        /// provider is stored.
        /// </summary>
        public CLicenzaOAuth2(
            EmailAddress pIndirizzoEmail,
            eOAuth2Provider pProvider,
            EmailAddress pReplyTo = null
            )
                : base(
                      pIndirizzoEmail,
                      pReplyTo
                      )
        {
            Provider = pProvider;
        }

        public override CEsitoOperazione IsValido()
        {
            var esito = new CEsitoOperazione("Validazione Licenza");

            if (IndirizzoEmail == null)
            {
                esito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, CMessaggi.DatoObbligatorioMancante(GetType().Name, nameof(IndirizzoEmail))), true);
            }
            else
            {
                esito.AggiungiSottoEsito(IndirizzoEmail.IsValido(), true);
            }

            // The reply-to is optional, so it is validated only when set and a null reply-to adds
            // no sub-result.
            if (ReplyTo!=null)
            {
                esito.AggiungiSottoEsito(ReplyTo.IsValido(), true);
            }

            // ND is reported the same way as a null address, as a missing required value.
            if(Provider== eOAuth2Provider.ND)
            {
                esito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, CMessaggi.DatoObbligatorioMancante(GetType().Name, nameof(Provider))), true);
            }

            return esito;

        }
    }
}
