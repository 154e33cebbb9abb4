/*
 * Holds the Italian texts shown to users for connection, validation, OAuth2, Graph, SMTP and IMAP
 * outcomes. Some are constants and some are small builder methods that insert names, values or
 * details into fixed sentences. The builders only join or interpolate their arguments and check
 * nothing. Several constants end with a colon and space, or start with a newline or a space, so
 * they are meant to be joined with other text rather than shown alone. FailedConnection is a
 * composite format string that needs one argument.
 */
#region using

using System;
using Postalizzazione.OggettiPerFlusso.Invii;

#endregion

namespace Postalizzazione.ClassiStatiche
{
    internal static class CMessaggi
    {
        /// <summary>
        /// Used as the title of the result built when the connection to the postal service is
        /// checked.
        /// </summary>
        internal const string ConnessionePostalizzatore = "Connessione Postalizzatore";

        //SuccessResponse
        internal const string SuccessfulConnection = "Connessione effettuata con successo.";
        /// <summary>
        /// Starts with a newline so that, when appended to an existing description, it begins on
        /// its own line; {0} takes the target, so "al servizio di postalizzazione" gives
        /// "Connessione fallita al servizio di postalizzazione".
        /// </summary>
        internal const string FailedConnection = "\nConnessione fallita {0}";
        /// <summary>
        /// Placed in the description when the current token is still within its expiry and no login
        /// is made.
        /// </summary>
        internal const string AlreadyConnected = "Connessione già effettuata.";

        internal const string SuccessfulAuthentication = "Autenticazione effettuata con successo";
        internal const string SuccessfulEmailSend = "Email inviata con successo.";
        internal const string RevokedAccess = "Invalidato accesso al servizio di postalizzazione.";

        //Errori di validazione
        internal const string PostalizzatoreNoLogoFlussoLogo = "Il Postalizzatore non prevede l'utilizzo di un logo per gli Invii Postali, ma il logo è stato specificato nel flusso.";
        internal const string LogoFlussoSenzaInviiPostali = "Nel flusso è stato specificato un logo ma non vi sono invii postali.";
        internal const string NominativoInvalido = "Nominativo non valido: specificare i dati di una persona fisica (Nome, Cognome, CodiceFiscale) o giuridica (RagioneSociale, PartitaIva).";
        internal const string IndirizzoEmailInvalido = "Indirizzo Email non valido.";
        /// <summary>
        /// Text for the case where one address is marked both as Pec and as non-Pec.
        /// </summary>
        internal const string IndirizzoEmailDuplicato = "Lo stesso indirizzo email non può essere sia Pec che non Pec.";
        internal const string NumeroTelefonoInvalido = "Numero Telefono non valido.";
        internal const string KeywordInvalida = "La keyword non è valorizzata correttamente.";
        internal const string InvioDocumentaleAvviso = "Invio Documentale non contiene nè Documenti nè Bollettini";
        internal const string InvioEmail_OggettoNonValorizzato = "Oggetto Email non valorizzato.";
        internal const string InvioEmail_TestoNonValorizzato = "Testo Email non valorizzato.";
        internal const string InvioEmail_OpzioniStampaValorizzate = "Sono presenti documenti che contengono opzioni di stampa, che non sono utilizzate per l'invio via Email.";
        internal const string DatiFatturazioneMancanti = "Il flusso non contiene informazioni a chi fatturare.";
        internal const string DatiFatturazioneNonNecessari = "Il flusso contiene informazioni a chi fatturare, ma trattandosi di invio mediante provider email non verranno utilizzate.";

        internal const string DocumentiPostali_AreaRiservataError = "Non è stato possibile ottenere l'ApiKey per l'area riservata di Documenti Postali.";

