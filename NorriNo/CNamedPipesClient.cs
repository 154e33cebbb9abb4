/*
 * Runs a named-pipe client that connects to a local server, registers with a HELLO message
 * carrying this process's id, and then exchanges request/reply messages. Each outgoing request
 * stores a TaskCompletionSource under its Id in a concurrent dictionary. Incoming messages are
 * posted to the SynchronizationContext captured at construction. There, a message whose
 * RispondeAId matches a pending request completes that request, and any other message is raised
 * through OnRicezioneMessaggio. Sending goes through the PipeClient that Connetti creates. Dispose
 * disconnects, unhooks the handlers and disposes that client, swallowing every error.
 */
using H.Pipes;
using H.Pipes.Args;
using MessaggiTrayGeco;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TMaxCommon;
using DalriNixLauncher.NamedPipes;

namespace NorriNo
{
    public class CNamedPipesClient : IDisposable
    {
        /// <summary>
        /// Replaced by each call to Connetti; the event handlers are attached only to the current
        /// instance.
        /// </summary>
        private PipeClient<CMessaggioNamedPipesBase> _client;

        private bool _disposed = false;

        public event Action<CMessaggioNamedPipesBase>? OnRicezioneMessaggio;

        /// <summary>
        /// Requests awaiting a reply, keyed by the request's Id. An entry leaves when its reply
        /// arrives or when the send fails or times out. Sending a second request with the same Id
        /// overwrites the first entry, so the first caller can only time out.
        /// </summary>
        private ConcurrentDictionary<Guid, TaskCompletionSource<CMessaggioNamedPipesBase>> dictMessaggiRichiesteInSospeso = new ConcurrentDictionary<Guid, TaskCompletionSource<CMessaggioNamedPipesBase>>();

        /// <summary>
        /// False before the first Connetti, while _client is still null.
        /// </summary>
        public bool IsConnected => _client?.IsConnected ?? false;

        /// <summary>
        /// Bounds only the connect step in Connetti; the HELLO exchange uses its own timeout.
        /// </summary>
        public int TimeoutConnectInSecondi { get; set; } = 10;

        private string _nomePipe;

        private int _id;

        private Utils.TipoSoftwareClient _tipoSoftware;

        private readonly SynchronizationContext _syncContext;

        private bool _isDebug;

        public CNamedPipesClient(string pPipeName, Utils.TipoSoftwareClient tipoSoftware, bool isDebug = false)
        {
            _client = null!;
            _nomePipe = pPipeName;
            _id = Utils.GetProcessId();
            // Without a current context, for example on a thread-pool thread, a plain
            // SynchronizationContext is used, whose Post queues work to the thread pool. Replies
            // and events then run on pool threads instead of the creating thread.
            _syncContext = SynchronizationContext.Current ?? new SynchronizationContext();
            _tipoSoftware = tipoSoftware;
            _isDebug = isDebug;
        }

