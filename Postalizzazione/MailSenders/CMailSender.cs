using Postalizzazione.OggettiPerFlusso.Emails;
using Postalizzazione.OggettiPerFlusso.Invii;
using Postalizzazione.ResponsesUnificate;
using TMaxCommon;

namespace Postalizzazione.MailSenders
{
    /// <summary>
    /// Classe base astratta per l'implementazione di mail sender (MAPI, SMTP, Graph API).
    /// Fornisce l'infrastruttura condivisa per gestione connessione, invio email e tracciamento flussi.
    /// </summary>
    internal abstract class CMailSender: IClientPostalizzazione
    {
        protected const int DEFAULT_TIMEOUT_IN_SECONDI = 100;
        protected const int DEFAULT_INTERVALLO_INVII_IN_SECONDI = 1;

        /// <summary>Indica se il client è attualmente connesso al server di posta.</summary>
        protected abstract bool IsConnected { get; }
        
        /// <summary>Converter per trasformare CEmailMessage nel formato nativo del client (MimeMessage, Graph Message, etc.).</summary>
        protected abstract Postalizzazione.OggettiPerFlusso.Emails.CEmailMessageConverter EmailConverter { get; }

        /// <summary>Revoca l'autorizzazione OAuth (no-op per SMTP/MAPI).</summary>
        public abstract Task<CEsitoOperazione> RevokeAuthorizationAsync(CancellationTokenSource pCancellationToken = null);
        
        /// <summary>Disconnette il client dal server di posta se connesso.</summary>
        protected abstract Task<CEsitoOperazione> DisconnectAsync(CancellationTokenSource pCancellationToken = null);
        
        /// <summary>Invia un messaggio email al client appropriato. I clienti derivati dovrebbero implementare la logica specifica.</summary>
        protected abstract Task<CEsitoOperazione> SendEmailInternalAsync(object pEmailMessage, CancellationTokenSource pCancellationToken = null);

        public abstract Task<CEsitoOperazione> GetFlussoAsync(CEsitoOperazione pRisultato, string pIdInvio, CancellationTokenSource pCancellationToken = null);

        public abstract Task<CEsitoOperazione> GetFlussiAsync(CEsitoOperazione pRisultato, DateTime? pDal = null, DateTime? pAl = null, eStatoInvio? pStato = null, eTipoCanale? pTipoCanale = null, string pCodiceFiscaleCondominio = null, CancellationTokenSource pCancellationToken = null);

        public CPostalizzatore Postalizzatore { get; set; }

        /// <summary>Timeout per le operazioni del mail sender in secondi.</summary>
        internal int TimeoutMailerInSecondi { get; set; }
        
        /// <summary>Intervallo tra l'invio di email consecutive in secondi.</summary>
        internal int IntervalloInviiInSecondi { get; set; }
        virtual public string SessionData { get; set; } = null;
        protected virtual string IdInvioHeader => "X-ID-Invio";

        /// <summary>
        /// When true, each message sent successfully is also passed to CopyMessageAsync; a null
        /// result from that becomes a warning, not an error.
        /// </summary>
        internal bool RichiedeCopiaMessaggio { get; set; } = true;

        internal CMailSender(
            int? pTimeoutMailerInSecondi = null, 
            int? pIntervalloInviiInSecondi = null)
        {
            // A null argument falls back to the defaults: 100 seconds of timeout and 1 second
            // between sends.
            TimeoutMailerInSecondi = pTimeoutMailerInSecondi ?? DEFAULT_TIMEOUT_IN_SECONDI;
            IntervalloInviiInSecondi = pIntervalloInviiInSecondi ?? DEFAULT_INTERVALLO_INVII_IN_SECONDI;
        }
        virtual public void InvalidateSessionData()
        {
            return;
        }

        public Task<CEsitoOperazione> GetUrlLoginAsync(CancellationTokenSource pCancellationToken = null)
        {
            return Task.FromResult(new CEsitoOperazione(EsitoOperazioneEnum.AVVISO, TipoErroreEnum.Nessuno, "URL di login non disponibile"));
        }

