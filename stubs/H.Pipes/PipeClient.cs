// Stand-in for H.Pipes.PipeClient<T> of the H.Pipes package (not served by the registry).
using System.IO.Pipes;
using H.Formatters;
using H.Pipes.Args;

namespace H.Pipes;

public sealed class PipeClient<T> : IAsyncDisposable
{
    private readonly string _pipeName;
    private readonly string _serverName;
    private readonly IFormatter _formatter;
    private PipeConnection<T>? _connessione;
    private readonly CancellationTokenSource _chiusura = new();

    public bool IsConnected => _connessione?.IsConnected ?? false;

    public event EventHandler<ConnectionMessageEventArgs<T?>>? MessageReceived;
    public event EventHandler<ConnectionEventArgs<T>>? Connected;
    public event EventHandler<ConnectionEventArgs<T>>? Disconnected;
    public event EventHandler<ExceptionEventArgs>? ExceptionOccurred;

    /// <summary>
    /// Unlike H.Pipes, whose PipeClient uses a default formatter when none is given and can
    /// reconnect on its own, this stub throws on a null formatter and never reconnects after a
    /// disconnect.
    /// </summary>
    public PipeClient(string pipeName, string serverName = ".", IFormatter? formatter = null)
    {
        _pipeName = pipeName;
        _serverName = serverName;
        _formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
    }

    /// <summary>Waits until the server is listening, then connects; DisposeAsync stops the wait.</summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        using var annullamento = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _chiusura.Token);
        var stream = new NamedPipeClientStream(_serverName, _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await stream.ConnectAsync(annullamento.Token).ConfigureAwait(false);
        _connessione = new PipeConnection<T>(_pipeName, stream, _formatter);
        _connessione.MessageReceived += (s, e) => MessageReceived?.Invoke(this, e);
        _connessione.ExceptionOccurred += (s, e) => ExceptionOccurred?.Invoke(this, e);
        _connessione.Disconnected += (s, e) => Disconnected?.Invoke(this, e);
        _connessione.AvviaLettura();
        Connected?.Invoke(this, new ConnectionEventArgs<T>(_connessione));
    }

    public Task WriteAsync(T value, CancellationToken cancellationToken = default)
        => _connessione?.WriteAsync(value, cancellationToken) ?? throw new InvalidOperationException("Client non connesso");

    /// <summary>Closes the connection and waits until its reader has stopped.</summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        var connessione = _connessione;
        _connessione = null;
        if (connessione != null)
        {
            await connessione.DisposeAsync().ConfigureAwait(false);
            await connessione.Lettura.ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _chiusura.Cancel();
        await DisconnectAsync().ConfigureAwait(false);
    }
}
