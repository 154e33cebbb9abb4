/*
 * Wraps a remote postal and messaging API for the postalizer. It logs in with the licence
 * credentials and keeps the OAuth tokens, which can be saved and restored as JSON through
 * SessionData. It then creates upload sessions, uploads attachments, submits document or SMS flows
 * and reads their status back, singly or as filtered listings. UserIdUrl and the cached sub-user
 * list are shared state: SetUserIdUrlAsync or GetFlussiAsync pick the account by fiscal code, and
 * its id fills the user segment of later endpoints until ReimpostaUserIdUrl resets it to "me".
 * Most operations report through CEsitoOperazione, and ResponseHandler turns failed HTTP bodies
 * into readable error sub-results.
 */
#region Include

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RalneVel;
using TMaxCommon;
using Postalizzazione.ClassiStatiche;
using Postalizzazione.Licenze;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Invii;
using Postalizzazione.ResponsesUnificate;
using static Postalizzazione.MultiDialogo.ApiResponse.CLockedQueueResponse;
using static Postalizzazione.MultiDialogo.ApiResponses.StatoInviiSmsData.Attributes;
using static Postalizzazione.MultiDialogo.ApiResponses.StatoInviiSmsData;
using static Postalizzazione.MultiDialogo.ApiResponse.StatoInvio;
using MultiDialogoApiResponses = Postalizzazione.MultiDialogo.ApiResponses;

#nullable enable
#endregion

namespace Postalizzazione.MultiDialogo
{
    internal sealed class CApiClientMultiDialogo : CApiClient, IClientApi, IClientPostalizzazione
    {
        public CPostalizzatore Postalizzatore { get; set; }
        /// <summary>
        /// Round-trips the OAuth state as JSON so a session can be stored and restored. Setting
        /// null, an empty string, text that is not valid JSON, or the JSON literal null (which
        /// deserializes to null and reaches the throw below) all end in InvalidateSessionData
        /// rather than an exception leaving the setter.
        /// </summary>
        public string SessionData
        {
            get
            {
                return JsonSerializer.Serialize(OAuth);
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    InvalidateSessionData();
                    return;
                }

                try
                {
                    CApiOAuth auth = JsonSerializer.Deserialize<CApiOAuth>(value)
                        ?? throw new JsonException("I dati di sessione non sono validi.");

                    OAuth = auth;
                }
                catch (JsonException)
                {
                    InvalidateSessionData();
                }
            }
        }

        /// <summary>
        /// Replaces the token holder with a new empty instance, dropping both the access and the
        /// refresh token; when OAuth is already null nothing is done and it stays null.
        /// </summary>
        public void InvalidateSessionData()
        {
            if (OAuth != null)
                OAuth = new ();
        }
        /// <summary>
        /// Seconds used as the request timeout by SendDataAsync and by each attachment upload; it
        /// is read at every call, so a change applies from the next request.
        /// </summary>
        public int TimeoutInvioInSecondi { get; set; }
        /// <summary>
        /// Chooses between the staging and production hosts by Postalizzatore.AmbienteTest. The
        /// constructor copies the value into Config.BaseUrl at construction time, so that copy
        /// reflects AmbienteTest as it was then.
        /// </summary>
        public string UrlBase_API
        {
            get
            {
                // 02/02/22: https://rest-stage.multidialogo.it/api/v0.0.1/users/test/queues
                return "https://" + (Postalizzatore.AmbienteTest ? "rest-stage.multidialogo.it/api/" : "rest.multidialogo.it/api/");
            }
        }
        /// <summary>
        /// Login page of the web application, test or production host picked by AmbienteTest;
        /// GetUrlLoginAsync appends the credentials to it as query parameters.
        /// </summary>
        public string UrlLogin
        {
            get
            {
                return "https://" + (Postalizzatore.AmbienteTest ? "beta.multidialogo.it/login.html" : "go.multidialogo.it/login.html");
            }
        }
        public string EndPointLogin { get { return "users/login"; } }
        const string EndPointRefresh = "/users/login/refresh";
        /// <summary>
        /// Extra headers, filled by SetHeaderApplicationName, attached only to the requests that
        /// pass authenticationHeader: the sub-user list, sends, single-flow reads and flow
        /// listings, not logins, uploads or preference reads.
        /// </summary>
        Dictionary<string, string> AuthenticationHeader { get; set; } = new Dictionary<string, string>(); // 04/04/22 Header nuovo per indicare applicativo
        const string ProxyAuthHeaderName = "X-api-client-name";
        /// <summary>
        /// Format string whose {0} is UserIdUrl; GetFlussiAsync hands it to the paging loop to list
        /// document flows.
        /// </summary>
        public string EndPointGetFlussi { get { return "users/{0}/queue-outlines/~all"; } }
        /// <summary>
        /// Serves two purposes: listing SMS flows, and, with "/" and a flow id appended, reading
        /// one SMS flow; both follow UserIdUrl.
        /// </summary>
        const string EndPointGetFlussiSms = "users/{0}/sms-queues";
        /// <summary>
        /// Takes the flow id and is fixed under users/me, unlike the SMS detail endpoint, which
        /// follows UserIdUrl.
        /// </summary>
        public string EndPointGetDettagliFlusso { get { return "users/me/queues/{0}/messages"; } }
        /// <summary>
        /// Defaults to "me", the logged-in account, until SetUserIdUrlAsync finds a sub-user;
        /// ReimpostaUserIdUrl sets it back to "me".
        /// </summary>
        private string UserIdUrl { get; set; } = "me";
        internal void ReimpostaUserIdUrl() => UserIdUrl = "me";
        const string EndPointGetSubUsers = "/users/me/billing-profiles/~all";
        const string EndPointGetAuthorizationUuid = "users/{0}/preferences/sender/payments/postal-orders";
        const string EndPointLoghi = "users/me/preferences/sender/letter/watermarks";
        const string EndPointSmsAliases = "users/me/preferences/sender/sms-aliases";
        const string EndPointMobileNumbers = "users/me/preferences/mobile-numbers";
        const string EndPointUploadSessions = "users/{0}/upload-sessions/";
        const string EndPointUploadAllegato = "users/{0}/upload-sessions/{1}/uploaded-files";
        const string EndPointInviaDatiMLT = "users/{0}/queues/";
        const string EndPointInviaDatiSMS = "users/{0}/sms-queues/";
        /// <summary>
        /// Cache of sub-user profiles filled by CaricaDatiSubUsersAsync; null means not loaded yet.
        /// It maps fiscal codes to owner ids in SetUserIdUrlAsync and owner ids back to fiscal
        /// codes in GetFlussiAsync.
        /// </summary>
        MultiDialogo.ApiResponse.CUsersInfoResponse? DatiSubUsers { get; set; }
        /// <summary>
        /// API channel codes, compared with upper-cased input in DecodificaCanale and grouped into
        /// channel filters by CodificaCanaleInvio.
        /// </summary>
        private const string SENDPOSTA = "SENDPOSTA";
        private const string SENDEMAIL = "SENDEMAIL";
        private const string PEC = "PEC";
        private const string MULTIBOX = "MULTIBOX";
        private const string SMS = "SMS";
        /// <summary>
        /// Page size for flow listings; a page holding exactly this many items makes
        /// GetFlussiInviatiGenericoAsync request the next one.
        /// </summary>
        private const int GET_FLUSSI_LIMIT = 100;
        /// <summary>
        /// Used to cut recipient labels, keeping the text before it, and to join the title of a
        /// locked-queue warning onto the result title.
        /// </summary>
        private const string SEPARATORE_LABEL = " - ";
        /// <summary>
        /// In the test environment email addresses carry this marker in place of '@'; the Email
        /// case of GetFlussoDocumentaleAsync turns it back.
        /// </summary>
        private const string SEPARATORE_MAIL_IN_TEST = "_at_dev_";
        private const char SPLITTER_DATI_TEST = '@';
        /// <summary>
        /// Translate between eStatoInvio and the API status values, one for document flows and one
        /// for SMS flows; each serves both for encoding the status-in filter and for decoding every
        /// listed flow.
        /// </summary>
        private readonly CMapperStatoInvioDocumentali _statoInvioDocumentaliMapper;
        private readonly CMapperStatoInvioSms _statoInvioSmsMapper;