        internal const string MultiDialogo_FlussiMisti = "Non è possibile avere nello stesso flusso invii sia email/postali che sms.";
        internal const string MultiDialogo_AvvisoOpzioniStampa = "Sono presenti documenti che contengono opzioni di stampa, che non sono utilizzate per l'invio via MultiDialogo.";
        /// <summary>
        /// AvvisoNotificheNative and ErroreNotificheIncomplete cover opposite cases: one for a
        /// postalizer with built-in notification texts, one for a postalizer that requires the
        /// texts to be supplied.
        /// </summary>
        internal const string AvvisoNotificheNative = "Questo postalizzatore utilizza testi predefiniti per le notifiche, eventuali testi specificati verranno ignorati.";
        internal const string ErroreNotificheIncomplete = "Questo postalizzatore non supporta le notifiche: devono pertanto essere specificati i testi per le notifiche.";
        internal const string MultiDialogo_InvioPostaleInvalido = "Per MultiDialogo, l'invio dei bollettini è possibile solo mediante Invio Postale.";
        internal const string MultiDialogo_InvioPecInvalido = "Per MultiDialogo è richiesto che, se vi sono destinatari con Pec, sia valido l'indirizzo Pec del Mittente.";
        /// <summary>
        /// The escaped quotes put the example prefix, in quotes, into the message.
        /// </summary>
        internal const string MultiDialogo_InvioSmsInvalido = "Per MultiDialogo, se non si prevede di effettuare l'invio con un Alias Sms, è obbligatorio passare il numero di telefono del mittente col prefisso (\"+39\").";
        /// <summary>
        /// Ends with a colon and space, so the fiscal code that found no match is appended directly
        /// after it.
        /// </summary>
        internal const string MultiDialogo_NoMatchFound = "Nessuna corrispondenza trovata per codice fiscale condominio: ";
        internal const string MultiDialogo_GetAuthorizationUuidSuccess = "Richiesta GetAuthorizationUuid completata";
        internal const string MultiDialogo_GetLoghiSuccess = "Richiesta GetLoghiApi completata";
        internal const string MultiDialogo_GetSmsSuccess = "Richiesta GetSmsAliasUuid completata";
        internal const string MultiDialogo_GetPhoneNumbersSuccess = "Richiesta GetPhoneNumbersApi completata";
        internal const string MultiDialogo_UploadSessionSuccess = "Creata sessione di upload con successo.";
        internal const string MultiDialogo_UploadSuccess = "Upload degli allegati completato con successo.";

        //Gestione esiti
        internal const string ErrorResponseFailedProcessing = "Errore sconosciuto nella risposta dell'API.";

        #region Graph

        /// <summary>
        /// Graph_AcquireSilentFailed and Graph_AcquireInteractiveFailed end with a colon and space,
        /// ready to have the error detail appended.
        /// </summary>
        internal const string Graph_AcquireSilentFailed = "Errore nell'acquisizione silente del Token: ";
        internal const string Graph_RequiredAcquireInteractive = "L'indirizzo email che si sta provando ad autenticare non è tra gli account presenti nella cache: necessaria autenticazione interattiva.";
        internal const string Graph_AcquireInteractiveFailed = "Errore nell'acquisizione interattiva del Token: ";

        #endregion

        #region OAuth2

        internal const string OAuth2_MissingCodeParam = "Authorization response malformato: manca il parametro 'code'.";
        internal const string OAuth2_MissingStateParam = "Authorization response malformato: manca il parametro 'state'.";
        internal const string OAuth2_TimeoutOrCancelled = "Operazione di autenticazione annullata per timeout o chiusura del browser.";
        internal const string OAuth2_AuthorizedDifferentEmail = "L'indirizzo email della licenza non corrisponde a quello autorizzato.";
        internal const string OAuth2_AccessTokenError = "Errore durante l'ottenimento dell'Access Token: fallita la deserializzazione dei dati di sessione, in quanto l'AccessToken non è stato elaborato correttamente.";
        internal const string OAuth2_RefreshTokenError = "Errore durante l'ottenimento del Refresh Token: fallita la deserializzazione dei dati di sessione, in quanto il RefreshToken non è stato elaborato correttamente.";
        internal const string OAuth2_MissingRefreshToken = "Refresh token non valorizzato, impossibile fare il refresh dell'Access token.";
        internal const string OAuth2_InvalidRequestForRefreshToken = "Refresh token non valido o scaduto.";
        /// <summary>
        /// Starts with a space and ends with a newline, so it can be appended to an existing
        /// description and any text added after it starts on a new line.
        /// </summary>
        internal const string OAuth2_CacheInvalidatedMessage = " Gestendo un AuthenticationException, la cache è stata invalidata: è possibile che i token ottenuti non siano validi o siano scaduti.\n";
        internal const string OAuth2_MissingRevokeTokenUrl = "RevokeTokenUrl non valorizzato.";

        #endregion

        #region Smtp

