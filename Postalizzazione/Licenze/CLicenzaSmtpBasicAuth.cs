/*
 * Models an SMTP login made of the base email address, an optional reply-to and a password, and
 * reports its validity through IsValido. IsValido combines every failed check into a single
 * result, so one call shows all the problems at once.
 */
using Postalizzazione.OggettiPerFlusso.Entità;
using TMaxCommon;
using Postalizzazione.ClassiStatiche;

namespace Postalizzazione.Licenze
{
    /// <inheritdoc />
    public class CLicenzaSmtpBasicAuth : CLicenza
    {
        /// <summary> Password associata all'account </summary>
        public string Password { get; set; }

        /// <summary> Licenza utilizzata da un servizio esterno per l'autenticazione </summary>
        /// <param name="pIndirizzoEmail">Email dell'account</param>
        /// <param name="pPassword">Password associata all'account</param>
        /// <param name="pReplyTo"><inheritdoc /></param>
        public CLicenzaSmtpBasicAuth(CIndirizzoEmail pIndirizzoEmail, string pPassword, CIndirizzoEmail pReplyTo = null)
            : base(pIndirizzoEmail, pReplyTo)
        {
            // The password is stored as given, and a null or empty value is not rejected here;
            // IsValido reports it later.
            Password = pPassword;
        }


        /// <inheritdoc />
        public override CEsitoOperazione IsValido()
        {
            // The result starts as OK, and each check adds its outcome as a sub-result instead of
            // returning early.
            CEsitoOperazione RetVal = new CEsitoOperazione("Validazione Licenza", TMaxCommon.EsitoOperazioneEnum.OK);

            if (IndirizzoEmail == null)
            {
                RetVal.AggiungiSottoEsito(new CEsitoOperazione(TMaxCommon.EsitoOperazioneEnum.ERRORE,
                    CMessaggi.DatoObbligatorioMancante(GetType().Name, nameof(IndirizzoEmail))), true);
            }
            else
            {
                RetVal.AggiungiSottoEsito(IndirizzoEmail.IsValido(), true);
            }

            // The reply-to address is optional, so it is only checked when set.
            if (ReplyTo != null)
            {
                RetVal.AggiungiSottoEsito(ReplyTo.IsValido(), true);
            }

            // A password made only of spaces is not empty, so it passes this check.
            if (string.IsNullOrEmpty(Password))
            {
                RetVal.AggiungiSottoEsito(new CEsitoOperazione(TMaxCommon.EsitoOperazioneEnum.ERRORE,
                    CMessaggi.DatoObbligatorioMancante(GetType().Name, nameof(Password))), true);
            }

            return RetVal;
        }
    }
}
