/*
 * Exercises the named-pipe server and client: starting, stopping and restarting the server. It
 * checks two clients connecting at once, one of them a separate ClientNamedPipes process driven
 * through its stdin and stdout. It covers request and reply matched by id, pushes to one, several
 * or all clients, disconnection events, refusal through OnClientConnecting, a reply timeout, and a
 * client disposed on a thread whose synchronization context never runs posted work. Server and
 * client run in other threads, so checks on their state go through Attendi instead of asserting at
 * once.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using DalriNixLauncher.NamedPipes;
using MessaggiTrayGeco;
using Newtonsoft.Json;
using NorriNo;
using NorriNo.ClassiEventi;
using TMaxCommon;

namespace Backend.Tests;

public class NorriNoTests
{
    /// <summary>
    /// A new random pipe name per test keeps tests from reaching each other's servers.
    /// </summary>
    private static string NuovaPipe() => "test_" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Polls every 50 ms up to 200 times, about 10 seconds, then asserts once more so a condition
    /// that never came true fails the test.
    /// </summary>
    private static async Task Attendi(Func<bool> pCondizione)
    {
        for (int i = 0; i < 200 && !pCondizione(); i++) await Task.Delay(50);
        Assert.True(pCondizione());
    }

    [Fact]
    public async Task Server_si_avvia_si_ferma_e_si_riavvia()
    {
        string pipe = NuovaPipe();
        var server = new CNamedPipesServer(pipe);
        Assert.True(server.AvviaServer().IsOk);
        await Attendi(server.IsServerRunning);
        Assert.True(server.IsNamedPipeOpen());
        // A second start on a running server answers "Server già avviato"; a second server on the
        // same pipe name cannot open it.
        Assert.Equal("Server già avviato", server.AvviaServer().descrizione);
        using (var altro = new CNamedPipesServer(pipe))
            Assert.Contains("è già aperto", altro.AvviaServer().descrizione);

        server.FermaServer();
        Assert.False(server.IsNamedPipeOpen());
        // After FermaServer the same instance can be started again on the same pipe.
        Assert.True(server.AvviaServer().IsOk);
        await Attendi(server.IsNamedPipeOpen);

        server.Dispose();
        Assert.False(server.IsNamedPipeOpen());
    }

    [Fact]
    public async Task Due_client_ammessi_richiesta_risposta_push_e_disconnessione()
    {
        string pipe = NuovaPipe();
        using var server = new CNamedPipesServer(pipe);
        var disconnessi = new ConcurrentQueue<int>();
        server.OnClientDisconnesso += c => disconnessi.Enqueue(c.Pid);
        // Each request is echoed back to its sender. RispondeAId carries the request id, which is
        // what lets InviaMessaggioEAttendiRisposta match the reply; Dati holds a serialized
        // message whose text starts with "eco".
        server.OnMessaggioRicevuto += (m, c) => server.InviaMessaggioAClient(c.Pid, new CMessaggioNamedPipesBase
        {
            RispondeAId = m.Id,
            Dati = JsonConvert.SerializeObject(new CMessaggioNamedPipesBase { Dati = "eco " + m.Dati })
        });
        Assert.True(server.AvviaServer().IsOk);

        using var clientLocale = new CNamedPipesClient(pipe, Utils.TipoSoftwareClient.Gestionale);
        var ricevuti = new ConcurrentQueue<string>();
        clientLocale.OnRicezioneMessaggio += m => ricevuti.Enqueue(m.Dati);
        Assert.True((await clientLocale.Connetti()).IsOk);

        // The external client runs from the test output folder. It prints lines the test waits on
        // ("CONNETTI OK", "PUSH <text>") and closes when it reads "esci".
        var esterno = Process.Start(new ProcessStartInfo("dotnet", $"ClientNamedPipes.dll {pipe}")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        })!;
        var righe = new ConcurrentQueue<string>();
        esterno.OutputDataReceived += (s, e) => { if (e.Data != null) righe.Enqueue(e.Data); };
        esterno.BeginOutputReadLine();
        await Attendi(() => righe.Contains("CONNETTI OK"));

        var connessi = server.GetIdClientConnessi();
        // Connected clients are identified by process id: this test process and the external one.
        Assert.Equal(new[] { Environment.ProcessId, esterno.Id }.Order(), connessi.Order());
        Assert.True(server.CheckIfClientIsConnected(esterno.Id));
        Assert.Contains("Client autenticati (count = 2)", server.GetDiagnosticStatus());

        var risposta = await clientLocale.InviaMessaggioEAttendiRisposta<CMessaggioNamedPipesBase>(new CMessaggioNamedPipesBase { Dati = "ciao" });
        Assert.True(risposta.IsOk);
        Assert.Equal("eco ciao", risposta.GetdatoAggiuntivoTipizzato().Dati);

        Assert.True(server.InviaMessaggioAClient(esterno.Id, new CMessaggioNamedPipesBase { Dati = "solo esterno" }).Success);
        server.InviaMessaggioAListaDiClient(new List<int> { Environment.ProcessId }, new CMessaggioNamedPipesBase { Dati = "lista" });
        server.InviaMessaggioATutti(new CMessaggioNamedPipesBase { Dati = "tutti" });
        // An unknown pid gives (false, "Client non trovato") instead of throwing.
        Assert.Equal((false, "Client non trovato"), server.InviaMessaggioAClient(-1, new CMessaggioNamedPipesBase()));

        await Attendi(() => righe.Contains("PUSH tutti") && ricevuti.Count == 2);
        Assert.Contains("PUSH solo esterno", righe);
        // The local client got only the list push and the broadcast, in that order; the message
        // addressed to the external pid reached only the external client.
        Assert.Equal(new[] { "lista", "tutti" }, ricevuti);

        esterno.StandardInput.WriteLine("esci");
        await esterno.WaitForExitAsync();
        // Disconnection is reported for both clients, after which the server lists none.
        await Attendi(() => disconnessi.Contains(esterno.Id));
        Assert.True((await clientLocale.Disconnetti()).IsOk);
        await Attendi(() => disconnessi.Contains(Environment.ProcessId));
        Assert.Empty(server.GetIdClientConnessi());
    }

    [Fact]
    public async Task Client_rifiutato_da_OnClientConnecting_e_richiesta_senza_risposta()
    {
        string pipe = NuovaPipe();
        using var server = new CNamedPipesServer(pipe);
        bool ammetti = false;
        // The handler reads ammetti when each client connects, so flipping it later admits the
        // next client only.
        server.OnClientConnecting += c => ammetti ? CEsitoOperazione.CreaEsitoOK() : CEsitoOperazione.CreaEsitoErrore("non ammesso");
        Assert.True(server.AvviaServer().IsOk);

        using var rifiutato = new CNamedPipesClient(pipe, Utils.TipoSoftwareClient.Gestionale);
        var esito = await rifiutato.Connetti();
        Assert.True(esito.IsErrore);
        // The refusal text from OnClientConnecting reaches the client in its error description.
        Assert.Contains("non ammesso", esito.descrizione);
        Assert.Empty(server.GetIdClientConnessi());

        ammetti = true;
        using var client = new CNamedPipesClient(pipe, Utils.TipoSoftwareClient.Gestionale);
        Assert.True((await client.Connetti()).IsOk);
        // No handler answers, so the wait ends after the 1-second timeout passed here.
        var senzaRisposta = await client.InviaMessaggioEAttendiRisposta<CMessaggioNamedPipesBase>(new CMessaggioNamedPipesBase(), 1);
        Assert.True(senzaRisposta.IsErrore);
        Assert.StartsWith("Timeout di 1 secondi", senzaRisposta.descrizione);
    }

    /// <summary>Il thread della UI è fermo dentro Dispose: quello che gli si manda non gira mai.</summary>
    private class ContestoUiBloccato : SynchronizationContext
    {
        /// <summary>
        /// Discards every callback, as a UI thread stuck inside Dispose would.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    [Fact]
    public async Task Dispose_dal_thread_della_UI_e_riconnessione_dopo_un_timeout()
    {
        string pipe = NuovaPipe();
        // No server exists yet, so Connetti fails once its 1-second timeout expires.
        using var client = new CNamedPipesClient(pipe, Utils.TipoSoftwareClient.Gestionale) { TimeoutConnectInSecondi = 1 };
        Assert.StartsWith("Impossibile connettersi con la tray app, timeout scaduto.", (await client.Connetti()).descrizione);

        using var server = new CNamedPipesServer(pipe);
        Assert.True(server.AvviaServer().IsOk);
        await Attendi(server.IsServerRunning);
        // The same client instance connects once a server is running.
        var esito = await client.Connetti();
        Assert.True(esito.IsOk, esito.descrizione);
        await Task.Delay(500);
        Assert.Contains("Server.ConnectedClients: 1", server.GetDiagnosticStatus());

        // Dispose runs on a thread whose context never executes posted work. Join succeeding
        // within 10 seconds shows Dispose does not wait on anything sent to that context.
        var ui = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new ContestoUiBloccato());
            client.Dispose();
        }) { IsBackground = true };
        ui.Start();
        Assert.True(ui.Join(TimeSpan.FromSeconds(10)));
    }
}