        internal CApiClientMultiDialogo(CPostalizzatoreMultiDialogo pPostalizzatore, IHttpCommunicator pHttpCommunicator, Microsoft.Extensions.Logging.ILogger? pLogger = null) : base(pHttpCommunicator, null, pLogger)
        {
            // Postalizzatore must be assigned before Config, because UrlBase_API reads
            // Postalizzatore.AmbienteTest to build the base URL.
            Postalizzatore = pPostalizzatore;
            _statoInvioDocumentaliMapper = new CMapperStatoInvioDocumentali();
            _statoInvioSmsMapper = new CMapperStatoInvioSms();

            Config = new()
            {
                BaseUrl = UrlBase_API,
                ApiVersion = "v0.0.1",
                ApiKeyHeaderName = "X-api-key"
            };
        }

        /// <summary>
        /// Aggiunge le intestazioni all'oggetto di autenticazione personalizzata
        /// </summary>
        /// <param name="pNomeApplicazione"></param>
        internal void SetHeaderApplicationName(string pNomeApplicazione)
        {
            // Indexer assignment, so calling again replaces the previous application name instead
            // of throwing on a duplicate key.
            AuthenticationHeader[ProxyAuthHeaderName] = pNomeApplicazione;
        }

        /// <summary>
        /// 
        /// Recupera Url per login a MultiDialogo
        /// </summary>
        public Task<CEsitoOperazione> GetUrlLoginAsync(System.Threading.CancellationTokenSource? pCancellationToken = null)
        {
            // 02/02/22: In MD non abbiamo un end-point per login quindi generiamo l'url con i Username e Password del Fascicolo
            CLicenzaServizioPostalizzazione? licenza = Postalizzatore.Licenza as CLicenzaServizioPostalizzazione;
            // Builds the link from the licence username and the MD5 of its password as query
            // values; the result carries the URL in datoAggiuntivo and completes synchronously
            // through Task.FromResult.
            string urlLogin = UrlLogin + "?frUsername=" + licenza!.Username + "&frPassword_md5=" + licenza!.Password.CalcolaMD5();
            return Task.FromResult(new CEsitoOperazione()
            {
                esito = EsitoOperazioneEnum.OK,
                datoAggiuntivo = urlLogin
            });
        }
        public async Task<CEsitoOperazione> ConnectClientAsync(System.Threading.CancellationTokenSource? pCancellationToken = null)
        {
            return await this.GestisciConnessioneAsync(pCancellationToken);
        }

        /// <summary>
        /// Invalida le credenziali di OAuth2 per l'applicativo corrente.
        /// </summary>
        /// <param name="pCancellationToken">Token di cancellazione.</param>
        /// <returns>Esito dell'operazione settato a OK in ogni caso</returns>
        public async Task<CEsitoOperazione> RevokeAuthorizationAsync(System.Threading.CancellationTokenSource? pCancellationToken = null)
        {
            // Goes through the SessionData setter: null counts as empty, so InvalidateSessionData
            // drops the tokens locally, with no request sent to the server.
            SessionData = null;
            Logger.LogInformation("Invalidato accesso al servizio di postalizzazione.");
            return new CEsitoOperazione(EsitoOperazioneEnum.OK, "Invalidato accesso al servizio di postalizzazione.")
            {
                titolo = "Revoca Autorizzazione Postalizzatore"
            };
        }

        /// <summary>
        /// Carica i dati degli utenti disponibili e li memorizza in memoria. 
        /// Se già presenti, l'operazione non comporta alcuna richiesta.
        /// </summary>
        /// <returns>CEsitoOperazione</returns>
        private async Task<CEsitoOperazione> CaricaDatiSubUsersAsync(System.Threading.CancellationTokenSource? pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione("CaricaDatiSubUsers", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, "");

            // Once loaded, the list is reused for the lifetime of this client; a failed load
            // leaves it null, so the next call tries again.
            if (DatiSubUsers != null)
            {
                risultato.descrizione = "Dati SubUsers già caricati.";
                return risultato;
            }

            CApiRequest callRequest = CUtilities.PreparaRichiestaApi(EndPointGetSubUsers, MetodoHttpEnum.Get, authenticationHeader: AuthenticationHeader);
            CApiResponse<MultiDialogo.ApiResponse.CUsersInfoResponse> callResponse = await SendAsync<MultiDialogo.ApiResponse.CUsersInfoResponse>(callRequest);

            if (!callResponse.IsResponseValida())
                risultato.AssegnaEsitoDaAltraOperazione(callResponse.EsitoOperazione);
            else
            {
                DatiSubUsers = callResponse.Dati!;
                risultato.descrizione = "Dati SubUsers caricati con successo.";
            }

            return risultato;
        }

        internal async Task<CEsitoOperazione> SetUserIdUrlAsync(string? pClienteFatturazione, System.Threading.CancellationTokenSource? pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione("SetUserIdUrl", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, "");

            // Empty input is an error and leaves UserIdUrl unchanged; returning to the logged-in
            // account is done with ReimpostaUserIdUrl instead.
            if (string.IsNullOrEmpty(pClienteFatturazione))
            {
                risultato.esito = EsitoOperazioneEnum.ERRORE;
                risultato.descrizione = "Cliente di fatturazione non specificato.";
                return risultato;
            }

            CEsitoOperazione risultatoCaricaDatiSubUsers = await CaricaDatiSubUsersAsync(pCancellationToken);
            if (!risultatoCaricaDatiSubUsers.IsOk)
            {
                risultato.AssegnaEsitoDaAltraOperazione(risultatoCaricaDatiSubUsers);
                return risultato;
            }

            // Exact, case-sensitive match of the fiscal code, first match wins. Example: sub-users
            // A with fiscal code X and ownerLegacyId 42, and B; passing X sets UserIdUrl to "42".
            var userInfo = DatiSubUsers!.data.FirstOrDefault((MultiDialogo.ApiResponse.CUsersInfoResponse.UsersInfoData userInfo) => userInfo.attributes.fiscalCode == pClienteFatturazione);
            if (userInfo != null)
            {
                UserIdUrl = userInfo.attributes.ownerLegacyId.ToString();
                risultato.descrizione = "Settato UserIdUrl (" + UserIdUrl + ") con successo.";
            }
            else
            {
                // With no match UserIdUrl keeps whatever value it had, which may be a sub-user
                // chosen by an earlier call.
                risultato.esito = EsitoOperazioneEnum.ERRORE;
                risultato.descrizione = "Nessuna corrispondenza trovata per codice fiscale condominio: " + pClienteFatturazione;
                risultato.codiceErrore = TipoErroreEnum.Generico;
            }

            return risultato;
        }

        /// <summary>
        /// In MD Api l'uuid è necessario per effetuare le chiamate
        /// Metodo che implementa chiamata per ottenere l'uuid
        /// </summary>
        internal async Task<CEsitoOperazione> GetAuthorizationUuidAsync(System.Threading.CancellationTokenSource? pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione("GetAuthorizationUuid", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, "");

            // Uses UserIdUrl, so the sub-user selected beforehand decides whose postal-order
            // authorization is read.
            CApiRequest callRequest = CUtilities.PreparaRichiestaApi(String.Format(EndPointGetAuthorizationUuid, UserIdUrl), MetodoHttpEnum.Get);
            CApiResponse<MultiDialogo.ApiResponse.CAuthorizationUuidResponse> callResponse = await SendAsync<MultiDialogo.ApiResponse.CAuthorizationUuidResponse>(callRequest);
            if (callResponse.IsResponseValida())
            {
                // Only the first entry's uuid is used; an empty data list or an empty uuid gives
                // ERRORE with no identifier and no data attached.
                risultato.identificativo = callResponse.Dati!.data.FirstOrDefault()?.uuid;
                if (string.IsNullOrEmpty(risultato.identificativo))
                {
                    risultato.esito = EsitoOperazioneEnum.ERRORE;
                    risultato.descrizione = "Autorizzazione mancante";
                }
                else
                {
                    risultato.descrizione = "Richiesta GetAuthorizationUuid completata";
                    risultato.datoAggiuntivo = callResponse.Dati;
                }
            }
            else
                risultato.AssegnaEsitoDaAltraOperazione(callResponse.EsitoOperazione);

            return risultato;
        }

