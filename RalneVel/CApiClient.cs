/*
 * Wraps an injected IHttpCommunicator with URL building, API-key headers, validation, OAuth
 * login/refresh and retries. SendAsync prepares the request and calls InternalSendAsync.
 * InternalSendAsync logs in when an OAuth request has no tokens, or sends and, on a 401 with
 * tokens, tries RefreshTokenHandler and falls back to DoLogin. Every resend goes through
 * RetrySend, which spends the RetryCount stored on the request, so the whole login/refresh/retry
 * chain for one call shares a single budget. The base DoLogin and RefreshTokenHandler only return
 * errors, so OAuth requests need a subclass that overrides them.
 */
using System.Collections.Concurrent;
using TMaxCommon;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging.Abstractions;

namespace RalneVel
{
    /// <summary>
    /// Performs the actual HTTP exchange; CApiClient decides when to call it and what to do with a
    /// failed response.
    /// </summary>
    public interface IHttpCommunicator
    {
        Task<CApiResponse<T>> SendAsync<T>(CApiRequest request);
        /// <summary>
        /// Assigned by the CApiClient constructor, so the communicator can reach the client that
        /// owns it.
        /// </summary>
        CApiClient ParentClient { get; set; }
    }
}

namespace RalneVel
{
    public class CApiClient
    {
        #region Events
        /// <summary>
        /// Raised after a successful login in DoLoginInner and after a successful refresh in
        /// InternalSendAsync, with the client's OAuth object as payload.
        /// </summary>
        public event EventHandler<CTokensChangedEventArgs>? TokensChanged;
        #endregion

        #region private & protected local vars
        private readonly IHttpCommunicator _httpCommunicator;
        protected ILogger? _logger;
        private CApiClientConfig _config;
        #endregion

        #region Public properties

        /// <summary>
        /// Returns null when no logger was supplied; the null-forgiving operator only silences the
        /// compiler.
        /// </summary>
        public ILogger Logger
        {
            get => _logger!;
            set => _logger = value;
        }


        public CApiClientConfig Config
        {
            get => _config!;
            set => _config = value;
        }
        /// <summary>
        /// InternalSendAsync reads it through HasTokens to choose between logging in first and
        /// sending directly.
        /// </summary>
        public CApiOAuth OAuth { get; set; } = new CApiOAuth();

        /// <summary>
        /// With the default 3, RetrySend lowers the count to 2 and then 1 and resends each time,
        /// then reaches 0 and gives up, so there are at most two resends after the first attempt.
        /// </summary>
        public int MaxRetry { get; set; } = 3; // Numero massimo di tentativi

        /// <summary>
        /// Applied only before resends, never before the first send.
        /// </summary>
        public int RetryDelay { get; set; } = 1000; // Delay in millisecondi tra i tentativi

        #endregion

        #region Constructors

        /// <summary>
        /// A null config is replaced by an empty one, but BaseUrl must still be set before
        /// SendAsync, because UrlComposing calls EndsWith on it.
        /// </summary>
        public CApiClient(IHttpCommunicator pHttpCommunicator, CApiClientConfig? pConfig = null, ILogger? pLogger = null)
        {
            _httpCommunicator = pHttpCommunicator;
            _httpCommunicator.ParentClient = this;
            _config = pConfig ?? new CApiClientConfig();
            _logger = pLogger;
        }
        #endregion

        #region Virtual methods

        /// <summary>
        /// Determina se è necessario rinnovare il token
        /// </summary>
        public virtual bool NeedRefreshToken<T>(CApiResponse<T> response)
        {
            _logger?.LogInformation($"Eseguo NeedRefreshToken: {response.StatusCode}");
            // Only HTTP 401 triggers a refresh; other failures such as 403 go straight to the
            // error log in InternalSendAsync.
            bool res = (response.StatusCode == System.Net.HttpStatusCode.Unauthorized);
            _logger?.LogInformation($"NeedRefreshToken, necessario refresh: " + (res ? "Sì" : "No"));
            return res;

        }

        /// <summary>
        /// gestice il rinnovo effettivo del token e l'aggiornamento dei parametri di autenticazione
        /// </summary>
        public async virtual Task<CEsitoOperazione> RefreshTokenHandler(CApiRequest pRichiestaFallita)
        {
            // The base version always fails, which sends InternalSendAsync down the full-login
            // path after a 401.
            await Task.CompletedTask;
            _logger?.LogInformation("Eseguo RefreshTokenHandler, per ottenere nuovi tokens");
            return new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, "RefreshTokenHandler non implementato");
        }