        public void Dispose()
        {
            // Setting _disposed first makes any later call return at once. The finalizer passes
            // false and touches no managed objects.
            Dispose(pDaClassDispose: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool pDaClassDispose)
        {
            if (_disposed == true)
            {
                return;
            }
            else
            {
                _disposed = true;
                if (pDaClassDispose == true)
                {
                    try
                    {
                        try
                        {
                            // Dispose blocks synchronously on Disconnetti, whose await does not
                            // return to the caller's context. Every failure here is swallowed so
                            // that Dispose never throws.
                            Disconnetti().GetAwaiter().GetResult();
                        }
                        catch { }
                        // A separate try makes sure unhooking and disposal are still attempted
                        // after a failure in the disconnect above.
                        try
                        {
                            SganciaEventiClient();
                            _client.DisposeAsync().AsTask().GetAwaiter().GetResult();
                        }
                        catch { }
                    }
                    catch
                    {
                    }
                }
            }
        }

        ~CNamedPipesClient()
        {
            Dispose(pDaClassDispose: false);
        }

        public string GetPipeName()
        {
            return _nomePipe;
        }

        /// <summary>
        /// Refuses to run on a client that is already connected. Otherwise it builds a fresh
        /// PipeClient, connects within TimeoutConnectInSecondi, then sends HELLO and waits for the
        /// server's CMessaggioRispostaHello. The result is OK only if the connect succeeds, the
        /// HELLO round trip succeeds and the reply carries no error flag.
        /// </summary>
        public async Task<CEsitoOperazione> Connetti()
        {
            try
            {
                if (_client != null && _client.IsConnected)
                {
                    return CEsitoOperazione.CreaEsitoErrore(pstrDescrizione: "Client già connesso");
                }

                // A new PipeClient replaces any earlier one that is not connected; the earlier one
                // is unhooked and disposed first. Handlers are attached to the new instance.
                if (_client != null)
                {
                    SganciaEventiClient();
                    await _client.DisposeAsync();
                }
                _client = new PipeClient<CMessaggioNamedPipesBase>(pipeName: _nomePipe, serverName: ".", formatter: new CNewtonsoftCustomFormatter());

                // Aggancio eventi client
                AgganciaEventiClient();

                // Connect to a named pipe
                Task connectTask = _client!.ConnectAsync(cancellationToken: CancellationToken.None);
                // With the default of 10, a server that does not accept within 10 seconds gives
                // the timeout error below.
                Task timeoutTask = CreaTimeOutTask(TimeoutConnectInSecondi);
                // If the connect does not finish within TimeoutConnectInSecondi, the client is
                // disposed, which stops the connect still under way, and the method returns an error.
                if (await Task.WhenAny(connectTask, timeoutTask) != connectTask)
                {
                    await _client.DisposeAsync();
                    return CEsitoOperazione.CreaEsitoErrore(pstrDescrizione: "Impossibile connettersi con la tray app, timeout scaduto.");
                }
                // A connect that failed before the timeout throws here and becomes the error result.
                await connectTask;

                // Invio messaggio di Hello per iscrivermi
                CEsitoOperazione<CMessaggioRispostaHello> esitoHello = await InviaMessaggioEAttendiRisposta<CMessaggioRispostaHello>(pMessaggio: new CMessaggioNamedPipesBase { Action = TipoMessaggioEnum.HELLO, Dati = _id.ToString() });
                // Covers transport failures and timeouts from InviaMessaggioEAttendiRisposta; a
                // refusal sent by the server is handled by the check on risposta.Errore below.
                if(esitoHello.IsOk == false)
                {
                    return CEsitoOperazione.CreaEsitoErrore(pstrDescrizione: "Errore durante l'invio del messaggio di 'Hello', motivo: " + esitoHello.descrizione);
                }
                CMessaggioRispostaHello risposta = esitoHello.GetdatoAggiuntivoTipizzato();
                if (risposta.Errore == true)
                {
                    return CEsitoOperazione.CreaEsitoErrore(pstrDescrizione: "Impossibile connettersi con la tray app, motivo: " + risposta.MessaggioErrore);
                }
                else
                {
                    // Tutto ok non cisono errori
                    return CEsitoOperazione.CreaEsitoOK();
                }
            }
            catch (Exception ex)
            {
                // Any exception is turned into an error result carrying the full exception text,
                // so Connetti does not throw.
                return CEsitoOperazione<CMessaggioNamedPipesBase>.CreaEsitoErrore(pstrDescrizione: $"Errore imprevisto in '{MethodBase.GetCurrentMethod()}' - '{ex}'");
            }
        }

        /// <summary>
        /// Removing each handler before adding it keeps each one attached at most once, even if
        /// this runs twice on the same instance.
        /// </summary>
        private void AgganciaEventiClient()
        {
            // Li sgancio tutti per sicurezza prima di rimetterli
            _client.MessageReceived -= _client_MessageReceived;
            _client.MessageReceived += _client_MessageReceived;
            _client.Disconnected -= _client_Disconnected;
            _client.Disconnected += _client_Disconnected;
            _client.Connected -= _client_Connected;
            _client.Connected += _client_Connected;
            _client.ExceptionOccurred -= _client_ExceptionOccurred;
            _client.ExceptionOccurred += _client_ExceptionOccurred;
        }

        private void SganciaEventiClient()
        {
            _client.MessageReceived -= _client_MessageReceived;
            _client.Disconnected -= _client_Disconnected;
            _client.Connected -= _client_Connected;
            _client.ExceptionOccurred -= _client_ExceptionOccurred;
        }

        private void Logga(string pTesto)
        {
        }

        /// <summary>
        /// The timeout applies separately to the write and to the wait for the reply. With the
        /// default of 30, a call can therefore take up to about 60 seconds before failing.
        /// </summary>
        public async Task<CEsitoOperazione<T>> InviaMessaggioEAttendiRisposta<T>(CMessaggioNamedPipesBase pMessaggio, int pTimeoutInSecondi = 30) where T : CMessaggioNamedPipesBase
        {
            try
            {
                // RunContinuationsAsynchronously keeps the awaiting caller's continuation from
                // running inline inside ProcessMessage when SetResult is called there.
                TaskCompletionSource<CMessaggioNamedPipesBase> tcs = new TaskCompletionSource<CMessaggioNamedPipesBase>(TaskCreationOptions.RunContinuationsAsynchronously);

                if (_isDebug == true)
                {
                    // One hour per wait instead of the given value.
                    pTimeoutInSecondi = 60 * 60;
                    Logga($"Siamo in modalità debug, imposto timeout a {pTimeoutInSecondi} secondi.");
                }

                // Il tcs va aggiunti in memoria prima di invare il messaggio
                dictMessaggiRichiesteInSospeso[pMessaggio.Id] = tcs;

                // HELLO is sent as built, so its Dati stays the process id. Every other message
                // has its Dati replaced with the JSON of the whole message, including the fields
                // of its runtime type and its previous Dati.
                if (pMessaggio.Action != TipoMessaggioEnum.HELLO)
                {
                    // Perchè il tiTipo etc andrebbe fissato solo sul messaggio hello
                    //
                    // Serializzo i dati del messaggio
                    pMessaggio.Dati = JsonConvert.SerializeObject(pMessaggio);
                    // Set after serialization, so the JSON in Dati does not contain this value.
                    pMessaggio.TipoConcreto = pMessaggio.GetType().AssemblyQualifiedName;
                }

                // Scrivo il messaggio al server
                Task taskInvioMessaggio = _client.WriteAsync(pMessaggio, cancellationToken: CancellationToken.None);

                // Controllo il timeout
                if (await Task.WhenAny(taskInvioMessaggio, CreaTimeOutTask(pTimeoutInSecondi)).ConfigureAwait(continueOnCapturedContext: false) != taskInvioMessaggio)
                {
                    // Removing the entry means that a reply arriving after the timeout is raised
                    // through OnRicezioneMessaggio instead.
                    dictMessaggiRichiesteInSospeso.TryRemove(pMessaggio.Id, out _);
                    return CEsitoOperazione<T>.CreaEsitoErrore(pstrDescrizione: $"Timeout di {pTimeoutInSecondi} secondi. Messaggio: {pMessaggio.ToString()}");
                }
                // A write that failed is reported at once instead of waiting for a reply.
                if (taskInvioMessaggio.IsFaulted)
                {
                    dictMessaggiRichiesteInSospeso.TryRemove(pMessaggio.Id, out _);
                    return CEsitoOperazione<T>.CreaEsitoErrore(pstrDescrizione: $"Errore nell'invio del messaggio: {taskInvioMessaggio.Exception!.GetBaseException().Message}");
                }

                Task<CMessaggioNamedPipesBase> task = tcs.Task;
                // A fresh timeout starts here, counted from the end of the write.
                if (await Task.WhenAny(task, CreaTimeOutTask(pTimeoutInSecondi)).ConfigureAwait(continueOnCapturedContext: false) != task)
                {
                    dictMessaggiRichiesteInSospeso.TryRemove(pMessaggio.Id, out _);
                    return CEsitoOperazione<T>.CreaEsitoErrore(pstrDescrizione: $"Timeout di {pTimeoutInSecondi} secondi. Messaggio: {pMessaggio.ToString()}");
                }

                // The task has already completed, so Result does not block.
                CMessaggioNamedPipesBase messaggioDiRisposta = task.Result;

                // Qua il messaggio è generico e gli devo deserializzare i dati risposta
                CEsitoOperazione<T> esitoOp = new CEsitoOperazione<T>();

                try
                {
                    // Only the reply's Dati is turned into T. Its Errore and MessaggioErrore are
                    // read from the generic reply below, not from T.
                    esitoOp.datoAggiuntivo = JsonConvert.DeserializeObject<T>(messaggioDiRisposta.Dati);
                }
                catch (Exception ex)
                {
                    return CEsitoOperazione<T>.CreaEsitoErrore(pstrDescrizione: $"Errore nella deserializzazione del messaggio di risposta atteso ({typeof(T).Name}) con dati " + messaggioDiRisposta.Dati + $" : {ex}");
                }

                // The reply's error flag decides the outcome; datoAggiuntivo is kept even when the
                // result is ERRORE.
                if (messaggioDiRisposta.Errore == true)
                {
                    esitoOp.esito = EsitoOperazioneEnum.ERRORE;
                    esitoOp.descrizione = messaggioDiRisposta.MessaggioErrore;
                }
                else
                {
                    esitoOp.esito = EsitoOperazioneEnum.OK;
                }

                return esitoOp;
            }
            catch (Exception ex)
            {
                return CEsitoOperazione<T>.CreaEsitoErrore(pstrDescrizione: $"Errore imprevisto in '{MethodBase.GetCurrentMethod()}' - '{ex}'");
            }
        }

        /// <summary>
        /// Each call starts a new delay. A delay that loses the WhenAny race is not cancelled and
        /// simply runs out.
        /// </summary>
        static Task CreaTimeOutTask(int pTimeoutInSecondi)
        {
            return Task.Delay(TimeSpan.FromSeconds(pTimeoutInSecondi));
        }

        /// <summary>
        /// Disconnects only a connected client and otherwise returns a warning result. Handlers are
        /// unhooked after the disconnect; the next Connetti attaches them to its new client.
        /// </summary>
        public async Task<CEsitoOperazione> Disconnetti()
        {
            try
            {
                // Disconnessione
                if (_client != null && _client.IsConnected)
                {
                    // The continuation does not need the caller's context, so Dispose can block on
                    // this method from a UI thread.
                    await _client.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
                    // Runs only after DisconnectAsync has succeeded; if it throws, the handlers
                    // stay attached and the catch below returns the error.
                    SganciaEventiClient();
                    return CEsitoOperazione.CreaEsitoOK();
                }
                else
                {
                    return CEsitoOperazione.CreaEsitoAvviso("Client già disconnesso");
                }
            }
            catch (Exception ex)
            {
                return CEsitoOperazione<CMessaggioNamedPipesBase>.CreaEsitoErrore(pstrDescrizione: $"Errore imprevisto in '{MethodBase.GetCurrentMethod()}' - '{ex}'");
            }
        }

        private void _client_ExceptionOccurred(object? sender, ExceptionEventArgs args)
        {
            Logga($"Eccezione nel client: " + args.Exception.Message);
        }

        private void _client_Connected(object? sender, ConnectionEventArgs<CMessaggioNamedPipesBase> e)
        {
            Logga($"Connesso al server");
        }

        private void _client_Disconnected(object? sender, ConnectionEventArgs<CMessaggioNamedPipesBase> e)
        {
            Logga($"Disconnesso dal server");
        }


        /// <summary>
        /// Esegue come fosse un evento
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void _client_MessageReceived(object? sender, ConnectionMessageEventArgs<CMessaggioNamedPipesBase> args)
        {
            // This handler runs on the pipe's reading side. Posting moves the handling to the
            // captured context, so reply completion and OnRicezioneMessaggio subscribers run
            // there, for example on a UI thread if the client was created on one.
            _syncContext.Post(_ =>
            {
                ProcessMessage(args.Message);
            }, null);
        }

        /// <summary>
        /// Sorts each incoming message into either a reply to a pending request or a
        /// server-initiated event.
        /// </summary>
        private void ProcessMessage(CMessaggioNamedPipesBase message)
        {
            Logga($"Messaggio ricevuto dal server: {message}");

            // CASO 1: è una risposta asincrona a una chiamata della pipe
            Guid idMessaggioRisposta = message.RispondeAId;
            // TryRemove is atomic, so each pending request is completed at most once. A second
            // message with the same RispondeAId, or one matching no pending Id, falls through to
            // the event.
            if (dictMessaggiRichiesteInSospeso.TryRemove(idMessaggioRisposta, out TaskCompletionSource<CMessaggioNamedPipesBase>? tcs))
            {
                tcs.SetResult(message);
                return;
            }

            // CASO 2, è un evento server che devo gestire lanciando un evento
            OnRicezioneMessaggio?.Invoke(message);
        }
    }
}