        /// <summary>
        /// Effettua GET per recupero loghi su piattaforma Multidialogo
        /// </summary>
        internal async Task<CEsitoOperazione> GetLoghiApiAsync(System.Threading.CancellationTokenSource? pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione("GetLoghiApi", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, "");

            // Fixed to users/me, so the logos are those of the logged-in account whatever
            // UserIdUrl holds; the parsed response is returned in datoAggiuntivo.
            CApiRequest callRequest = CUtilities.PreparaRichiestaApi(EndPointLoghi, MetodoHttpEnum.Get);
            CApiResponse<MultiDialogo.ApiResponse.CLogoResponse> callResponse = await SendAsync<MultiDialogo.ApiResponse.CLogoResponse>(callRequest);
            if (callResponse.IsResponseValida())
            {
                risultato.descrizione = "Richiesta GetLoghiApi completata";
                risultato.datoAggiuntivo = callResponse.Dati;
            }
            else
                risultato.AssegnaEsitoDaAltraOperazione(callResponse.EsitoOperazione);

            return risultato;
        }
        
        /// <summary>
        /// Effettua GET per recupero alias consentiti per sms su piattaforma Multidialogo
        /// </summary>
        internal async Task<CEsitoOperazione> GetSmsAliasApiAsync(System.Threading.CancellationTokenSource? pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione("GetSmsAliasApi", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, "");

            // Also fixed to users/me and sent without the application-name headers; on success the
            // parsed alias list is returned in datoAggiuntivo.
            CApiRequest callRequest = CUtilities.PreparaRichiestaApi(EndPointSmsAliases, MetodoHttpEnum.Get);
            CApiResponse<MultiDialogo.ApiResponse.CSmsAliasesResponse> callResponse = await SendAsync<MultiDialogo.ApiResponse.CSmsAliasesResponse>(callRequest);
            if (callResponse.IsResponseValida())
            {
                risultato.descrizione = "Richiesta GetSmsAliasUuid completata";
                risultato.datoAggiuntivo = callResponse.Dati;
            }
            else
                risultato.AssegnaEsitoDaAltraOperazione(callResponse.EsitoOperazione);

            return risultato;
        }

        /// <summary>
        /// Effettua GET per recupero numeri di telefono autorizzati per sms su piattaforma Multidialogo
        /// </summary>
        internal async Task<CEsitoOperazione> GetPhoneNumbersApiAsync(System.Threading.CancellationTokenSource? pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione("GetPhoneNumbersApi", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, "");

            // Same pattern as the alias request: users/me endpoint, parsed response in
            // datoAggiuntivo, or the call's error copied into the result.
            CApiRequest callRequest = CUtilities.PreparaRichiestaApi(EndPointMobileNumbers, MetodoHttpEnum.Get);
            CApiResponse<MultiDialogo.ApiResponse.CPhoneNumbersResponse> callResponse = await SendAsync<MultiDialogo.ApiResponse.CPhoneNumbersResponse>(callRequest);
            if (callResponse.IsResponseValida())
            {
              risultato.descrizione = "Richiesta GetPhoneNumbersApi completata";
              risultato.datoAggiuntivo = callResponse.Dati;
            }
            else
              risultato.AssegnaEsitoDaAltraOperazione(callResponse.EsitoOperazione);

            return risultato;
        }

        #region Overrides Login
        /// <summary>
        /// Effettua il login al servizio di postalizzazione.
        /// </summary>
        /// <returns>CEsitoOperazione</returns>
        public override async Task<CEsitoOperazione> DoLogin()
        {
            // Password login: the body comes from PreparaLoginRequest with pIsRefresh false, and
            // tokens are stored only when the response is valid, so a failed login keeps the
            // previous tokens.
            CApiResponse<MultiDialogo.ApiResponse.CAuthTokenResponse> loginData = await SendAsync<MultiDialogo.ApiResponse.CAuthTokenResponse>(PreparaLoginRequest(EndPointLogin, false));
            UpdateTokens(loginData);
            return loginData.EsitoOperazione;
        }

        /// <summary>
        /// Aggiorna token a seguito del metodo <c>DoLogin</c>
        /// </summary>
        /// <param name="risposta">risposta all'autorizzazion oppure al refresh token</param>
        private void UpdateTokens(CApiResponse<MultiDialogo.ApiResponse.CAuthTokenResponse> risposta)
        {
            if (!risposta.IsResponseValida())
                return;

            MultiDialogo.ApiResponse.CAuthTokenResponse risultato = risposta.Dati!;
            // Both tokens share the server creation time but each keeps its own expiry, access
            // from expireAt and refresh from refreshTokenExpireAt; OAuth must be non-null here.
            OAuth.AccessToken = new CApiOAuthAccessToken
            {
                Value = risultato.data.attributes.token,
                CreatedAt = risultato.data.attributes.createdAt,
                Expiration = risultato.data.attributes.expireAt
            };
            OAuth.RefreshToken = new CApiOAuthRefreshToken
            {
                Value = risultato.data.attributes.refreshToken,
                CreatedAt = risultato.data.attributes.createdAt,
                Expiration = risultato.data.attributes.refreshTokenExpireAt
            };
        }

        public override async Task<CEsitoOperazione> RefreshTokenHandler(CApiRequest? pRichiestaFallita)
        {
            // The base handler runs first and its result is discarded; the outcome returned is
            // that of the refresh call below.
            await base.RefreshTokenHandler(pRichiestaFallita); // Effettua la validazione dei token

            // Esegue la richiesta di refresh
            CApiRequest refreshRequest = PreparaLoginRequest(EndPointRefresh, true);

            CApiResponse<MultiDialogo.ApiResponse.CAuthTokenResponse> refreshData = await SendAsync<MultiDialogo.ApiResponse.CAuthTokenResponse>(refreshRequest);

            UpdateTokens(refreshData);

            return refreshData.EsitoOperazione;
        }

        /// <summary>
        /// Crea object per credenziali di login a seconda se Login oppure Refresh
        /// </summary>
        /// <param name="pEndPoint"></param>
        /// <param name="pIsRefresh"></param>
        /// <returns></returns>
        public CApiRequest PreparaLoginRequest(string pEndPoint, bool pIsRefresh)
        {
            object loginCredentials;
            // The two bodies differ only inside data.attributes: type "refresh-token" carries the
            // stored refresh token, type "password" carries the licence password, both with the
            // licence username.
            if (pIsRefresh)
                loginCredentials = new
                {
                    data = new
                    {
                        attributes = new
                        {
                            type = "refresh-token",
                            username = ((CLicenzaServizioPostalizzazione)Postalizzatore.Licenza).Username,
                            refreshToken = OAuth.RefreshToken!.Value
                        }
                    }
                };
            else
            {
                CLicenzaServizioPostalizzazione licenza = (Postalizzatore.Licenza as CLicenzaServizioPostalizzazione)!;

                loginCredentials = new
                {
                    data = new
                    {
                        attributes = new
                        {
                            type = "password",
                            username = licenza.Username,
                            password = licenza.Password
                        }
                    }
                };
            }

            // Both kinds go to the given endpoint as a POST with the fourth argument false and
            // without the application-name headers.
            CApiRequest callRequest = CUtilities.PreparaRichiestaApi(pEndPoint, MetodoHttpEnum.Post, loginCredentials, false);
            return callRequest;
        }
        #endregion

