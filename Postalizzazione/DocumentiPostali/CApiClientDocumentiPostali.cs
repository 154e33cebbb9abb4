/*
 * Acts as the HTTP client for a postal-dispatch web service. It logs in with the licence
 * credentials to obtain a bearer token, uploads a flow file, and queries the list and the details
 * of submitted batches ("distinte"), translating the service's codes into the program's channel
 * and status enums. Session state is the OAuth access token, exposed as JSON through SessionData
 * so it can be saved and restored. DoLogin fills the token, NeedRefreshToken decides when it is
 * stale, and RefreshTokenHandler logs in again. All requests here go through the base SendAsync,
 * and ResponseHandler rewrites failed responses by parsing the service's two error shapes.
 */
using Microsoft.Extensions.Logging;
using Postalizzazione.ClassiStatiche;
using Postalizzazione.DocumentiPostali.ApiRequest;
using Postalizzazione.DocumentiPostali.ApiResponse;
using Postalizzazione.Licenze;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Invii;
using Postalizzazione.ResponsesUnificate;
using System.Text.Json;
using RalneVel;
using TMaxCommon;

namespace Postalizzazione.DocumentiPostali
{
    internal sealed class CApiClientDocumentiPostali : RalneVel.CApiClient, IClientApi, IClientPostalizzazione
    {
        /// <summary>
        /// Maps batch states in both directions: GetFlussiAsync encodes the status filter with it
        /// and decodes each batch's overall state.
        /// </summary>
        private readonly CMapperStatoInvio _statoInvioMapper;

        public CPostalizzatore Postalizzatore { get; set; }

        /// <summary>
        /// The getter serializes the current access token to JSON. The setter restores it, and null
        /// or empty input resets the session instead of throwing. Invalid JSON also resets the
        /// session, and so does the literal "null": it deserializes to null and triggers the
        /// JsonException thrown inline.
        /// </summary>
        public string SessionData
        {
            get { return JsonSerializer.Serialize(OAuth.AccessToken); }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    InvalidateSessionData();
                    return;
                }

