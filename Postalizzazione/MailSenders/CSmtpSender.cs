/*
 * Abstract base for mail senders that send through one MailKit SmtpClient and, when all IMAP
 * settings are present, use IMAP to prove the login works, save a copy of each sent message in the
 * Sent folder, and read sent messages back by id header or by date range. Subclasses supply the
 * IMAP login through AuthenticateImapAsync. Every IMAP operation builds a fresh authenticated
 * client with GetImapClientAsync, finds the folder with GetSentFolderAsync and closes it in a
 * finally block. Most failures are written into the returned CEsitoOperazione.
 */
using System.Net.Sockets;
using System.Threading;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MimeKit;
using Postalizzazione.ClassiStatiche;
using Postalizzazione.OggettiPerFlusso.Emails;
using Postalizzazione.OggettiPerFlusso.Invii;
using Postalizzazione.ResponsesUnificate;
using System;
using System.Linq;
using System.Threading.Tasks;
using TMaxCommon;
using Utilities = Postalizzazione.ClassiStatiche.CUtilities;
using EmailAddress = Postalizzazione.OggettiPerFlusso.Entità.CIndirizzoEmail;

namespace Postalizzazione.MailSenders
{
    /// <summary>
    /// Classe base per i sender che utilizzano protocollo Smtp con possibili combinazione di protocollo Imap 
    /// </summary>
    internal abstract class CSmtpSender : CMailSender
    {
        /// <summary>
        /// Built once in the constructor and shared by ConnectAsync, SendEmailInternalAsync and
        /// DisconnectAsync; IsConnected reads its state.
        /// </summary>
        protected readonly SmtpClient SmtpClient;

        protected abstract Task AuthenticateImapAsync(ImapClient pImapClient, CancellationTokenSource pCancellationToken);

        protected override bool IsConnected => SmtpClient.IsConnected;

        /// <summary>
        /// Host, Port and Protocol are read only by ConnectAsync, so they must be set before the
        /// first connection.
        /// </summary>
        internal string Host { get; set; }
        internal int Port { get; set; }

        /// <summary>
        /// Timeout in millisecondi relativo a Smtp e Imap
        /// </summary>
        protected int TimeOutInMilliseconds => TimeoutMailerInSecondi * 1000;

        /// <summary>
        /// IMAP counts as configured only when all three are set, as IsImapConfigured checks;
        /// otherwise every IMAP step is skipped or returns a warning.
        /// </summary>
        internal string ImapAddress { get; set; }
        internal int? ImapPort { get; set; }
        internal SecureSocketOptions ImapProtocol { get; set; }

        /// <summary>
        /// Converto il mio enum in quello di MailKit
        /// </summary>
        /// <param name="pOption"></param>
        /// <returns></returns>
        protected MailKit.Security.SecureSocketOptions ToMailKitSecureSocketOptions(SecureSocketOptions pOption)
        {
            // The cast keeps the numeric value, so each member of the local enum must have the
            // same value as its MailKit counterpart.
            return (MailKit.Security.SecureSocketOptions)pOption;
        }

        /// <summary>
        /// Permette di scegliere uno dei tanti protocolli di connessione standard (Auto risulta più indicato)
        /// </summary>
        internal SecureSocketOptions Protocol { get; set; } = SecureSocketOptions.Auto;

        /// <summary>
        /// Nome della cartella posta inviata, utilizzato se il server non supporta lo special folder Sent.
        /// Valore di default utilizzato da GMail e OutLook.com mentre OutLook prevede vari valori a seconda della lingua
        /// </summary>
        internal string NomeCartellaPostaInviata { get; set; } = "Sent";
        /// <summary>
        /// Each access returns a new converter instance.
        /// </summary>
        protected override CEmailMessageConverter EmailConverter => new CEmailMessageSmtpConverter();

        internal CSmtpSender(int? pTimeoutMailerInSecondi = null, int? pIntervalloInviiInSecondi = null) : base(pTimeoutMailerInSecondi, pIntervalloInviiInSecondi)
        {
            // The base constructor has already run, so the timeout comes from its seconds value:
            // 30 seconds gives 30000 ms. This client keeps the value set here, while each IMAP
            // client reads it again when it is created.
            SmtpClient = new SmtpClient
            {
                Timeout = TimeOutInMilliseconds
            };
        }

