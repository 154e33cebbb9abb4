/*
 * Connects the generic postal pipeline to one remote service that handles email, paper mail and
 * SMS. The constructor builds the API client once, and every later step reaches it through
 * PostalizationClient. Flow validation keeps SMS sends apart from email/postal sends, so
 * IstanziaOggettoPerInvio fills only one of two payloads. CompletaPreparazioneInvio first sets who
 * is billed, then runs the matching preparation. That preparation resolves remote identifiers for
 * logos, payment authorisation, uploaded files and the SMS sender, using the filtered lists from
 * GetLoghi, GetAliasesSms and GetPhoneNumbers. The Codifica/Se helpers turn enum values into the
 * service's strings or flags and throw for any value they do not handle.
 */
using Microsoft.Extensions.Logging;

using Postalizzazione.ClassiStatiche;
using Postalizzazione.Licenze;
using Postalizzazione.MultiDialogo.ApiResponse;
using Postalizzazione.Notifiers;
using Postalizzazione.OggettiPerFlusso;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.OggettiPerFlusso.Invii;
using System.Net.Http;
using System.Text;

using RalneVel;

using TMaxCommon;

namespace Postalizzazione.MultiDialogo
{
    /// <summary>
    /// Combines the base postalizer with the paper-mail interface, so it serves email and SMS flows
    /// as well as postal ones.
    /// </summary>
    public class CPostalizzatoreMultiDialogo : CPostalizzatore, IPostalizzatoreCartaceo
    {
        public override List<string> EstensioniFileGestite => [".pdf"];
        public override List<eTipoNotifica> NotificheSupportate => [eTipoNotifica.Email];
        /// <summary>
        /// Holds the certified email type plus the same six postage types listed in
        /// AffrancatureConsentite, so every allowed postage type carries notifications.
        /// </summary>
        public override List<Enum> InviiConNotifiche => [TipoEmail.Certificata, Affrancatura.Raccomandata, Affrancatura.Raccomandata1, Affrancatura.RaccomandataAR, Affrancatura.Raccomandata1AR, Affrancatura.Prioritaria4, Affrancatura.MultiBox];
        /// <summary>
        /// Sends in the DaValidare state are reported as unavailable for this service.
        /// </summary>
        public override List<eStatoInvio> StatiNonDisponibili => [eStatoInvio.DaValidare];
        public override bool PrevedeFatturazione { get; protected set; } = true;

        /// <summary>
        /// Explicit interface implementation, so this value is visible only through an
        /// IPostalizzatoreCartaceo reference.
        /// </summary>
        bool IPostalizzatoreCartaceo.EnsureSameSet => true;
        public bool UsaLogo => true;

        /// <summary>
        /// Only one carrier is allowed, and CodificaStringaVettorePostale encodes only that
        /// carrier.
        /// </summary>
        public List<Vettore> VettoriPostaliConsentiti { get; } = [Vettore.PosteItaliane];

        public List<Affrancatura> AffrancatureConsentite { get; } = [
            Affrancatura.RaccomandataAR,
            Affrancatura.Prioritaria4,
            Affrancatura.Raccomandata,
            Affrancatura.Raccomandata1,
            Affrancatura.Raccomandata1AR,
            Affrancatura.MultiBox
            ];
        /// <summary>
        /// Expression-bodied, so each read creates a new mapper instance.
        /// </summary>
        public IEnumMapper<Affrancatura> MapperAffrancature => new CMapperAffrancatureMultiDialogo();
        /// <summary>
        /// Valida(CInvio) checks this limit against each recipient's text after keyword
        /// substitution.
        /// </summary>
        public readonly int LIMITE_TESTO_SMS = 450; //https://developer.multidialog.it/docs/send-an-sms#message-rules
        /// <summary>
        /// Like MapperAffrancature, each read returns a new mapper.
        /// </summary>
        internal override IEnumMapper<TipoEmail> MapperEmail => new CMapperTipoEmailMultiDialogo();