        /// <summary>
        /// Creazione di una sessione di upload per l'invio di un flusso
        /// </summary>
        internal async Task<CEsitoOperazione> CreaUploadSessionAsync(System.Threading.CancellationTokenSource? pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione("CreaUploadSession", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, "");

            // The POST body is an empty data object; the new session id comes back in
            // identificativo and is the pUploadSessionId that UploadAllegatiAsync expects.
            CApiRequest callRequest = CUtilities.PreparaRichiestaApi(String.Format(EndPointUploadSessions, UserIdUrl), MetodoHttpEnum.Post, new { data = new { } });
            CApiResponse<MultiDialogo.ApiResponse.CBaseResponse<MultiDialogo.ApiResponse.CBaseData>> callResponse = await SendAsync<MultiDialogo.ApiResponse.CBaseResponse<MultiDialogo.ApiResponse.CBaseData>>(callRequest);
            if (callResponse.IsResponseValida())
            {
                risultato.descrizione = "Creata sessione di upload con successo.";
                risultato.identificativo = callResponse.Dati!.data.id;
            }
            else
                risultato.AssegnaEsitoDaAltraOperazione(callResponse.EsitoOperazione);

            return risultato;
        }

        internal async Task<CEsitoOperazione> UploadAllegatiAsync(List<string> pListaPercorsi, string pUploadSessionId, System.Threading.CancellationTokenSource? pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione("UploadAllegati", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, "");
            Dictionary<string, string> idAllegati = new();
            // Files are sent one at a time in list order; the first failure returns at once with
            // that error and the ids already received are not reported. On success datoAggiuntivo
            // maps each path to its server file id; an empty list gives OK with an empty map, and
            // a repeated path is uploaded again and keeps the last id.
            foreach (string percorso in pListaPercorsi)
            {
                CApiResponse<MultiDialogo.ApiResponse.CBaseResponse<MultiDialogo.ApiResponse.CBaseData>> callResponse = await UploadAllegatoAsync(percorso, pUploadSessionId, pCancellationToken);
                if (callResponse.IsResponseValida())
                    idAllegati[percorso] = callResponse.Dati!.data.id;
                else
                {
                    risultato.AssegnaEsitoDaAltraOperazione(callResponse.EsitoOperazione);
                    return risultato;
                }
            }
            risultato.descrizione = "Upload degli allegati completato con successo.";
            risultato.datoAggiuntivo = idAllegati;
            return risultato;
        }

        public async Task<CEsitoOperazione> SendDataAsync(object pDaInviare, System.Threading.CancellationTokenSource? pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione("Invio flusso", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, "");

            try
            {
                // The cast throws for any other type, and the outer catch turns that into an error
                // result built by AssegnaEsitoDaEccezione.
                CInvioMultiDialogo datiInvio = (CInvioMultiDialogo)pDaInviare;

                // A non-null DatiSms selects the SMS queue endpoint and body; otherwise
                // DatiEmailPostale goes to the document queue endpoint. Either body wraps only
                // data.attributes of the prepared object.
                bool inviaSms = datiInvio.DatiSms != null;

                string callUrl = string.Format(inviaSms ? EndPointInviaDatiSMS : EndPointInviaDatiMLT, UserIdUrl);
                object body = inviaSms
                    ? new { data = new { attributes = datiInvio.DatiSms!.data.attributes } }
                    : new { data = new { attributes = datiInvio.DatiEmailPostale!.data.attributes } };

                CApiRequest callRequest = CUtilities.PreparaRichiestaApi(callUrl, MetodoHttpEnum.Post, body, authenticationHeader: AuthenticationHeader);

                // Overrides the request timeout with TimeoutInvioInSecondi for this send only.
                callRequest.Timeout = TimeSpan.FromSeconds(TimeoutInvioInSecondi);

                var callResponseFlussoInviato = await SendAsync<MultiDialogo.ApiResponse.CBaseResponse<MultiDialogo.ApiResponse.CBaseData>>(callRequest);

                // On success the new flow id becomes identificativo. HTTP 423 Locked gets its own
                // handling below; any other failure is attached as an error sub-result.
                if (callResponseFlussoInviato.EsitoOperazione.IsOk)
                    risultato.identificativo = callResponseFlussoInviato.Dati!.data.id; // assegnare id del flusso
                else if (callResponseFlussoInviato.StatusCode == HttpStatusCode.Locked)
                {
                    try
                    {
                        // The 423 body is parsed to tell two cases apart by its first intent: with
                        // no queue uuid the result is ERRORE with only the intent code as
                        // description; with a uuid the flow exists but is locked, so the result is
                        // AVVISO and still carries the flow id, the error title and the detail. An
                        // empty intents list makes First() throw into the catch below.
                        MultiDialogo.ApiResponse.CLockedQueueResponse erroreDeserializzato = JsonSerializer.Deserialize<MultiDialogo.ApiResponse.CLockedQueueResponse>(callResponseFlussoInviato.RawResponse)!;
                        if (string.IsNullOrEmpty(erroreDeserializzato.source.intents.First().subject.queueUuid))
                        {
                            // Errore grave con LockedQueue (Errore codice etichetta)
                            risultato.esito = EsitoOperazioneEnum.ERRORE;
                            risultato.descrizione = erroreDeserializzato.source.intents.First().code; // TICKET MD C155_02159451 - Recuperare solo l'enumerato del solo errore (no etichetta e no descrizione)
                            risultato.AggiungiSottoEsito(callResponseFlussoInviato.EsitoOperazione, true);
                        }
                        else
                        {
                            // Esito != OK perché flusso è bloccato --> Settare id invio
                            risultato.esito = EsitoOperazioneEnum.AVVISO;
                            risultato.identificativo = erroreDeserializzato.source.intents.First().subject.queueUuid;
                            risultato.titolo += SEPARATORE_LABEL + erroreDeserializzato.title;
                            risultato.descrizione = erroreDeserializzato.detail;
                            risultato.AggiungiSottoEsito(callResponseFlussoInviato.EsitoOperazione, false);
                        }
                    }
                    catch
                    {
                        // Risposta 423 non deserializzabile: l'esito della chiamata resta l'errore
                        risultato.datoAggiuntivo = callResponseFlussoInviato;
                        risultato.AggiungiSottoEsito(callResponseFlussoInviato.EsitoOperazione, true);
                    }
                }
                else risultato.AggiungiSottoEsito(callResponseFlussoInviato.EsitoOperazione, true);
            }
            catch (Exception exc)
            {
                risultato.AssegnaEsitoDaEccezione(exc, CMessaggi.ErroreInviaDati(nameof(CPostalizzatoreMultiDialogo)));
            }

            return risultato;
        }

        /// <summary>
        /// Decodifica un tipo di invio proveniente da API MultiDialogo
        /// </summary>
        /// <param name="pTipoInvio"></param>
        /// <param name="pDettaglioCanale">Dettaglio canale utilizzato per l'invio</param>
        public CCanale DecodificaCanale(string pTipoInvio, string? pDettaglioCanale = null)
        {
            // Matching is on the upper-cased code, so "sendposta" and "SENDPOSTA" behave alike.
            // Postal cases cast Postalizzatore to IPostalizzatoreCartaceo to reach the postage
            // mapper. Example: ("sendposta", detail D) gives Postale with SottoTipo decoded from
            // D, "MULTIBOX" decodes its own code as subtype, and any code not listed gives
            // Sconosciuto.
            string tipoInvio = pTipoInvio.ToUpper();

            switch (pTipoInvio.ToUpper())
            {
                case SENDPOSTA:
                    CCanale canale = new() { Tipo = eTipoCanale.Postale };
                    if (!string.IsNullOrEmpty(pDettaglioCanale))
                        canale.SottoTipo = (int)((IPostalizzatoreCartaceo)Postalizzatore).MapperAffrancature.DecodificaEnum(pDettaglioCanale);
                    return canale;
                case MULTIBOX:
                    return new()
                    {
                        Tipo = eTipoCanale.Postale,
                        SottoTipo = (int)((IPostalizzatoreCartaceo)Postalizzatore).MapperAffrancature.DecodificaEnum(tipoInvio)
                    };
                case SENDEMAIL:
                case PEC:
                    return new()
                    {
                        Tipo = eTipoCanale.Email,
                        SottoTipo = (int)Postalizzatore.MapperEmail.DecodificaEnum(tipoInvio),
                    };
                case SMS:
                    return new() { Tipo = eTipoCanale.Sms };
                default:
                    return new() { Tipo = eTipoCanale.Sconosciuto };
            }
        }

