// Example: a named-pipes server and a client in one process; a request/response and a server push.
using DalriNixLauncher.NamedPipes;
using MessaggiTrayGeco;
using Newtonsoft.Json;
using NorriNo;

using var server = new CNamedPipesServer("EsempioNorriNo");
server.OnClientConnesso += c => Console.WriteLine($"Server: client {c.Pid} ({c.Nome}) ammesso");
server.OnMessaggioRicevuto += (messaggio, client) =>
{
    Console.WriteLine($"Server: richiesta ricevuta: {messaggio.Dati}");
    var risposta = new CMessaggioNamedPipesBase { Dati = "pong" };
    // The reply sets RispondeAId to the request's Id and nests a second message, serialized to
    // JSON, in Dati.
    server.InviaMessaggioAClient(client.Pid, new CMessaggioNamedPipesBase { RispondeAId = messaggio.Id, Dati = JsonConvert.SerializeObject(risposta) });
};
// The result of AvviaServer is printed, then the loop polls IsServerRunning, so the client
// connects only after the server reports running.
Console.WriteLine($"AvviaServer: {server.AvviaServer()}");
while (!server.IsServerRunning()) await Task.Delay(50);

using var client = new CNamedPipesClient("EsempioNorriNo", Utils.TipoSoftwareClient.Gestionale);
var push = new TaskCompletionSource<string>();
// TrySetResult completes the task with the first message received; later messages are ignored
// instead of throwing.
client.OnRicezioneMessaggio += m => push.TrySetResult(m.Dati);
Console.WriteLine($"Connetti: {await client.Connetti()}");

var esito = await client.InviaMessaggioEAttendiRisposta<CMessaggioNamedPipesBase>(new CMessaggioNamedPipesBase { Dati = "ping" });
Console.WriteLine($"Client: risposta {esito.esito}: {esito.GetdatoAggiuntivoTipizzato().Dati}");

server.InviaMessaggioATutti(new CMessaggioNamedPipesBase { Dati = "avviso a tutti" });
// WaitAsync caps the wait at ten seconds and throws TimeoutException if no push arrives.
Console.WriteLine($"Client: push ricevuto: {await push.Task.WaitAsync(TimeSpan.FromSeconds(10))}");

Console.WriteLine($"Client connessi: {string.Join(", ", server.GetIdClientConnessi())}");
Console.WriteLine($"Disconnetti: {await client.Disconnetti()}");
// The server is stopped only after the client has disconnected.
server.FermaServer();
