// HTTPS stand-in for the third-party hosts that the code calls (Documenti Postali, MultiDialogo, Google's
// OAuth2 endpoints, Microsoft's sign-in and Graph). stubs/avvia.sh maps their names to 127.0.0.1 and
// starts it on 127.0.0.1:443 with the local certificate: dotnet ServizioHttps.dll <cert.pem> <key.pem> <stato>.
// Each service keeps what it receives in memory (and, for the tests to read, under <stato>) and answers from it.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using ServizioHttps;

var builder = WebApplication.CreateBuilder(args.Skip(3).ToArray());
var certificato = X509Certificate2.CreateFromPemFile(args[0], args[1]);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(certificato));
    k.Listen(IPAddress.Loopback, 80);
});
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
string stato = args[2];
// The local CA's revocation list, where the server certificate points (plain HTTP, as CRLs are served).
app.MapGet("/ca.crl", () => Results.File(Path.Combine(Path.GetDirectoryName(args[0])!, "ca.crl"), "application/pkix-crl"));

DocumentiPostali.Mappa(app, app.Configuration.GetSection("DocumentiPostali"), Path.Combine(stato, "documentipostali"));
MultiDialogo.Mappa(app, app.Configuration.GetSection("MultiDialogo"), Path.Combine(stato, "multidialogo"), "rest.multidialogo.it");
MultiDialogo.Mappa(app, app.Configuration.GetSection("MultiDialogo"), Path.Combine(stato, "multidialogo"), "rest-stage.multidialogo.it", stage: true);
Google.Mappa(app, app.Configuration.GetSection("Google"));
MicrosoftGraph.Mappa(app, app.Configuration.GetSection("Microsoft"));
app.Run();