        /// <summary>
        /// Se Imap è configurato, verifica connessione e autenticazione Imap
        /// </summary>
        /// <param name="pCancellationToken"></param>
        /// <returns></returns>
        protected override async Task<CEsitoOperazione> ConfigurazioneAggiuntivaAsync(CancellationTokenSource pCancellationToken = null)
        {
            // Per nuove connessioni Imap
            var esitoImap = new CEsitoOperazione("Connessione e autenticazione IMAP");

            // se non c'è configurazione imap, non aggiungo esito connessione
            if (IsImapConfigured())
            {
                try
                {
                    // A short-lived client is opened and authenticated only to prove the settings
                    // work, then disconnected. The using statement disposes it, and any connect or
                    // login failure becomes this result's error.
                    using var imap = await GetImapClientAsync(pCancellationToken);
                    await imap.DisconnectAsync(true, pCancellationToken.GetCancellationToken());

                    esitoImap.descrizione = "Connessione e autenticazione IMAP effettuate con successo.";
                }
                catch (Exception ex)
                {
                    esitoImap.AssegnaEsitoDaEccezione(ex);
                }
            }
            else
            {
                // A missing IMAP configuration gives AVVISO, not an error, because IMAP is
                // optional for sending.
                esitoImap.esito = EsitoOperazioneEnum.AVVISO;
                esitoImap.descrizione = "Impossibile connettere Imap: non sono stati definiti i parametri di connessione.";
            }

            return esitoImap;
        }

        protected override async Task<CEsitoOperazione> ConnectAsync(CancellationTokenSource pCancellationToken = null)
        {
            // If the base already reports OK, no SMTP connection is attempted. Otherwise the same
            // result object is reused and its outcome is overwritten below.
            var risultato = await base.ConnectAsync(pCancellationToken);

            if (risultato.IsOk)
                return risultato;

            try
            {
                await SmtpClient.ConnectAsync(Host, Port, ToMailKitSecureSocketOptions(Protocol), pCancellationToken.GetCancellationToken());
                risultato.esito = EsitoOperazioneEnum.OK;
            }
            catch (SocketException skEx)
            {
                // Socket and timeout errors get hints about configuration. Any other exception is
                // wrapped with an unexpected-error message and kept as the inner exception.
                risultato.AssegnaEsitoDaEccezione(skEx, "Errore nella connessione al server Smtp, possibilmente causato da configurazione server errata (address, port etc)");
            }
            catch (TimeoutException toEx)
            {
                risultato.AssegnaEsitoDaEccezione(toEx, "Timeout durante la connessione al server Smtp. Esempio cause: il server potrebbe essere momentaneamente non raggiungibile; il protocollo di connessione non è stato configurato correttamente etc.");
            }
            catch (Exception ex)
            {
                risultato.AssegnaEsitoDaEccezione(new Exception(CMessaggi.UnexpectedError(ex.Message), ex));
            }

            return risultato;
        }

        protected override async Task<CEsitoOperazione> DisconnectAsync(CancellationTokenSource pCancellationToken = null)
        {
            CEsitoOperazione esito = new("Disconnessione SmtpClient");

            try
            {
                // Passing true sends QUIT before the connection is closed. A failure is recorded
                // in the result and not thrown.
                await SmtpClient.DisconnectAsync(true, pCancellationToken.GetCancellationToken());
            }
            catch (Exception ex)
            {
                esito.AssegnaEsitoDaEccezione(ex);
            }

            return esito;
        }

        protected override async Task<CEsitoOperazione> SendEmailInternalAsync(object pEmailMessage, CancellationTokenSource pCancellationToken = null)
        {
            var risultato = new CEsitoOperazione();

            try
            {
                // The object is expected to be a MimeMessage, and any send failure is stored in
                // the result.
                await SmtpClient.SendAsync(pEmailMessage as MimeMessage, pCancellationToken.GetCancellationToken());

                risultato.descrizione = "Email inviata con successo.";
                risultato.esito = EsitoOperazioneEnum.OK;
            }
            catch (Exception ex)
            {
                risultato.AssegnaEsitoDaEccezione(ex);
            }

            return risultato;
        }