        /// <summary>
        /// Implementazione predefinita del client di Postalizzazione. Consente la connessione al client e l'invio delle email.
        /// </summary>
        public async Task<CEsitoOperazione> ConnectClientAsync(CancellationTokenSource pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione("Inizializzazione Mail Sender");

            
            // The steps run in this order: connect, then authenticate, then the extra setup; each
            // result is added as a sub-outcome so the caller sees which step failed.
            CEsitoOperazione esitoConnect = await ConnectAsync(pCancellationToken);
            risultato.AggiungiSottoEsito(esitoConnect);
            
            // Se la connessione fallisce, non è necessario tentare l'autenticazione.
            if (!risultato.IsOk)
            {
                return risultato;
            }

            
            
            CEsitoOperazione esitoAuth = await AuthenticateAsync(pCancellationToken);
            risultato.AggiungiSottoEsito(esitoAuth);
            
            // IsOk here covers both the connection and the authentication sub-outcomes, since both
            // were added to the same result.
            if (!risultato.IsOk)
            {
                // Se l'autenticazione fallisce, è importante disconnettersi per evitare risorse aperte.
                risultato.AggiungiSottoEsito(await DisconnectAsync(pCancellationToken));
            }
            else
            {
                // Configurazione aggiuntiva necessaria per eventuali ulteriori passaggi per le varie
                // tipologie di mail sender
                risultato.AggiungiSottoEsito(await ConfigurazioneAggiuntivaAsync(pCancellationToken));
            }

            if (risultato.IsOk)
            {
                risultato.descrizione = "Connessione effettuata con successo.";
            }
            return risultato;
        }

        protected virtual async Task<CEsitoOperazione?> ConfigurazioneAggiuntivaAsync(CancellationTokenSource pCancellationToken = null)
        { 
            return null;
        }

        /// <summary>
        /// Stabilisce la connessione con il server di posta.
        /// I client derivati dovrebbero fare override di questo metodo per implementare
        /// la logica specifica di connessione al server di posta.
        /// </summary>
        /// <param name="pCancellationToken">Token di cancellazione per l'operazione</param>
        /// <returns>CEsitoOperazione che indica il successo o il fallimento della connessione</returns>
        protected virtual async Task<CEsitoOperazione> ConnectAsync(CancellationTokenSource pCancellationToken = null)
        {
            // The outcome starts as the default enum value; the base class sets OK only when
            // already connected, and derived senders set it otherwise.
            var esito = new CEsitoOperazione("Connessione", default(EsitoOperazioneEnum));

            if (IsConnected)
            {
                esito.esito = EsitoOperazioneEnum.OK;
                esito.descrizione = "Connessione già effettuata.";
                return esito;
            }
            return esito;
        }

        /// <summary>
        /// Verifica se l'autenticazione è ancora valida.
        /// Se non lo è, esegue una nuova connessione.
        /// I client derivati dovrebbero fare override di questo metodo per implementare
        /// la logica specifica di autenticazione, come verificare la validità del token o
        /// eseguire una nuova connessione se l'autenticazione è scaduta.
        /// </summary>
        /// <param name="pCancellationToken">Token di cancellazione per l'operazione</param>
        /// <returns>CEsitoOperazione che indica il successo o il fallimento delle operazioni </returns>
        protected virtual async Task<CEsitoOperazione> AuthenticateAsync(CancellationTokenSource pCancellationToken = null)
        {
            try
            {
                if (!IsConnected)
                {
                    // Authentication here only reconnects when the link has dropped; it keeps no
                    // credentials of its own.
                    return await ConnectAsync(pCancellationToken);
                }
                return new CEsitoOperazione("Connessione già effettuata.", EsitoOperazioneEnum.OK);
            }
            catch (Exception ex)
            {
                return new CEsitoOperazione("Errore di connessione durante l'autenticazione", EsitoOperazioneEnum.ERRORE, TipoErroreEnum.Nessuno, ex.Message);
            }
        }

