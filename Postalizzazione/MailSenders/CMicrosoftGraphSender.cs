/*
 * Sends mail and looks up sent mail for the licence address through Microsoft Graph, signing in
 * with MSAL as a public client. ConnectAsync builds the MSAL app, and AuthenticateAsync gets an
 * access token for it. It tries a silent login from a cached account first and falls back to an
 * interactive browser login. That token backs a GraphServiceClient, which is created lazily by
 * ConfigurazioneAggiuntivaAsync or by any send or lookup method that finds it null. The MSAL token
 * cache is kept as JSON text exposed through SessionData, loaded before and saved after each cache
 * access. Lookups match messages on a single-value extended property whose id comes from
 * IdInvioHeader.
 */
using Azure.Core;
using Microsoft.Graph;
using Microsoft.Graph.Me.Messages;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.SendMail;
using Microsoft.Identity.Client;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using Postalizzazione.ClassiStatiche;
using Postalizzazione.Licenze;
using Postalizzazione.OggettiPerFlusso.Emails;
using Postalizzazione.OggettiPerFlusso.Invii;
using Postalizzazione.ResponsesUnificate;
using System.Net;
using System.Text;
using System.Text.Json;
using TMaxCommon;

namespace Postalizzazione.MailSenders {
    internal sealed class CMicrosoftGraphSender : CMailSender, IOAuth2MailSender {

        #region Istanza
    

        # region ServizioMail

        /// <summary>
        /// Time the MSAL app was last built; IsConnected reports true for one hour after it, and
        /// the default value makes it false.
        /// </summary>
        private DateTime LastConnection;
        protected override bool IsConnected => DateTime.Now - LastConnection < TimeSpan.FromHours(1);

        # endregion

        #region OAuth2

        public string AppId { get; set; }
        public string AppSecret { get; set; }
        /// <summary>
        /// Tenant given to WithTenantId; "common" does not tie sign-in to a single directory.
        /// </summary>
        string Tenant { get; set; } = "common";
        /// <summary>
        /// Used for both silent and interactive token requests and for the Graph client;
        /// offline_access lets MSAL hold a refresh token, so a later run can sign in silently from
        /// the persisted cache.
        /// </summary>
        readonly string[] Scopes = ["user.read", "mail.send", "mail.read", "offline_access"];
        /// <summary>
        /// Set only after a successful authentication; a Graph client receives this string when it
        /// is built, so a client created earlier keeps the token it was given.
        /// </summary>
        private string AccessToken { get; set; }
        //REDIRECT URL:
        string RedirectUrl { get; set; } = $@"http://{IPAddress.Loopback}";
        /// <summary>
        /// Built in ConnectAsync and used without a null check in AuthenticateAsync, so connection
        /// must come before authentication.
        /// </summary>
        IPublicClientApplication App { get; set; }
        #endregion

        #region Graph

        GraphServiceClient Client { get; set; }
        #endregion

        #region CacheManagement
        /// <summary>
        /// MSAL v3 token cache serialized as UTF-8 JSON text; null means there is nothing to load
        /// into MSAL.
        /// </summary>
        private string Cache { get; set; }

        /// <summary>
        /// Null or empty clears the cache, text that is not JSON also clears it instead of
        /// throwing, and any valid JSON is stored as is: "{}" is accepted even though it holds no
        /// tokens.
        /// </summary>
        public override string SessionData {
            get => Cache;
            set {
                if (string.IsNullOrEmpty(value)) {
                    Cache = null;
                    return;
                }

                try {
                    JsonDocument.Parse(value); // valida
                    Cache = value;
                } catch (JsonException) {
                    InvalidateSessionData();
                }
            }
        }
        public override void InvalidateSessionData() {
            this.Cache = null;
        }

        #endregion

        #region Getter e Setter override

        /// <summary>
        /// Builds the extended-property id in Graph's "String {guid} Name name" form from the base
        /// header name; the same id is used in the lookup filter, in the expand clause and when
        /// reading each message's property.
        /// </summary>
        protected override string IdInvioHeader => $@"String {{00020329-0000-0000-c000-000000000046}} Name {base.IdInvioHeader}";
        /// <summary>
        /// Returns a new converter on every access.
        /// </summary>
        protected override CEmailMessageConverter EmailConverter => new CEmailMessageGraphConverter();