        /// <summary>
        /// Eseguito solo se Imap configurato
        /// </summary>
        /// <param name="pEmailMessage"></param>
        /// <param name="pCancellationToken"></param>
        /// <returns></returns>
        protected override async Task<CEsitoOperazione> CopyMessageAsync(object pEmailMessage, CancellationTokenSource pCancellationToken = null)
        {
            // Without IMAP this result is returned with no sub-result, so skipping the copy is not
            // an error.
            var risultato = new CEsitoOperazione("Copia messaggio in Posta Inviata");

            if (IsImapConfigured())
            {
                var esitoCopiaInPostaInviata = new CEsitoOperazione("Salvataggio copia in Posta Inviata");

                // The client is created before the try, so a failure to connect or log in goes to
                // the caller and is not recorded in the result.
                using var imapClient = await GetImapClientAsync(pCancellationToken);

                IMailFolder sentFolder = null;
                try
                {
                    sentFolder = await GetSentFolderAsync(imapClient, pCancellationToken);

                    // The copy is stored with the Seen flag, so it does not appear as unread in
                    // the Sent folder.
                    await sentFolder.AppendAsync(pEmailMessage as MimeMessage, MessageFlags.Seen, pCancellationToken.GetCancellationToken());

                    esitoCopiaInPostaInviata.descrizione = "Copia salvata con successo nella cartella Posta Inviata.";
                }
                catch (FolderNotFoundException fntfex)
                {
                    esitoCopiaInPostaInviata.AssegnaEsitoDaEccezione(new Exception(CMessaggi.Imap_SentFolderNotFound(NomeCartellaPostaInviata), fntfex));
                }
                catch (Exception ex)
                {
                    esitoCopiaInPostaInviata.AssegnaEsitoDaEccezione(new Exception(CMessaggi.UnexpectedError(), ex));
                }
                finally
                {
                    // The folder is closed without expunge only if it is open. The sub-result is
                    // added whether the copy succeeded or failed.
                    if (sentFolder != null && sentFolder.IsOpen)
                    {
                        await sentFolder.CloseAsync(false, pCancellationToken.GetCancellationToken());
                    }

                    risultato.AggiungiSottoEsito(esitoCopiaInPostaInviata, true);
                }
            }

            return risultato;
        }
        public override async Task<CEsitoOperazione> RevokeAuthorizationAsync(CancellationTokenSource pCancellationToken = null)
        {
            // For this sender, revoking authorization only disconnects the SMTP client.
            return await DisconnectAsync(pCancellationToken);
        }

        protected bool IsImapConfigured()
        {
            // An address without a port, or a protocol set to None, counts as not configured.
            return !string.IsNullOrEmpty(ImapAddress) && ImapPort.HasValue && ImapProtocol != SecureSocketOptions.None;
        }

        /// <summary>
        /// Restituisce un oggetto Imap autenticato.
        /// L'autenticazione è delegata al metodo AuthenticateImapAsync
        /// </summary>
        /// <param name="pCancellationToken"></param>
        /// <returns></returns>
        /// <exception cref="SocketException"><inheritdoc cref="SocketException" path="/exception"/></exception>
        /// <exception cref="ImapProtocolException"><inheritdoc cref="ImapProtocolException" path="/exception"/></exception>
        protected async Task<ImapClient> GetImapClientAsync(CancellationTokenSource pCancellationToken = null)
        {
            // A new client is created on each call; the caller owns it and must dispose it.
            var client = new ImapClient
            {
                Timeout = TimeOutInMilliseconds
            };

            try
            {
                // ImapPort.Value assumes a port is set, so callers check IsImapConfigured first.
                await client.ConnectAsync(ImapAddress, ImapPort.Value, ToMailKitSecureSocketOptions(ImapProtocol), pCancellationToken.GetCancellationToken());

                // ogni protocollo potrebbe avere sue esigenze di autenticazione
                await AuthenticateImapAsync(client, pCancellationToken);
            }
            catch (SocketException skEx)
            {
                // Socket and protocol errors are rethrown as the same types with a configuration
                // hint. The socket error code is kept, but the original socket exception is not
                // attached.
                throw new SocketException(skEx.ErrorCode, "Errore nella connessione al server Imap, possibilmente causato da configurazione server errata (address, port etc)");
            }
            catch (ImapProtocolException ipEx)
            {
                throw new ImapProtocolException("Errore nella connessione al server Imap, possibilmente causato da configurazione server errata (address, port etc)", ipEx);
            }
            catch
            {
                // A rejected login does not leave the new connection open.
                client.Dispose();
                throw;
            }

            return client;
        }

