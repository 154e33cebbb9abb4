using Postalizzazione.ClassiStatiche;
using Postalizzazione.Licenze;
using Postalizzazione.Notifiers;
using Postalizzazione.OggettiPerFlusso;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.OggettiPerFlusso.Invii;
using Postalizzazione.ResponsesUnificate;
using TMaxCommon;
using Microsoft.Extensions.Logging;

namespace Postalizzazione
{
    public abstract class CPostalizzatore
    {
        /// <summary>
        /// Marks a postalizer that accepts every file extension. The constructor allows it only as
        /// the sole entry, and Valida(CInvio) skips the per-document extension check when it is
        /// present.
        /// </summary>
        protected const string WILDCARD_EXTENSION = ".*";

        #region Proprietà e Membri

        /// <summary>
        /// When true, Valida(CFlusso) requires FatturareA and validates it. When false, a supplied
        /// FatturareA only adds a warning.
        /// </summary>
        public abstract bool PrevedeFatturazione { get; protected set; }
        /// <summary>
        /// Must be non-empty and must be either exactly {".*"} or a list of concrete extensions.
        /// Entries are compared with CDocumento.Estensione through List.Contains, so matching is
        /// exact and case-sensitive: ".pdf" does not match ".PDF".
        /// </summary>
        public abstract List<string> EstensioniFileGestite { get; }
        public abstract List<Enum> InviiConNotifiche { get; }
        public abstract List<eTipoNotifica> NotificheSupportate { get; }
        /// <summary>
        /// States for which GetFlussiAsync returns a warning without querying the client.
        /// </summary>
        public abstract List<eStatoInvio> StatiNonDisponibili { get; }

        internal abstract IEnumMapper<TipoEmail> MapperEmail { get; }

        internal abstract IClientPostalizzazione CreaClientPostalizzazione();
        /// <summary>
        /// First step of PreparaInvio: builds the empty provider object that
        /// CompletaOggettoPerInvio then fills one send at a time.
        /// </summary>
        internal abstract COggettoPerInvio IstanziaOggettoPerInvio(CFlusso pFlusso);
        /// <summary>
        /// Last step of PreparaInvio: turns the filled object into the payload stored in
        /// datoAggiuntivo, which InviaAsync later hands unchanged to SendDataAsync.
        /// </summary>
        internal abstract Task<object> CompletaPreparazioneInvio(COggettoPerInvio pOggettoPerInvio, CancellationTokenSource? pCancellationToken = null);

        public CLicenza Licenza { get; set; }
        internal CNotifier Notifier { get; set; }
        /// <summary>
        /// Assigned outside the constructor. The session-data accessors, connection, login URL,
        /// send and query methods all dereference it, so it must be set before any of them runs.
        /// </summary>
        internal IClientPostalizzazione PostalizationClient { get; set; }
        public string GetSessionData()
        {
            return PostalizationClient.SessionData;
        }
        public void SetSessionData(string? pSessionData)
        {
            PostalizationClient.SessionData = pSessionData;
        }
        public bool AmbienteTest { get; set; }
        protected ILogger? Logger { get; set; }

        #endregion Proprietà e Membri

        #region Costruttori

        /// <summary>
        /// Rejects a null licence, or one whose IsValido result is an error, and puts the
        /// sub-result details in the message; a null IsValido result is accepted. It then checks
        /// the derived class's EstensioniFileGestite: {".*", ".pdf"} throws, {} throws, while
        /// {".*"} or {".pdf", ".p7m"} pass. The logger falls back to a new CLogger, so Logger is
        /// non-null after construction.
        /// </summary>
        public CPostalizzatore(CLicenza pLicenza, bool pAmbienteTest = false, ILogger? pLogger = null)
        {
            ArgumentNullException.ThrowIfNull(pLicenza, nameof(pLicenza));
            CEsitoOperazione esitoLicenza = pLicenza.IsValido();
            if (esitoLicenza != null && esitoLicenza.IsErrore)
                throw new ArgumentException("La licenza fornita non è valida: " + esitoLicenza.ElaboraSottoEsiti(true), nameof(pLicenza));
            if (EstensioniFileGestite.Contains(WILDCARD_EXTENSION) && EstensioniFileGestite.Count > 1)
                throw new InvalidOperationException($"La proprietà {nameof(EstensioniFileGestite)} non può contenere sia il wildcard '{WILDCARD_EXTENSION}' che altre estensioni.");
            if (EstensioniFileGestite.Count == 0)
                throw new InvalidOperationException($"La proprietà {nameof(EstensioniFileGestite)} non può essere vuota.");

            this.Licenza = pLicenza;
            this.AmbienteTest = pAmbienteTest;
            this.Logger = pLogger != null ? pLogger : new CLogger();
        }