        #endregion
        # endregion

        #region Costruttore
        /// <summary>
        /// No message copy is requested because sending sets SaveToSentItems, which keeps the sent
        /// copy in the mailbox.
        /// </summary>
        public CMicrosoftGraphSender(string pAppId, int? pTimeoutMailerInSecondi = null, int? pIntervalloInviiInSecondi = null) : base(pTimeoutMailerInSecondi, pIntervalloInviiInSecondi) {
            AppId = pAppId;
            RichiedeCopiaMessaggio = false;
        }

        #endregion

        #region Connessione
        /// <summary>
        /// If the base step already reports OK, that result is returned and no new MSAL app is
        /// built; otherwise a new app replaces the old one along with its in-memory token cache.
        /// </summary>
        protected override async Task<CEsitoOperazione> ConnectAsync(CancellationTokenSource pCancellationToken = null) {
            CEsitoOperazione risultato = await base.ConnectAsync(pCancellationToken);
            if (risultato.IsOk) {
                return risultato; // esito già impostato: termina qua
            }
            try {
                this.App = await Task.Run(() => {
                    return PublicClientApplicationBuilder.Create(AppId)
                                                        .WithRedirectUri(RedirectUrl)
                                                        .WithTenantId(Tenant)
                                                        .Build();
                });
                // Starts the one-hour window read by IsConnected.
                this.LastConnection = DateTime.Now;
                risultato.esito = EsitoOperazioneEnum.OK;
                risultato.descrizione = "Connessione effettuata con successo.";
            } catch (Exception ex) {
                risultato.AssegnaEsitoDaEccezione(ex);
            }
            return risultato;
        }
        #endregion

        #region Autenticazione
        /// <summary>
        /// Order of attempts: silent token for the cached account matching the licence address,
        /// then interactive login if MSAL needs the user, then checks that a token came back for
        /// that same address.
        /// </summary>
        protected override async Task<CEsitoOperazione> AuthenticateAsync(CancellationTokenSource pCancellationToken = null) {

            #region Login
            CEsitoOperazione risultato = new("Autenticazione Microsoft Graph");
            risultato.AggiungiSottoEsito(await base.AuthenticateAsync(pCancellationToken));
            if (!risultato.IsOk) {
                return risultato; // esito già impostato: termina qua
            }
            AuthenticationResult authResult = null;
            try {
                // Come da docs: Usare silent authentication e utilizzare solo se non disponibile login interattivo
                AbilitaCache(App.UserTokenCache);
                // Matches the licence address case-insensitively; other accounts in the cache are
                // ignored.
                IAccount account = (await App.GetAccountsAsync()).FirstOrDefault(x => string.Equals(x.Username, Postalizzatore.Licenza.IndirizzoEmail.Indirizzo, StringComparison.OrdinalIgnoreCase));
                if (account == null) {
                    //Necessaria autenticazione interattiva : continuo nel blocco catch dove verrà chiesta la login
                    throw new MsalUiRequiredException("Errore nell'acquisizione silente del Token: ", "L'indirizzo email che si sta provando ad autenticare non è tra gli account presenti nella cache: necessaria autenticazione interattiva.");
                }

                using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(TimeoutMailerInSecondi));
                // The timeout comes from TimeoutMailerInSecondi; pCancellationToken is not passed
                // to MSAL here.
                authResult = await App.AcquireTokenSilent(Scopes, account).ExecuteAsync(cts.Token);
            } catch (MsalUiRequiredException) {
                try {
                    using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(TimeoutMailerInSecondi));
                    // The system browser is used, with the licence address as login hint; the
                    // timeout covers the whole user interaction, so a slow login ends as
                    // ERRORE.
                    authResult = await App.AcquireTokenInteractive(Scopes)
                                        .WithLoginHint(Postalizzatore.Licenza.IndirizzoEmail.Indirizzo)
                                        .WithUseEmbeddedWebView(false)
                                        .ExecuteAsync(cts.Token);
                } catch (MsalException ex) {
                    // Interactive failures set the result here and are not rethrown, so the checks
                    // below see a non-OK result and return early.
                    risultato.AssegnaEsitoDaEccezione(ex, "Errore nell'acquisizione interattiva del Token: ");
                } catch (OperationCanceledException) {
                    risultato.AssegnaEsito(EsitoOperazioneEnum.ERRORE, TipoErroreEnum.Generico, "Operazione di autenticazione annullata per timeout o chiusura del browser.", "");
                } catch (Exception ex) {
                    risultato.AssegnaEsitoDaEccezione(ex, "Errore nell'acquisizione interattiva del Token: ");
                }

            } catch (Exception ex) {
                // Any other silent failure is final: no interactive retry is attempted.
                risultato.AssegnaEsitoDaEccezione(ex, "Errore nell'acquisizione silente del Token: ");
            }
            if (!risultato.IsOk) {
                return risultato; // esito già impostato: termina qua
            }
            // A null result or an empty token becomes an error even though MSAL did not throw.
            if (authResult == null || string.IsNullOrEmpty(authResult.AccessToken)) {
                risultato.AssegnaEsitoDaEccezione(new Exception(CMessaggi.UnexpectedError(), new MsalException()));
            } else if (!string.Equals(authResult.Account.Username, Postalizzatore.Licenza.IndirizzoEmail.Indirizzo, StringComparison.OrdinalIgnoreCase)) {
                InvalidateSessionData();
                risultato.AssegnaEsitoDaEccezione(new Exception(
                    CMessaggi.UnexpectedError(),
                    new MsalException("L'indirizzo email della licenza non corrisponde a quello autorizzato. " +
                    "Gestendo un AuthenticationException, la cache è stata invalidata: è possibile che i token" +
                    " ottenuti non siano validi o siano scaduti.\n")));

            }
            //Login Corretto
            if (risultato.IsOk) {
                // Stored only when every check passed; on failure the previous token stays.
                AccessToken = authResult.AccessToken;
                risultato.descrizione = "Autenticazione effettuata con successo";
            }
            return risultato;