        /// <summary>
        /// Restituisce la cartella posta inviata.
        /// Viene prima verificata la presenza dello special folder Sent.
        /// Se non presente proverà a ricercare nell'elenco delle cartelle un folder con nome uguale a NomeCartellaPostaInviata
        /// </summary>
        /// <param name="pImapClient"></param>
        /// <param name="pCancellationToken"></param>
        /// <returns></returns>
        /// <exception cref="FolderNotFoundException"><inheritdoc cref="FolderNotFoundException" path="/exception"/></exception>
        protected async Task<IMailFolder> GetSentFolderAsync(ImapClient pImapClient, CancellationTokenSource pCancellationToken = null)
        {
            try
            {
                // GetFolder(SpecialFolder) is synchronous, so it runs on a worker thread; it
                // throws NotSupportedException when the server has no SPECIAL-USE or XLIST, and
                // gives null when no folder is flagged as Sent: both go to the named fallback.
                return await Task.Run(() => pImapClient.GetFolder(SpecialFolder.Sent), pCancellationToken.GetCancellationToken()) ?? throw new NotSupportedException();
            }
            catch (NotSupportedException)  // Special folder not supported
            {
                // Fallback lookup by the configured name, which defaults to "Sent".
                var folder = await pImapClient.GetFolderAsync(NomeCartellaPostaInviata, pCancellationToken.GetCancellationToken());

                // Callers catch this exception type and turn it into the sent-folder-not-found
                // message.
                return folder ?? throw new FolderNotFoundException("Cartella posta inviata non trovata.");
            }
        }

        public override async Task<CEsitoOperazione> GetFlussoAsync( CEsitoOperazione pRisultato, string pIdInvio, CancellationTokenSource pCancellationToken = null)
        {
            // Without IMAP the caller's result is marked AVVISO and returned without any network
            // call.
            if (!IsImapConfigured())
            {
                pRisultato.esito = EsitoOperazioneEnum.AVVISO;
                pRisultato.descrizione = "Impossibile connettere Imap: non sono stati definiti i parametri di connessione.";
                return pRisultato;
            }

            // The connection is made outside the try, so connect and login errors reach the
            // caller.
            using var imapClient = await GetImapClientAsync(pCancellationToken);

            IMailFolder sentFolder = null;

            try
            {
                sentFolder = await GetSentFolderAsync(imapClient, pCancellationToken);

                // The folder is opened read-only, so searching and fetching cannot change message
                // flags.
                await sentFolder.OpenAsync(FolderAccess.ReadOnly, pCancellationToken.GetCancellationToken());

                // HeaderContains is a substring match, so several messages can match; only the
                // first UID returned is used.
                var uids = await sentFolder.SearchAsync(SearchQuery.HeaderContains(IdInvioHeader, pIdInvio), pCancellationToken.GetCancellationToken());
                var uid = uids.FirstOrDefault();

                var emailMessage = await sentFolder.GetMessageAsync(uid, pCancellationToken.GetCancellationToken());

                // Only the detail data is filled here; esito stays as the caller left it unless an
                // exception is caught.
                pRisultato.datoAggiuntivo = EmailConverter.ToResponseDettagliInvio(emailMessage, pIdInvio);
            }
            catch (FolderNotFoundException fntfex)
            {
                pRisultato.AssegnaEsitoDaEccezione(fntfex, CMessaggi.Imap_SentFolderNotFound(NomeCartellaPostaInviata));
            }
            catch (ArgumentException) // sollevata da sentFolder.GetMessageAsync se nessun messaggio trovato
            {
                pRisultato.esito = EsitoOperazioneEnum.ERRORE;
                pRisultato.descrizione = CMessaggi.NoMailFound(pIdInvio);
            }
            catch (Exception ex)
            {
                pRisultato.AssegnaEsitoDaEccezione(ex);
            }
            finally
            {
                // The finally block closes the folder even after a failed search or fetch. The
                // client is disposed by the using statement.
                if (sentFolder != null && sentFolder.IsOpen)
                {
                    await sentFolder.CloseAsync(false, pCancellationToken.GetCancellationToken());
                }
            }

            return pRisultato;
        }