        #endregion Costruttori

        #region Metodi Pubblici e Interfacce

        public Task<CEsitoOperazione> EffettuaConnessioneAsync(CancellationTokenSource? pCancellationToken = null)
        {
            return this.PostalizationClient.ConnectClientAsync(pCancellationToken);
        }

        public Task<CEsitoOperazione> RevocaAutorizzazioneAsync(CancellationTokenSource? pCancellationToken = null)
        {
            return this.PostalizationClient.RevokeAuthorizationAsync(pCancellationToken);
        }

        public static CBuilderPostalizzatore ConfiguraPostalizzatore()
        {
            return new CBuilderPostalizzatore();
        }

        /// <summary>
        /// Non-throwing variant of the builder. On success datoAggiuntivo holds the built
        /// postalizer, and any exception from the builder or from Build becomes an error result
        /// through AssegnaEsitoDaEccezione.
        /// </summary>
        public static TMaxCommon.CEsitoOperazione ConfiguraPostalizzatore(int pTipoPostalizzatore, CParametriPostalizzatore pParametri)
        {
            TMaxCommon.CEsitoOperazione risultatoConfigurazione = new TMaxCommon.CEsitoOperazione() { titolo = $"Configurazione Postalizzatore" };
            try
            {
                risultatoConfigurazione.datoAggiuntivo = new CBuilderPostalizzatore(pTipoPostalizzatore, pParametri).Build();
                risultatoConfigurazione.esito = TMaxCommon.EsitoOperazioneEnum.OK;
                risultatoConfigurazione.descrizione = $"Postalizzatore configurato correttamente.";
            }
            catch (Exception ex)
            {
                risultatoConfigurazione.AssegnaEsitoDaEccezione(ex);
            }
            return risultatoConfigurazione;
        }

        #endregion Metodi Pubblici e Interfacce

        #region Metodi Privati e Implementazioni

        /// <summary>
        /// Passes each send to ElaboraInvio in list order. The first exception stops the loop, so
        /// the sends after it stay unprocessed; the exception is logged and returned as an error
        /// result rather than thrown. Logger is non-null here because the constructor always
        /// assigns it.
        /// </summary>
        internal CEsitoOperazione CompletaOggettoPerInvio(CFlusso pFlusso, COggettoPerInvio pOggettoPerInvio)
        {
            CEsitoOperazione risultatoCompilazione = new CEsitoOperazione("Completa Oggetto per Invio", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno);
            try
            {
                foreach (CInvio invio in pFlusso.Invii)
                {
                    pOggettoPerInvio.ElaboraInvio(invio);
                }

            }
            catch (Exception ex)
            {
                Logger!.LogError(ex, "Errore durante la creazione dell'oggetto per l'invio.");
                risultatoCompilazione.AssegnaEsitoDaEccezione(ex);
            }
            return risultatoCompilazione;
        }
        /// <summary>
        /// Hook that InviaAsync runs after the send attempt, whether or not the send succeeded. A
        /// null result means there is nothing to report, and no sub-result is added.
        /// </summary>
        protected virtual CEsitoOperazione? PostInvio()
        {
            return null;
        }