        /// <summary>
        /// Dalla lista dei possibili tipi di canali restituisce la loro codifica per api 
        /// </summary>
        /// <param name="pTipoCanale"></param>
        /// <returns></returns>
        private List<string>? CodificaCanaleInvio(eTipoCanale? pTipoCanale)
        {
            // Returns null for a null type or any type not listed, Sconosciuto included, which
            // GetFlussiAsync reads as one listing with no channel filter. Email and Postale expand
            // to two codes each, which later enables duplicate removal; Sms gives one code.
            List<string>? codificheAPI = null;
            if (pTipoCanale.HasValue)
                switch (pTipoCanale!)
                {
                    case eTipoCanale.Email:
                        codificheAPI = new List<string>{ // email e/o pec
                            SENDEMAIL, // posta, email e pec
                            PEC // email e pec
                        };
                        break;
                    case eTipoCanale.Postale:
                        codificheAPI = new List<string>{ // cartaceo, email e/o pec
                            SENDPOSTA, // posta, email e pec
                            MULTIBOX // posta e pec
                        };
                        break;
                    case eTipoCanale.Sms:
                        codificheAPI = new List<string>{
                            SMS
                        };
                        break;
                }
            return codificheAPI;
        }

        /// <summary>
        /// Recupera le informazioni per un flusso documentale o Sms Multidialogo
        /// </summary>
        /// <param name="pRisultato">Esito dell'operazione</param>
        /// <param name="pInvioId">Identificativo univoco di un invio/flusso</param>
        public async Task<CEsitoOperazione> GetFlussoAsync(CEsitoOperazione pRisultato, string pInvioId, System.Threading.CancellationTokenSource? pCancellationToken = null)
        {
            // Tentativo per documentale
            var esitoDoc = await GetFlussoDocumentaleAsync(pInvioId, pCancellationToken);

            // Tentativo Sms
            var esitoSms = await GetFlussoSmsAsync(pInvioId, pCancellationToken);

            // Seleziona l'esito che può essere documentale oppure Sms
            var esitoConDatiAllegati = esitoDoc.IsOk ? esitoDoc : esitoSms.IsOk ? esitoSms : null;
            // Both lookups run one after the other because an id may belong to either kind; a
            // document result wins when both succeed. When neither succeeds both failures are
            // added as error sub-results, so the caller sees why each attempt failed.
            if (esitoConDatiAllegati is not null)
            {
                // The chosen result's outcome and its CResponseDettagliInvio are copied into the
                // caller's object, which is also the value returned.
                pRisultato.AssegnaEsitoDaAltraOperazione(esitoConDatiAllegati);
                pRisultato.datoAggiuntivo = esitoConDatiAllegati.datoAggiuntivo;
            }
            else
            {
                pRisultato.AggiungiSottoEsito(esitoDoc, true);
                pRisultato.AggiungiSottoEsito(esitoSms, true);
            }

            return pRisultato;
        }

        async Task<CEsitoOperazione> GetFlussoDocumentaleAsync(string pInvioId, System.Threading.CancellationTokenSource? pCancellationToken = null)
        {
            // Starts with an empty CResponseDettagliInvio; esito becomes OK only after every
            // recipient has been converted, otherwise it keeps what IsResponseValidaConDestinatari
            // or the exception handler set.
            var pRisultato = new CEsitoOperazione() { datoAggiuntivo = new CResponseDettagliInvio() };

            CApiRequest callRequest = CUtilities.PreparaRichiestaApi(string.Format(EndPointGetDettagliFlusso, pInvioId), MetodoHttpEnum.Get, authenticationHeader: AuthenticationHeader);

            try
            {
                Logger.LogDebug($"Richiesta per flusso Documentale {pInvioId} - {DateTime.Now}.");
                CApiResponse<MultiDialogo.ApiResponses.CStatoInvioResponse> callResponse = await SendAsync<MultiDialogo.ApiResponses.CStatoInvioResponse>(callRequest);
                Logger.LogDebug($"Richiesta terminata per flusso Documentale {pInvioId} - {DateTime.Now}.");

                if (callResponse.IsResponseValidaConDestinatari((MultiDialogo.ApiResponses.CStatoInvioResponse dati) => { return dati.data; }, pInvioId, pRisultato))
                {
                    CResponseDettagliInvio response = (pRisultato.datoAggiuntivo as CResponseDettagliInvio)!;

                    foreach (MultiDialogo.ApiResponses.CDettagliDestinatario destinatario in callResponse.Dati!.data)
                    {
                        CResponseDestinatario responseDestinatario = new();

                        // The recipient id is the first custom field named anagr_id or
                        // Identificativo; every other custom field is copied to CampiCustom
                        // further down, so those two names never appear there.
                        responseDestinatario.Identificativo = destinatario.attributes.customData?.FirstOrDefault(cd => cd.name == "anagr_id" || cd.name == "Identificativo")?.value;
                        // The display name is the label up to the first " - ", e.g. "Condominio A
                        // - Scala B" becomes "Condominio A"; a label without the separator is kept
                        // whole.
                        responseDestinatario.Denominazione = destinatario.attributes.recipient.label.Split(SEPARATORE_LABEL).FirstOrDefault() ?? string.Empty;
                        responseDestinatario.Canale = DecodificaCanale(destinatario.attributes.channel, destinatario.attributes.postalOptions?.postage);
                        CUtilities.GestisciAffrancaturaSconosciuta(responseDestinatario.Canale, pRisultato, false, responseDestinatario.Identificativo);

                        switch (responseDestinatario.Canale.Tipo)
                        {
                            case eTipoCanale.Email:
                                responseDestinatario.Recapito = Postalizzatore.AmbienteTest ? (destinatario.attributes.address?.Split(SPLITTER_DATI_TEST)?.FirstOrDefault() ?? string.Empty).Replace(SEPARATORE_MAIL_IN_TEST, SPLITTER_DATI_TEST.ToString()) : destinatario.attributes.address;
                                break;
                            case eTipoCanale.Postale:
                                responseDestinatario.Recapito = destinatario.attributes.address;
                                break;
                        }

                        // Only the Errore state copies the provider reason into MessaggioErrore.
                        responseDestinatario.Stato = DecodificaStatoDestinatario(destinatario.attributes.status.code);
                        if (responseDestinatario.Stato == eStatoInvioDestinatario.Errore)
                            responseDestinatario.MessaggioErrore = destinatario.attributes.status.reason;

                        // The gross unrounded total of the cost voices goes through ConvertiCosto,
                        // which receives pRisultato and a label naming the recipient for any
                        // conversion problem; a missing cost object passes null.
                        responseDestinatario.Costo = CUtilities.ConvertiCosto(destinatario.attributes.costVoices?.total?.grossAmountUnrounded, pRisultato, $"Destinatario {responseDestinatario.Identificativo}");

                        foreach (MultiDialogo.ApiResponses.CustomData cd in destinatario.attributes.customData?.Where(cd => cd.name != "anagr_id" && cd.name != "Identificativo") ?? [])
                        {
                            responseDestinatario.CampiCustom.Add(new(cd.name, cd.value));
                        }

                        response.Destinatari.Add(responseDestinatario);
                    }

                    response.IdInvio = pInvioId;
                    pRisultato.esito = EsitoOperazioneEnum.OK;
                }
            }
            catch (Exception exc)
            {
                pRisultato.AssegnaEsitoDaEccezione(exc, "");
            }
            return pRisultato;
        }