        /// <summary>
        /// Effettua un login all'api e setta gli access e refresh token restituiti
        /// Chiama OnTokensChanged per informare le app chiamanti che sono stati modificati
        /// i tokens
        /// </summary>
        /// <returns></returns>
        private async Task<CEsitoOperazione> DoLoginInner()
        {
            // A successful login raises TokensChanged here, once.
            CEsitoOperazione esito = await DoLogin();
            if (esito.IsOk)
            {
                OnTokensChanged();
            }
            return esito;
        }

        /// <summary>
        /// The base version always fails, so an OAuth request without tokens returns this error,
        /// carried by an otherwise empty response.
        /// </summary>
        public virtual async Task<CEsitoOperazione> DoLogin()
        {
            await Task.CompletedTask;
            return new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, "Non implementato");
        }

        /// <summary>
        /// Called by SendAsync for every response that got past validation, whether or not it
        /// succeeded.
        /// </summary>
        public virtual void ResponseHandler<T>(CApiResponse<T> response)
        {
            _logger?.LogInformation("Eseguo ResponseHandler");
        }

        /// <summary>
        /// A non-OK result stops SendAsync before any network call and is returned as the
        /// response's EsitoOperazione.
        /// </summary>
        public virtual CEsitoOperazione ValidateRequest(CApiRequest request)
        {
            _logger?.LogInformation("Eseguo ValidateRequest, per validare la request prima di inviarla all'api server");
            return new CEsitoOperazione(EsitoOperazioneEnum.OK, "");
        }

        /// <summary>
        /// Reads the whole file into memory; for example, mime type "image/png" gives
        /// "data:image/png;base64," followed by the encoded bytes.
        /// </summary>
        public virtual string GetFileBase64(string pPercorsoFile, string pMimeType)
        {
            string fileBase64 = Convert.ToBase64String(File.ReadAllBytes(pPercorsoFile));
            return "data:" + pMimeType + ";base64," + fileBase64;
        }
        #endregion

        #region Private/Protected methods

        /// <summary>
        /// Recursion back into InternalSendAsync can itself trigger a login or refresh, and each
        /// new retry spends from the same RetryCount, which limits how deep the chain can go.
        /// </summary>
        private async Task<CApiResponse<T>> RetrySend<T>(CApiRequest request)
        {
            // Decrementa di 1 i tentativi rimasti
            request.RetryCount--;
            if (request.RetryCount > 0)
            {
                await Task.Delay(RetryDelay);
                _logger?.LogInformation($"Riprova {request.RetryCount} chiamata api {request.FullEndPointUrl}");
                return await InternalSendAsync<T>(request);
            }
            else
            {
                _logger?.LogError("Numero massimo di tentativi di chiamata raggiunto per la request a " + request.FullEndPointUrl);
                return new CApiResponse<T>
                {
                    EsitoOperazione = new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, "Numero massimo di tentativi di chiamata raggiunto"),
                    IsSuccessStatusCode = false
                };
            }
        }

        /// <summary>
        /// If the login fails, the failed response comes back with EsitoOperazione replaced by the
        /// login result; its status code stays as received, or stays at the default value when no
        /// send happened.
        /// </summary>
        private async Task<CApiResponse<T>> HandleLoginAndRetryAsync<T>(CApiRequest request, CApiResponse<T> response)
        {
            _logger?.LogInformation("Chiamata a DoLogin necessaria...");
            var loginResult = await DoLoginInner();
            if (loginResult.IsOk)
            {
                _logger?.LogInformation("Dopo chiamata a DoLogin (esito login ok)");
                // Retry della richiesta iniziale dopo il login
                return await RetrySend<T>(request);
            }
            _logger?.LogInformation("Dopo chiamata a DoLogin (esito login errore)");
            response.EsitoOperazione = loginResult;
            return response;
        }

        private async Task<CApiResponse<T>> InternalSendAsync<T>(CApiRequest request)
        {
            _logger?.LogInformation("Prima di richiamare SendAsync...");
            // Logs in before sending so that no request without credentials goes out; the empty
            // response is only returned, with the login error, if the login fails.
            if (request.NecessitaOAuth && (!OAuth.HasTokens()))
            {
                _logger?.LogInformation("La request richiede OAuth, ma non ho tokens, faccio login...");
                return await HandleLoginAndRetryAsync(request, new CApiResponse<T>());
            }
            var response = await _httpCommunicator.SendAsync<T>(request);
            _logger?.LogInformation($"Dopo SendAsync... status: {response.StatusCode} endpoint: {request.FullEndPointUrl}");
            if (response.IsSuccessStatusCode)
            {
                _logger?.LogInformation("La request ha avuto successo");
            }
            else
            {
                _logger?.LogInformation("La request è fallita");
                // A refresh is attempted only when tokens already exist; requests without OAuth
                // and 401s without tokens fall through to the error log.
                if (request.NecessitaOAuth && OAuth.HasTokens())
                {
                    _logger?.LogInformation("La request richiede oAuth, controllo se necessita di refresh");
                    if (NeedRefreshToken(response))
                    {
                        _logger?.LogInformation("La request ha oAuth e necessita refresh");
                        _logger?.LogInformation("Prima di chiamata a refresh token");
                        var esito = await RefreshTokenHandler(request);
                        _logger?.LogInformation($"Dopo chiamata a refresh token: {esito}");
                        // OnTokensChanged is raised here because a refresh does not pass through
                        // DoLoginInner, which raises the event only for logins.
                        if (esito.esito == EsitoOperazioneEnum.OK)
                        {
                            OnTokensChanged();
                            return await RetrySend<T>(request);
                        }
                        else
                        {
                            // A failed refresh falls back to a full login with the same request
                            // and its remaining retry budget.
                            return await HandleLoginAndRetryAsync(request, response);
                        }
                    }
                }
                _logger?.LogError("La request verso {Endpoint} è fallita con status code {StatusCode}", request.FullEndPointUrl, response.StatusCode);
            }
            return response;
        }

        /// <summary>
        /// The trailing slash is written back into the config, and it matters: with base path
        /// ".../base" and relative "v1/items", Uri resolution would replace "base", while
        /// ".../base/" gives ".../base/v1/items". The endpoint's leading slash is trimmed because
        /// "/items" would resolve against the host root and drop the base path.
        /// </summary>
        public virtual string UrlComposing(CApiRequest request)
        {
            if (!_config.BaseUrl.EndsWith("/"))
            {
                _config.BaseUrl += "/";
            }
            Uri uriBase = new Uri(_config.BaseUrl);
            Uri uriCompleto;
            if (string.IsNullOrEmpty(_config.ApiVersion))
            {
                uriCompleto = new Uri(uriBase, request.Endpoint.TrimStart('/'));
            }
            else
            {
                uriCompleto = new Uri(uriBase, _config.ApiVersion + "/" + request.Endpoint.TrimStart('/'));
            }
            return uriCompleto.ToString();
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Metodo invocato per inviare la request ad un certo end point
        /// </summary>
        public async Task<CApiResponse<T>> SendAsync<T>(CApiRequest request)
        {
            _logger?.LogInformation("Invio request a endpoint: {Endpoint}", request.Endpoint);
            // Resets the budget on each public call, so a request object that is sent again starts
            // with MaxRetry again.
            request.RetryCount = this.MaxRetry;

            // Aggiungi l'API key se non è vuota e se è abilitata
            if (!string.IsNullOrEmpty(_config.ApiKey) && !string.IsNullOrEmpty(_config.ApiKeyHeaderName))
            {
                _logger?.LogInformation("Aggiunto API key gli headers della request: " + _config.ApiKeyHeaderName + " = ***");
                // AddHeader overwrites any header the caller already set under the same name.
                request.AddHeader(_config.ApiKeyHeaderName, _config.ApiKey);
            }
            // The URL is composed once here; resends through RetrySend reuse FullEndPointUrl.
            request.SetFullEndPointUrl(UrlComposing(request));
            _logger?.LogInformation("Url completo dell'endpoint: " + request.FullEndPointUrl);
            var validazione = ValidateRequest(request);
            if (!validazione.IsOk)
                return new CApiResponse<T> { EsitoOperazione = validazione, IsSuccessStatusCode = false };
            var response = await InternalSendAsync<T>(request);
            ResponseHandler(response);
            return response;
        }
        #endregion

        #region Event triggers (protected virtual)
        /// <summary>
        /// Passes the client's own OAuth instance, so handlers see the object the client will go on
        /// using.
        /// </summary>
        protected virtual void OnTokensChanged()
        {
            TokensChanged?.Invoke(this, new CTokensChangedEventArgs(OAuth));
        }
        #endregion
    }
}