        /// <summary>
        /// The API key and application name are required: null or empty values throw
        /// ArgumentException before the client exists. A null timeout falls back to 7200 seconds.
        /// The key, application header and timeout are applied only when the created client is a
        /// CApiClientMultiDialogo.
        /// </summary>
        public CPostalizzatoreMultiDialogo(CLicenzaServizioPostalizzazione pLicenza, string pApiKey, string pNomeApplicativo, string? pSessionData = null, int? pTimeoutInvioInSecondi = null, bool pAmbienteTest = false, ILogger? pLogger = null) : base(pLicenza, pAmbienteTest, pLogger)
        {
            ArgumentException.ThrowIfNullOrEmpty(pApiKey);
            ArgumentException.ThrowIfNullOrEmpty(pNomeApplicativo);
            // Session data is applied after the client is created and before its key, header and
            // timeout are set.
            PostalizationClient = CreaClientPostalizzazione(); SetSessionData(pSessionData); if (PostalizationClient is CApiClientMultiDialogo client)
            {
                client.Config.ApiKey = pApiKey;
                client.SetHeaderApplicationName(pNomeApplicativo);
                client.TimeoutInvioInSecondi = pTimeoutInvioInSecondi ?? 7200;
            }

            //notifiche.
            Notifier = new CNotifierIntegration(this);
            // Email notifications are set up for postal and email sends only; SMS sends get no
            // notification configuration here.
            Notifier.AggiungiConfigurazione<CInvioPostale>([eTipoNotifica.Email]);
            Notifier.AggiungiConfigurazione<CInvioEmail>([eTipoNotifica.Email]);
        }


        /// <summary>
        /// Null and every carrier other than PosteItaliane throw ArgumentOutOfRangeException. For
        /// null, the message shows the text "null" instead of the value.
        /// </summary>
        public string CodificaStringaVettorePostale(Vettore? pVettore)
        {
            var result = pVettore switch
            {
                Vettore.PosteItaliane => "PT",
                _ => throw new ArgumentOutOfRangeException(nameof(pVettore), CMessaggi.VettorePostaleNonSupportato(pVettore?.ToString() ?? "null", nameof(CPostalizzatoreMultiDialogo))),
            };
            return result;
        }
        /// <summary>
        /// Maps Fronte to false and FronteRetro to true, as the service's double-sided flag; any
        /// other value throws.
        /// </summary>
        internal bool SeFronteRetro(Impaginazione pImpaginazione)
        {
            var result = pImpaginazione switch
            {
                Impaginazione.Fronte => false,
                Impaginazione.FronteRetro => true,
                _ => throw new ArgumentOutOfRangeException(nameof(pImpaginazione), $"Tipo di impaginazione non supportato: {pImpaginazione}"),
            };

            return result;
        }
        /// <summary>
        /// Only Graffetta turns stapling on. Nessuna turns it off, and any other value throws.
        /// </summary>
        internal bool SePinzatura(Pinzatura pPinzatura)
        {
            var result = pPinzatura switch
            {
                Pinzatura.Nessuna => false,
                Pinzatura.Graffetta => true,
                _ => throw new ArgumentOutOfRangeException(nameof(pPinzatura), $"Tipo di pinzatura non supportato: {pPinzatura}"),
            };

            return result;
        }
        /// <summary>
        /// Produces the service's colour codes "bw" or "color"; an unmapped value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal string CodificaStringaColore(Colore pColore)
        {
            var result = pColore switch
            {
                Colore.BiancoNero => "bw",
                Colore.Colore => "color",
                _ => throw new ArgumentOutOfRangeException(nameof(pColore), $"Tipo di colore non supportato: {pColore}"),
            };

            return result;
        }
        /// <summary>
        /// Passes A3 and A4 through as plain text; any other format throws.
        /// </summary>
        internal string CodificaStringaFormato(Formato pFormato)
        {
            return pFormato switch
            {
                Formato.A3 => "A3",
                Formato.A4 => "A4",
                _ => throw new ArgumentOutOfRangeException(nameof(pFormato), $"Tipo di Formato non supportato: {pFormato}")
            };

        }
        /// <summary>
        /// Maps the two bank-slip kinds to the service's payment-order codes; any other kind throws
        /// with a shared message.
        /// </summary>
        internal string CodificaStringaTipoBollettino(eTipoBollettino pTipoBollettino)
        {
            var result = pTipoBollettino switch
            {
                eTipoBollettino.Postale896 => "IT-POSTAL-ORDER-896",
                eTipoBollettino.Postale451 => "IT-POSTAL-ORDER-451",
                _ => throw new ArgumentOutOfRangeException(nameof(pTipoBollettino), CMessaggi.TipoBollettinoNonSupportato(pTipoBollettino.ToString())),
            };
            return result;
        }