        internal const string Smtp_ServerError = "Timeout durante la connessione al server Smtp. Esempio cause: il server potrebbe essere momentaneamente non raggiungibile; il protocollo di connessione non è stato configurato correttamente etc.";
        internal const string Smtp_ServerConfigurationError = "Errore nella connessione al server Smtp, possibilmente causato da configurazione server errata (address, port etc)";
        internal const string Smtp_UserConfigurationError = "Errore nella connessione al server Smtp, possibilmente causato da informazioni utente errati (esempio: password invalida o scaduta).";
        internal const string Imap_ConfigurationError = "Errore nella connessione al server Imap, possibilmente causato da configurazione server errata (address, port etc)";
        internal const string Imap_UserConfigurationError = "Errore nella connessione al server Imap, possibilmente causato da informazioni utente errati (esempio: password invalida o scaduta).";
        internal const string Imap_AddressValidationError = "L'indirizzo del server IMAP non può essere vuoto.";
        internal const string Imap_PortValidationError = "La porta del server IMAP deve essere un numero significativo (solitamente 993).";
        internal const string Imap_MissingConfiguration = "Impossibile connettere Imap: non sono stati definiti i parametri di connessione.";

        internal const string NoMailsFound = "Nessun invio mail trovato con i criteri specificati.";
        internal const string TipoMailNonCorretto = "Il tipo di messaggio email non è valido.";
        internal const string SendingIntervalValidationError = "L'intervallo di invio dev'essere maggiore o uguale a 0.";
        /// <summary>
        /// Ends with a colon and space so the reason can follow.
        /// </summary>
        internal const string LicenzaInvalida = "La licenza fornita non è valida: ";

        /// <summary>
        /// Builds the not-found text for a single id; the id is inserted between single quotes as
        /// given, so a null id leaves the quotes empty.
        /// </summary>
        internal static string NoMailFound(string pId)
        {
            return "Nessuna invio mail trovato per Id '" + pId + "'.";
        }

        /// <summary>
        /// Header text for retrieving the sent emails of one send id, with the id in single quotes.
        /// </summary>
        internal static string GetEmailsForIdInvioHeader(string pIdInvio)
        {
            return "Recupero Email Inviate per IdInvio '" + pIdInvio + "'";
        }

        #endregion

        /// <summary>
        /// Both names are inserted as given: the postage type in quotes and the postalizer type
        /// without quotes.
        /// </summary>
        internal static string AffrancaturaNonSupportata(string pAffrancatura, string pPostalizzatore)
        {
            return $"L'affrancatura '{pAffrancatura}' non è supportata dal Postalizzatore di tipo {pPostalizzatore}.";
        }

        internal static string VettorePostaleNonSupportato(string pVettore, string pPostalizzatore)
        {
            return $"Il vettore postale '{pVettore}' non è supportato dal Postalizzatore di tipo {pPostalizzatore}.";
        }

        /// <summary>
        /// Appends the bollettino type and a closing period; a null type leaves just the prefix and
        /// the period.
        /// </summary>
        internal static string TipoBollettinoNonSupportato(string pTipoBollettino)
        {
            return "Tipo di bollettino non supportato: " + pTipoBollettino + ".";
        }

        /// <summary>
        /// The entity kind comes first, then its name in quotes, so "Logo" and "A" give "Logo 'A'
        /// non trovato su MultiDialogo".
        /// </summary>
        internal static string EntitàNonTrovataMultiDialogo(string pEntità, string pNomeEntità)
        {
            return pEntità + " '" + pNomeEntità + "' non trovato su MultiDialogo";
        }

        /// <summary>
        /// The type arrives as a number, so the message shows its numeric value; for example, 7
        /// gives "...non configurato: 7.".
        /// </summary>
        internal static string Builder_PostalizzatoreNonSupportato(int pTipoPostalizzatore)
        {
            return "Tipo postalizzatore non supportato o non configurato: " + pTipoPostalizzatore.ToString() + ".";
        }

        /// <summary>
        /// A null or empty detail ends the text with a period; otherwise a colon and the detail
        /// follow, so "timeout" gives "HttpRequest error: timeout".
        /// </summary>
        internal static string FormatHttpRequestError(string pAdditionalInfo = null)
        {
            return $"HttpRequest error" + (string.IsNullOrEmpty(pAdditionalInfo) ? "." : ": " + pAdditionalInfo);
        }

        /// <summary>
        /// Same pattern as FormatHttpRequestError: "Errore inatteso." without a detail, "Errore
        /// inatteso: x" with detail "x".
        /// </summary>
        internal static string UnexpectedError(string pAdditionalInfo = null)
        {
            return $"Errore inatteso" + (string.IsNullOrEmpty(pAdditionalInfo) ? "." : ": " + pAdditionalInfo);
        }

        internal static string NoBollettini(string pPostalizzatore)
        {
            return "Per Postalizzatore di tipo " + pPostalizzatore + " non sono ammessi invii di bollettini.";
        }