        async Task<CEsitoOperazione> GetFlussoSmsAsync(string pInvioId, System.Threading.CancellationTokenSource? pCancellationToken = null)
        {
            var pRisultato = new CEsitoOperazione { datoAggiuntivo = new CResponseDettagliInvio() };

            var callRequest = CUtilities.PreparaRichiestaApi(string.Concat(string.Format(EndPointGetFlussiSms, UserIdUrl), "/", pInvioId), MetodoHttpEnum.Get, authenticationHeader: AuthenticationHeader);
            try
            {
                Logger.LogDebug($"Richiesta per flusso Sms {pInvioId} - {DateTime.Now}.");
                var callResponse = await SendAsync<MultiDialogo.ApiResponses.StatoInvioSmsData>(callRequest);
                Logger.LogDebug($"Richiesta terminata per flusso Sms {pInvioId} - {DateTime.Now}.");

                if (callResponse.IsResponseValidaConDestinatari((dati) => dati.data.attributes.recipients, pInvioId, pRisultato))
                {
                    var response = (pRisultato.datoAggiuntivo as CResponseDettagliInvio)!;

                    // Divisione del costo tra tutti i numeri (recipients)
                    var costoDiviso = CUtilities.CalcolaCostoLordo(CUtilities.ConvertiCosto(callResponse.Dati!.data.attributes.report.price.amount, pRisultato), callResponse.Dati.data.attributes.report.price.vat) / callResponse.Dati.data.attributes.recipients.Count;

                    foreach (var destinatario in callResponse.Dati!.data.attributes.recipients)
                    {
                        var responseDestinatario = new CResponseDestinatario();
                        // Same id rule as the document flow, but SMS custom data uses key instead
                        // of name; the remaining entries go to CampiCustom below.
                        responseDestinatario.Identificativo = destinatario.customData?.FirstOrDefault(cd => cd.key == "anagr_id" || cd.key == "Identificativo")?.value;
                        responseDestinatario.Denominazione = destinatario.label.Split(SEPARATORE_LABEL).FirstOrDefault() ?? string.Empty;
                        responseDestinatario.Canale.Tipo = eTipoCanale.Sms;
                        // The phone number is cut at the first '@', keeping what precedes it; a
                        // missing number gives an empty string.
                        responseDestinatario.Recapito = destinatario.phoneNumber?.Split(SPLITTER_DATI_TEST).FirstOrDefault() ?? string.Empty;
                        // Uses the two-argument mapping, where a status counts only together with
                        // the expected sub-status.
                        responseDestinatario.Stato = DecodificaStatoDestinatario(destinatario.report.status.statusCode, destinatario.report.status.subStatusCode);
                        // Divisione del costo tra tutti i numeri (recipients)
                        responseDestinatario.Costo = costoDiviso;
                        foreach (var cd in destinatario.customData?.Where(cd => cd.key != "anagr_id" && cd.key != "Identificativo") ?? [])
                        {
                            responseDestinatario.CampiCustom.Add(new(cd.key, cd.value));
                        }

                        response.Destinatari.Add(responseDestinatario);
                    }

                    // IdInvio takes the requested id, and OK is set only when every recipient was
                    // converted without an exception.
                    response.IdInvio = pInvioId;
                    pRisultato.esito = EsitoOperazioneEnum.OK;
                }
            }
            catch (Exception exc)
            {
                pRisultato.AssegnaEsitoDaEccezione(exc, "");
            }
            return pRisultato;
        }

