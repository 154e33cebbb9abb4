/*
 * Authenticates SMTP sending and IMAP reading with OAuth2 bearer tokens obtained through an
 * authorization-code flow with PKCE. When no access token is held, AuthorizeWithPKCEAsync opens
 * the system browser at the provider's authorization URL, waits on a loopback HttpListener for the
 * redirect, checks code and state, and exchanges the code at TokenUrl. Every token reply is stored
 * through the SessionData setter. When SMTP or IMAP rejects the token, RefreshTokenState is
 * raised, the refresh-token grant is tried, and authentication is repeated once. AccessToken and
 * RefreshToken are the state shared by all these paths, and SessionData saves and restores them as
 * JSON.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using Postalizzazione.ClassiStatiche;
using TMaxCommon;

namespace Postalizzazione.MailSenders
{
  /// <summary>
  /// Adds OAuth2 token handling on top of the base SMTP sender: the base authentication runs first,
  /// then the OAuth2 SASL mechanism is used with the held access token.
  /// </summary>
  internal class CSmtpOAuth2Sender : CSmtpSender, IOAuth2MailSender
  {
    /// <summary>
    ///   Viene impostato quando occorrono delle richieste di refresh dell'access token.
    /// </summary>
    private bool RefreshTokenState = false;
    /// <summary>
    /// Read from the license on every access; its address is the SASL user name and the login_hint.
    /// </summary>
    private Postalizzazione.OggettiPerFlusso.Entità.CIndirizzoEmail IndirizzoEmail => Postalizzatore.Licenza.IndirizzoEmail;
    public string AppId { get; set; }
    public string AppSecret { get; set; }
    /// <summary>
    /// Space-separated scope list; it is sent in both the authorization URL and the code exchange,
    /// and granted scopes are checked against it.
    /// </summary>
    internal string Scope { get; set; }
    internal string BaseUrl { get; set; }
    /// <summary>
    /// Set anew by SetRedirectUrl before each authorization; the code exchange must send the same
    /// value that the authorization URL carried.
    /// </summary>
    private string RedirectUrl { get; set; }
    internal string TokenUrl { get; set; }
    internal string RevokeTokenUrl { get; set; }
    /// <summary>
    /// Generated only while empty, so one value is reused for every authorization by this instance
    /// and compared with the state returned on the redirect.
    /// </summary>
    private string AppState { get; set; }
    /// <summary>
    /// Replaced on every BuildAuthorizationUrl call and sent by ExchangeCodeWithTokenAsync, so a
    /// code can only be exchanged together with the URL built last.
    /// </summary>
    private string CodeVerifier { get; set; }
    private string AccessToken { get; set; }
    private string RefreshToken { get; set; }
    /// <summary>
    /// The getter writes only the two tokens; the setter accepts either that same shape or a raw
    /// token-endpoint reply, which may also carry a scope field.
    /// </summary>
    public override string SessionData
    {
      get
      {
        string DatiSessione = JsonSerializer.Serialize(new { access_token = AccessToken, refresh_token = RefreshToken });
        return DatiSessione;
      }
      set
      {
        try
        {
          // An empty value is routed into the JsonException handler, so it clears both tokens
          // instead of leaving the old ones in place.
          if (string.IsNullOrEmpty(value)) throw new JsonException("Dati di sessione null o vuoti.");

          string? TokenTemporaneo = null;
          string? RefreshTokenTemporaneo = null;

          using (JsonDocument JsonSessioneAttuale = JsonDocument.Parse(value))
          {
            var Radice = JsonSessioneAttuale.RootElement;

            if (Radice.TryGetProperty("access_token", out var AccessTokenAttuale))
            {
              TokenTemporaneo = AccessTokenAttuale.GetString();
            }
            if (Radice.TryGetProperty("refresh_token", out var RefreshTokenSalvato))
            {
              RefreshTokenTemporaneo = RefreshTokenSalvato.GetString();
            }
            // il refresh token non sempre viene fornito dal server: se non c'è siamo sicuri che sia stato precedentemente fornito al client
            // Tokens that grant fewer scopes than requested are not kept.
            if (Radice.TryGetProperty("scope", out var ScopeAttuale) && !this.IsScopeRicevutoValido(this.Scope, ScopeAttuale.GetString()!))
            {
              throw new JsonException("Scope concessi insufficienti.");
            }
          }

          // Example: a refresh reply {"access_token":"a"} passes while RefreshTokenState is true
          // and keeps the old refresh token; the same reply outside a refresh is rejected and
          // clears both tokens.
          if (string.IsNullOrEmpty(TokenTemporaneo) || (string.IsNullOrEmpty(RefreshTokenTemporaneo) && !this.RefreshTokenState)) throw new JsonException("Access token o refresh token mancanti o non validi.");

          AccessToken = TokenTemporaneo;
          RefreshToken = RefreshTokenTemporaneo ?? (this.RefreshTokenState ? RefreshToken : null); // se il server non ha fornito un nuovo refresh token, manteniamo quello esistente
        }
        catch (JsonException)
        {
          // The setter does not throw for bad JSON or missing tokens; the empty AccessToken it
          // leaves makes the next authentication start a browser authorization.
          InvalidateSessionData();
        }
      }
    }

    /// <summary>
    /// Empty strings, not null: every reader tests with IsNullOrEmpty, so both mean "no token".
    /// </summary>
    public override void InvalidateSessionData()
    {
      AccessToken = string.Empty;
      RefreshToken = string.Empty;
    }

    readonly HttpClient HttpClient = new HttpClient();
    /// <summary>
    /// Only the secret is checked for emptiness; TimeoutMailerInSecondi comes from the base
    /// constructor, which must have set it before the timeout is applied.
    /// </summary>
    internal CSmtpOAuth2Sender(string pAppId, string pAppSecret, int? pTimeoutMailerInSecondi = null, int? pIntervalloInviiInSecondi = null) : base(pTimeoutMailerInSecondi, pIntervalloInviiInSecondi)
    {
      ArgumentException.ThrowIfNullOrEmpty(pAppSecret);
      AppId = pAppId;
      AppSecret = pAppSecret;
      // Each sender has its own HttpClient, so this timeout applies to its token requests only.
      HttpClient.Timeout = TimeSpan.FromSeconds(TimeoutMailerInSecondi);
    }

    /// <summary>
    /// Sends a token request and stores the reply in SessionData; it is reached from the code
    /// exchange, so a rejected request loops back into a new browser authorization.
    /// </summary>
    private async Task GestisciTokensRequestAsync(HttpRequestMessage pRequest, CancellationTokenSource? pCancellationToken = null)
    {
      try
      {
        var response = await HttpClient.SendAsync(pRequest, CUtilities.GetCancellationToken(pCancellationToken));
        var responseContent = await response.Content.ReadAsStringAsync(CUtilities.GetCancellationToken(pCancellationToken));

        if (!response.IsSuccessStatusCode)
        {
          // 400 and 401 become AuthenticationException so the handler below starts a new browser
          // authorization; other failures keep the status code in the message.
          if (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Unauthorized)
          {
            throw new AuthenticationException("Refresh token non valido o scaduto.");
          }
          else
          {
            throw new HttpRequestException(CMessaggi.FormatHttpRequestError(responseContent + $" ({response.StatusCode})."));
          }
        }

        SessionData = responseContent;
      }
      catch (AuthenticationException)
      {
        await this.AuthorizeWithPKCEAsync(pCancellationToken);
      }
      catch (HttpRequestException ex)
      {
        // Rewraps transport errors and non-success replies with the formatted message, keeping the
        // original as inner exception.
        throw new HttpRequestException(CMessaggi.FormatHttpRequestError(ex.Message), ex);
      }
      catch (Exception)
      {
        throw;
      }
    }

    /// <summary>
    /// Returns an outcome instead of throwing: any failure after the base step is recorded in
    /// esito, and a failed base step returns before any OAuth2 work.
    /// </summary>
    protected override async Task<CEsitoOperazione> AuthenticateAsync(CancellationTokenSource? pCancellationToken = null)
    {
      CEsitoOperazione esito = new CEsitoOperazione("Autenticazione OAuth2 client");
      esito.AggiungiSottoEsito(await base.AuthenticateAsync(pCancellationToken), true);
      if (!esito.IsOk)
      {
        return esito;
      }

      var TimeoutCancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(TimeoutMailerInSecondi));
      try
      {
        // No token held (first use, or after invalidation): the browser authorization must run
        // before SASL can be attempted.
        if (string.IsNullOrEmpty(AccessToken))
        {
          await AuthorizeWithPKCEAsync(pCancellationToken);
        }

        await SmtpClient.AuthenticateAsync(new SaslMechanismOAuth2(IndirizzoEmail.Indirizzo, AccessToken), CUtilities.GetCancellationToken(pCancellationToken));
        esito.descrizione = "Autenticazione effettuata con successo";
      }
      catch (InvalidOperationException ex) when (ex.Message.Contains("already authenticated"))
      {
        esito.descrizione = "Autenticazione già effettuata.";
        esito.esito = EsitoOperazioneEnum.OK;
      }
      catch (AuthenticationException authEx)
      {
        try
        {
          // Makes the SessionData setter keep the existing refresh token when the refresh reply
          // lacks one; the finally block always lowers the flag again.
          this.RefreshTokenState = true;
          await RefreshAccessTokenAsync(pCancellationToken);
          await SmtpClient.AuthenticateAsync(new SaslMechanismOAuth2(IndirizzoEmail.Indirizzo, AccessToken), CUtilities.GetCancellationToken(pCancellationToken));
          esito.descrizione = "Autenticazione effettuata con successo, dopo refresh AccessToken.";
        }
        catch (InvalidOperationException exRefresh)
        {
          esito.AssegnaEsitoDaEccezione(new InvalidOperationException("Errore refresh token: " + exRefresh.Message, authEx));
        }
        catch (AuthenticationException exco)
        {
          // Both tokens are dropped so that the next call begins with a new browser authorization.
          this.InvalidateSessionData();
          esito.AssegnaEsitoDaEccezione(new AuthenticationException("Errore nella connessione al server Smtp, possibilmente causato da informazioni utente errati (esempio: password invalida o scaduta).\n " + exco.Message + " Gestendo un AuthenticationException, la cache è stata invalidata: è possibile che i token ottenuti non siano validi o siano scaduti.\n", authEx));
        }
        catch (Exception exen)
        {
          esito.AssegnaEsitoDaEccezione(new Exception(CMessaggi.UnexpectedError(exen.Message), authEx));
        }
        finally
        {
          this.RefreshTokenState = false;
        }
      }
      catch (Exception ex)
      {
        esito.AssegnaEsitoDaEccezione(new Exception(CMessaggi.UnexpectedError(ex.Message), ex));
      }

      return esito;
    }

    private void SetRedirectUrl()
    {
      using (TcpListener TcpListener = new TcpListener(IPAddress.Loopback, 0))
      {
        try
        {
          TcpListener.Start();
          RedirectUrl = $"http://{IPAddress.Loopback}:{((IPEndPoint)TcpListener.LocalEndpoint).Port}/";
        }
        finally
        {
          TcpListener.Stop();
        }
      }
    }
    /// <summary>
    /// URL-safe Base64 without padding: '+' and '/' become '-' and '_', and trailing '=' is
    /// removed, so a 32-byte hash gives 43 characters instead of 44.
    /// </summary>
    private string Base64UrlEncode(byte[] pInput)
    {
      return Convert.ToBase64String(pInput)
                    .Replace("+", "-")
                    .Replace("/", "_")
                    .TrimEnd('=');
    }

    /// <summary>
    /// 12 random bytes encode to exactly 16 characters, with no padding to trim.
    /// </summary>
    private string GeneraState()
    {
      Span<byte> Buffer = stackalloc byte[12];
      RandomNumberGenerator.Fill(Buffer);
      return Base64UrlEncode(Buffer.ToArray());
    }

    /// <summary>
    /// 36 random bytes encode to exactly 48 characters from the URL-safe alphabet.
    /// </summary>
    private string GenerateCodeVerifier()
    {
      Span<byte> Buffer = stackalloc byte[32 + 4];
      RandomNumberGenerator.Fill(Buffer);
      return Base64UrlEncode(Buffer.ToArray());
    }

    /// <summary>
    /// S256 challenge: SHA-256 of the ASCII verifier, encoded to 43 characters; the provider later
    /// hashes code_verifier and compares it with this value.
    /// </summary>
    private string GenerateCodeChallenge(string pCodeVerifier)
    {
      byte[] SHA256Hash = SHA256.HashData(Encoding.ASCII.GetBytes(pCodeVerifier));
      return Base64UrlEncode(SHA256Hash);
    }

    /// <exception cref="InvalidOperationException">RedirectUrl non valorizzato.</exception>
    private string BuildAuthorizationUrl()
    {
      // Builds the provider URL from BaseUrl plus the query; SetRedirectUrl must have run first,
      // or this throws before any parameter is added.
      if (string.IsNullOrEmpty(AppState))
      {
        AppState = GeneraState();
      }

      if (string.IsNullOrEmpty(RedirectUrl))
      {
        throw new InvalidOperationException("RedirectUrl non valorizzato.");
      }

      // An empty parsed collection is used because its ToString URL-encodes every key and value
      // into a query string.
      NameValueCollection QueryParams = HttpUtility.ParseQueryString(string.Empty);
      QueryParams["response_type"] = "code";
      QueryParams["client_id"] = AppId;
      QueryParams["redirect_uri"] = RedirectUrl;
      QueryParams["scope"] = Scope;
      QueryParams["state"] = AppState;

      // PKCE
      CodeVerifier = GenerateCodeVerifier();
      // Only the challenge leaves the process here; the verifier stays in CodeVerifier until the
      // code exchange.
      string CodeChallenge = GenerateCodeChallenge(CodeVerifier);
      QueryParams["code_challenge"] = CodeChallenge;
      QueryParams["code_challenge_method"] = "S256"; // ci assicuriamo sia S256 per SHA256

      // The address is passed as a hint so the provider can preselect the account.
      if (!string.IsNullOrEmpty(IndirizzoEmail.Indirizzo))
      {
        QueryParams["login_hint"] = IndirizzoEmail.Indirizzo;
      }
      return $"{BaseUrl}?{QueryParams}";
    }

    /// <summary>
    ///   Verifichiamo la presenza di ogni scope richiesto nella risposta ottenuta: scopes più
    ///   specifici potrebbero essere ottenuti da un'autorizzazione precedente, mentre la
    ///   richiesta potrebbe contenere scopes più generici.
    ///   <para>
    ///     Consideriamo la risposta valida se ogni scope della richiesta è presente nella
    ///     risposta, indipendentemente dalla posizione.
    ///   </para>
    /// </summary>
    private bool IsScopeRicevutoValido(string pScopeRichiesto, string pScopeRicevuto)
    {
      // Splits on single spaces and compares exactly, case included. Example: requested "a b" with
      // received "b a c" is valid; requested "a b" with received "a" is not.
      var scopesRichiesti = pScopeRichiesto.Split(' ');
      var scopesRicevuti = pScopeRicevuto.Split(' ');

      return scopesRichiesti.All(x => scopesRicevuti.Contains(x));
    }

    /// <summary>
    /// Runs the full interactive flow: free port, authorization URL, listener, browser, first
    /// redirect, checks, code exchange.
    /// </summary>
    private async Task AuthorizeWithPKCEAsync(CancellationTokenSource? pCancellationToken = null)
    {
      // Page shown in the browser after the redirect; it is replaced only when the user denied
      // access.
      string AuthorizationOutcome = "<html><title>Autorizzazione Invio Email</title><body>L'autorizzazione è stata inviata. Puoi tornare all'applicativo.</body></html>";
      try
      {
        this.SetRedirectUrl();
        string UrlAutorizzazione = BuildAuthorizationUrl();

        // The prefix equals RedirectUrl, so the redirect the provider sends lands on this
        // listener.
        HttpListener httpListener = new HttpListener();
        httpListener.Prefixes.Add(RedirectUrl);

        using (HttpListener listener = httpListener)
        {
          listener.Start();

          // Shell execution opens the URL in the default browser.
          Process.Start(new ProcessStartInfo(UrlAutorizzazione) { UseShellExecute = true });

          var contextTask = listener.GetContextAsync();
          // The delay never ends by itself, so only cancellation of the token ends the wait
          // without a request.
          var completedTask = await Task.WhenAny(contextTask, Task.Delay(Timeout.Infinite, CUtilities.GetCancellationToken(pCancellationToken)));
          if (completedTask != contextTask)
            throw new OperationCanceledException("Operazione di autenticazione annullata per timeout o chiusura del browser.");

          // Only the first request is handled; the listener is disposed at the end of the using
          // block.
          HttpListenerContext context = contextTask.Result;

          var response = context.Response;

          response.ContentType = "text/html; charset=utf-8";


          string? error = context.Request.QueryString.Get("error"); // Restituito sia che l'utente neghi o sia per qualsiasi altro errore (esempio scope invalido)
          string? authCode = context.Request.QueryString.Get("code");
          string? state = context.Request.QueryString.Get("state");

          var errorDescription = new StringBuilder();

          // All problems are collected first so that a single exception reports every one of them.
          if (!string.IsNullOrEmpty(error))
          {
            if (error == "access_denied")
            {
              AuthorizationOutcome = "<html><title>Autorizzazione Invio Email</title><body>L'autorizzazione è stata negata dall'utente. L'operazione non può essere completata.</body></html>";
            }
            errorDescription.AppendLine(error);
          }
          if (string.IsNullOrEmpty(authCode))
            errorDescription.AppendLine("Authorization response malformato: manca il parametro 'code'.");
          if (string.IsNullOrEmpty(state))
            errorDescription.AppendLine("Authorization response malformato: manca il parametro 'state'.");
          // Catches a reply carrying another state value; a missing state fails both this check
          // and the one above.
          if (state != AppState)
            errorDescription.AppendLine(CMessaggi.OAuth2_CSRFError(AppState, state));

          // The page is written before any error is thrown, so the browser always gets an answer.
          byte[] buffer = Encoding.UTF8.GetBytes(AuthorizationOutcome);
          response.ContentLength64 = buffer.Length;
          await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);

          await response.OutputStream.DisposeAsync();
          if (errorDescription.Length > 0)
          {
            throw new InvalidOperationException(CMessaggi.OAuth2_AuthError(errorDescription.ToString()));
          }
          // Reached only when no error was collected, so authCode is known to be present.
          await this.ExchangeCodeWithTokenAsync(authCode!, pCancellationToken);
        }

      }
      catch (InvalidOperationException IOEx)
      {
        // Rewraps with the same message, keeping the original as inner exception.
        throw new InvalidOperationException(IOEx.Message, IOEx);
      }
      catch (Exception)
      {
        throw;
      }
    }

    /// <summary>
    /// Posts the authorization code with the same redirect_uri and the PKCE verifier; the reply is
    /// stored through GestisciTokensRequestAsync.
    /// </summary>
    private async Task ExchangeCodeWithTokenAsync(string pCode, CancellationTokenSource? pCancellationToken)
    {
      var formData = HttpUtility.ParseQueryString(string.Empty);
      formData["code"] = pCode;
      formData["redirect_uri"] = RedirectUrl;
      formData["client_id"] = AppId;
      formData["client_secret"] = AppSecret;
      formData["scope"] = Scope; // Alcuni provider sono strict in termini di conformità; richiediamo sempre il valore della chiamata originale. Anche se mancante, il provider restituirà un errore.
      formData["grant_type"] = "authorization_code";
      formData["code_verifier"] = CodeVerifier;

      var request = new HttpRequestMessage(HttpMethod.Post, TokenUrl);
      // The form is URL-encoded by the collection, so ASCII is enough for the body.
      request.Content = new StringContent(formData.ToString(), Encoding.ASCII, "application/x-www-form-urlencoded");
      request.Headers.Accept.ParseAdd("application/json");
      await GestisciTokensRequestAsync(request, pCancellationToken);
    }

    /// <exception cref="InvalidOperationException">Refresh token non valorizzato.</exception>
    private async Task RefreshAccessTokenAsync(CancellationTokenSource? pCancellationToken = null)
    {
      // With no refresh token there is nothing to send; the callers catch this as
      // InvalidOperationException and report a refresh error.
      if (string.IsNullOrEmpty(RefreshToken))
        throw new InvalidOperationException("Refresh token non valorizzato, impossibile fare il refresh dell'Access token.");
      var formData = HttpUtility.ParseQueryString(string.Empty);
      formData["client_id"] = AppId;
      formData["client_secret"] = AppSecret;
      formData["refresh_token"] = RefreshToken;
      formData["grant_type"] = "refresh_token"; // L'unico valore consentito è refresh_token

      var request = new HttpRequestMessage(HttpMethod.Post, TokenUrl);
      request.Content = new StringContent(formData.ToString(), Encoding.ASCII, "application/x-www-form-urlencoded");
      request.Headers.Accept.ParseAdd("application/json");

      try
      {
        var response = await HttpClient.SendAsync(request, CUtilities.GetCancellationToken(pCancellationToken));
        var responseContent = await response.Content.ReadAsStringAsync(CUtilities.GetCancellationToken(pCancellationToken));


        if (!response.IsSuccessStatusCode)
        {
          // A rejected refresh token falls back to the browser flow, which still runs with
          // RefreshTokenState raised, so a new token reply without a refresh token keeps the old
          // one.
          if (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Unauthorized)
          {
            throw new AuthenticationException("Refresh token non valido o scaduto.");
          }
          else
          {
            throw new HttpRequestException(CMessaggi.FormatHttpRequestError(responseContent + $" ({response.StatusCode}).")); // Invalid request Invalid value for: body (A refresh_token is required but was not provided (Parameter 'refresh_token'))
          }
        }

        // RefreshTokenState is set by the SMTP and IMAP callers, so this assignment can keep the
        // existing refresh token.
        SessionData = responseContent;
      }
      catch (AuthenticationException)
      {
        // Exceptions thrown here are not caught by the handlers below, so browser-flow errors
        // reach the caller with their own type.
        await this.AuthorizeWithPKCEAsync(pCancellationToken);
      }
      catch (HttpRequestException ex)
      {
        throw new HttpRequestException(CMessaggi.FormatHttpRequestError(ex.Message), ex);
      }
      catch (Exception exen)
      {
        // Anything else, such as a timeout of the HttpClient, is reported as an
        // HttpRequestException.
        throw new HttpRequestException(CMessaggi.UnexpectedError(exen.Message), exen);
      }
    }

    /// <summary>
    /// The base revoke runs first; this step is always added as a sub-outcome of it, whether it
    /// succeeds or fails.
    /// </summary>
    public override async Task<CEsitoOperazione> RevokeAuthorizationAsync(CancellationTokenSource? pCancellationToken = null)
    {
      var risultato = await base.RevokeAuthorizationAsync(pCancellationToken);
      CEsitoOperazione risultatoInner = new CEsitoOperazione("Revoca token");
      try
      {
        if (string.IsNullOrEmpty(RevokeTokenUrl))
        {
          throw new InvalidOperationException("RevokeTokenUrl non valorizzato.");
        }

        // With no tokens held the revoke is reported as done, without any request.
        if (string.IsNullOrEmpty(AccessToken) && string.IsNullOrEmpty(RefreshToken))
        {
          risultatoInner.descrizione = "Nessun token da revocare";  // Se solo Access Token è nullo senza aver prima ottenuto un Refresh Token non restituiamo eccezione poiché è stata già riconosciuta la non disponibilità degli scope [sono presenti comunque log e possibile analisi per capire il motivo]
        }
        else
        {
          // Only the access token is sent, escaped as the token query parameter.
          var request = new HttpRequestMessage(HttpMethod.Post, RevokeTokenUrl + "?token=" + Uri.EscapeDataString(AccessToken));
          request.Headers.Accept.ParseAdd("application/json");

          // A refused revoke (for example a token already expired) is reported as an error; it
          // starts no new authorization. A revoke that succeeds drops both tokens.
          var response = await HttpClient.SendAsync(request, CUtilities.GetCancellationToken(pCancellationToken));
          if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(CMessaggi.FormatHttpRequestError(await response.Content.ReadAsStringAsync() + $" ({response.StatusCode})."));
          InvalidateSessionData();
          risultatoInner.descrizione = "Token revocati";
        }
        risultato.AggiungiSottoEsito(risultatoInner, true);
      }
      catch (Exception ex)
      {
        risultatoInner.AssegnaEsitoDaEccezione(ex);
        risultato.AggiungiSottoEsito(risultatoInner, true);
      }
      return risultato;
    }

    /// <summary>
    /// Same token logic as the SMTP path on a caller-supplied IMAP client, but failures are thrown
    /// instead of being returned as an outcome.
    /// </summary>
    protected override async Task AuthenticateImapAsync(ImapClient pImapClient, CancellationTokenSource? pCancellationToken = null)
    {
      try
      {
        if (string.IsNullOrEmpty(AccessToken))
        {
          await AuthorizeWithPKCEAsync(pCancellationToken);
        }

        await pImapClient.AuthenticateAsync(new SaslMechanismOAuth2(IndirizzoEmail.Indirizzo, AccessToken), CUtilities.GetCancellationToken(pCancellationToken));
      }
      catch (AuthenticationException authEx)
      {
        try
        {
          // Raised for the refresh so the setter keeps the existing refresh token, and lowered in
          // the finally block whatever the result.
          this.RefreshTokenState = true;
          await RefreshAccessTokenAsync(pCancellationToken);
          await pImapClient.AuthenticateAsync(new SaslMechanismOAuth2(IndirizzoEmail.Indirizzo, AccessToken), CUtilities.GetCancellationToken(pCancellationToken));
        }
        catch (InvalidOperationException exRefresh)
        {
          throw new InvalidOperationException("Errore refresh token: " + exRefresh.Message, exRefresh);
        }
        catch (AuthenticationException exco)
        {
          // Both tokens are dropped so the next IMAP or SMTP authentication starts a new browser
          // authorization.
          this.InvalidateSessionData();
          throw new AuthenticationException("Errore nella connessione al server Smtp, possibilmente causato da informazioni utente errati (esempio: password invalida o scaduta).\n " + exco.Message + " Gestendo un AuthenticationException, la cache è stata invalidata: è possibile che i token ottenuti non siano validi o siano scaduti.\n", authEx);
        }
        finally
        {
          this.RefreshTokenState = false;
        }
      }
      catch (Exception)
      {
        throw;
      }

    }
  }
}
