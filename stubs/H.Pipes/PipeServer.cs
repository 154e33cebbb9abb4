// Stand-in for H.Pipes.PipeServer<T> of the H.Pipes package (not served by the registry):
// accepts any number of clients on one pipe name, each on its own stream.
using System.Collections.Concurrent;
using System.IO.Pipes;
using H.Formatters;
using H.Pipes.Args;

namespace H.Pipes;

public sealed class PipeServer<T>
{
    private readonly IFormatter _formatter;
    private readonly ConcurrentDictionary<PipeConnection<T>, byte> _connessioni = new();
    private CancellationTokenSource? _stop;
    private NamedPipeServerStream? _inAttesa;
    private Task? _ascolto;

    public string PipeName { get; }
    public IReadOnlyCollection<PipeConnection<T>> ConnectedClients => _connessioni.Keys.ToList();
    internal PipeSecurity? PipeSecurity { get; set; }

    public event EventHandler<ConnectionEventArgs<T>>? ClientConnected;
    public event EventHandler<ConnectionEventArgs<T>>? ClientDisconnected;
    public event EventHandler<ConnectionMessageEventArgs<T?>>? MessageReceived;
    public event EventHandler<ExceptionEventArgs>? ExceptionOccurred;

    public PipeServer(string pipeName, IFormatter formatter)
    {
        PipeName = pipeName;
        _formatter = formatter;
    }

    private NamedPipeServerStream CreaIstanza()
    {
        if (OperatingSystem.IsWindows() && PipeSecurity != null)
            return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, PipeSecurity);
        return new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    /// <summary>Returns once the pipe is listening; clients are accepted in the background.</summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _inAttesa = CreaIstanza();
        _ascolto = Task.Run(() => AccettaAsync(_stop.Token));
        return Task.CompletedTask;
    }

    private async Task AccettaAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var stream = _inAttesa!;
            try
            {
                await stream.WaitForConnectionAsync(token);
                _inAttesa = CreaIstanza();
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                    ExceptionOccurred?.Invoke(this, new ExceptionEventArgs(ex));
                return;
            }

            var connessione = new PipeConnection<T>(PipeName, stream, _formatter);
            connessione.MessageReceived += (s, e) => MessageReceived?.Invoke(this, e);
            connessione.ExceptionOccurred += (s, e) => ExceptionOccurred?.Invoke(this, e);
            connessione.Disconnected += (s, e) =>
            {
                if (_connessioni.TryRemove(connessione, out _))
                    ClientDisconnected?.Invoke(this, e);
            };
            _connessioni[connessione] = 0;
            ClientConnected?.Invoke(this, new ConnectionEventArgs<T>(connessione));
            connessione.AvviaLettura();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        _stop?.Cancel();
        if (_ascolto != null)
            await _ascolto;
        _inAttesa?.Dispose();
        foreach (var connessione in _connessioni.Keys)
        {
            await connessione.DisposeAsync();
            await connessione.Lettura;
        }
    }
}