        public async Task<CEsitoOperazione> SendDataAsync(object pDaInviare, CancellationTokenSource pCancellationToken = null)
        {
            CEsitoOperazione risultato = new CEsitoOperazione("Invio Emails");

            try
            {
                // The cast throws InvalidCastException for anything but a List<CEmailMessage>; the
                // outer catch turns it into the overall outcome.
                List<CEmailMessage> daInviare = (List<CEmailMessage>)pDaInviare;
                CEsitoOperazione esitoConnessione = await ConnectClientAsync(pCancellationToken);
                risultato.AggiungiSottoEsito(esitoConnessione);
                if (!esitoConnessione.IsOk)
                {
                    return risultato;
                }

                List<string> idFlussi = [];
                int emailInviate = 0;

                foreach (var emailMessage in daInviare)
                {
                    // Genera ID invio per tracciamento flusso
                    emailMessage.IdInvio = Guid.NewGuid().ToString();
                    idFlussi.Add(emailMessage.IdInvio);
                    
                    CEsitoOperazione esitoInvio = new CEsitoOperazione("Invio email") { identificativo = emailMessage.IdInvio };

                    try
                    {
                        // Converti CEmailMessage nel formato specifico del client
                        var clientEmail = EmailConverter.Convert(emailMessage, IdInvioHeader);
                            
                        // Invia tramite client specifico
                        esitoInvio = await SendEmailInternalAsync(clientEmail, pCancellationToken);
                        if (esitoInvio.IsOk && RichiedeCopiaMessaggio)
                        {
                            CEsitoOperazione esitoCopia = await CopyMessageAsync(clientEmail, pCancellationToken);
                            if (esitoCopia != null)
                            {
                                esitoInvio.AggiungiSottoEsito(esitoCopia);
                            }
                            else
                            {
                                esitoInvio.AggiungiSottoEsito(new CEsitoOperazione("Copia del messaggio non supportata dal Mail Sender", EsitoOperazioneEnum.AVVISO));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one message is recorded on that message only; the loop goes
                        // on with the rest.
                        esitoInvio.AssegnaEsitoDaEccezione(ex);
                    }

                    risultato.AggiungiSottoEsito(esitoInvio);
                    if (esitoInvio.IsOk)
                    {
                        emailInviate++;
                    }


                    // Rate limiting tra invii per evitare sovraccarico del server
                    await Task.Delay(IntervalloInviiInSecondi * 1000, pCancellationToken?.Token ?? CancellationToken.None);

                }

                // Disconnect runs when the loop finishes normally; after an exception the catch
                // disconnects.
                risultato.AggiungiSottoEsito(await DisconnectAsync(pCancellationToken));
                // The IDs are joined one per line, in send order, including those of failed
                // messages.
                risultato.identificativo = string.Join("\n", idFlussi);
                // For example, 3 successes out of 5 gives "Inviate 3 mail su 5."
                risultato.descrizione = $"Inviate {emailInviate} mail su {daInviare.Count}.";
            }
            catch (Exception ex)
            {
                risultato.AssegnaEsitoDaEccezione(ex);
                // Without a token: a cancelled one would stop the disconnect too.
                risultato.AggiungiSottoEsito(await DisconnectAsync());
            }

            return risultato;
        }

        /// <summary>
        /// Metodo opzionale per effettuare una copia del messaggio inviato.
        /// Implementazioni possibili:
        /// - MAPI Sender: Copia in cartella "Posta inviata" tramite Messaging API
        /// - Graph API Sender: Crea messaggio da inviare in bozze ma non lo spedisce
        /// - SMTP Sender: Metodo non implementato (utilizza header X-ID-Invio per tracciamento)
        /// </summary>
        /// <param name="pEmailMessage">Messaggio email inviato da copiare</param>
        /// <param name="pCancellationToken">Token di cancellazione</param>
        /// <returns>Esito dell'operazione di copia (opzionale)</returns>
        protected virtual async Task<CEsitoOperazione> CopyMessageAsync(object pEmailMessage, CancellationTokenSource pCancellationToken = null)
        {
            // Implementazione default: metodo non supportato
            // I sender specifici (MAPI, Graph API) possono fare override di questo comportamento
            return null;
        }

        /// <summary>
        /// Decodifica il canale di invio per il mail sender.
        /// Poiché il mail sender gestisce solo email, restituisce sempre un CCanale con tipo Email.
        /// Questo metodo è richiesto dall'interfaccia IClientPostalizzazione per costruire CFlusso completi.
        /// </summary>
        /// <param name="pTipoInvio">Tipo di invio (non utilizzato per mail sender)</param>
        /// <param name="pDettaglioCanale">Dettaglio del canale (non utilizzato per mail sender)</param>
        /// <returns>CCanale con tipo eTipoCanale.Email</returns>
        public CCanale DecodificaCanale(string pTipoInvio, string? pDettaglioCanale = null)
        {
            return new CCanale { Tipo = eTipoCanale.Email };
        }

    }

}