        /// <summary>
        /// Shared paging loop for document and SMS listings. The delegates encode the state filter,
        /// pull the items out of a typed page, and turn each item into a CResponseStatoInvio, or
        /// null to drop it. Results go into the shared ConcurrentBag, so several calls can fill the
        /// same bag concurrently; the item delegate also gets risultato to record conversion
        /// problems.
        /// </summary>
        private async Task<CEsitoOperazione> GetFlussiInviatiGenericoAsync<TResponse, TItem>(ConcurrentBag<CResponseStatoInvio> pFlussiInviati, string pOperazione, string pEndpoint, Func<eStatoInvio?, string?> pDelegatoCodificaStatoInvio, Func<TResponse, IReadOnlyList<TItem>> pDelegatoGetItems, Func<TItem, CEsitoOperazione, CResponseStatoInvio?> pDelegatoProcessItem, DateTime? pDal = null, DateTime? pAl = null, eStatoInvio? pStato = null, string? pTipoCanale = null, System.Threading.CancellationTokenSource? pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione(pOperazione, EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, "");
            try
            {
                // Mappa lo stato utilizzato dalla nostra API alla stringa corrispondente
                string? statoInvioCodificato = pDelegatoCodificaStatoInvio(pStato);

                // Creiamo la richiesta per ottenere i flussi
                var callOffset = 0;
                CApiRequest callRequest = CUtilities.PreparaRichiestaApi(pEndpoint, MetodoHttpEnum.Get, authenticationHeader: AuthenticationHeader);
                // Each page request may take up to one minute; this fixed timeout does not depend
                // on TimeoutInvioInSecondi.
                callRequest.Timeout = TimeSpan.FromSeconds(60); // Timeout di 1 minuto

                // The date bounds are formatted as yyyy-MM-ddTHH:mm:ssZ; status-in is added only
                // when the delegate encodes a state, channel only when a code is passed.
                callRequest.AddParameter("limit", GET_FLUSSI_LIMIT.ToString());
                if (pDal.HasValue)
                    callRequest.AddParameter("created-at-gte", pDal.Value.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                if (pAl.HasValue)
                    callRequest.AddParameter("created-at-lte", pAl.Value.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                if (statoInvioCodificato is not null)
                    callRequest.AddParameter("status-in", statoInvioCodificato);
                // Il seguente filtro è valorizzato solo per il recupero dei flussi documentali per canale
                if (!string.IsNullOrEmpty(pTipoCanale))
                    callRequest.AddParameter("channel", pTipoCanale);

                int numeroFlussi;
                // Pages are fetched until one comes back shorter than GET_FLUSSI_LIMIT. Example:
                // 250 flows give pages at offsets 0, 100 and 200 holding 100, 100 and 50 items;
                // with exactly 200 a third request at offset 200 returns 0 items and ends the
                // loop.
                do
                {
                    callRequest.AddParameter("offset", callOffset.ToString());

                    Logger.LogDebug($"Richiesta {pOperazione} con offset {callOffset} - {DateTime.Now}");
                    var callResponse = await SendAsync<TResponse>(callRequest);
                    Logger.LogDebug($"Terminata richiesta {pOperazione} con offset {callOffset} - {DateTime.Now}");
                    // A failed page stops the whole listing with the error attached, but items
                    // from earlier pages stay in the bag.
                    if (!callResponse.IsResponseValida())
                    {
                        risultato.AggiungiSottoEsito(callResponse.EsitoOperazione, true);
                        return risultato;
                    }

                    var items = pDelegatoGetItems(callResponse.Dati!);

                    // A null item list counts as an empty page and ends the loop.
                    numeroFlussi = items?.Count ?? 0;

                    if (numeroFlussi > 0)
                    {
                        foreach (TItem item in items!)
                        {
                            CResponseStatoInvio? processedItem = pDelegatoProcessItem(item, risultato);
                            if (processedItem != null)
                                pFlussiInviati.Add(processedItem);
                        }

                        // The offset advances by the number of items received.
                        callOffset += numeroFlussi;
                    }
                } while (numeroFlussi == GET_FLUSSI_LIMIT);

            }
            catch (Exception exc)
            {
                risultato.AssegnaEsitoDaEccezione(exc, "");
            }

            return risultato;
        }

        /// <summary>
        /// Imposta l'orario minimo per recupero tutti i flussi se parametro passato è MinValue altrimenti correzione fuso orario
        /// </summary>
        public DateTime? CorreggiDataDal(DateTime? pDal) 
            => pDal switch
               {
                   null => null,
                   _ when pDal == DateTime.MaxValue => null,
                   _ when pDal.Value.TimeOfDay == TimeSpan.Zero => pDal.Value,
                   _ => pDal.Value.ToUniversalTime()
               };

        /// <summary>
        /// Imposta l'orario massimo per recupero tutti i flussi se parametro passato è MaxValue, 
        /// se parametro passato è MinValue non valorizza questo parametro altrimenti correzione fuso orario.
        /// </summary>
        public DateTime? CorreggiDataAl(DateTime? pAl) => pAl switch
        {
            null => null,
            _ when pAl == DateTime.MinValue => null,
            // Provvisorio: la richiesta a MC non viene fatta utilizzando MaxValue perché va in errore (04/09/24)
            _ when pAl == DateTime.MaxValue => pAl.Value.AddYears(-1).ToUniversalTime(),
            _ when pAl.Value.TimeOfDay == TimeSpan.Zero => pAl.Value.Date.AddDays(1).AddTicks(-1), // Fine giornata mezzanotte esatta
            _ => pAl.Value.ToUniversalTime()
        };

        /// <summary>
        /// Recupera informazioni sui flussi inviati 
        /// </summary>
        public async Task<CEsitoOperazione> GetFlussiAsync(CEsitoOperazione pRisultato, DateTime? pDal = null, DateTime? pAl = null, eStatoInvio? pStato = null, eTipoCanale? pTipoCanale = null, string? pCodiceFiscaleCondominio = null, System.Threading.CancellationTokenSource? pCancellationToken = null)
        {
            // With a fiscal code the listing is narrowed to that sub-user through UserIdUrl, and a
            // failed lookup ends here. Without one the logged-in account is used again and the
            // sub-user list is loaded, so owner fiscal codes can be filled in on each flow.
            if (!string.IsNullOrEmpty(pCodiceFiscaleCondominio))
            {
                CEsitoOperazione setUserIdEsito = await SetUserIdUrlAsync(pCodiceFiscaleCondominio, pCancellationToken);
                pRisultato.AggiungiSottoEsito(setUserIdEsito, true);
                if (!setUserIdEsito.IsOk)
                    return pRisultato;
            }
            else
            {
                ReimpostaUserIdUrl();
                CEsitoOperazione caricaDatiEsito = await CaricaDatiSubUsersAsync(pCancellationToken);
                pRisultato.AggiungiSottoEsito(caricaDatiEsito, true);
            }

            // Stops before any request when pRisultato is not OK, whether from earlier errors or
            // from the sub-result just added.
            if (!pRisultato.IsOk)
                return pRisultato;

            // Listings run concurrently. Null or Sconosciuto gives one unfiltered document listing
            // plus the SMS listing; Email or Postale gives one document listing per API code,
            // filtered by the lower-cased code, and no SMS listing; Sms gives only the SMS
            // listing. All use UserIdUrl as set above.
            List<Task<CEsitoOperazione>> tasks = new List<Task<CEsitoOperazione>>();
            var flussiInviatiBag = new ConcurrentBag<CResponseStatoInvio>();// Creazione della lista threadsafe

            // Ogni canale di comunicazione è gestito tramite una richiesta diversa.
            // Solo per il canale cartaceo non è stata selezionata alcuna tipologia di questo canale o selezionata E' filtrata solo in locale
            if (pTipoCanale is null || pTipoCanale is eTipoCanale.Sconosciuto || pTipoCanale is eTipoCanale.Email || pTipoCanale is eTipoCanale.Postale)
                foreach (string? codCanaleApi in CodificaCanaleInvio(pTipoCanale) ?? [null])
                    tasks.Add(GetFlussiInviatiGenericoAsync<MultiDialogo.ApiResponse.StatoInviiResponse, MultiDialogo.ApiResponse.StatoInvio>(flussiInviatiBag, "GetFlussiDocumentaliInviati" + (codCanaleApi != null ? " - per canale " + codCanaleApi : ""), string.Format(EndPointGetFlussi, UserIdUrl), (stato) => { return stato.HasValue ? (string)_statoInvioDocumentaliMapper.CodificaEnum(stato.Value) : null; }, (response) => response.data, (item, res) =>
                    {
                        // The server status-in filter is repeated locally on the decoded state,
                        // which also uses the message status counts; a requested state other than
                        // ND drops items that decode differently.
                        eStatoInvio state = _statoInvioDocumentaliMapper.DecodificaEnum(item.status, item.messagesStatusCount);
                        if (pStato is not null && pStato != eStatoInvio.ND && pStato != state)
                            return null;

                        // se ownerLegacy == author(userId) non inviare codice fiscale cliente 
                        var codFiscaleCliente = item.owner.id == item.author.id ? null : DatiSubUsers?.data.FirstOrDefault(u => u.attributes?.ownerLegacyId == item.owner.id)?.attributes?.fiscalCode;

                        // Each used channel code is decoded without a detail, so a SENDPOSTA
                        // channel here carries no postage subtype.
                        var listaCanali = item.usedChannels?.Select(canale => DecodificaCanale(canale)).ToList() ?? new();
                        CUtilities.GestisciAffrancaturaSconosciuta(listaCanali.FirstOrDefault(c => c.SottoTipo == -1), pRisultato, true, item.uuid);

                        // CodiceFiscaleCondominio stays null when the flow's owner is its author;
                        // otherwise it is the fiscal code of the cached sub-user whose
                        // ownerLegacyId equals the owner id, or null if none matches.
                        // PresenzaAnomalie is true when any message status count is ERROR or
                        // WARNING, ignoring case; dates are converted to local time.
                        return new CResponseStatoInvio
                        {
                            IdInvio = item.uuid,
                            CodiceInvio = item.sendCode,
                            DataCreazione = item.createdAt.ToLocalTime(),
                            Stato = state,
                            DataInvio = item.createdAt.ToLocalTime(),
                            Descrizione = item.topic,
                            CodiceFiscaleCondominio = codFiscaleCliente,
                            PresenzaAnomalie = item.messagesStatusCount?.Any(x => x.value.Equals("ERROR", StringComparison.OrdinalIgnoreCase) || x.value.Equals("WARNING", StringComparison.OrdinalIgnoreCase)) ?? false,
                            Costo = CUtilities.ConvertiCosto(item.costVoices?.total?.grossAmountUnrounded, res, $"Invio {item.uuid}"),
                            CanaliUtilizzati = listaCanali
                        };
                    }, pDal, pAl, pStato, codCanaleApi?.ToLower(), pCancellationToken));

            // Richiesta Sms potendo filtrare anche su questo tipo di canale 
            if (pTipoCanale is null || pTipoCanale is eTipoCanale.Sconosciuto || pTipoCanale is eTipoCanale.Sms)
                tasks.Add(GetFlussiInviatiGenericoAsync<MultiDialogo.ApiResponses.StatoInviiSmsData, MultiDialogo.ApiResponses.StatoInviiSmsData.Data>(flussiInviatiBag, "GetFlussiSmsInviati", string.Format(EndPointGetFlussiSms, UserIdUrl), (stato) => { return stato.HasValue ? (string)_statoInvioSmsMapper.CodificaEnum(stato.Value) : null; }, (response) => response.data, (item, res) =>
                {
                    // SMS state is decoded from the report status together with the recipients,
                    // and filtered locally like the document listing.
                    eStatoInvio state = _statoInvioSmsMapper.DecodificaEnum(item.attributes.report.status, item.attributes.recipients);
                    if (pStato is not null && pStato != eStatoInvio.ND && pStato != state)
                        return null;

                    // The cost is converted from the report amount here and made gross with the
                    // report VAT below; SMS dates are used as returned, without the local-time
                    // conversion applied to document flows.
                    decimal costo = CUtilities.ConvertiCosto(item.attributes.report.price.amount, res, $"Invio {item.uuid}"); // Convertire il costo d'invio in euro

                    // PresenzaAnomalie is true when any recipient status is ABORTED, ignoring
                    // case; every SMS flow lists a single Sms channel.
                    return new CResponseStatoInvio()
                    {
                        IdInvio = item.uuid,
                        CodiceInvio = item.attributes.sendCode,
                        DataCreazione = item.attributes.createdAt,
                        Stato = state,
                        DataInvio = item.attributes.createdAt,
                        PresenzaAnomalie = item.attributes.recipients.Any(r => r.report.status.statusCode.Equals("ABORTED", StringComparison.OrdinalIgnoreCase)),
                        Descrizione = item.attributes.topic,
                        Costo = CUtilities.CalcolaCostoLordo(costo, item.attributes.report.price.vat),
                        CanaliUtilizzati = { new CCanale() { Tipo = eTipoCanale.Sms } }
                    };
                }, pDal, pAl, pStato, null, pCancellationToken));

            // tasks stays empty only for a pTipoCanale matched by neither branch, and then
            // pRisultato is returned untouched.
            if (tasks.Count > 0)
            {
                CEsitoOperazione[] tasksResult = await Task.WhenAll(tasks);
                foreach (CEsitoOperazione result in tasksResult)
                    pRisultato.AggiungiSottoEsito(result, true);

                // pRisultato.datoAggiuntivo must already hold a CFlussiInviati; flows from all
                // listings are appended in the bag's unspecified order.
                CFlussiInviati response = (CFlussiInviati)pRisultato.datoAggiuntivo!;
                response.Flussi.AddRange(flussiInviatiBag);

                // I flussi potrebbero risultare duplicati per le chiamate ripetute sui diversi canali
                // (ad esempio una busta aperta pec+cartaceo potrebbe capitare due volte): si elimina il flusso duplicato.
                if ((CodificaCanaleInvio(pTipoCanale)?.Count ?? 0) > 1)
                {
                    // Only Email and Postale query two codes, so only then can one flow arrive
                    // twice. The first flow of each IdInvio group is kept, and since the bag has
                    // no fixed order, which copy survives is not defined. Example: a flow found
                    // under both SENDPOSTA and MULTIBOX is kept once and the description reports 1
                    // removed.
                    int conteggioPrimaPulizia = response.Flussi.Count;

                    response.Flussi = response.Flussi.GroupBy(f => f.IdInvio).Select(g => g.First()).ToList();

                    int flussiDuplicatiRimossi = conteggioPrimaPulizia - response.Flussi.Count;

                    if (flussiDuplicatiRimossi > 0)
                        pRisultato.descrizione += $"\nSono stati rilevati e rimossi {flussiDuplicatiRimossi} flussi duplicati.";
                }

                // On any failure the collected flows are replaced with an empty CFlussiInviati, so
                // a failed listing returns no partial flows.
                if (pRisultato.IsOk)
                    pRisultato.descrizione += "\n" + response.GetConteggioFlussi();
                else
                    pRisultato.datoAggiuntivo = new CFlussiInviati();
            }

            return pRisultato;
        }
        #region Overrides Logging
        public override void ResponseHandler<T>(CApiResponse<T> response)
        {
            // The base handling runs first; successful responses need nothing more.
            base.ResponseHandler(response);

            if (response.EsitoOperazione.IsOk)
                return;

            try
            {
                // A failed body is parsed as the API error document: each parameter message,
                // permission message and intent becomes one error sub-result, such as "email:
                // invalid format". A non-empty title replaces the description with "title:
                // detail". If the body cannot be parsed, ValorizzaEsitoNonDeserializzato records
                // the parse error message instead.
                MultiDialogo.ApiResponse.CErrorResponse multidialogoException = JsonSerializer.Deserialize<MultiDialogo.ApiResponse.CErrorResponse>(response.RawResponse)!;
                List<string> sottoEsiti = [];
                if (multidialogoException.source?.parameters != null)
                {
                    foreach (var parameter in multidialogoException.source.parameters)
                    {
                        if (parameter.messages != null && parameter.messages.Count > 0)
                        {
                            foreach (var message in parameter.messages)
                                sottoEsiti.Add($"{parameter.parameter}: {message}");
                        }
                    }
                }

                if (multidialogoException.source?.permissions != null)
                {
                    foreach (var permission in multidialogoException.source.permissions)
                    {
                        if (!string.IsNullOrEmpty(permission.message))
                            sottoEsiti.Add($"{permission.permission}: {permission.message}");
                    }
                }

                if (multidialogoException.source?.intents != null)
                {
                    foreach (var intent in multidialogoException.source.intents)
                        sottoEsiti.Add($"{intent.code}: {intent.subject?.productCode}");
                }

                if (!string.IsNullOrEmpty(multidialogoException.title))
                    response.EsitoOperazione.descrizione = $"{multidialogoException.title}: {multidialogoException.detail}";

                foreach (string sottoEsito in sottoEsiti)
                {
                    response.EsitoOperazione.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, sottoEsito), true);
                }
            }
            catch (Exception ex)
            {
                response.ValorizzaEsitoNonDeserializzato(ex.Message);
            }
        }
        #endregion
        #region Upload
        async Task<CApiResponse<MultiDialogo.ApiResponse.CBaseResponse<MultiDialogo.ApiResponse.CBaseData>>> UploadAllegatoAsync(string pPercorsoFile, string pUploadSessionId, System.Threading.CancellationTokenSource? pCancellationToken = null)
        {
            // The media type is "application/" plus the extension without its dot, e.g.
            // "verbale.pdf" gives "application/pdf"; the content comes from GetFileBase64 and is
            // sent under the bare file name.
            string encodedFile = GetFileBase64(pPercorsoFile, "application/" + Path.GetExtension(pPercorsoFile).Replace(".", ""));

            CApiRequest callRequest = CUtilities.PreparaRichiestaApi(String.Format(EndPointUploadAllegato, UserIdUrl, pUploadSessionId),
                MetodoHttpEnum.Post,
                new
                {
                    data = new
                    {
                        attributes = new
                        {
                            fileName = Path.GetFileName(pPercorsoFile),
                            content = encodedFile
                        }
                    }
                });

            // Shares TimeoutInvioInSecondi with SendDataAsync, and the raw response is returned so
            // UploadAllegatiAsync can read the file id.
            callRequest.Timeout = TimeSpan.FromSeconds(TimeoutInvioInSecondi);

            return await SendAsync<MultiDialogo.ApiResponse.CBaseResponse<MultiDialogo.ApiResponse.CBaseData>>(callRequest);
        }
        #endregion

