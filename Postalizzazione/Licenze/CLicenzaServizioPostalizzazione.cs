using TMaxCommon;
using System;
using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.ClassiStatiche;

namespace Postalizzazione.Licenze
{
    /// <summary>
    /// Rappresenta una licenza per l'utilizzo del servizio di postalizzazione.
    /// </summary>
    public class CLicenzaServizioPostalizzazione : CLicenza
    {
        /// <summary>
        /// Username utilizzato per la connessione ai WebServices
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Password utilizzata per la connessione ai WebServices
        /// </summary> 
        public string Password { get; set; }

        /// <summary>
        /// Email pec del mittente
        /// </summary>
        public CIndirizzoEmail IndirizzoPec { get; set; }

        /// <summary>
        /// Indirizzo per cui verrà fatta la risposta della pec
        /// </summary>
        public CIndirizzoEmail ReplyToPec { get; set; }

        /// <summary>
        /// Nominativo delmittente
        /// </summary>
        public CNominativo Nominativo { get; set; } = new CNominativo();
        
        /// <summary>
        /// Indirizzo postale del mittente
        /// </summary>
        public CIndirizzoPostale IndirizzoPostale { get; set; } = new CIndirizzoPostale();

        /// <summary>
        /// numero da contattare in caso di problemi
        /// </summary>
        public CTelefono Telefono { get; set; } = new CTelefono();

        /// <summary>
        /// indirizzo email a cui arrivano le notifiche di errore o di completamento
        /// </summary>
        public CIndirizzoEmail EmailNotifiche { get; set; }

        /// <summary>
        /// costruttore di licenza
        /// </summary>
        public CLicenzaServizioPostalizzazione() { }

        /// <summary>
        /// costruttore di licenza
        /// </summary>
        /// <param name="pUsername"></param>
        /// <param name="pPassword"></param>
        /// <param name="pNominativo"></param>
        /// <param name="pIndirizzoPostale"></param>
        /// <param name="pTelefono"></param>
        /// <param name="pIndirizzoEmail"></param>
        /// <param name="pReplyTo"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public CLicenzaServizioPostalizzazione(string pUsername, string pPassword,
            CNominativo pNominativo, CIndirizzoPostale pIndirizzoPostale,
            CTelefono pTelefono, CIndirizzoEmail pIndirizzoEmail,
            CIndirizzoEmail pReplyTo = null)
            : base(pIndirizzoEmail, pReplyTo)
        {
            // Username and Password are stored without checks so a licence can be built before
            // credentials are known; IsValido reports them when missing or empty.
            this.Username = pUsername;
            this.Password = pPassword;

            // Nominativo, IndirizzoPostale and Telefono are dereferenced unconditionally in
            // IsValidaPerInvio, so null is rejected here rather than failing later.
            this.Nominativo = pNominativo ?? throw new ArgumentNullException(nameof(pNominativo));
            this.IndirizzoPostale = pIndirizzoPostale ?? throw new ArgumentNullException(nameof(pIndirizzoPostale));
            this.Telefono = pTelefono ?? throw new ArgumentNullException(nameof(pTelefono));
        }


        /// <inheritdoc />
        public override CEsitoOperazione IsValido()
        {
            // The result starts as OK and only error sub-results added below can change it, so a
            // licence with both credentials set passes.
            CEsitoOperazione RetVal = new CEsitoOperazione("Validazione Licenza", TMaxCommon.EsitoOperazioneEnum.OK);

            if (string.IsNullOrEmpty(this.Username))
            {
                RetVal.AggiungiSottoEsito(new CEsitoOperazione(TMaxCommon.EsitoOperazioneEnum.ERRORE,
                    CMessaggi.DatoObbligatorioMancante(this.GetType().Name, nameof(this.Username))), true);
            }

            if (string.IsNullOrEmpty(this.Password))
            {
                RetVal.AggiungiSottoEsito(new CEsitoOperazione(TMaxCommon.EsitoOperazioneEnum.ERRORE,
                    CMessaggi.DatoObbligatorioMancante(this.GetType().Name, nameof(this.Password))), true);
            }

            return RetVal;
        }

        /// <inheritdoc />
        public override CEsitoOperazione IsValidaPerInvio()
        {

            // Starts from the base send checks so sender and credential errors are gathered into
            // one result instead of stopping at the first.
            CEsitoOperazione RetVal = base.IsValidaPerInvio();

            // These three are checked without a null test; the constructors always set them, but a
            // null assigned through the setters would throw here.
            RetVal.AggiungiSottoEsito(this.Nominativo.IsValido(), true);
            RetVal.AggiungiSottoEsito(this.IndirizzoPostale.IsValido(), true);
            RetVal.AggiungiSottoEsito(this.Telefono.IsValido(), true);

            // The notification address is optional: absent means no check, present means it must
            // be valid.
            if (EmailNotifiche != null)
            {
                RetVal.AggiungiSottoEsito(this.EmailNotifiche.IsValido(), true);
            }

            // Each certified address is compared with its plain counterpart: the sender with
            // IndirizzoEmail, the reply-to with ReplyTo.
            ValidaIndirizzoPec(RetVal, IndirizzoPec, base.IndirizzoEmail);
            ValidaIndirizzoPec(RetVal, ReplyToPec, base.ReplyTo);

            return RetVal;
        }

        /// <summary>
        /// Adds errors to pRisultato rather than returning a result, so callers can accumulate
        /// several checks into one outcome.
        /// </summary>
        internal static void ValidaIndirizzoPec(CEsitoOperazione pRisultato, CIndirizzoEmail pIndirizzoPec,
            CIndirizzoEmail pIndirizzoNonPec)
        {
            // No certified address configured is allowed and adds nothing to the result.
            if (pIndirizzoPec == null)
            {
                return;
            }

            // Using one address as both certified and plain is reported, yet its own validity is
            // still checked below so every error appears together.
            if (pIndirizzoPec.Equals(pIndirizzoNonPec))
            {
                pRisultato.AggiungiSottoEsito(new CEsitoOperazione(TMaxCommon.EsitoOperazioneEnum.ERRORE,
                    $"Lo stesso indirizzo email non può essere sia Pec che non Pec."), true);
            }

            pRisultato.AggiungiSottoEsito(pIndirizzoPec.IsValido(), true);
        }
    }
}
