// Stand-in for H.Pipes.PipeConnection<T> of the H.Pipes package (not served by the registry).
// One pipe stream; each message is framed as a 4-byte length followed by the formatter's bytes.
using System.IO.Pipes;
using H.Formatters;
using H.Pipes.Args;

namespace H.Pipes;

public sealed class PipeConnection<T> : IAsyncDisposable
{
    private readonly IFormatter _formatter;
    private readonly SemaphoreSlim _scrittura = new(1, 1);

    public string PipeName { get; }
    public PipeStream PipeStream { get; }
    public bool IsConnected => PipeStream.IsConnected;

    public event EventHandler<ConnectionMessageEventArgs<T?>>? MessageReceived;
    public event EventHandler<ConnectionEventArgs<T>>? Disconnected;
    public event EventHandler<ExceptionEventArgs>? ExceptionOccurred;

    internal PipeConnection(string pipeName, PipeStream stream, IFormatter formatter)
    {
        PipeName = pipeName;
        PipeStream = stream;
        _formatter = formatter;
    }

    internal Task Lettura { get; private set; } = Task.CompletedTask;

    internal void AvviaLettura() => Lettura = Task.Run(LeggiAsync);

    private async Task LeggiAsync()
    {
        try
        {
            while (true)
            {
                var lunghezza = await LeggiEsattiAsync(4);
                if (lunghezza == null) break;
                var corpo = await LeggiEsattiAsync(BitConverter.ToInt32(lunghezza));
                if (corpo == null) break;
                MessageReceived?.Invoke(this, new ConnectionMessageEventArgs<T?>(this, _formatter.Deserialize<T>(corpo)));
            }
        }
        catch (Exception ex) when (ex is not ObjectDisposedException)
        {
            ExceptionOccurred?.Invoke(this, new ExceptionEventArgs(ex));
        }
        catch (ObjectDisposedException) { }
        await PipeStream.DisposeAsync();
        Disconnected?.Invoke(this, new ConnectionEventArgs<T>(this));
    }

    private async Task<byte[]?> LeggiEsattiAsync(int quanti)
    {
        var buffer = new byte[quanti];
        int letti = 0;
        while (letti < quanti)
        {
            int n = await PipeStream.ReadAsync(buffer.AsMemory(letti));
            if (n == 0) return null;
            letti += n;
        }
        return buffer;
    }

    public async Task WriteAsync(T value, CancellationToken cancellationToken = default)
    {
        var corpo = _formatter.Serialize(value);
        await _scrittura.WaitAsync(cancellationToken);
        try
        {
            await PipeStream.WriteAsync(BitConverter.GetBytes(corpo.Length), cancellationToken);
            await PipeStream.WriteAsync(corpo, cancellationToken);
            await PipeStream.FlushAsync(cancellationToken);
        }
        finally
        {
            _scrittura.Release();
        }
    }

    public string GetImpersonationUserName()
        => (PipeStream as NamedPipeServerStream)?.GetImpersonationUserName() ?? string.Empty;

    public ValueTask DisposeAsync() => PipeStream.DisposeAsync();
}
