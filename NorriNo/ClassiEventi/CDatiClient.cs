using System.Diagnostics;
using H.Pipes;
using MessaggiTrayGeco;

namespace NorriNo.ClassiEventi
{
    /// <summary>
    /// Client connesso alla named pipe, identificato dal pid del suo processo.
    /// </summary>
    public class CDatiClient : IAsyncDisposable
    {
        public int Pid { get; }
        public PipeConnection<CMessaggioNamedPipesBase> PipeConnection { get; }
        public string Nome { get; } = string.Empty;
        public DateTime DataConnessione { get; } = DateTime.Now;
        public string PathProcesso { get; } = string.Empty;

        public CDatiClient(int pid, PipeConnection<CMessaggioNamedPipesBase> pipeConnection)
        {
            Pid = pid;
            PipeConnection = pipeConnection;
            try
            {
                using var processo = Process.GetProcessById(pid);
                Nome = processo.ProcessName;
                PathProcesso = processo.MainModule?.FileName ?? string.Empty;
            }
            catch (Exception)
            {
                // Processo già terminato o non accessibile: restano i valori vuoti.
            }
        }

        public ValueTask DisposeAsync() => PipeConnection.DisposeAsync();
    }
}