        /// <summary>
        /// Builds the send object, then fills it and prepares notifications in the order chosen by
        /// Notifier.TipoNotifier, collecting each step as a sub-result. Any exception, including
        /// one from the abstract build steps, becomes an error result.
        /// </summary>
        internal async Task<CEsitoOperazione> PreparaInvio(CFlusso pFlusso, CancellationTokenSource? pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione("Preparazione Invio", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno);

            try
            {
                COggettoPerInvio oggettoPerInvio = IstanziaOggettoPerInvio(pFlusso);
                // A null Notifier makes the switch value null, so control falls to the default
                // branch, which then tells the null case apart from an unknown notifier type.
                switch (this.Notifier?.TipoNotifier)
                {
                    case eTipoNotifier.Nativo:
                        risultato.AggiungiSottoEsito(CompletaOggettoPerInvio(pFlusso, oggettoPerInvio));
                        risultato.AggiungiSottoEsito(Notifier.PreparaNotifiche(pFlusso, oggettoPerInvio.DestinatariInvio));
                        break;
                    // Order is reversed from the Nativo case: notifications are prepared from
                    // DestinatariInvio before the sends are processed into the object, while Nativo
                    // processes the sends first.
                    case eTipoNotifier.AdIntegrazione:
                        risultato.AggiungiSottoEsito(Notifier.PreparaNotifiche(pFlusso, oggettoPerInvio.DestinatariInvio));
                        risultato.AggiungiSottoEsito(CompletaOggettoPerInvio(pFlusso, oggettoPerInvio));
                        break;
                    default:
                        if (Notifier == null)
                        {
                            risultato.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.AVVISO, $"Notifier assente per il postalizzatore {GetType().Name}: l'invio prosegue senza preparazione notifiche."));
                            risultato.AggiungiSottoEsito(CompletaOggettoPerInvio(pFlusso, oggettoPerInvio));
                        }
                        else
                        {
                            // Only the top-level outcome is set here, and the send object is not
                            // filled. Execution still continues to CompletaPreparazioneInvio
                            // below, and the caller checks IsErrore afterwards.
                            risultato.AssegnaEsito(EsitoOperazioneEnum.ERRORE, TipoErroreEnum.Nessuno, $"TipoNotifier non supportato ({Notifier.TipoNotifier}) per il notifier {Notifier.GetType().Name}.");
                        }
                        break;
                }
                // Runs after every branch, including the unsupported-type one. Its payload becomes
                // datoAggiuntivo, which InviaAsync forwards to SendDataAsync.
                risultato.datoAggiuntivo = await this.CompletaPreparazioneInvio(oggettoPerInvio, pCancellationToken);

            }
            catch (Exception ex)
            {
                risultato.AssegnaEsitoDaEccezione(ex);
            }
            return risultato;
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first one. It checks flow validity,
        /// billing data as required by PrevedeFatturazione, each send through the protected
        /// overload, and, for paper postalizers, print-option consistency and logo use.
        /// </summary>
        public virtual CEsitoOperazione Valida(CFlusso pFlusso)
        {
            TMaxCommon.CEsitoOperazione validazione = new CEsitoOperazione("Validazione Flusso", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno);
            validazione.AggiungiSottoEsito(pFlusso.IsValido());
            if (this.PrevedeFatturazione)
            {
                if (pFlusso.FatturareA == null)
                    validazione.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, "Il flusso non contiene informazioni a chi fatturare."));
                else
                    validazione.AggiungiSottoEsito(pFlusso.FatturareA.IsValido());
            }
            else if (pFlusso.FatturareA != null)
            {
                validazione.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.AVVISO, "Il flusso contiene informazioni a chi fatturare, ma trattandosi di invio mediante provider email non verranno utilizzate."));
            }
            foreach (CInvio invio in pFlusso.Invii)
            {
                validazione.AggiungiSottoEsito(this.Valida(invio));
            }

            // The paper-specific checks look only at CInvioPostale sends, and
            // EnsureStesseOpzioniStampa runs only when EnsureSameSet is true.
            if (this is IPostalizzatoreCartaceo postalizzatoreCartaceo)
            {
                List<CInvioPostale> invii = pFlusso.GetInvii<CInvioPostale>();
                if (postalizzatoreCartaceo.EnsureSameSet)
                    validazione.AggiungiSottoEsito(postalizzatoreCartaceo.EnsureStesseOpzioniStampa(invii));

                // A logo name produces only warnings: one if this postalizer takes no logo, and
                // another if it takes one but the flow has no postal sends.
                if (!string.IsNullOrEmpty(pFlusso.NomeLogoInviiPostali))
                {
                    if (!postalizzatoreCartaceo.UsaLogo)
                    {
                        validazione.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.AVVISO, TipoErroreEnum.Nessuno, "Il Postalizzatore non prevede l'utilizzo di un logo per gli Invii Postali, ma il logo è stato specificato nel flusso."));
                    }
                    else if(invii.Count == 0)
                    {
                        validazione.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.AVVISO, TipoErroreEnum.Nessuno, "Nel flusso è stato specificato un logo ma non vi sono invii postali."));
                    }
                }

            }

            return validazione;

        }
        /// <summary>
        /// Adds one error per document whose extension is not handled, unless the wildcard is
        /// configured. With {".pdf"}, a document whose Estensione is ".docx" fails while a ".pdf"
        /// one passes.
        /// </summary>
        protected virtual CEsitoOperazione Valida(CInvio pInvio)
        {
            TMaxCommon.CEsitoOperazione validazione = new CEsitoOperazione("Validazione Invio", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno);
            validazione.AggiungiSottoEsito(pInvio.IsValido());
            if (pInvio is CInvioDocumentale invioDocumentale)
            {
                foreach (CDocumento documento in invioDocumentale.Documenti)
                {
                    if (!this.EstensioniFileGestite.Contains(WILDCARD_EXTENSION) && !this.EstensioniFileGestite.Contains(documento.Estensione))
                        validazione.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, CMessaggi.EstensioneFileNonSupportata(documento.NomeFile, documento.Estensione, this.GetType().Name)));
                }
            }
            // Postal sends need a paper postalizer. Otherwise the whole send result is set to
            // error, and no recipient is checked.
            if (pInvio is CInvioPostale invioPostale)
            {
                if (this is IPostalizzatoreCartaceo postalizzatoreCartaceo)
                {
                    foreach (CDestinatarioCartaceo destinatario in invioPostale.Destinatari)
                    {
                        // Each bad recipient adds its own failed sub-result, so every message is kept.
                        if (!postalizzatoreCartaceo.AffrancatureConsentite.Contains(destinatario.Affrancatura))
                            validazione.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, TipoErroreEnum.Nessuno, CMessaggi.AffrancaturaNonSupportata(destinatario.Affrancatura.ToString(), this.GetType().Name)));
                        // Carrier and postage are checked independently, so a single recipient can
                        // add two errors.
                        if (!postalizzatoreCartaceo.VettoriPostaliConsentiti.Contains(destinatario.Vettore))
                            validazione.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, TipoErroreEnum.Nessuno, CMessaggi.VettorePostaleNonSupportato(destinatario.Vettore.ToString(), this.GetType().Name)));
                    }
                }
                else
                    validazione.AssegnaEsito(EsitoOperazioneEnum.ERRORE, TipoErroreEnum.Nessuno, "Invii Postali non supportati da questo Postalizzatore.");
            }

            // Notification data is checked only when a notifier is attached; a null Notifier skips
            // this check, in line with PreparaInvio.
            if (this.Notifier != null)
                validazione.AggiungiSottoEsito(this.Notifier.ValidaDatiNotifiche(pInvio));
            return validazione;
        }
        /// <summary>
        /// Main send path. Licence and flow are both validated before the early return, so both
        /// outcomes are logged and attached; the second argument of AggiungiSottoEsito carries
        /// whether each one failed. A preparation error also stops before any network call.
        /// </summary>
        public async Task<CEsitoOperazione> InviaAsync(CFlusso pFlusso, CancellationTokenSource? pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione("InviaDati", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno);
            CEsitoOperazione esitoLicenza = Licenza.IsValidaPerInvio();
            CEsitoOperazione esitoValidazione = Valida(pFlusso);
            Logger.LoggaDaEsitoOperazione(esitoLicenza, "Esito validazione licenza");
            Logger.LoggaDaEsitoOperazione(esitoValidazione, "Esito validazione flusso");
            risultato.AggiungiSottoEsito(esitoLicenza, esitoLicenza.IsErrore);
            risultato.AggiungiSottoEsito(esitoValidazione, esitoValidazione.IsErrore);
            if (esitoLicenza.IsErrore || esitoValidazione.IsErrore)
                return risultato;

            CEsitoOperazione esitoPreparazione = await this.PreparaInvio(pFlusso, pCancellationToken);
            Logger.LoggaDaEsitoOperazione(esitoPreparazione, "Esito preparazione invio");
            risultato.AggiungiSottoEsito(esitoPreparazione);
            if (esitoPreparazione.IsErrore)
                return risultato;

            // Sends the payload produced by CompletaPreparazioneInvio. The provider identifier is
            // copied to the top-level result only on success, and PostInvio still runs after a
            // failed send.
            CEsitoOperazione esitoInvio = await this.PostalizationClient.SendDataAsync(esitoPreparazione.datoAggiuntivo, pCancellationToken);
            Logger.LoggaDaEsitoOperazione(esitoInvio, "Esito invio dati");
            risultato.AggiungiSottoEsito(esitoInvio);
            if (!esitoInvio.IsErrore)
            {
                risultato.identificativo = esitoInvio.identificativo;
            }
            CEsitoOperazione? operazioniPostInvio = this.PostInvio();
            if (operazioniPostInvio != null)
            {
                Logger.LoggaDaEsitoOperazione(operazioniPostInvio, "Esito operazioni post invio");
                risultato.AggiungiSottoEsito(operazioniPostInvio);
            }
            return risultato;
        }
        /// <summary>
        /// Default for postalizers without logo support: it returns a warning, never an error, and
        /// completes without awaiting anything. Derived classes can override it to query their
        /// provider.
        /// </summary>
        public virtual async Task<CEsitoOperazione> GetLoghi(CancellationTokenSource? pCancellationToken = null)
        {
            return new CEsitoOperazione("Recupero Loghi", EsitoOperazioneEnum.AVVISO, TipoErroreEnum.Nessuno, $"Il Postalizzatore {this.GetType().Name} non supporta il recupero dei loghi.");
        }

        /// <summary>
        /// Same default pattern as GetLoghi, here for SMS aliases.
        /// </summary>
        public virtual async Task<CEsitoOperazione> GetAliasesSms(CancellationTokenSource? pCancellationToken = null)
        {
            return new CEsitoOperazione("Recupero Aliases SMS", EsitoOperazioneEnum.AVVISO, TipoErroreEnum.Nessuno, $"Il Postalizzatore {this.GetType().Name} non supporta il recupero degli aliases SMS.");
        }
        /// <summary>
        /// Same default pattern as GetLoghi, here for phone numbers.
        /// </summary>
        public virtual async Task<CEsitoOperazione> GetPhoneNumbers(CancellationTokenSource? pCancellationToken = null)
        {
            return new CEsitoOperazione("Recupero Numeri di Telefono", EsitoOperazioneEnum.AVVISO, TipoErroreEnum.Nessuno, $"Il Postalizzatore {this.GetType().Name} non supporta il recupero dei numeri di telefono.");
        }

        public Task<CEsitoOperazione> GetUrlLoginAsync(CancellationTokenSource? pCancellationToken = null)
        {
            return this.PostalizationClient.GetUrlLoginAsync(pCancellationToken);
        }

        /// <summary>
        /// A null, empty or whitespace-only ID returns an error without contacting the client.
        /// Otherwise the ID is trimmed and the prepared result, carrying an empty
        /// CResponseDettagliInvio, is handed to the client. The result the client returns replaces
        /// it, and its description is rewritten from IsOk.
        /// </summary>
        public async Task<CEsitoOperazione> GetFlussoAsync(string? pIdInvio, CancellationTokenSource? pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione("GetStatoFlusso", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno)
            { datoAggiuntivo = new CResponseDettagliInvio() };

            string? invioId = pIdInvio?.Trim();
            if (string.IsNullOrWhiteSpace(invioId))
            {
                risultato.esito = EsitoOperazioneEnum.ERRORE;
                risultato.descrizione = "ID Invio non fornito.";
            }
            else
            {
                risultato = await this.PostalizationClient.GetFlussoAsync(risultato, invioId, pCancellationToken);
                risultato.descrizione = risultato.IsOk ? $"Recuperati dettagli flusso {invioId}." : $"Flusso {invioId} non trovato";
                Logger.LoggaDaEsitoOperazione(risultato, $"Recuperati dettagli flusso {invioId}.");
            }

            return risultato;
        }

        /// <summary>
        /// Every filter is checked before returning, so one call reports all invalid inputs at
        /// once. For example, Dal set to 10 March with Al set to 1 March, plus a pStato of 99 that
        /// matches no eStatoInvio member, gives two error sub-results.
        /// </summary>
        public virtual async Task<CEsitoOperazione> GetFlussiAsync(DateTime? pDal = default, DateTime? pAl = default, int? pStato = default, int? pTipoCanale = default, string? pCodiceFiscaleCondominio = null, CancellationTokenSource? pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione("Recupero Flussi", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno)
            { datoAggiuntivo = new CFlussiInviati() };

            // The order check is skipped when either date is missing, so an Al of
            // DateTime.MinValue never triggers this error.
            if (pDal.HasValue && pAl.HasValue && pAl != DateTime.MinValue)
            {
                if (pDal > pAl)
                {
                    risultato.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, $"La data Dal ({pDal}) è maggiore della data Al ({pAl})"));
                }
            }

            // Enum.IsDefined rejects integers that match no declared member, so the nullable casts
            // below only ever see defined values or null.
            if (pTipoCanale.HasValue && !Enum.IsDefined(typeof(eTipoCanale), pTipoCanale.Value))
            {
                risultato.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, $"Il Tipo Canale specificato ({pTipoCanale}) non è valido"));
            }
            if (pStato.HasValue && !Enum.IsDefined(typeof(eStatoInvio), pStato.Value))
            {
                risultato.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, $"Lo Stato specificato ({pStato}) non è valido"));
            }

            if (risultato.IsErrore)
                return risultato;

            eStatoInvio? stato = (eStatoInvio?)pStato;
            eTipoCanale? tipoCanale = (eTipoCanale?)pTipoCanale;

            // A state the provider cannot filter on ends the call with a warning, before any date
            // is corrected or the client is queried.
            if (stato.HasValue && StatiNonDisponibili.Contains(stato.Value))
            {
                risultato.esito = EsitoOperazioneEnum.AVVISO;
                risultato.descrizione = CMessaggi.StatoNonDisponibile(stato.Value, this.GetType().Name);
                return risultato;
            }

            // The client may adjust the range to what its provider accepts. The description built
            // below reports these corrected dates, formatted as dd/MM/yyyy, while state and
            // channel are shown as their raw integers.
            DateTime? dal = this.PostalizationClient.CorreggiDataDal(pDal);

            DateTime? al = this.PostalizationClient.CorreggiDataAl(pAl);

            List<string> parametri = new List<string>();
            if (dal.HasValue)
                parametri.Add($"Dal: {dal.Value:dd/MM/yyyy}");
            if (al.HasValue)
                parametri.Add($"Al: {al.Value:dd/MM/yyyy}");
            if (pStato.HasValue)
                parametri.Add($"Stato: {pStato.Value}");
            if (pTipoCanale.HasValue)
                parametri.Add($"Canale: {pTipoCanale.Value}");
            if (!string.IsNullOrEmpty(pCodiceFiscaleCondominio))
                parametri.Add($"Codice Fiscale: {pCodiceFiscaleCondominio}");

            // Appended to the description the constructor set, not substituted for it.
            risultato.descrizione += parametri.Count > 0 ? $"Parametri utilizzati | {string.Join(" - ", parametri)}" : "Nessun parametro passato";

            // The client receives the prepared result, with its empty CFlussiInviati, and returns
            // the result that this method logs and returns.
            risultato = await this.PostalizationClient.GetFlussiAsync(risultato, dal, al, stato, tipoCanale, pCodiceFiscaleCondominio, pCancellationToken);

            Logger.LoggaDaEsitoOperazione(risultato, "Recupero lista flussi inviati.");

            return risultato;
        }
        #endregion Metodi Privati e Implementazioni
    }
}