        #region Mapping Stati
        /// <summary>
        /// Maps recipient status codes of document flows; matching is exact and case-sensitive, so
        /// an unknown or differently cased code gives ND.
        /// </summary>
        internal static eStatoInvioDestinatario DecodificaStatoDestinatario(string pStatoDestinatario)
                     => pStatoDestinatario switch
                     {
                         "CREATED" => eStatoInvioDestinatario.InAttesaLavorazione, // In attesa di lavorazione
                         "ACKNOWLEDGED" or "EXECUTION" or "ACKNOWLEDGED-PRINTED" => eStatoInvioDestinatario.InLavorazione, // Stampa corrente + Digitale (ACKNOWLEDGED + EXECUTION corretto)
                         "TRAVELING" or "RECEIVED-NOTIFIED" or "RECEIVED-OPENED" => eStatoInvioDestinatario.Consegnato, // In fase di consegna
                         "ABORTED-BY-USER" => eStatoInvioDestinatario.Annullato, // Annullata dall'utente
                         "BOUNCED" or "DISCONTINUED" or "DISPATCH-ERROR" => eStatoInvioDestinatario.Errore, // Errore del fornitore
                         _ => eStatoInvioDestinatario.ND,
                     };

        /// <summary>
        /// SMS variant in which a status matches only with the expected sub-status: DELIVERED with
        /// an empty or null sub-status is Consegnato, but DELIVERED with any other sub-status, or
        /// PENDING without MISSING-CREDIT, gives ND.
        /// </summary>
        internal static eStatoInvioDestinatario DecodificaStatoDestinatario(string pStatoDestinatario, string pSottoStato)
                    => pStatoDestinatario switch
                    {
                        "PENDING" when pSottoStato == "MISSING-CREDIT" => eStatoInvioDestinatario.InAttesaLavorazione, // Invio in attesa di rimpinguamento del credito per completare l'invio
                        "DELIVERED" when string.IsNullOrEmpty(pSottoStato) => eStatoInvioDestinatario.Consegnato,
                        "ABORTED" when pSottoStato == "NOT-SENT-MESSAGE" => eStatoInvioDestinatario.Annullato, // Annullata dall'utente
                        _ => eStatoInvioDestinatario.ND,
                    };
        #endregion
    }
}
#nullable restore