            #endregion
        }
        /// <summary>
        /// Builds the Graph client only when none exists, so after re-authentication a surviving
        /// client keeps the token it was built with until DisconnectAsync clears it.
        /// </summary>
        protected override async Task<CEsitoOperazione> ConfigurazioneAggiuntivaAsync(CancellationTokenSource pCancellationToken = null) {
            CEsitoOperazione risultato = new CEsitoOperazione("Configurazione Aggiuntiva Microsoft Graph") {
                descrizione = $"Tento la connessione del client Graph"
            };
            try {
                if (this.Client is null) {
                    this.Client = new GraphServiceClient(new CAccessTokenCredential(AccessToken), Scopes);
                }
            } catch (Exception ex) {
                risultato.AssegnaEsitoDaEccezione(ex);
            }
            return risultato;
        }

        #endregion

        #region Disconnessione
        /// <summary>
        /// Only drops the Graph client; the MSAL app, the token cache and LastConnection are kept,
        /// so the next send builds a client with the current AccessToken.
        /// </summary>
        protected override async Task<CEsitoOperazione> DisconnectAsync(CancellationTokenSource pCancellationToken = null) {

            CEsitoOperazione esito = new CEsitoOperazione("Disconnessione Microsoft Graph");
            try {
                await Task.Run(() => {
                    return this.Client = null;
                });
            } catch (Exception ex) {
                esito.AssegnaEsitoDaEccezione(ex);
            }
            return esito;
        }
        #endregion

        #region Invio Email
        /// <summary>
        /// Fetches the first page of the signed-in user's messages with the filter, expanding only
        /// the IdInvioHeader property. The returned iterator appends every message to
        /// pFetchedEmails.Value and returns true so it moves through all pages.
        /// pFetchedEmails.Value must already be a list.
        /// </summary>
        private async Task<PageIterator<Message, MessageCollectionResponse>> GetPageIterator(string pFilter, MessageCollectionResponse pFetchedEmails, CancellationTokenSource pCancellationToken = null) {
            MessagesRequestBuilder.MessagesRequestBuilderGetQueryParameters searchParams = new MessagesRequestBuilder.MessagesRequestBuilderGetQueryParameters() {
                Filter = pFilter,
                Expand = [$"singleValueExtendedProperties($filter=id eq '{IdInvioHeader}')"]
            };


            var msg = await Client.Me.Messages.GetAsync(requestConfiguration => {
                requestConfiguration.QueryParameters = searchParams;
            }, CUtilities.GetCancellationToken(pCancellationToken));

            return PageIterator<Message, MessageCollectionResponse>.CreatePageIterator(Client, msg, message => {
                pFetchedEmails.Value.Add(message);
                return true;
            });
        }
        /// <summary>
        /// Sends through the licence address's mailbox with SaveToSentItems, so the saved copy is
        /// what the message lookups can later find; any exception becomes the result instead of
        /// propagating.
        /// </summary>
        protected override async Task<CEsitoOperazione> SendEmailInternalAsync(object pEmailMessage, CancellationTokenSource pCancellationToken = null) {
            CEsitoOperazione risultato = new CEsitoOperazione();
            try {

                if (Client is null) {
                    Client = new GraphServiceClient(new CAccessTokenCredential(AccessToken), Scopes);
                }


                SendMailPostRequestBody requestBody = new SendMailPostRequestBody {
                    Message = pEmailMessage as Message,
                    SaveToSentItems = true
                };
                await Client.Users[Postalizzatore.Licenza.IndirizzoEmail.Indirizzo].SendMail.PostAsync(requestBody, cancellationToken: CUtilities.GetCancellationToken(pCancellationToken));
                risultato.descrizione = "Email inviata con successo.";
                risultato.esito = EsitoOperazioneEnum.OK;
            } catch (Exception ex) {
                risultato.AssegnaEsitoDaEccezione(ex);
            }

            return risultato;
        }
        #endregion

        #region Revoca Autorizzazione
        /// <summary>
        /// Revocation is local only: nothing is sent to the identity service, and tokens already
        /// issued stay valid there.
        /// </summary>
        public override async Task<CEsitoOperazione> RevokeAuthorizationAsync(CancellationTokenSource pCancellationToken = null) {
            this.InvalidateSessionData();
            // The next connection builds a new MSAL app, so its in-memory cache is gone too.
            this.LastConnection = default;
            return new CEsitoOperazione("Autorizzazione revocata localmente");
        }
        #endregion
        #region Cache

        /// <summary>
        /// Called on each authentication; the setters replace the previous callbacks, so repeat
        /// calls do not stack them.
        /// </summary>
        private void AbilitaCache(ITokenCache pTokenCache) {
            // Register both notifications
            pTokenCache.SetBeforeAccessAsync(BeforeAccessNotificationAsync);
            pTokenCache.SetAfterAccessAsync(AfterAccessNotificationAsync);
        }
        //Async per compatibilità
        async Task BeforeAccessNotificationAsync(TokenCacheNotificationArgs pTokenCacheArgs) {
            // With no stored cache, MSAL's in-memory contents are left as they are.
            if (this.Cache != null) {
                pTokenCacheArgs.TokenCache.DeserializeMsalV3(Encoding.UTF8.GetBytes(this.Cache));
            }
        }
        async Task AfterAccessNotificationAsync(TokenCacheNotificationArgs pTokenCacheArgs) {
            // Writes back only when MSAL reports a change, so read-only accesses leave SessionData
            // untouched.
            if (pTokenCacheArgs.HasStateChanged) {
                this.Cache = Encoding.UTF8.GetString(pTokenCacheArgs.TokenCache.SerializeMsalV3());
            }
        }
        #endregion

        #region GetFlusso
        /// <summary>
        /// Finds the messages whose IdInvioHeader property equals pIdInvio and converts them into
        /// send details; an empty match sets ERRORE with a not-found message.
        /// </summary>
        public override async Task<CEsitoOperazione> GetFlussoAsync(CEsitoOperazione pRisultato, string pIdInvio, CancellationTokenSource pCancellationToken = null) {
            pRisultato.AggiungiSottoEsito(await ConnectClientAsync(pCancellationToken));
            if (!pRisultato.IsOk) {
                return pRisultato;// esito già impostato: termina qua
            }
            MessageCollectionResponse fetchedEmails = new MessageCollectionResponse {
                Value = new List<Message>()
            };
            try {
                // Single quotes are doubled for OData, so the id a'b becomes 'a''b'; a null id
                // gives an empty value ''.
                string filter = $"singleValueExtendedProperties/Any(ep: ep/id eq '{IdInvioHeader}' and ep/value eq '{pIdInvio?.Replace("'", "''")}')";

                if (Client is null) {
                    Client = new GraphServiceClient(new CAccessTokenCredential(AccessToken), Scopes);
                }

                var pageIterator = await GetPageIterator(filter, fetchedEmails, pCancellationToken);
                // Loads every page into fetchedEmails before anything is converted.
                await pageIterator.IterateAsync();
                if (fetchedEmails?.Value is not null && fetchedEmails.Value.Count > 0) {
                    pRisultato.datoAggiuntivo = this.EmailConverter.ToResponseDettagliInvio(fetchedEmails.Value, pIdInvio);
                } else {
                    pRisultato.esito = EsitoOperazioneEnum.ERRORE;
                    pRisultato.descrizione = ClassiStatiche.CMessaggi.NoMailFound(pIdInvio);
                }
            } catch (Exception ex) {
                pRisultato.AssegnaEsitoDaEccezione(ex);
            }

            return pRisultato;
        }
        #endregion
        #region GetFlussi
        /// <summary>
        /// Filters on sentDateTime, with both bounds inclusive (ge and le) and joined with " and ".
        /// No dates gives an empty filter. The caller must supply datoAggiuntivo as a
        /// CFlussiInviati with its Flussi list created, since results are appended to it.
        /// </summary>
        public override async Task<CEsitoOperazione> GetFlussiAsync(CEsitoOperazione pRisultato, DateTime? pDal = null, DateTime? pAl = null, eStatoInvio? pStato = null, eTipoCanale? pTipoCanale = null, string pCodiceFiscaleCondominio = null, CancellationTokenSource pCancellationToken = null) {
            pRisultato.AggiungiSottoEsito(await ConnectClientAsync(pCancellationToken));
            if (!pRisultato.IsOk) {
                return pRisultato; // esito già impostato: termina qua
            }
            List<string> filtro = new List<string>();
            if (pDal.HasValue) {
                filtro.Add($"sentDateTime ge " + pDal.Value.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            }
            if (pAl.HasValue) {
                filtro.Add($"sentDateTime le " + pAl.Value.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            }
            MessageCollectionResponse fetchedEmails = new MessageCollectionResponse {
                Value = new List<Message>()
            };
            try {
                string filter = string.Join(" and ", filtro);

                if (Client is null) {
                    Client = new GraphServiceClient(new CAccessTokenCredential(AccessToken), Scopes);
                }

                var pageIterator = await GetPageIterator(filter, fetchedEmails, pCancellationToken);
                // A fetch or iteration failure returns at once, so no partial list is converted.
                await pageIterator.IterateAsync(CUtilities.GetCancellationToken(pCancellationToken));
            } catch (Exception ex) {
                pRisultato.AssegnaEsitoDaEccezione(ex);
                return pRisultato;
            }

            // Each message is mapped with its IdInvioHeader property value, or null when the
            // property is missing.
            foreach (var email in fetchedEmails.Value) {
                var eprop = email.SingleValueExtendedProperties?.FirstOrDefault(x => x.Id == IdInvioHeader);
                (pRisultato.datoAggiuntivo as CFlussiInviati).Flussi.Add(this.EmailConverter.ToResponseStatoInvio(email, eprop?.Value));
            }
            // The count can include entries that were already in Flussi before this call; none at
            // all gives AVVISO, not ERRORE.
            if ((pRisultato.datoAggiuntivo as CFlussiInviati).Flussi.Count > 0) {
                pRisultato.descrizione = $"Trovate {fetchedEmails.Value.Count} email inviate.";
            } else {
                pRisultato.esito = EsitoOperazioneEnum.AVVISO;
                pRisultato.descrizione = "Nessun invio mail trovato con i criteri specificati.";
            }
            return pRisultato;
        }
        #endregion
    }
}