        public override async Task<CEsitoOperazione> GetFlussiAsync(
            CEsitoOperazione pRisultato,
            DateTime? pDal = null,
            DateTime? pAl = null,
            eStatoInvio? pStato = null,
            eTipoCanale? pTipoCanale = null,
            string pCodiceFiscaleCondominio = null,
            CancellationTokenSource pCancellationToken = null)
        {
            if (!IsImapConfigured())
            {
                pRisultato.esito = EsitoOperazioneEnum.AVVISO;
                pRisultato.descrizione = "Impossibile connettere Imap: non sono stati definiti i parametri di connessione.";
                return pRisultato;
            }

            using var imapClient = await GetImapClientAsync(pCancellationToken);

            IMailFolder sentFolder = null;

            try
            {
                sentFolder = await GetSentFolderAsync(imapClient, pCancellationToken);

                await sentFolder.OpenAsync(FolderAccess.ReadOnly, pCancellationToken.GetCancellationToken());
                SearchQuery query = null;
                // The start date is truncated to its day and is inclusive.
                if (pDal is not null)
                    query = SearchQuery.SentSince(pDal.Value.Date);

                if (pAl is not null)
                {
                    // One day is added to the end date so the whole end day is included: from day
                    // 3 to day 5 gives SentSince day 3 AND SentBefore day 6.
                    var end = SearchQuery.SentBefore(pAl.Value.Date.AddDays(1));
                    query = query is null
                        ? end
                        : SearchQuery.And(query, end);
                }

                // With no dates at all, every message in the folder is returned.
                var uids = await sentFolder.SearchAsync(query ?? SearchQuery.All, pCancellationToken.GetCancellationToken());

                // An empty result gives AVVISO with a message and returns before any fetch.
                if (uids.Count == 0)
                {
                    // An empty result gives AVVISO, not OK.
                    pRisultato.esito = EsitoOperazioneEnum.AVVISO;
                    pRisultato.descrizione = "Nessun invio mail trovato con i criteri specificati.";

                    return pRisultato;
                }

                // The caller must have stored a CFlussiInviati in pRisultato.datoAggiuntivo. Each
                // matching message is downloaded one at a time and its status entry is appended to
                // Flussi.
                foreach (var uid in uids)
                {
                    var emailMessage = await sentFolder.GetMessageAsync(uid, pCancellationToken.GetCancellationToken());

                    // The id is read back from the same header used by GetFlussoAsync to search.
                    var idInvio = emailMessage.Headers[IdInvioHeader];

                    ((CFlussiInviati)pRisultato.datoAggiuntivo).Flussi.Add(EmailConverter.ToResponseStatoInvio(emailMessage, idInvio));
                }

                pRisultato.esito = EsitoOperazioneEnum.OK;
                // The count is the number of UIDs found, and each one has been added above.
                pRisultato.descrizione = $"Trovate {uids.Count} email inviate.";
            }
            catch (FolderNotFoundException fntfex)
            {
                pRisultato.AssegnaEsitoDaEccezione(fntfex, CMessaggi.Imap_SentFolderNotFound(NomeCartellaPostaInviata));
            }
            catch (Exception ex)
            {
                pRisultato.AssegnaEsitoDaEccezione(ex);
            }
            finally
            {
                if (sentFolder != null && sentFolder.IsOpen)
                {
                    await sentFolder.CloseAsync(false, pCancellationToken.GetCancellationToken());
                }
            }

            return pRisultato;
        }
    }
}