        internal override CApiClientMultiDialogo CreaClientPostalizzazione()
        {
            // The cast on null picks the communicator constructor that takes an
            // IHttpClientFactory. Passing this lets the client reach the postalizer.
            return new CApiClientMultiDialogo(this, new CHttpCommunicatorHttpClient((IHttpClientFactory?)null), Logger);
        }

        /// <summary>
        /// Billing customer and billing type come from the flow's FatturareA. If the flow has even
        /// one SMS send, only DatiSms is built; otherwise only DatiEmailPostale is built.
        /// Valida(CFlusso) rejects flows that mix the two, so one payload covers the whole flow.
        /// </summary>
        internal override COggettoPerInvio IstanziaOggettoPerInvio(CFlusso pFlusso)
        {
            var licenza = (CLicenzaServizioPostalizzazione)Licenza;
            var result = new CInvioMultiDialogo()
            {
                ClienteFatturazione = pFlusso.FatturareA.Nominativo.GetCodificaFiscale(),
                TipoFatturazione = pFlusso.FatturareA.Tipo,
            };
            if (pFlusso.GetInvii<CInvioSMS>().Count > 0)
            {
                result.DatiSms = new(this);
                // Both the alias and the number are copied. PreparaInvioSms later uses the alias
                // when it is non-empty and otherwise looks up the number.
                result.DatiSms.data.attributes.sender.aliasSender = licenza.Telefono.Alias;
                result.DatiSms.data.attributes.sender.phoneNumber = licenza.Telefono.Numero;
            }
            else
            {
                result.DatiEmailPostale = new(this);
                result.DatiEmailPostale.data.attributes.sender.companyName = licenza.Nominativo.GetDenominazione(" ");
                result.DatiEmailPostale.data.attributes.sender.streetAddress = licenza.IndirizzoPostale.GetIndirizzoCompleto(" ");
                result.DatiEmailPostale.data.attributes.sender.admLvl3 = licenza.IndirizzoPostale.Comune;
                result.DatiEmailPostale.data.attributes.sender.admLvl2 = licenza.IndirizzoPostale.Provincia;
                // The country code is sent in lower case, for example "IT" becomes "it".
                result.DatiEmailPostale.data.attributes.sender.countryCode = licenza.IndirizzoPostale.Nazione.ToLower();
                result.DatiEmailPostale.data.attributes.sender.zipCode = licenza.IndirizzoPostale.CAP;
                result.DatiEmailPostale.data.attributes.sender.vatCode = licenza.Nominativo.PartitaIva;
                result.DatiEmailPostale.data.attributes.sender.fiscalCode = licenza.Nominativo.CodiceFiscale;
                result.DatiEmailPostale.data.attributes.sender.email = new Email()
                {
                    displayAddress = licenza.IndirizzoEmail.Indirizzo,
                    certifiedAddress = licenza.IndirizzoPec?.Indirizzo
                };
                // The notification address is added only when the license has one, so a missing
                // EmailNotifiche leaves the list as built.
                if (licenza.EmailNotifiche?.Indirizzo != null)
                    result.DatiEmailPostale.data.attributes.sender.email.notificationAddresses.Add(licenza.EmailNotifiche.Indirizzo);

                result.DatiEmailPostale.data.attributes.topic = pFlusso.Descrizione;

                // Only the logo name is stored here; PreparaInvioEmailPostale turns it into the
                // remote logo identifier.
                if (!string.IsNullOrEmpty(pFlusso.NomeLogoInviiPostali))
                {
                    result.DatiEmailPostale.data.attributes.options.postal.envelope.NomeLogo = pFlusso.NomeLogoInviiPostali;
                }
            }

            return result;
        }

