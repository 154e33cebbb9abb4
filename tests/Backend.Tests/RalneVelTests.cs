/*
 * Tests an HTTP API client against a local listener that hands each request to a per-test handler.
 * Most tests use an echo handler that returns the request's method, path, query, two headers and
 * body as JSON, so assertions can check what the client actually sent. The tests cover routing of
 * query, header and URL-segment parameters, masking of the API key in logs, JSON and multipart
 * bodies, validation that stops a send, error results for HTTP failures and bad JSON, and an OAuth
 * flow where a 401 leads to a token refresh and a retry. Client subclasses override
 * ValidateRequest, DoLogin and RefreshTokenHandler to steer that flow.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using RalneVel;
using TMaxCommon;

namespace Backend.Tests;

/// <summary>Piccolo server HTTP su 127.0.0.1: ogni richiesta va al gestore del test.</summary>
public sealed class ServerHttpProva : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }

    public ServerHttpProva(Func<HttpListenerRequest, string, (int, string)> pGestore)
    {
        // Binding to port 0 lets the operating system choose a free port. The socket is then
        // stopped so that HttpListener can claim the same port for its prefix.
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        int porta = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        Url = $"http://127.0.0.1:{porta}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The loop runs on a background task and handles requests one at a time. After Dispose
        // closes the listener, GetContextAsync throws and the catch ends the task.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                // The whole body is read as UTF-8 before the handler runs. The handler's status
                // and text then become the response.
                string corpo = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var (stato, risposta) = pGestore(ctx.Request, corpo);
                ctx.Response.StatusCode = stato;
                var bytes = Encoding.UTF8.GetBytes(risposta);
                ctx.Response.OutputStream.Write(bytes);
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}

public class RalneVelTests
{
    /// <summary>
    /// The lowercase property names match the JSON keys written by RispondiEco.
    /// </summary>
    public class Eco { public string? metodo { get; set; } public string? percorso { get; set; } public string? query { get; set; } public string? chiave { get; set; } public string? intestazione { get; set; } public string? corpo { get; set; } }

    /// <summary>
    /// Uri.Query keeps its leading '?'. A header the request lacks is stored as null, which lets
    /// tests see whether a header was sent at all.
    /// </summary>
    private static (int, string) RispondiEco(HttpListenerRequest r, string corpo)
        => (200, System.Text.Json.JsonSerializer.Serialize(new Eco { metodo = r.HttpMethod, percorso = r.Url!.AbsolutePath, query = r.Url!.Query, chiave = r.Headers["X-Api-Key"], intestazione = r.Headers["X-Prova"], corpo = corpo }));

    /// <summary>
    /// ApiVersion "v1" is why the expected paths start with v1/. The key header name is the one the
    /// echo reads back.
    /// </summary>
    private static CApiClient Client(string pUrl, string? pApiKey = null, ILogger? pLogger = null)
        => new(new CHttpCommunicatorHttpClient(), new CApiClientConfig { BaseUrl = pUrl, ApiVersion = "v1", ApiKey = pApiKey, ApiKeyHeaderName = "X-Api-Key" }, pLogger) { RetryDelay = 10 };

    /// <summary>Raccoglie le righe scritte nel log.</summary>
    private class LogRaccolto : ILogger
    {
        public readonly List<string> Righe = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        /// <summary>
        /// Each entry is the formatted message text, so tests can inspect exactly what would be
        /// logged.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) => Righe.Add(formatter(state, exception));
    }

    [Fact]
    public async Task Get_con_parametri_intestazione_e_api_key()
    {
        using var server = new ServerHttpProva(RispondiEco);
        var request = new CApiRequest("risorse/1", MetodoHttpEnum.Get);
        request.AddParameter("da", "2026-01-01");
        request.AddParameter("filtro", "a b");
        request.AddHeader("X-Prova", "valore");

        var log = new LogRaccolto();
        var risposta = await Client(server.Url, "segreta", log).SendAsync<Eco>(request);

        Assert.True(risposta.EsitoOperazione.IsOk, risposta.ToString());
        Assert.Equal(HttpStatusCode.OK, risposta.StatusCode);
        Assert.Equal("GET", risposta.Dati.metodo);
        // The space in "a b" is encoded as '+' in the query string.
        Assert.Equal("?da=2026-01-01&filtro=a+b", risposta.Dati.query);
        Assert.Equal("segreta", risposta.Dati.chiave);
        Assert.Equal("valore", risposta.Dati.intestazione);
        Assert.Equal(server.Url + "v1/risorse/1", request.FullEndPointUrl);
        // The key must appear masked as *** in the log, and the raw value must never appear.
        Assert.Contains(log.Righe, r => r.Contains("X-Api-Key: ***"));
        Assert.DoesNotContain(log.Righe, r => r.Contains("segreta"));
    }

    [Fact]
    public async Task Post_json_e_upload_di_file()
    {
        using var server = new ServerHttpProva(RispondiEco);
        var post = new CApiRequest("/ordini", MetodoHttpEnum.Post) { ContentType = ContentTypeEnum.Json, RequestBody = new { nome = "Rossi", quantità = 2 } };
        var risposta = await Client(server.Url).SendAsync<Eco>(post);
        Assert.Equal("POST", risposta.Dati.metodo);
        Assert.Equal("{\"nome\":\"Rossi\",\"quantit\\u00E0\":2}", risposta.Dati.corpo);

        string file = Path.GetTempFileName();
        File.WriteAllText(file, "contenuto del file");
        var upload = new CApiRequest("upload", MetodoHttpEnum.Post);
        upload.AddFile(file, "file");
        upload.AddParameter("descrizione", "prova");
        var rispostaUpload = await Client(server.Url).SendAsync<Eco>(upload);
        // The multipart part is named "file" and carries the temp file's name. The extra parameter
        // travels as its own part.
        Assert.Contains("name=file; filename=" + Path.GetFileName(file), rispostaUpload.Dati.corpo);
        Assert.Contains("contenuto del file", rispostaUpload.Dati.corpo);
        Assert.Contains("name=descrizione", rispostaUpload.Dati.corpo);
        // AddFile checks that the file exists when it is added, not when the request is sent.
        Assert.Throws<FileNotFoundException>(() => upload.AddFile(file + ".manca", "file"));
        File.Delete(file);
    }

    [Fact]
    public async Task Ogni_parametro_va_dove_dice_il_suo_tipo()
    {
        using var server = new ServerHttpProva(RispondiEco);
        var post = new CApiRequest("ordini/{id}/righe", MetodoHttpEnum.Post) { ContentType = ContentTypeEnum.Json, RequestBody = new { nome = "Rossi" } };
        post.AddParameter("pagina", "2", TipoParametroEnum.QueryString);
        post.AddParameter("X-Prova", "in testa", TipoParametroEnum.HttpHeader);
        // The value replaces the {id} placeholder in the path and is escaped there, so "A 7"
        // becomes "A%207".
        post.AddParameter("id", "A 7", TipoParametroEnum.UrlSegment);

        var risposta = await Client(server.Url).SendAsync<Eco>(post);

        Assert.True(risposta.EsitoOperazione.IsOk, risposta.ToString());
        Assert.Equal("/v1/ordini/A%207/righe", risposta.Dati.percorso);
        Assert.Equal("?pagina=2", risposta.Dati.query);
        Assert.Equal("in testa", risposta.Dati.intestazione);
        // The body holds only RequestBody; none of the typed parameters leak into it.
        Assert.Equal("{\"nome\":\"Rossi\"}", risposta.Dati.corpo);
    }

    private class ClientCheValida : CApiClient
    {
        public ClientCheValida(string pUrl) : base(new CHttpCommunicatorHttpClient(), new CApiClientConfig { BaseUrl = pUrl }) { }
        /// <summary>
        /// Returning an error result means SendAsync must skip the network, which is why the test
        /// expects zero received requests.
        /// </summary>
        public override CEsitoOperazione ValidateRequest(CApiRequest request)
            => new(EsitoOperazioneEnum.ERRORE, "Cliente mancante");
    }

    [Fact]
    public async Task Una_richiesta_rifiutata_da_ValidateRequest_non_parte()
    {
        int ricevute = 0;
        using var server = new ServerHttpProva((r, c) => { ricevute++; return (200, "{}"); });

        var risposta = await new ClientCheValida(server.Url).SendAsync<Eco>(new CApiRequest("ordini", MetodoHttpEnum.Post) { RequestBody = new { cliente = "" } });

        Assert.False(risposta.IsSuccessStatusCode);
        // The validation description is carried through unchanged as the result's description.
        Assert.Equal("Cliente mancante", risposta.EsitoOperazione.descrizione);
        Assert.Equal(0, ricevute);
    }

    [Fact]
    public async Task Errore_http_e_json_non_valido_tornano_come_esiti_di_errore()
    {
        // Paths ending in "rotto" get status 200 with malformed JSON. Every other path gets 404.
        using var server = new ServerHttpProva((r, c) => r.Url!.AbsolutePath.EndsWith("rotto") ? (200, "{non json") : (404, "non trovato"));
        var risposta = await Client(server.Url).SendAsync<Eco>(new CApiRequest("manca", MetodoHttpEnum.Get));
        Assert.True(risposta.EsitoOperazione.IsErrore);
        Assert.Equal(HttpStatusCode.NotFound, risposta.StatusCode);
        // The server's error text appears in the result description.
        Assert.Contains("non trovato", risposta.EsitoOperazione.descrizione);

        var rotta = await Client(server.Url).SendAsync<Eco>(new CApiRequest("rotto", MetodoHttpEnum.Get));
        Assert.True(rotta.EsitoOperazione.IsErrore);
        // The status is a success, yet the result is an error because deserialization failed.
        Assert.True(rotta.IsSuccessStatusCode);
    }

    private class ClientConLogin : CApiClient
    {
        /// <summary>
        /// These count calls to DoLogin and RefreshTokenHandler and TokensChanged events, so the
        /// test can check how many times each step ran.
        /// </summary>
        public int Login, Refresh, Cambi;
        public ClientConLogin(string pUrl) : base(new CHttpCommunicatorHttpClient(), new CApiClientConfig { BaseUrl = pUrl })
        {
            RetryDelay = 10;
            TokensChanged += (s, e) => Cambi++;
        }
        public override Task<CEsitoOperazione> DoLogin()
        {
            Login++;
            // Login deliberately stores the stale token "vecchio", so the first authenticated call
            // gets 401.
            OAuth.AccessToken.Value = "vecchio";
            return Task.FromResult(new CEsitoOperazione(EsitoOperazioneEnum.OK, ""));
        }
        public override async Task<CEsitoOperazione> RefreshTokenHandler(CApiRequest pRichiestaFallita)
        {
            Refresh++;
            // The refresh goes through SendAsync too. With string as the type, the raw body
            // "nuovo" becomes the new access token.
            var risposta = await SendAsync<string>(new CApiRequest("refresh", MetodoHttpEnum.Post));
            OAuth.AccessToken.Value = risposta.Dati;
            return risposta.EsitoOperazione;
        }
    }

    [Fact]
    public async Task Chiamata_autenticata_fa_login_riceve_401_rinnova_e_riprova()
    {
        var autorizzazioni = new List<string?>();
        using var server = new ServerHttpProva((r, c) =>
        {
            // Refresh calls return before recording, so the list holds only the Authorization
            // headers sent to "privato".
            if (r.Url!.AbsolutePath == "/refresh") return (200, "nuovo");
            autorizzazioni.Add(r.Headers["Authorization"]);
            return r.Headers["Authorization"] == "Bearer nuovo" ? (200, "\"dati\"") : (401, "scaduto");
        });
        var client = new ClientConLogin(server.Url);

        var risposta = await client.SendAsync<string>(new CApiRequest("privato", MetodoHttpEnum.Get) { NecessitaOAuth = true });

        Assert.True(risposta.EsitoOperazione.IsOk, risposta.ToString());
        // Dati is the raw response text, quotes included, matching how the refresh token was read.
        Assert.Equal("\"dati\"", risposta.Dati);
        // There are exactly two attempts: the stale token is rejected, and the retry with the
        // refreshed token succeeds.
        Assert.Equal(new[] { "Bearer vecchio", "Bearer nuovo" }, autorizzazioni);
        Assert.Equal((1, 1), (client.Login, client.Refresh));
        // The test requires only a lower bound, at least one event each for login and refresh,
        // rather than an exact count.
        Assert.True(client.Cambi >= 2);
    }

    [Fact]
    public async Task Senza_login_implementato_la_chiamata_autenticata_fallisce()
    {
        using var server = new ServerHttpProva(RispondiEco);
        var risposta = await Client(server.Url).SendAsync<Eco>(new CApiRequest("privato", MetodoHttpEnum.Get) { NecessitaOAuth = true });
        Assert.True(risposta.EsitoOperazione.IsErrore);
        // The base client does not implement login, so an authenticated request fails with its
        // "Non implementato" result.
        Assert.Equal("Non implementato", risposta.EsitoOperazione.descrizione);
    }
}