                try
                {
                    OAuth.AccessToken = JsonSerializer.Deserialize<CApiOAuthAccessToken>(value) ?? throw new JsonException("I dati di sessione non sono validi.");
                }
                catch (JsonException)
                {
                    InvalidateSessionData();
                }
            }
        }

        /// <summary>
        /// Drops the token by replacing OAuth with a fresh instance. This happens only when an
        /// instance already exists; a null OAuth stays null.
        /// </summary>
        public void InvalidateSessionData()
        {
            if (OAuth != null)
            {
                OAuth = new CApiOAuth();
            }
        }

        public int TimeoutInvioInSecondi { get; set; }

        public string UrlBase_API => "https://clienti.documentipostali.it";

        public string UrlLogin => "https://areariservata.documentipostali.it/#/auth/apikey";

        public string EndPointLogin => "/api/account/login";

        public string EndPointGetFlussi => "api/public/distinte/lista-stato-distinte";

        public string EndPointGetDettagliFlusso => "api/public/distinte/stato-distinta-v2";

        private string EndPointGeneraApiKey => "/api/Account/genera-api-key";

        private string EndPointInviaDati => "/api/public/distinte/upload-zdp1";

        /// <summary>
        /// Setting Config.BaseUrl here makes every endpoint path below resolve against the API base
        /// address.
        /// </summary>
        internal CApiClientDocumentiPostali(CPostalizzatoreDocumentiPostali pPostalizzatore, IHttpCommunicator pHttpCommunicator, Microsoft.Extensions.Logging.ILogger pLogger = null) : base(pHttpCommunicator, null, pLogger)
        {
            _statoInvioMapper = new CMapperStatoInvio();
            Postalizzatore = pPostalizzatore;
            Config = new CApiClientConfig { BaseUrl = UrlBase_API };
        }

        /// <summary>
        /// Posts the licence credentials to the key-generation endpoint. An invalid response yields
        /// an empty string, which GetUrlLoginAsync treats as failure.
        /// </summary>
        private async Task<string> GetApiKeyAreaRiservataAsync(CancellationTokenSource pCancellationToken = null)
        {
            CApiRequest vRichiestaGenerazioneKey = PreparaLoginRequest(EndPointGeneraApiKey);
            CApiResponse<CGeneraApiKeyResponse> vResponse = await SendAsync<CGeneraApiKeyResponse>(vRichiestaGenerazioneKey);

            if (CUtilities.IsResponseValida(vResponse))
            {
                return vResponse.Dati.apiKey;
            }

            return string.Empty;
        }

        /// <summary>
        /// On success the login URL is UrlLogin followed by "/" and the generated key, returned in
        /// datoAggiuntivo.
        /// </summary>
        public async Task<CEsitoOperazione> GetUrlLoginAsync(CancellationTokenSource pCancellationToken = null)
        {
            string vApiKey = await GetApiKeyAreaRiservataAsync(pCancellationToken);
            if (string.IsNullOrEmpty(vApiKey))
            {
                return new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, "Non è stato possibile ottenere l'ApiKey per l'area riservata di Documenti Postali.");
            }
            return new CEsitoOperazione { esito = EsitoOperazioneEnum.OK, datoAggiuntivo = UrlLogin + "/" + vApiKey };
        }

        public async Task<CEsitoOperazione> ConnectClientAsync(CancellationTokenSource pCancellationToken = null)
        {
            return await CApiClientExtension.GestisciConnessioneAsync(this, pCancellationToken);
        }

        /// <summary>
        /// Revocation is local only. Assigning null goes through the setter's empty branch and
        /// resets OAuth; nothing is sent to the service, and the result is always OK.
        /// </summary>
        public async Task<CEsitoOperazione> RevokeAuthorizationAsync(CancellationTokenSource pCancellationToken = null)
        {
            SessionData = null;
            Logger.LogInformation("Invalidato accesso al servizio di postalizzazione.");
            return new CEsitoOperazione(EsitoOperazioneEnum.OK, "Invalidato accesso al servizio di postalizzazione.") { titolo = "Revoca Autorizzazione Postalizzatore" };
        }

        /// <summary>
        /// Only a valid response replaces the token, with expiry computed as now plus expires_in
        /// seconds (expires_in 3600 at 10:00 gives 11:00). On failure the previous token is kept.
        /// The response's own result is returned in both cases.
        /// </summary>
        public override async Task<CEsitoOperazione> DoLogin()
        {
            CApiResponse<CAuthTokenResponse> vResponse = await SendAsync<CAuthTokenResponse>(PreparaLoginRequest(EndPointLogin));
            if (CUtilities.IsResponseValida(vResponse))
            {
                CAuthTokenResponse vDati = vResponse.Dati;
                OAuth.AccessToken = new CApiOAuthAccessToken
                {
                    Value = vDati.access_token,
                    CreatedAt = DateTime.Now,
                    Expiration = DateTime.Now.AddSeconds(vDati.expires_in)
                };
            }
            return vResponse.EsitoOperazione;
        }

        /// <summary>
        /// After the base handling runs, a full credential login is performed, and its result is
        /// what callers receive.
        /// </summary>
        public override async Task<CEsitoOperazione> RefreshTokenHandler(CApiRequest pRichiestaFallita)
        {
            await base.RefreshTokenHandler(pRichiestaFallita);
            return await DoLogin();
        }

        public override bool NeedRefreshToken<T>(CApiResponse<T> response)
        {
            // Besides the base rule, a refresh is needed once the expiry is in the past or when
            // the expiry equals DateTime.MaxValue.
            return base.NeedRefreshToken(response) || OAuth.AccessToken.Expiration < DateTime.Now || OAuth.AccessToken.Expiration == DateTime.MaxValue;
        }

        private CLoginBody IstanziaLoginBody()
        {
            // The licence must be a CLicenzaServizioPostalizzazione. Any other type makes the "as"
            // cast yield null, and reading Username then throws.
            var licenza = Postalizzatore.Licenza as CLicenzaServizioPostalizzazione;
            return new CLoginBody
            {
                username = licenza.Username,
                password = licenza.Password
            };
        }

        /// <summary>
        /// Both login and API-key generation send this same POST body with username and password.
        /// </summary>
        public CApiRequest PreparaLoginRequest(string pEndPoint, bool pIsRefresh = false)
        {
            return CUtilities.PreparaRichiestaApi(pEndPoint, MetodoHttpEnum.Post, IstanziaLoginBody(), false);
        }

        /// <summary>
        /// These are the tipo_invio strings recognised by DecodificaCanale; any other string is
        /// decoded as a postal channel.
        /// </summary>
        internal const string EMAIL = "Email";
        internal const string PEC = "Email PEC";
        internal const string SMS = "SMS";

        /// <summary>
        /// Recipient status codes as returned by the service. The code 40 is handled by
        /// MapStatoDestinatario, and 910 also marks a batch as having anomalies.
        /// </summary>
        internal const int STATO_INESISTENTE_DESTINATARIO = 10;
        internal const int STATO_CONSEGNATO_DESTINATARIO = 40;
        internal const int STATO_ERRORE_DESTINATARIO = 910;

        /// <summary>
        /// pDaInviare must be a string, because it is cast directly. It is attached as the
        /// multipart field "file". A non-string, or any other exception, ends up in the catch block
        /// as an error result rather than propagating.
        /// </summary>
        public async Task<CEsitoOperazione> SendDataAsync(object pDaInviare, CancellationTokenSource pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione("Invio flusso");

            try
            {
                string vDatiComplessivi = (string)pDaInviare;

                CApiRequest richiesta = CUtilities.PreparaRichiestaApi(EndPointInviaDati, MetodoHttpEnum.Post, multipartForm:true);
                richiesta.AddFile(vDatiComplessivi, "file");
                // The upload uses the configurable TimeoutInvioInSecondi, unlike the fixed 60
                // seconds used for listing.
                richiesta.Timeout = TimeSpan.FromSeconds(TimeoutInvioInSecondi);

                CApiResponse<List<CUploadInvioResponse>> vResponse = await SendAsync<List<CUploadInvioResponse>>(richiesta);

                if (CUtilities.IsResponseValida(vResponse))
                {
                    // Only the first element of the returned list supplies the batch id. An empty
                    // list makes First throw, which the catch turns into an error.
                    risultato.identificativo = vResponse.Dati.First().distinta_id.ToString();
                }

                risultato.AggiungiSottoEsito(vResponse.EsitoOperazione);
            }
            catch (Exception ex)
            {
                risultato.AssegnaEsitoDaEccezione(ex, CMessaggi.ErroreInviaDati(nameof(CPostalizzatoreDocumentiPostali)));
            }

            return risultato;
        }

        /// <summary>
        /// Clamps the start date to 1 January 2020. Null, DateTime.MaxValue or any earlier date
        /// becomes that day, while a later date such as 5 March 2021 passes through unchanged.
        /// </summary>
        public DateTime? CorreggiDataDal(DateTime? pDal)
        {
            if (pDal == null || pDal < new DateTime(2020, 1, 1) || pDal == DateTime.MaxValue)
                return new DateTime(2020, 1, 1);
            return pDal;
        }

        /// <summary>
        /// Null, MaxValue and MinValue become the current time. A value at exactly midnight of day
        /// D is widened to D 23:59:59.9999999, so the whole day is included. Values with a time
        /// part are kept as given.
        /// </summary>
        public DateTime? CorreggiDataAl(DateTime? pAl)
        {
            if (pAl == null || pAl == DateTime.MaxValue || pAl == DateTime.MinValue)
                return DateTime.Now;

            DateTime dataAl = (DateTime)pAl;
            if (dataAl.TimeOfDay == TimeSpan.Zero)
                return dataAl.Date.AddDays(1).AddTicks(-1);

            return pAl;
        }

        /// <summary>
        /// Email and PEC both become the Email type, with the subtype from the email mapper; SMS
        /// has no subtype. Everything else is postal, with the subtype from the postage mapper.
        /// That branch requires Postalizzatore to implement IPostalizzatoreCartaceo, otherwise the
        /// cast yields null and the access throws. GetFlussiAsync treats a postal subtype of -1 as
        /// unknown postage.
        /// </summary>
        public CCanale DecodificaCanale(string pTipoInvio, string pDettaglioCanale = null)
        {
            switch (pTipoInvio)
            {
                case EMAIL:
                case PEC:
                    return new CCanale { Tipo = eTipoCanale.Email, SottoTipo = (int)Postalizzatore.MapperEmail.DecodificaEnum(pTipoInvio) };
                case SMS:
                    return new CCanale { Tipo = eTipoCanale.Sms };
                default:
                    return new CCanale { Tipo = eTipoCanale.Postale, SottoTipo = (int)(Postalizzatore as IPostalizzatoreCartaceo).MapperAffrancature.DecodificaEnum(pTipoInvio) };
            }
        }

        /// <summary>
        /// Fetches one batch by appending its id to the details path. pRisultato.datoAggiuntivo
        /// must already be a CResponseDettagliInvio, because each recipient is appended to it and
        /// IdInvio is set on it.
        /// </summary>
        public async Task<CEsitoOperazione> GetFlussoAsync(CEsitoOperazione pRisultato, string pInvioId, CancellationTokenSource pCancellationToken = null)
        {
            try
            {
                CApiRequest richiesta = CUtilities.PreparaRichiestaApi(EndPointGetDettagliFlusso + "/" + pInvioId, MetodoHttpEnum.Get);

                Logger.LogDebug($"Richiesta per flusso {pInvioId} - {DateTime.Now}.");
                var vResponse = await SendAsync<CDettagliDistintaResponse>(richiesta);
                Logger.LogDebug($"Richiesta terminata per flusso {pInvioId} - {DateTime.Now}.");

                if (CUtilities.IsResponseValidaConDestinatari(vResponse, r => r.destinatari, pInvioId, pRisultato))
                {
                    foreach (DestinatarioResponse dest in vResponse.Dati.destinatari)
                    {
                        CResponseDestinatario destinatarioRaggruppato = new CResponseDestinatario();
                        // The recipient is identified by external_sh_id when present, otherwise by
                        // campo_01.
                        destinatarioRaggruppato.Identificativo = string.IsNullOrEmpty(dest.external_sh_id) ? dest.campo_01 : dest.external_sh_id;
                        destinatarioRaggruppato.Denominazione = dest.denominazione;
                        destinatarioRaggruppato.Canale = DecodificaCanale(dest.tipo_invio);
                        // An unknown postage is recorded in pRisultato per recipient, keyed by the
                        // identifier just chosen.
                        CUtilities.GestisciAffrancaturaSconosciuta(destinatarioRaggruppato.Canale, pRisultato, false, destinatarioRaggruppato.Identificativo);
                        destinatarioRaggruppato.Stato = MapStatoDestinatario(dest.GetStatoValido());
                        // An error message is taken only for recipients in the Errore state, from
                        // the first tracking entry. It stays null when there is no tracking.
                        destinatarioRaggruppato.MessaggioErrore = destinatarioRaggruppato.Stato == eStatoInvioDestinatario.Errore ? dest.tracking?.FirstOrDefault()?.messaggio : null;

                        // campo_01 is skipped only when it equals external_sh_id. When
                        // external_sh_id is empty, campo_01 serves as the identifier and is also
                        // added as a custom field.
                        if (!string.IsNullOrEmpty(dest.campo_01) && dest.campo_01 != dest.external_sh_id)
                        {
                            destinatarioRaggruppato.CampiCustom.Add(new CCampoCustom("campo_01", dest.campo_01));
                        }

                        if (!string.IsNullOrEmpty(dest.campo_02))
                        {
                            destinatarioRaggruppato.CampiCustom.Add(new CCampoCustom("campo_02", dest.campo_02));
                        }

                        if (!string.IsNullOrEmpty(dest.campo_03))
                        {
                            destinatarioRaggruppato.CampiCustom.Add(new CCampoCustom("campo_03", dest.campo_03));
                        }

                        ((CResponseDettagliInvio)pRisultato.datoAggiuntivo).Destinatari.Add(destinatarioRaggruppato);
                    }
                    ((CResponseDettagliInvio)pRisultato.datoAggiuntivo).IdInvio = pInvioId;
                }
                else
                {
                    // The validity check also receives pRisultato, and on failure the response's
                    // result is attached as a sub-result.
                    pRisultato.AggiungiSottoEsito(vResponse.EsitoOperazione);
                }
            }
            catch (Exception e)
            {
                pRisultato.AssegnaEsitoDaEccezione(e);
            }

            return pRisultato;
        }

        /// <summary>
        /// pDal and pAl must both have values, since a null Value throws and the catch reports it
        /// as an error. pRisultato.datoAggiuntivo must be a CFlussiInviati. The range is queried in
        /// windows of at most 30 days, each fully paginated; for example, a 70-day range becomes
        /// windows of 30, 30 and 10 days.
        /// </summary>
        public async Task<CEsitoOperazione> GetFlussiAsync(CEsitoOperazione pRisultato, DateTime? pDal = default, DateTime? pAl = default, eStatoInvio? pStato = null, eTipoCanale? pTipoCanale = null, string pCodiceFiscaleCondominio = null, CancellationTokenSource pCancellationToken = null)
        {
            try
            {
                DateTime loopDal = pDal!.Value;
                DateTime finalAl = pAl!.Value;

                CApiRequest getRequest = CUtilities.PreparaRichiestaApi(EndPointGetFlussi, MetodoHttpEnum.Post);
                // One request object is reused for every page and window. Its body is replaced on
                // each iteration.
                getRequest.Timeout = TimeSpan.FromSeconds(60);

                while (loopDal < finalAl)
                {
                    DateTime loopAl = loopDal.AddDays(30);
                    if (loopAl > finalAl)
                    {
                        loopAl = finalAl;
                    }

                    int pageNumber = 1;
                    Dictionary<string, object> requestParamsDict = new Dictionary<string, object>
                    {
                        { "data_distinta_da", loopDal.ToString("yyyy-MM-ddTHH:mm:ss") },
                        { "data_distinta_a", loopAl.ToString("yyyy-MM-ddTHH:mm:ss") },
                    };

                    // The status filter is sent to the server in encoded form and is checked again
                    // client-side against the decoded overall state further down.
                    if (pStato != null && pStato != eStatoInvio.ND)
                    {
                        requestParamsDict.Add("stati", _statoInvioMapper.CodificaEnum((eStatoInvio)pStato));
                    }
                    if (!string.IsNullOrEmpty(pCodiceFiscaleCondominio))
                    {
                        requestParamsDict.Add("codice_fiscale_cond", pCodiceFiscaleCondominio);
                    }

                    bool haAltreDistinte;
                    do
                    {
                        // Assigning by key overwrites the previous page number in the same
                        // dictionary.
                        requestParamsDict["page_number"] = pageNumber;
                        getRequest.RequestBody = requestParamsDict;
                        getRequest.ContentType = ContentTypeEnum.Json;

                        Logger.LogDebug($"Richiesta pagina {pageNumber} dei flussi inviati dal {loopDal} al {loopAl} - {DateTime.Now}.");
                        CApiResponse<StatoInviiResponse> vResponse = await SendAsync<StatoInviiResponse>(getRequest);
                        Logger.LogDebug($"Terminata richiesta pagina {pageNumber} dei flussi inviati dal {loopDal} al {loopAl} - {DateTime.Now}.");

                        if (CUtilities.IsResponseValida(vResponse))
                        {
                            foreach (DistintaResponse distinta in vResponse.Dati.listaStatoDistinte)
                            {
                                // Recipient channels are deduplicated on the (Tipo, SottoTipo)
                                // pair. Two postal recipients with the same postage collapse into
                                // one entry, while Email and PEC remain separate when their
                                // subtypes differ.
                                List<CCanale> canaliDistinta = distinta.destinatari.Select(dest => DecodificaCanale(dest.tipo_invio)).DistinctBy(c => ((eTipoCanale, int?))(c.Tipo,c.SottoTipo)).ToList();

                                // The channel filter applies client-side, and Unico means no
                                // filter. A batch is kept when any of its channels has the
                                // requested type.
                                if (pTipoCanale != null && pTipoCanale != eTipoCanale.Unico)
                                {
                                    if (!canaliDistinta.Any(c => c.Tipo == (eTipoCanale)pTipoCanale!))
                                        continue;
                                }
                                // Only the first channel with unknown postage (subtype -1) is
                                // reported for the batch. The value is null when every postage was
                                // recognised.
                                CCanale canaleConAffSconosciuta = canaliDistinta.FirstOrDefault(c => c.SottoTipo == -1);
                                CUtilities.GestisciAffrancaturaSconosciuta(canaleConAffSconosciuta, pRisultato, true, distinta.distinta_id.ToString());

                                // The overall state is derived from the batch state together with
                                // its recipients.
                                eStatoInvio statoGlobale = _statoInvioMapper.DecodificaEnum(distinta.stato, distinta.destinatari);
                                if (pStato != null && pStato != eStatoInvio.ND && pStato != statoGlobale)
                                {
                                    continue;
                                }

                                CResponseStatoInvio infoDistinta = new CResponseStatoInvio();
                                infoDistinta.IdInvio = distinta.distinta_id.ToString();
                                infoDistinta.DataCreazione = distinta.data_creazione;
                                infoDistinta.Stato = statoGlobale;
                                infoDistinta.DataInvio = distinta.data_invio;
                                // A batch has anomalies when any recipient's valid status is 910.
                                infoDistinta.PresenzaAnomalie = distinta.destinatari.Any(dest => dest.GetStatoValido() == STATO_ERRORE_DESTINATARIO);
                                infoDistinta.Costo = CUtilities.ConvertiCosto(distinta.totale_distinta, pRisultato, $"Distinta {distinta.distinta_id}");
                                infoDistinta.CanaliUtilizzati = canaliDistinta;

                                ((CFlussiInviati)pRisultato.datoAggiuntivo).Flussi.Add(infoDistinta);
                            }

                            // A missing pagination block counts as the last page.
                            haAltreDistinte = vResponse.Dati.pagination?.has_next ?? false;
                            if (haAltreDistinte)
                                pageNumber++;
                        }
                        else
                        {
                            // A failed page aborts the whole query at once. Batches collected so
                            // far stay in datoAggiuntivo, and the count summary is not appended.
                            pRisultato.AggiungiSottoEsito(vResponse.EsitoOperazione);
                            return pRisultato;
                        }
                    }
                    while (haAltreDistinte);
                    // The next window starts at this window's end.
                    loopDal = loopAl;
                }
            }
            catch (Exception ex)
            {
                pRisultato.AssegnaEsitoDaEccezione(ex);
            }

            // The summary line with the flow count is appended only when no error was recorded.
            if (!pRisultato.IsErrore)
            {
                pRisultato.descrizione += "\n" + CUtilities.GetConteggioFlussi((CFlussiInviati)pRisultato.datoAggiuntivo);
            }

            return pRisultato;
        }

        /// <summary>
        /// Exactly one error is shown inline as "header - message". Otherwise the header becomes
        /// the description and each error becomes its own ERRORE sub-result; zero errors leave only
        /// the header.
        /// </summary>
        private void PopolaEsitoDaErrori(CEsitoOperazione pEsito, string pHeader, List<string> pErrors)
        {
            if (pErrors.Count == 1)
            {
                pEsito.descrizione = pHeader + " - " + pErrors.Single();
                return;
            }

            pEsito.descrizione = pHeader;
            if(pErrors.Count > 0)
            {
                foreach (string error in pErrors)
                {
                    pEsito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, error));
                }
            }
        }

        /// <summary>
        /// Successful responses are left as the base handler set them. For failures, the body is
        /// read first as a CErrorResponse. A JsonException (for example when the body is a JSON
        /// array) triggers a second attempt as a list of upload responses. A body that fits neither
        /// shape makes the second attempt throw, and the outer catch records the raw failure
        /// instead.
        /// </summary>
        public override void ResponseHandler<T>(CApiResponse<T> response)
        {
            base.ResponseHandler(response);
            if (response.EsitoOperazione.IsOk)
                return;

            try
            {
                object parsedResponse;
                try
                {
                    parsedResponse = JsonSerializer.Deserialize<CErrorResponse>(response.RawResponse);
                }
                catch (JsonException)
                {
                    parsedResponse = JsonSerializer.Deserialize<List<CUploadInvioResponse>>(response.RawResponse);
                }

                // For example, a 400 response gives "Status Code: 400 (BadRequest)".
                string header = $"Status Code: {(int)response.StatusCode} ({response.StatusCode})";

                if (parsedResponse is CErrorResponse err)
                {
                    List<string> errors = new List<string>();

                    if (!string.IsNullOrEmpty(err.message))
                    {
                        // The top-level message goes into the header. The detailed messages from
                        // modelErrors and errors are collected separately as individual errors.
                        header += " - " + err.message;
                    }
                    if (err.modelErrors != null)
                    {
                        foreach (CErrorResponse.ModelError modelError in err.modelErrors)
                        {
                            if (modelError.messages != null)
                            {
                                errors.AddRange(modelError.messages);
                            }
                        }
                    }
                    if (err.errors != null)
                    {
                        foreach (object? item in err.errors)
                        {
                            if (item != null)
                            {
                                errors.Add(item.ToString());
                            }
                        }
                    }

                    PopolaEsitoDaErrori(response.EsitoOperazione, header, errors);
                }
                else if (parsedResponse is List<CUploadInvioResponse> vErrori)
                {
                    // Only the non-empty errore fields of the upload entries are kept.
                    List<string> errori = vErrori.Select((r) => r.errore).Where(e => !string.IsNullOrEmpty(e)).ToList();
                    PopolaEsitoDaErrori(response.EsitoOperazione, header, errori);
                }
                else
                {
                    // This is reached when the body was the JSON literal null, because
                    // deserialization then returns null and neither pattern matches.
                    throw new InvalidCastException();
                }
            }
            catch (Exception ex)
            {
                CUtilities.ValorizzaEsitoNonDeserializzato(response, ex.Message);
            }
        }

        /// <summary>
        /// Translates recipient codes: 20 is in progress, 30 and 60 are in delivery, 40 is
        /// delivered, 50 is awaiting processing and 910 is an error. Every other code, 10 included,
        /// becomes ND.
        /// </summary>
        internal static eStatoInvioDestinatario MapStatoDestinatario(int pStatoDestinatario)
        {
            switch (pStatoDestinatario)
            {
                case 20:
                    return eStatoInvioDestinatario.InLavorazione;
                case 30:
                case 60:
                    return eStatoInvioDestinatario.InConsegna;
                case STATO_CONSEGNATO_DESTINATARIO:
                    return eStatoInvioDestinatario.Consegnato;
                case 50:
                    return eStatoInvioDestinatario.InAttesaLavorazione;
                case STATO_ERRORE_DESTINATARIO:
                    return eStatoInvioDestinatario.Errore;
                default:
                    return eStatoInvioDestinatario.ND;
            }
        }
    }
}