        /// <summary>
        /// Runs the base checks first, then adds an error when the flow has email/postal sends and
        /// SMS sends together. For example, 2 email sends and 1 SMS send fail, while 0 email/postal
        /// sends and 3 SMS sends pass.
        /// </summary>
        public override CEsitoOperazione Valida(CFlusso pFlusso)
        {
            CEsitoOperazione result = base.Valida(pFlusso);

            if ((pFlusso.GetInvii<CInvioEmail>().Count + pFlusso.GetInvii<CInvioPostale>().Count > 0) && pFlusso.GetInvii<CInvioSMS>().Count > 0)
            {
                result.AggiungiSottoEsito(new(EsitoOperazioneEnum.ERRORE, "Non è possibile avere nello stesso flusso invii sia email/postali che sms."), true);
            }

            return result;
        }

        /// <summary>
        /// Adds service-specific errors and warnings to the base per-send result. Every sub-result
        /// is added with the same flag, so the merged outcome reflects the worst of them.
        /// </summary>
        protected override CEsitoOperazione Valida(CInvio pInvio)
        {
            CEsitoOperazione result = base.Valida(pInvio);
            var licenza = (CLicenzaServizioPostalizzazione)Licenza;

            var invioSMS = pInvio as CInvioSMS;

            if (invioSMS != null)
            {
                // An SMS send needs a flow description, or it gets an error.
                if (string.IsNullOrEmpty(invioSMS.Flusso.Descrizione))
                    result.AggiungiSottoEsito(new(EsitoOperazioneEnum.ERRORE, CMessaggi.DatoObbligatorioMancante(nameof(CInvioSMS), nameof(CFlusso.Descrizione), this.GetType().Name)), true);

                // For each recipient, a StringBuilder starts from the SMS text, and each keyword
                // is replaced in turn before the length is measured. For example, "Gentile {NOME}"
                // has 14 characters; a 440-character value for {NOME} gives 448 and passes, while
                // a 443-character value gives 451 and fails. A recipient with no keywords is
                // checked on the raw text.
                foreach (CDestinatario dest in invioSMS.Destinatari.Where(dest => dest.Keywords.Aggregate(new StringBuilder(invioSMS.Testo), (sb, kw) => sb.Replace(kw.Key, kw.Value)).Length > LIMITE_TESTO_SMS))
                {
                    result.AggiungiSottoEsito(new(EsitoOperazioneEnum.ERRORE, $"Il testo dell'SMS per il destinatario {dest.Identificativo} supera i {LIMITE_TESTO_SMS} caratteri, limite massimo previsto da MultiDialogo per messaggi SMS."), true);
                }

                // Without an alias, the sender number must start with '+'. A number with the
                // country prefix passes; a bare national number fails.
                if (string.IsNullOrEmpty(licenza.Telefono.Alias) && !licenza.Telefono.Numero.StartsWith('+'))
                {
                    result.AggiungiSottoEsito(new(EsitoOperazioneEnum.ERRORE, "Per MultiDialogo, se non si prevede di effettuare l'invio con un Alias Sms, è obbligatorio passare il numero di telefono del mittente col prefisso (\"+39\")."), true);
                }
            }

            var invioDoc = pInvio as CInvioDocumentale;
            if (invioDoc != null)
            {
                // Print options on documents only produce a warning, because this service ignores
                // them.
                if (invioDoc.Documenti.Count(x => x.OpzioniStampa != null) > 0)
                {
                    result.AggiungiSottoEsito(new(EsitoOperazioneEnum.AVVISO, "Sono presenti documenti che contengono opzioni di stampa, che non sono utilizzate per l'invio via MultiDialogo."), true);
                }
                // Bank slips are accepted only on postal sends; on any other document send they
                // are an error.
                if (invioDoc.Bollettini.Count > 0 && invioDoc is not CInvioPostale)
                {
                    result.AggiungiSottoEsito(new(EsitoOperazioneEnum.ERRORE, "Per MultiDialogo, l'invio dei bollettini è possibile solo mediante Invio Postale."), true);
                }
                if (invioDoc is CInvioEmail invioMail)
                {
                    // This check runs only when the sender's PEC is missing or fails validation.
                    // It then casts every recipient to CDestinatarioEmail and rejects the send if
                    // any recipient has a certified address, either as its main email or as its
                    // notification email.
                    if (licenza.IndirizzoPec == null || licenza.IndirizzoPec.IsValido().IsErrore)
                    {
                        if (invioMail.Destinatari.Any(dest => ((CDestinatarioEmail)dest).Email.Tipo == TipoEmail.Certificata || dest.Notifiche.Email.Tipo == TipoEmail.Certificata))
                        {
                            result.AggiungiSottoEsito(new(EsitoOperazioneEnum.ERRORE, "Per MultiDialogo è richiesto che, se vi sono destinatari con Pec, sia valido l'indirizzo Pec del Mittente."), true);
                        }
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Runs three steps in order: logo, payment authorisation, then file upload. It returns the
        /// gathered result as soon as a step fails, so later steps never run on a partial object.
        /// Unlike PreparaInvioSms it has no catch, so exceptions from the client reach the caller.
        /// </summary>
        internal async Task<CEsitoOperazione> PreparaInvioEmailPostale(CInvioMultiDialogoEmailPostale pOggettoPerInvio, CancellationTokenSource? pCancellationToken = null)
        {
            var risultato = new CEsitoOperazione("Prepara invio Email/Postale", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno);
            var apiClient = ((CApiClientMultiDialogo)PostalizationClient);

            //assegna logo
            if (pOggettoPerInvio.data.attributes.recipients.Any(x => x.carrier?.channel == "sendposta") && !string.IsNullOrEmpty(pOggettoPerInvio.data.attributes.options.postal.envelope.NomeLogo))
            {
                var logoResponse = await GetLoghi(pCancellationToken);
                risultato.AggiungiSottoEsito(logoResponse, true);
                if (logoResponse.IsErrore)
                {
                    return risultato;
                }
                else
                {
                    // Only approved logos come back from GetLoghi, so a logo that exists but is
                    // not approved ends up as "not found". The match is by exact name.
                    var logo = ((List<CLogo>)logoResponse.datoAggiuntivo).Where(x => x.Nome == pOggettoPerInvio.data.attributes.options.postal.envelope.NomeLogo).FirstOrDefault();
                    if (logo == null)
                    {
                        risultato.AggiungiSottoEsito(new(EsitoOperazioneEnum.ERRORE, CMessaggi.EntitàNonTrovataMultiDialogo("Logo", pOggettoPerInvio.data.attributes.options.postal.envelope.NomeLogo)), true);
                        return risultato;
                    }
                    else
                    {
                        pOggettoPerInvio.data.attributes.options.postal.envelope.watermarkUuid = logo.Identificativo;
                        if (string.IsNullOrEmpty(pOggettoPerInvio.data.attributes.options.postal.envelope.watermarkUuid)) //se passo una stringa vuota, la response torna BAD REQUEST.
                        {
                            pOggettoPerInvio.data.attributes.options.postal.envelope.disableWatermark = true;
                        }
                    }
                }
            }

            //assegna uuid autorizzazione se serve
            if (pOggettoPerInvio.data.attributes.recipients.Any(x => x.attachments.payments.Count > 0))
            {
                var authResponse = await apiClient.GetAuthorizationUuidAsync(pCancellationToken);
                risultato.AggiungiSottoEsito(authResponse, true);
                // This checks the merged result, not only authResponse, so an error added earlier
                // also stops here.
                if (risultato.IsErrore)
                {
                    return risultato;
                }
                else
                {
                    pOggettoPerInvio.AssegnaAutorizzazioneBollettini(authResponse.identificativo);
                }
            }

            // An upload session is always created, even when the logo and authorisation steps were
            // skipped.
            var createUploadSession = await apiClient.CreaUploadSessionAsync(pCancellationToken);
            risultato.AggiungiSottoEsito(createUploadSession, true);
            if (risultato.IsErrore)
            {
                return risultato;
            }

            // Each file path is made absolute before upload, so relative paths resolve against the
            // current working directory.
            var percorsiFiles = pOggettoPerInvio.data.attributes.attachments.files.Select(f => Path.GetFullPath(f.PercorsoSuDisco)).ToList();
            var uploadAllegatiResponse = await apiClient.UploadAllegatiAsync(percorsiFiles, createUploadSession.identificativo, pCancellationToken);
            risultato.AggiungiSottoEsito(uploadAllegatiResponse, true);
            if (risultato.IsErrore)
            {
                return risultato;
            }

            // The session identifier and the dictionary from the upload response are handed to the
            // send object, which rewrites its attachment references.
            pOggettoPerInvio.ProcessaAllegati(createUploadSession.identificativo, ((Dictionary<string, string>)uploadAllegatiResponse.datoAggiuntivo));

            return risultato;
        }

        /// <summary>
        /// Resolves the remote identifier for the SMS sender. If aliasSender is set, it looks up
        /// the alias and fills aliasUuid; otherwise it looks up the sender number and fills
        /// phoneNumberUuid. A missing match is an error. Exceptions are caught and turned into the
        /// returned result.
        /// </summary>
        internal async Task<CEsitoOperazione> PreparaInvioSms(CInvioMultiDialogoSms pOggettoPerInvio, CancellationTokenSource? pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione("Prepara invio Sms", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno);

            try
            {
                //associo AliasUuid o PhoneNumberUuid da passare nell'invio dell'SMS
                if (!string.IsNullOrEmpty(pOggettoPerInvio.data.attributes.sender.aliasSender))
                {
                    var smsAliasResponse = await GetAliasesSms(pCancellationToken);
                    risultato.AggiungiSottoEsito(smsAliasResponse, true);
                    if (smsAliasResponse.IsErrore)
                    {
                        return risultato;
                    }
                    else
                    {
                        // Only aliases with status COMPLETED are in this list, and the match on
                        // the alias text is exact.
                        var alias = ((List<CAliasSms>)smsAliasResponse.datoAggiuntivo).FirstOrDefault(x => x.Alias == pOggettoPerInvio.data.attributes.sender.aliasSender);
                        if (alias == null)
                        {
                            risultato.AggiungiSottoEsito(new(EsitoOperazioneEnum.ERRORE, CMessaggi.EntitàNonTrovataMultiDialogo("Alias Sms", pOggettoPerInvio.data.attributes.sender.aliasSender)), true);
                            return risultato;
                        }
                        else
                        {
                            pOggettoPerInvio.data.attributes.sender.aliasUuid = alias.Identificativo;
                        }
                    }
                }
                else
                {
                    var phoneNumberResponse = await GetPhoneNumbers(pCancellationToken);
                    risultato.AggiungiSottoEsito(phoneNumberResponse, true);
                    if (phoneNumberResponse.IsErrore)
                    {
                        return risultato;
                    }
                    else
                    {
                        // Only opted-in numbers are listed, and the number must match exactly as
                        // stored in the license.
                        var phoneNumber = ((List<CPhoneNumber>)phoneNumberResponse.datoAggiuntivo).FirstOrDefault(x => x.Numero == pOggettoPerInvio.data.attributes.sender.phoneNumber);
                        if (phoneNumber == null)
                        {
                            risultato.AggiungiSottoEsito(new(EsitoOperazioneEnum.ERRORE, CMessaggi.EntitàNonTrovataMultiDialogo("Numero di telefono", pOggettoPerInvio.data.attributes.sender.phoneNumber)), true);
                            return risultato;
                        }
                        else
                        {
                            pOggettoPerInvio.data.attributes.sender.phoneNumberUuid = phoneNumber.Identificativo;
                        }
                    }
                }
            }
            catch (Exception ex) { risultato.AssegnaEsitoDaEccezione(ex); }

            return risultato;
        }

        /// <summary>
        /// Returns the same object it was given, now carrying the billing user and the resolved
        /// remote identifiers.
        /// </summary>
        internal override async Task<object> CompletaPreparazioneInvio(COggettoPerInvio pOggettoPerInvio, CancellationTokenSource? pCancellationToken = null)
        {
            var oggettoPerInvio = (CInvioMultiDialogo)pOggettoPerInvio;

            // Condominium billing first tells the service which customer to bill; any other
            // billing goes back to the studio's own user. The Generico error code (no sub-user
            // with that fiscal code) is downgraded to a warning so that it does not abort, while
            // any other error throws and stops preparation.
            if (oggettoPerInvio.TipoFatturazione == Postalizzazione.OggettiPerFlusso.TipoFatturareA.Condominio)
            {
                // This call runs only for condominium billing and passes the fiscal code stored by
                // IstanziaOggettoPerInvio.
                var esito = await ((CApiClientMultiDialogo)PostalizationClient).SetUserIdUrlAsync(((CInvioMultiDialogo)pOggettoPerInvio).ClienteFatturazione, pCancellationToken);
                if (esito.codiceErrore == TipoErroreEnum.Generico) esito.esito = EsitoOperazioneEnum.AVVISO;
                if (esito.IsErrore)
                    throw new Exception($"Errore impostazione userIdUrl per fatturazione a condominio {oggettoPerInvio.ClienteFatturazione}: {esito.descrizione}");
            }
            else
                ((CApiClientMultiDialogo)PostalizationClient).ReimpostaUserIdUrl();


            // Email/postal data takes priority. SMS data is prepared only when there is no
            // email/postal data, and an object with neither throws. A failed preparation step
            // (logo, authorisation, upload, SMS sender) throws too, so nothing is sent.
            CEsitoOperazione esitoPreparazione;
            switch (oggettoPerInvio.DatiEmailPostale != null)
            {
                case true:
                    esitoPreparazione = await PreparaInvioEmailPostale(oggettoPerInvio.DatiEmailPostale, pCancellationToken);
                    break;

                default:
                    if (oggettoPerInvio.DatiSms != null)
                    {
                        esitoPreparazione = await PreparaInvioSms(oggettoPerInvio.DatiSms, pCancellationToken);
                        break;
                    }
                    else
                        throw new InvalidOperationException("Nessun dato da inviare. Oggetto per invio non impostato correttamente.");
            }
            // The exception message joins all sub-results of the failed preparation.
            if (esitoPreparazione.IsErrore)
                throw new Exception(esitoPreparazione.ElaboraSottoEsiti(true));
            return oggettoPerInvio;
        }

        /// <summary>
        /// On success, the raw response in datoAggiuntivo is replaced by a list of CLogo holding
        /// only logos with status "APPROVED". On any other outcome the value is left unchanged, so
        /// callers cast to List&lt;CLogo&gt; only when the result is not an error.
        /// </summary>
        public async override Task<CEsitoOperazione> GetLoghi(CancellationTokenSource? pCancellationToken = null)
        {
            var client = (CApiClientMultiDialogo)PostalizationClient;
            var risultato = await client.GetLoghiApiAsync(pCancellationToken);
            if (risultato.IsOk)
            {
                risultato.datoAggiuntivo = ((CLogoResponse)risultato.datoAggiuntivo).data.Where(logo => logo.attributes.statusCode == "APPROVED").Select(logo => new CLogo(logo)).ToList();
            }
            return risultato;
        }

        /// <summary>
        /// Same pattern as GetLoghi: on success, datoAggiuntivo becomes a List&lt;CAliasSms&gt;
        /// with only aliases whose status is "COMPLETED".
        /// </summary>
        public async override Task<CEsitoOperazione> GetAliasesSms(CancellationTokenSource? pCancellationToken = null)
        {
            var client = (CApiClientMultiDialogo)PostalizationClient;
            var risultato = await client.GetSmsAliasApiAsync(pCancellationToken);
            if (risultato.IsOk)
            {
                risultato.datoAggiuntivo = ((CSmsAliasesResponse)risultato.datoAggiuntivo).data.Where(smsAlias => smsAlias.attributes.status == "COMPLETED").Select(smsAlias => new CAliasSms(smsAlias)).ToList();
            }
            return risultato;
        }

        /// <summary>
        /// Same pattern again: on success, datoAggiuntivo becomes a List&lt;CPhoneNumber&gt; with
        /// only numbers whose status is "opted-in". PreparaInvioSms searches this list.
        /// </summary>
        public async override Task<CEsitoOperazione> GetPhoneNumbers(CancellationTokenSource? pCancellationToken = null)
        {
            var client = (CApiClientMultiDialogo)PostalizationClient;
            var risultato = await client.GetPhoneNumbersApiAsync(pCancellationToken);
            if (risultato.IsOk)
            {
                risultato.datoAggiuntivo = ((CPhoneNumbersResponse)risultato.datoAggiuntivo).data.Where(phoneNumber => phoneNumber.attributes.status == "opted-in").Select(phoneNumber => new CPhoneNumber(phoneNumber)).ToList();
            }
            return risultato;
        }
    }
}