        internal static string InvioNonSupportato(string pPostalizzatore, string pTipoInvio)
        {
            return $"Per Postalizzatore di tipo {pPostalizzatore} non sono ammessi Invii di tipo {pTipoInvio}.";
        }

        /// <summary>
        /// Inserts the file name and the extension in quotes and the postalizer name without
        /// quotes.
        /// </summary>
        internal static string EstensioneFileNonSupportata(string pNomeFile, string pEstensione, string pPostalizzatore)
        {
            return $"Il documento '{pNomeFile}' ha estensione '{pEstensione}', che non è supportata dal Postalizzare {pPostalizzatore}.";
        }

        internal static string ErroreInviaDati(string pPostalizzatore)
        {
            return "Errore durante l'invio dei dati a " + pPostalizzatore;
        }

        #region OAuth2

        /// <summary>
        /// The provider's error text follows the fixed prefix unchanged.
        /// </summary>
        internal static string OAuth2_AuthError(string pError)
        {
            return $"Errore di autorizzazione: " + pError;
        }

        /// <summary>
        /// Shows the application's state value and the state received in the response side by side,
        /// for the case where the two differ.
        /// </summary>
        internal static string OAuth2_CSRFError(string pAppState, string pState)
        {
            return $"Stato applicativo, {pAppState}, diverso dallo stato della response, {pState}.";
        }

        #endregion

        /// <summary>
        /// nameof yields the member name "Sent" from MailKit's SpecialFolder, so the text names the
        /// lookup tried before the folder was searched by name.
        /// </summary>
        internal static string Imap_SentFolderNotFound(string pNomeCartella)
        {
            return $"Impossibile recuperare la cartella '{pNomeCartella}' dal server IMAP. Fallito precedentemente il tentativo di recupero mediante enumerato di MailKit {nameof(MailKit.SpecialFolder.Sent)}.";
        }

        /// <summary>
        /// Takes the property name, not its value.
        /// </summary>
        internal static string ImportoMinoreUgualeZero(string pNomeProprietà)
        {
            return "Il valore salvato nella proprietà " + pNomeProprietà + " dev'essere maggiore di 0.";
        }

        internal static string ValoreKeywordInvalido(string pKeyword)
        {
            return "Il valore associato alla keyword " + pKeyword + " non è valorizzato correttamente.";
        }

        internal static string Builder_TipoLicenzaNonSupportato(string pTipoLicenza, string pPostalizzatore)
        {
            return "Tipo Licenza non supportata da " + pPostalizzatore + ".";
        }

        /// <summary>
        /// Interpolation renders the enum value by its name, followed by the postalizer type.
        /// </summary>
        internal static string StatoNonDisponibile(eStatoInvio pValoreStato, string pPostalizzatore)
        {
            return $"Lo stato di {pValoreStato} non è disponibile per il Postalizzatore di tipo {pPostalizzatore}. Non possibile effettuare la richiesta.";
        }

        /// <summary>
        /// Without a postalizer name the datum leads the sentence; with one, the entity and
        /// postalizer come first, so "Mittente", "Indirizzo", "X" gives "Per Mittente, inviata
        /// mediante Postalizzatore di tipo X, Indirizzo è un dato obbligatorio.".
        /// </summary>
        internal static string DatoObbligatorioMancante(string pEntità, string pDato, string pPostalizzatore = null)
        {
            if (string.IsNullOrEmpty(pPostalizzatore))
                return pDato + " è un dato obbligatorio per " + pEntità + ".";

            return $"Per {pEntità}, inviata mediante Postalizzatore di tipo {pPostalizzatore}, {pDato} è un dato obbligatorio.";
        }

        /// <summary>
        /// Builds the interval from whichever bounds are present: only a start gives "...effettuati
        /// dal &lt;date&gt;", only an end gives "...effettuati  al &lt;date&gt;" with two spaces,
        /// and neither leaves a trailing space after "effettuati".
        /// </summary>
        internal static string GetEmailsDateInterval(DateTime? pDal, DateTime? pAl)
        {
            string dateInterval = string.Empty;
            // In .NET the "/" in this format is the current culture's date separator, so the
            // printed separator follows the culture in use.
            if (pDal != null)
                dateInterval += "dal " + pDal.Value.ToString("dd/MM/yyyy");
            if (pAl != null)
                dateInterval += " al " + pAl.Value.ToString("dd/MM/yyyy");

            return "Recupero Email Inviate per invii effettuati " + dateInterval;
        }
    }
}
