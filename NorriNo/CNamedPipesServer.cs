/*
 * Hosts a named-pipe server built on H.Pipes and tracks its clients in two sets, both keyed by the
 * client's process id: connections that are waiting, and connections that have been accepted. A
 * client enters the waiting set when it connects and moves to the accepted set only after it sends
 * a HELLO message and passes the optional OnClientConnecting check. AvviaServer creates the
 * PipeServer, applies Windows ACLs, attaches the four library event handlers and queues
 * LavoroServerAsync, which starts listening in the background. FermaServer and Dispose stop the
 * server, detach the handlers and release the cancellation source. Incoming non-HELLO messages
 * reach OnMessaggioRicevuto only from accepted connections, and every outgoing send looks clients
 * up by pid in the accepted set.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Security.Principal;
using H.Pipes;
using H.Pipes.AccessControl;
using Newtonsoft.Json;
using H.Pipes.Args;
using System.IO.Pipes;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Text;
using System.Linq;
using DalriNixLauncher.NamedPipes;
using NorriNo.ClassiEventi;
using MessaggiTrayGeco;
using TMaxCommon;
using NorriNo.Estensioni;

namespace NorriNo
{
    public class CNamedPipesServer : IDisposable
    {
        /// <summary>
        /// Set on the first call to Dispose(bool), so any later call, including the one from the
        /// finalizer, returns at once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Accepted clients keyed by process id; only GestioneMessaggioHello adds to it, and every
        /// public send and the incoming-message check read it.
        /// </summary>
        ConcurrentDictionary<int, CDatiClient> _clientConnessi = new ConcurrentDictionary<int, CDatiClient>();
        /// <summary>
        /// Connections recorded by Server_ClientConnected that have not yet completed HELLO, also
        /// keyed by the client's process id.
        /// </summary>
        ConcurrentDictionary<int, CDatiClient> _clientConnessiNonAutenticati = new ConcurrentDictionary<int, CDatiClient>();
        /// <summary>
        /// Written on the background start task and read by callers on other threads through
        /// IsServerRunning, hence volatile.
        /// </summary>
        volatile bool _serverStartedFlag;
        private string _nomePipe;
        private PipeServer<CMessaggioNamedPipesBase> _server;
        /// <summary>
        /// Created for each start; FermaServer, Dispose and the failure path of AvviaServer cancel
        /// it, dispose it and set it to null, and GetDiagnosticStatus reports its state.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Optional gate called during HELLO handling; a result whose IsOk is false rejects the
        /// client and removes it from the waiting set.
        /// </summary>
        public event Func<CDatiClient, CEsitoOperazione> OnClientConnecting;
        /// <summary>
        /// Raised after a client has been moved into the accepted set, before its HELLO reply is
        /// sent.
        /// </summary>
        public event Action<CDatiClient> OnClientConnesso;
        /// <summary>
        /// Raised for the disconnect of an accepted client or a waiting client, once for each set
        /// in which the connection is found.
        /// </summary>
        public event Action<CDatiClient> OnClientDisconnesso;
        /// <summary>
        /// Raised only for non-HELLO messages from connections found in the accepted set.
        /// </summary>
        public event Action<CMessaggioNamedPipesBase, CDatiClient> OnMessaggioRicevuto;
        /// <summary>
        /// Receives library exceptions and failures of the background start task, in both cases
        /// with the second argument "Server".
        /// </summary>
        public event Action<CDettagliEccezione, string> OnVerificataEccezione;
        public event Action<string> OnLogEvent;


        /// <summary>
        /// Only stores the name; no pipe exists until AvviaServer is called.
        /// </summary>
        public CNamedPipesServer(string pNomePipe)
        {
            _server = null;
            _nomePipe = pNomePipe;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed cleanup runs only when disposing is true, so the finalizer path just marks the
        /// object as disposed. Each step has its own try, so a failing stop still lets handlers,
        /// the token source and the client connections be released, and the outer catch keeps
        /// Dispose from throwing to the caller.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            _disposed = true;

            if (disposing)
            {
                try
                {
                    // Tenta arresto ordinato del server se presente
                    try
                    {
                        // Blocks the calling thread until StopAsync completes.
                        _server?.StopAsync().GetAwaiter().GetResult();
                        _serverStartedFlag = false;
                    }
                    catch
                    {
                        // Ignora eccezioni di fermo per evitare rumore in shutdown
                    }
                    finally
                    {
                        try
                        {
                            if (_server != null)
                            {
                                // These removals sit in the finally, so they run even when
                                // StopAsync threw.
                                _server.ClientConnected -= Server_ClientConnected;
                                _server.ClientDisconnected -= Server_ClientDisconnected;
                                _server.MessageReceived -= Server_MessageReceived;
                                _server.ExceptionOccurred -= Server_ExceptionOccurred;
                            }
                        }
                        catch
                        {
                            // ignore
                        }
                        _server = null;
                    }

                    // Cancella token se possibile
                    try
                    {
                        _cancellationTokenSource?.Cancel();
                    }
                    catch
                    {
                        // ignore
                    }
                    try
                    {
                        _cancellationTokenSource?.Dispose();
                    }
                    catch
                    {
                        // ignore
                    }
                    _cancellationTokenSource = null;

                    // Non autenticati
                    try
                    {
                        // Waiting clients are disposed first, then accepted ones. Each
                        // DisposeAsync is waited on synchronously, and a failure on one client
                        // does not stop the others from being disposed.
                        foreach (var kv in _clientConnessiNonAutenticati.Values)
                        {
                            try
                            {
                                kv.DisposeAsync().AsTask().GetAwaiter().GetResult();
                            }
                            catch
                            {
                                // ignore singola disconnessione
                            }
                        }
                    }
                    catch
                    {
                        // ignore iterazione
                    }

                    // Autenticati
                    try
                    {
                        foreach (var kv in _clientConnessi.Values)
                        {
                            try
                            {
                                kv.DisposeAsync().AsTask().GetAwaiter().GetResult();
                            }
                            catch
                            {
                                // ignore singola disconnessione
                            }
                        }
                    }
                    catch
                    {
                        // ignore iterazione
                    }

                    // Pulisce dizionari
                    _clientConnessi.Clear();
                    // Runs after both disposal loops, so no disposed entry stays reachable through
                    // the public lookup methods.
                    _clientConnessiNonAutenticati.Clear();
                }
                catch
                {
                    // Assicuriamoci che lo Dispose non lanci eccezioni verso il chiamante
                }
            }
        }

        /// <summary>
        /// Only calls Dispose(false), which sets the disposed flag and releases nothing.
        /// </summary>
        ~CNamedPipesServer()
        {
            Dispose(false);
        }

        public string GetPipeName()
        {
            return _nomePipe;
        }

        /// <summary>
        /// Probes the pipe by connecting as a client with a zero timeout. When no server instance
        /// is listening, Connect throws TimeoutException and the result is false. Any other error,
        /// such as being denied access, is written to the console and also reported as false. The
        /// using block closes a successful probe connection straight away.
        /// </summary>
        public bool IsNamedPipeOpen()
        {
            try
            {
                using (NamedPipeClientStream pipeClientStream = new NamedPipeClientStream(".", _nomePipe, PipeDirection.In))
                {
                    pipeClientStream.Connect(0);

                    return pipeClientStream.IsConnected;
                }
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Errore durante la verifica del canale named pipe: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A result of OK means only that the server object was created and its start task was
        /// queued. Listening begins later in LavoroServerAsync, so IsServerRunning can still be
        /// false when this returns.
        /// </summary>
        public CEsitoOperazione AvviaServer()
        {
            // Flag per capire se l'apertura del server è riuscita
            bool success = false;
            // The OK outcome is returned as the success result of a completed start request.
            var res = new CEsitoOperazione(EsitoOperazioneEnum.OK, "Avvia server named pipes");
            try
            {
                // Se il server è già presente non lo istanzio nuovamente
                if (_server != null)
                {
                    // Il server già avviato resta com'è: il finally non deve ripulirlo
                    success = true;
                    // An error is returned, but the existing server, its handlers and its token
                    // source are left untouched.
                    return new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, "Server già avviato");
                }
                // Se risulta che la named pipe era già in ascolto restituiamo un errore in quanto il server risulta già avviato.
                if (IsNamedPipeOpen())
                {
                    // Reached only when _server is null, so this catches the same name already
                    // served by another instance or process; the finally then only clears the
                    // token source, which is still null at this point.
                    return new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, $"Il canale Named Pipes '{_nomePipe}' è già aperto.");
                }

                Logga($"Instanzia server named pipes nomePipe:'{_nomePipe}'");
                // The server is given CNewtonsoftCustomFormatter as its formatter for
                // CMessaggioNamedPipesBase messages.
                _server = new PipeServer<CMessaggioNamedPipesBase>(_nomePipe, new CNewtonsoftCustomFormatter());

                // Imposto permessi appropriati per i client server su pipe (ACL solo su Windows)
                if (OperatingSystem.IsWindows()) ImpostaPermessiPipes();

                // Handlers are attached before the background task calls StartAsync, so the first
                // connections already reach them.
                _server.ClientConnected += Server_ClientConnected;
                _server.ClientDisconnected += Server_ClientDisconnected;
                _server.MessageReceived += Server_MessageReceived;
                _server.ExceptionOccurred += Server_ExceptionOccurred;

                Logga($"Prima di avvio server named pipes nomePipe:'{_nomePipe}'");

                // Created only after all setup that can throw, so the failure path in finally
                // usually finds it still null.
                _cancellationTokenSource = new CancellationTokenSource();

                // Mandiamo in esecuzione il task del server che gestisce i client in un task separato
                // Non uso await perché altrimenti l'esecuzione verrebbe bloccata
                Task.Run(() => LavoroServerAsync());

                Logga($"Dopo di avvio server named pipes nomePipe:'{_nomePipe}'");

                success = true;
                return res;
            }
            catch (Exception ex)
            {
                // Catches failures in creating the server, applying the ACLs or attaching the
                // handlers; the finally then undoes the partial setup.
                return new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, $"Si è verificato un errore imprevisto {ex.ToString()}");
            }
            finally
            {
                // Se arriviamo qui con !success, facciamo un cleanup "best-effort"
                // così da lasciare un oggetto non bloccato e pulibile senza lanciare eccezioni.
                if (!success)
                {
                    // The finally runs on every return; success is false after the "pipe already
                    // open" return and after an exception.
                    try
                    {
                        if (_server != null)
                        {
                            try
                            {
                                // unsubscribe eventi se possibile
                                _server.ClientConnected -= Server_ClientConnected;
                                _server.ClientDisconnected -= Server_ClientDisconnected;
                                _server.MessageReceived -= Server_MessageReceived;
                                _server.ExceptionOccurred -= Server_ExceptionOccurred;
                            }
                            catch
                            {
                                // ignore
                            }
                            _server = null;
                        }
                    }
                    finally
                    {
                        // Annulla e dispose cancel token se presente
                        try { _cancellationTokenSource?.Cancel(); } catch { /* ignore */ }
                        try { _cancellationTokenSource?.Dispose(); } catch { /* ignore */ }
                        _cancellationTokenSource = null;
                    }
                }
            }
        }

        /// <summary>
        /// Grants read/write to authenticated users and to built-in users, and full control to
        /// administrators. SetAccessRule replaces any rule already present for the same identity
        /// and access type.
        /// </summary>
        private void ImpostaPermessiPipes()
        {
            var pipeSecurity = new PipeSecurity();

            // Authenticated Users
            var authenticatedUsers = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            pipeSecurity.SetAccessRule(new PipeAccessRule(authenticatedUsers, PipeAccessRights.ReadWrite, AccessControlType.Allow));

            var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            pipeSecurity.SetAccessRule(new PipeAccessRule(administrators, PipeAccessRights.FullControl, AccessControlType.Allow));

            var builtinUsers = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            pipeSecurity.SetAccessRule(new PipeAccessRule(builtinUsers, PipeAccessRights.ReadWrite, AccessControlType.Allow));

            // Applied before the background task calls StartAsync, so the security is in place
            // before the server starts.
            _server.SetPipeSecurity(pipeSecurity);
        }


        /// <summary>
        /// Stops the server, so its pipe stops accepting connections, then detaches handlers and
        /// drops the reference.
        /// </summary>
        public void FermaServer()
        {
            // Safe to call when no server is present: the finally still clears the token source
            // and the started flag.
            Logga($"CNamedPipesServer: FermaServer.");
            try
            {
                if (_server != null)
                {
                    try
                    {
                        // Handler removal is in the same try as StopAsync, so it runs only when
                        // the stop completes without throwing; _server is set to null in either
                        // case.
                        _server.StopAsync().GetAwaiter().GetResult();
                        _server.ClientConnected -= Server_ClientConnected;
                        _server.ClientDisconnected -= Server_ClientDisconnected;
                        _server.MessageReceived -= Server_MessageReceived;
                        _server.ExceptionOccurred -= Server_ExceptionOccurred;
                    }
                    catch
                    {

                    }
                    _server = null;
                }
            }
            finally
            {
                try { _cancellationTokenSource?.Cancel(); } catch { /* ignore */ }
                try { _cancellationTokenSource?.Dispose(); } catch { /* ignore */ }
                _cancellationTokenSource = null;
                // Cleared even if StopAsync threw, so IsServerRunning reports false after any call
                // to FermaServer.
                _serverStartedFlag = false;
            }
        }

        /// <summary>
        /// After StartAsync succeeds, this awaits Task.Delay(Timeout.Infinite) with no cancellation
        /// token, so the task stays pending. The catch is where a failed start is reported.
        /// </summary>
        private async Task<bool> LavoroServerAsync()
        {
            try
            {
                Logga($"Avvio task server named pipes nomePipe:'{_nomePipe}'");

                await _server.StartAsync();

                // Set only after StartAsync completes; cleared when start or the wait fails, and
                // when the server is stopped.
                _serverStartedFlag = true;
                await Task.Delay(Timeout.Infinite);

                Logga($"Fine task server named pipes nomePipe:'{_nomePipe}'");

                return true;
            }
            catch (Exception ex)
            {
                // Il server non è partito: un nuovo AvviaServer lo può ricreare
                _serverStartedFlag = false;
                // Only the reference is cleared here; handlers and the token source stay as they
                // were until FermaServer or Dispose.
                _server = null;
                Logga($"Errore nel task server: {ex.ToString()}");
                OnVerificataEccezione?.Invoke(new CDettagliEccezione { Contesto = "Server Named Pipes", Exception = ex, Messaggio = ex.Message, StackTrace = ex.StackTrace }, "Server");

                return false;
            }

        }
        /// <summary>
        /// All diagnostic text in this class goes through here; with no subscriber it is dropped.
        /// </summary>
        private void Logga(string pTesto)
        {
            // Listener che raccoglie l'evento per scriverlo nel logdebug; può essere null

            OnLogEvent?.Invoke(pTesto);
        }

        // Server Event Handlers
        private void Server_ClientConnected(object? sender, ConnectionEventArgs<CMessaggioNamedPipesBase> args)
        {
            Logga($"Il client '{args.Connection.PipeName}' è connesso !");
            // The pending entry is keyed by the client's process id. If two connections report the
            // same pid, TryAdd fails and the second connection is not tracked: its hello is refused.
            var datiClient = new CDatiClient((args.Connection.PipeStream as NamedPipeServerStream).GetClientPid(), args.Connection);

            // Failure of TryAdd is not checked, so a duplicate pid leaves the existing waiting
            // entry in place.
            _clientConnessiNonAutenticati.TryAdd(datiClient.Pid, datiClient);
        }

        /// <summary>
        /// Both sets are searched by connection reference rather than by pid, because the
        /// connection may be waiting or accepted. Each search is a linear scan.
        /// </summary>
        private void Server_ClientDisconnected(object? sender, ConnectionEventArgs<CMessaggioNamedPipesBase> args)
        {
            // FirstOrDefault on a dictionary yields a default KeyValuePair with a null Value when
            // nothing matches, which is why Value is checked for null.
            var datiClient = _clientConnessi.FirstOrDefault(cc => cc.Value.PipeConnection == args.Connection);
            // TryRemove guards against another thread removing the same entry between the lookup
            // and here, so OnClientDisconnesso is raised at most once per set.
            if (datiClient.Value != null && _clientConnessi.TryRemove(datiClient.Key, out var datiClientConnesso))
            {
                Logga($"Client autenticato {args.Connection.PipeName} disconnesso");
                OnClientDisconnesso?.Invoke(datiClientConnesso);
            }

            datiClient = _clientConnessiNonAutenticati.FirstOrDefault(cc => cc.Value.PipeConnection == args.Connection);
            if (datiClient.Value != null && _clientConnessiNonAutenticati.TryRemove(datiClient.Key, out var datiClientNonAutenticato))
            {
                Logga($"Client non autenticato {args.Connection.PipeName} disconnesso");
                OnClientDisconnesso?.Invoke(datiClientNonAutenticato);
            }
        }

        private void Server_ExceptionOccurred(object? sender, ExceptionEventArgs e)
        {
            Logga($"Si è verificato un errore imprevisto {e.Exception.ToString()}");
            OnVerificataEccezione?.Invoke(new CDettagliEccezione { Contesto = "Server Named Pipes", Exception = e.Exception, Messaggio = e.Exception.Message, StackTrace = e.Exception.StackTrace }, "Server");
        }
        /// <summary>
        /// Example: a client with pid 4120 connects and becomes waiting[4120]. On HELLO the gate
        /// passes and the accepted set has no key 4120, so the entry is removed from waiting, added
        /// as accepted[4120], OnClientConnesso is raised and an empty reply is sent. Every reply
        /// sets RispondeAId to the request's Id.
        /// </summary>
        private void GestioneMessaggioHello(ConnectionMessageEventArgs<CMessaggioNamedPipesBase> args)
        {
            try
            {
                var messaggioRisposta = new CMessaggioRispostaHello();

                // Controllo client sia tra quelli da convalidare
                var clientNonAutenticato = _clientConnessiNonAutenticati.FirstOrDefault(cc => cc.Value.PipeConnection == args.Connection);
                if (clientNonAutenticato.Value == null)
                {
                    Logga($"Anomalia! non trovo il client che si è presentato tra i client non ancora autenticati !! {args.Message}");
                    // Error replies nest a second CMessaggioRispostaHello, serialised to JSON in
                    // Dati, with Errore set and a text in MessaggioErrore.
                    SendMessageToClient(args.Connection, new CMessaggioRispostaHello()
                    {
                        RispondeAId = args.Message.Id,
                        Dati = JsonConvert.SerializeObject(new CMessaggioRispostaHello() { Errore = true, MessaggioErrore = "Connessione non registrata tra quelle in attesa di autenticazione." })
                    });
                    return;
                }

                // Aggiungo il client ai client convalidati
                var id = clientNonAutenticato.Key;
                // The pid is read again from the stream, while id is the key of the waiting entry
                // that was matched by connection.
                var pid = (args.Connection.PipeStream as NamedPipeServerStream).GetClientPid();
                var datiClient = new CDatiClient(pid, args.Connection);

                // Se abbiamo una funzione esterna per validare eventuali nuovi client la facciamo partire prima di prendere in carico la connessione
                if (OnClientConnecting != null)
                {
                    // Se il client viene rifiutato gli mandiamo messaggio e lo spostiamo da non autenticati a cancellati
                    var esitoOperazione = OnClientConnecting(datiClient);
                    if (!esitoOperazione.IsOk)
                    {
                        Logga($"Il server non ha accettato la connessione del client '{id}'" +
                            $" - Messaggio inviato dal client: '{args.Message}'");
                        // The rejected connection is not closed; it only leaves the waiting set,
                        // so later messages from it are logged as coming from a client that is not
                        // connected.
                        _clientConnessiNonAutenticati.TryRemove(id, out _);
                        messaggioRisposta = new CMessaggioRispostaHello()
                        {
                            RispondeAId = args.Message.Id,
                            Dati = JsonConvert.SerializeObject(new CMessaggioRispostaHello() { Errore = true, MessaggioErrore = $"Client '{pid}' non accettato {esitoOperazione.descrizione}" })
                        };
                        SendMessageToClient(args.Connection, messaggioRisposta);
                        return;
                    }
                }

                // Se il client è già presente non lo possiamo più andare ad inserire (aggiorna da igmr produrrebbe questo problema)
                if (_clientConnessi.ContainsKey(datiClient.Pid))
                {
                    messaggioRisposta = new CMessaggioRispostaHello()
                    {
                        RispondeAId = args.Message.Id,
                        Dati = JsonConvert.SerializeObject(new CMessaggioRispostaHello() { Errore = true, MessaggioErrore = "Impossibile avviare il gestionale in quanto risulta già in esecuzione." })
                    };
                    SendMessageToClient(args.Connection, messaggioRisposta);
                    _clientConnessiNonAutenticati.TryRemove(id, out _);
                    return;
                }
                // TryRemove fails if the connection was removed meanwhile, for example by a
                // disconnect, which leads to the log line below. The stored value moved across is
                // the waiting CDatiClient, while OnClientConnesso receives the newly built one.
                if (_clientConnessiNonAutenticati.TryRemove(id, out var datiClientNonAutenticato))
                {
                    _clientConnessi.TryAdd(datiClient.Pid, datiClientNonAutenticato);

                    OnClientConnesso?.Invoke(datiClient);

                    messaggioRisposta = new CMessaggioRispostaHello()
                    {
                        RispondeAId = args.Message.Id,
                        Dati = JsonConvert.SerializeObject(new CMessaggioRispostaHello())
                    };
                    // Sent through InviaMessaggioAClient, which looks the client up in the
                    // accepted set, so this must follow the TryAdd above.
                    InviaMessaggioAClient(datiClient.Pid, messaggioRisposta);
                    return;
                }
                Logga($"Errore interno: non è stato possibile trasferire il client temporaneo {id} nello stato autenticato");
            }
            catch (Exception)
            {
                // Rethrows unchanged, so any exception in HELLO handling reaches the library's
                // message callback.
                throw;
            }
        }

        // Server event received from a client
        private void Server_MessageReceived(object? sender, ConnectionMessageEventArgs<CMessaggioNamedPipesBase> args)
        {
            // Action is read from the unwrapped message, but GestioneMessaggioHello is passed the
            // original args.
            var message = CHelper.Unwrap(args.Message);
            var clientName = args.Connection.PipeName;
            Logga($"Client {clientName} ha mandato messaggio: {message}");

            // Il messaggio di presentazione viene gestito a parte per autenticare il client
            if (message.Action == TipoMessaggioEnum.HELLO)
            {
                GestioneMessaggioHello(args);
                return;
            }

            // Messages are accepted only from connections in the accepted set, found by reference.
            var datiClient = _clientConnessi.FirstOrDefault(cc => cc.Value.PipeConnection == args.Connection);
            if (datiClient.Value != null)
            {
                // Costruiamo un oggetto di tipo CDatiClient da mandare alle altre funzioni
                var datiClientMessaggio = new CDatiClient(datiClient.Key, args.Connection);

                // Se è presente una handler per la ricezione dei messaggi inviamo il messaggio a quella handler
                OnMessaggioRicevuto?.Invoke(message, datiClientMessaggio);
                return;
            }

            // Se un client non connesso ci ha mandato un messaggio
            Logga($"Anomalia! è arrivato un messaggio da un client non connesso. client '{clientName}' " +
                      $"ha mandato messaggio: {message}");
        }

        // Utility
        private void SendMessageToAllClients(CMessaggioNamedPipesBase message)
        {
            // Enumerates the live ConcurrentDictionary, which does not throw if clients are added
            // or removed during the loop.
            foreach (var client in _clientConnessi)
            {
                SendMessageToClient(client.Value.PipeConnection, message);
            }
        }

        private void SendMessageToClient(PipeConnection<CMessaggioNamedPipesBase> client, CMessaggioNamedPipesBase message)
        {
            // The write task is not awaited, so callers return before the message is written, and
            // the success results of the public send methods mean only that the client was found.
            client.WriteAsync(message);
        }

        public Guid GetClientId()
        {
            // Returns a new random Guid on each call, unrelated to any tracked client.
            return Guid.NewGuid();
        }

        public List<int> GetIdClientConnessi()
        {
            // Returns a copy of the current pids, so later changes to the set do not affect the
            // list.
            return _clientConnessi.Keys.ToList();
        }

        public bool CheckIfClientIsConnected(int pIdClient)
        {
            return _clientConnessi.ContainsKey(pIdClient);
        }

        /// <summary>
        /// Only accepted clients can be reached; a pid that is still waiting returns "Client non
        /// trovato".
        /// </summary>
        public (bool Success, string ErrorMessage) InviaMessaggioAClient(int pIdClient, CMessaggioNamedPipesBase pMessaggio)
        {
            if (pMessaggio.Action == TipoMessaggioEnum.RichiestaAggiornamentoConfigurazione)
            {
                Console.WriteLine($"RichiestaAggiornamentoConfigurazione");
            }
            if (_clientConnessi.TryGetValue(pIdClient, out var datiClient))
            {
                SendMessageToClient(datiClient.PipeConnection, pMessaggio);
                return (true, "");
            }

            return (false, "Client non trovato");
        }

        /// <summary>
        /// The result of each send is discarded, so this returns (true, "") even when no pid in the
        /// list matches an accepted client.
        /// </summary>
        public (bool Success, string ErrorMessage) InviaMessaggioAListaDiClient(List<int> pIdClient, CMessaggioNamedPipesBase pMessaggio)
        {
            foreach (var cl in pIdClient)
            {
                InviaMessaggioAClient(cl, pMessaggio);
            }
            return (true, "");
        }


        public (bool Success, string ErrorMessage) InviaMessaggioATutti(CMessaggioNamedPipesBase pMessaggio)
        {
            // Returns success without checking whether any client is connected.
            SendMessageToAllClients(pMessaggio);
            return (true, "");
        }

        /// <summary>
        /// Restituisce true se il listener async è partito correttamente.
        /// </summary>
        /// <returns></returns>
        public bool IsServerRunning()
        {
            // True only between a completed StartAsync and a stop or failure.
            return _serverStartedFlag;
        }

        public string GetDiagnosticStatus()
        {
            // The key is labelled "TempId" for waiting entries and "PID" for accepted ones,
            // although both sets are keyed by process id.
            string FormatClient(int key, CDatiClient dati, bool isTemp)
            {
                var sb = new StringBuilder();
                sb.AppendLine($" - {(isTemp ? "TempId" : "PID")}: {key}");
                try
                {
                    var pc = dati?.PipeConnection;
                    if (pc != null)
                    {
                        sb.AppendLine($"    PipeName: {pc.PipeName}");
                        sb.AppendLine($"    Connected: {pc.IsConnected}");
                        // Prova a ottenere l'utente impersonato, se disponibile
                        try
                        {
                            // A failure here is ignored so the rest of the client's details still
                            // appear in the report.
                            var impersonationName = pc.GetImpersonationUserName();
                            if (!string.IsNullOrEmpty(impersonationName))
                                sb.AppendLine($"    User: {impersonationName}");
                        }
                        catch
                        {
                            // ignora errori del runtime
                        }
                    }

                    // Informazioni disponibili nel DatiClient
                    if (dati != null)
                    {
                        sb.AppendLine($"    Nome: {dati.Nome}");
                        sb.AppendLine($"    DataConnessione: {dati.DataConnessione}");
                        sb.AppendLine($"    PathProcesso: {dati.PathProcesso}");
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"    Errore leggendo dettagli client: {ex.Message}");
                }
                return sb.ToString();
            }

            var sb = new StringBuilder();
            sb.AppendLine($"NamedPipe server logical name: {_nomePipe}");
            sb.AppendLine($"Server instance: {(_server != null ? "present" : "null")}");

            // Server-level info
            try
            {
                if (_server != null)
                {
                    // Usiamo solo le proprietà pubbliche sicure: PipeName, IsServerRunning e ConnectedClients.
                    sb.AppendLine($"  Server.PipeName: {_server.PipeName}");
                    // Reports this class's own started flag, not a property read from the library
                    // server.
                    sb.AppendLine($"  Server.IsServerRunning: {IsServerRunning()}");
                    sb.AppendLine($"  Server.ConnectedClients: {_server.ConnectedClients.Count}");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  Errore leggendo stato server: {ex.Message}");
            }

            // Shows "null" after any stop or disposal, because the source is then disposed and
            // cleared.
            sb.AppendLine($"CancellationTokenSource: {(_cancellationTokenSource == null ? "null" : (_cancellationTokenSource.IsCancellationRequested ? "canceled" : "running"))}");
            sb.AppendLine();

            // Authenticated clients
            sb.AppendLine($"Client autenticati (count = {_clientConnessi.Count}):");
            foreach (var kv in _clientConnessi)
            {
                try
                {
                    sb.Append(FormatClient(kv.Key, kv.Value, false));
                }
                catch (Exception ex)
                {
                    sb.AppendLine($" - Errore leggendo client autenticato: {ex.Message}");
                }
            }
            sb.AppendLine();

            // Non-authenticated clients
            sb.AppendLine($"Client non autenticati (count = {_clientConnessiNonAutenticati.Count}):");
            foreach (var kv in _clientConnessiNonAutenticati)
            {
                try
                {
                    sb.Append(FormatClient(kv.Key, kv.Value, true));
                }
                catch (Exception ex)
                {
                    sb.AppendLine($" - Errore leggendo client non autenticato: {ex.Message}");
                }
            }
            sb.AppendLine();

            // Nota sulle informazioni raccolte
            sb.AppendLine("Note:");
            sb.AppendLine(" - Le informazioni sono ottenute in modalità best-effort e possono variare tra chiamate.");
            sb.AppendLine(" - Enumerazione thread-safe grazie a ConcurrentDictionary, ma lo stato delle singole connessioni può cambiare immediatamente dopo la lettura.");

            return sb.ToString();
        }
    }
}
