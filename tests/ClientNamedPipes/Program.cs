// Connects to the pipe named in args[0], prints the result and every push it receives; "esci" on stdin disconnects.
using DalriNixLauncher.NamedPipes;
using NorriNo;

using var client = new CNamedPipesClient(args[0], Utils.TipoSoftwareClient.Gestionale);
client.OnRicezioneMessaggio += m => Console.WriteLine("PUSH " + m.Dati);
Console.WriteLine("CONNETTI " + (await client.Connetti()).esito);
while (Console.ReadLine() is string riga && riga != "esci") { }
Console.WriteLine("DISCONNETTI " + (await client.Disconnetti()).esito);
