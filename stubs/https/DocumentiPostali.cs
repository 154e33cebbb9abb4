// Stand-in for the Documenti Postali REST API (clienti.documentipostali.it): login and API key for the
// accounts in appsettings.json, Bearer tokens with an expiry, upload of a zip (Dati.xml plus the documents
// it names), detail and paged list of the distinte it has received.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;

namespace ServizioHttps;

public static class DocumentiPostali
{
    private const string Host = "clienti.documentipostali.it";

    private record Distinta(int distinta_id, DateTime data_creazione, string nome_file, string? descrizione, string? codice_fiscale_condominio, string fatturato_a, List<Dictionary<string, object?>> destinatari);

    private static readonly Dictionary<string, string> TipiInvio = new()
    {
        ["P4"] = "Posta 4 Ordinaria", ["P1"] = "Posta 1", ["R"] = "Raccomandata", ["R1"] = "Raccomandata1",
        ["RS"] = "Raccomandata Spid (Be.in)", ["AR"] = "Raccomandata AR", ["AR1"] = "Raccomandata1AR",
        ["ARS"] = "Raccomandata Spid AR (Be.in)", ["MAIL"] = "Email", ["PEC"] = "Email PEC", ["SMS"] = "SMS"
    };

    public static void Mappa(WebApplication app, IConfigurationSection config, string cartella)
    {
        Directory.CreateDirectory(cartella);
        var utenti = config.GetSection("Utenti").Get<Dictionary<string, string>>()!;
        int perPagina = config.GetValue<int>("DistintePerPagina"), durata = config.GetValue<int>("DurataTokenSecondi");
        var token = new ConcurrentDictionary<string, DateTime>();
        var distinte = new ConcurrentDictionary<int, Distinta>();
        int ultimoId = 1000;

        static IResult Errore(int stato, string messaggio, params string[] errori) => Results.Json(new
        {
            success = false, message = messaggio, errors = errori,
            modelErrors = errori.Select(e => new { property = "", messages = new[] { e } })
        }, statusCode: stato);

        bool Autorizzato(HttpRequest r) => r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ")
            && token.TryGetValue(h[7..], out var scadenza) && scadenza > DateTime.Now;

        var api = app.MapGroup("/api").RequireHost(Host);

        api.MapPost("/account/login", (Credenziali c) =>
        {
            if (!utenti.TryGetValue(c.username ?? "", out var password) || password != c.password)
                return Errore(400, "Credenziali non valide", "Nome utente o password errati.");
            string nuovo = Guid.NewGuid().ToString("N");
            token[nuovo] = DateTime.Now.AddSeconds(durata);
            return Results.Json(new { access_token = nuovo, expires_in = durata, autorizzazioni = new[] { "distinte" } });
        });

        api.MapPost("/account/genera-api-key", (Credenziali c) =>
            utenti.TryGetValue(c.username ?? "", out var password) && password == c.password
                ? Results.Json(new { apiKey = Convert.ToHexString(Guid.NewGuid().ToByteArray()) })
                : Errore(400, "Credenziali non valide", "Nome utente o password errati."));

        api.MapPost("/public/distinte/upload-zdp1", async (HttpRequest r) =>
        {
            if (!Autorizzato(r)) return Results.Unauthorized();
            var form = await r.ReadFormAsync();
            var file = form.Files.GetFile("file");
            if (file == null) return Errore(400, "File mancante", "Nessun file nella parte 'file'.");
            using var zip = new ZipArchive(file.OpenReadStream(), ZipArchiveMode.Read);
            var esito = new { file_name = file.FileName, ok = false, distinta_id = (int?)null, risultato = (int?)1, errore = "" };
            var dati = zip.GetEntry("Dati.xml");
            if (dati == null) return Results.Json(new[] { esito with { errore = "Dati.xml mancante nello zip." } }, statusCode: 400);
            XElement xml;
            using (var s = dati.Open()) xml = XElement.Load(s);
            string? Testo(XElement e, string nome) => e.Elements().FirstOrDefault(x => x.Name.LocalName == nome)?.Value;

            var destinatari = new List<Dictionary<string, object?>>();
            foreach (var d in xml.Descendants().Where(x => x.Name.LocalName == "destinatario"))
            {
                foreach (var nome in d.Descendants().Where(x => x.Name.LocalName == "nomeFile").Select(x => x.Value))
                    if (zip.GetEntry(nome) == null)
                        return Results.Json(new[] { esito with { errore = $"Documento '{nome}' non presente nello zip." } }, statusCode: 400);
                string tipo = TipiInvio.GetValueOrDefault(Testo(d, "tiporiga") ?? "", Testo(d, "tiporiga") ?? "");
                int Stato(bool usato) => usato ? 20 : 10;
                destinatari.Add(new()
                {
                    ["destinatario_id"] = destinatari.Count + 1, ["denominazione"] = Testo(d, "denominazione"), ["tipo_invio"] = tipo,
                    ["stato_email"] = Stato(tipo == "Email"), ["stato_pec"] = Stato(tipo == "Email PEC"), ["stato_sms"] = Stato(tipo == "SMS"),
                    ["stato_stampa"] = Stato(!tipo.StartsWith("Email") && tipo != "SMS"), ["stato_fax"] = 10,
                    ["campo_01"] = Testo(d, "libero1"), ["campo_02"] = Testo(d, "libero2"), ["campo_03"] = Testo(d, "libero3"),
                    ["external_sh_id"] = Testo(d, "external_sh_id"), ["email"] = Testo(d, "email"), ["numerosms"] = Testo(d, "numerosms"),
                    ["tracking"] = new[] { new { dataStato = DateTime.Now, messaggio = "Distinta ricevuta" } }
                });
            }
            if (destinatari.Count == 0) return Results.Json(new[] { esito with { errore = "Nessun destinatario in Dati.xml." } }, statusCode: 400);

            int id = Interlocked.Increment(ref ultimoId);
            var condominio = xml.Descendants().FirstOrDefault(x => x.Name.LocalName == "condominio");
            distinte[id] = new Distinta(id, DateTime.Now, file.FileName, xml.Descendants().FirstOrDefault(x => x.Name.LocalName == "interna")?.Value,
                condominio == null ? null : Testo(condominio, "codiceFiscale"), Testo(xml, "fatturazione") ?? "", destinatari);
            xml.Save(Path.Combine(cartella, id + ".xml"));
            File.WriteAllLines(Path.Combine(cartella, id + ".files"), zip.Entries.Select(e => e.FullName));
            return Results.Json(new[] { esito with { ok = true, distinta_id = id, risultato = 0 } });
        });

        api.MapGet("/public/distinte/stato-distinta-v2/{id:int}", (int id, HttpRequest r) =>
        {
            if (!Autorizzato(r)) return Results.Unauthorized();
            if (!distinte.TryGetValue(id, out var d))
                return Results.Json(new { distinta_id = id, stato = 0, destinatari = Array.Empty<object>() });
            return Results.Json(new
            {
                d.distinta_id, stato = 10, d.nome_file, descrizione_distinta = d.descrizione, data_caricamento = d.data_creazione,
                d.codice_fiscale_condominio, d.destinatari
            });
        });

        api.MapPost("/public/distinte/lista-stato-distinte", (JsonElement corpo, HttpRequest r) =>
        {
            if (!Autorizzato(r)) return Results.Unauthorized();
            DateTime da = corpo.GetProperty("data_distinta_da").GetDateTime(), a = corpo.GetProperty("data_distinta_a").GetDateTime();
            int pagina = corpo.GetProperty("page_number").GetInt32();
            string? cf = corpo.TryGetProperty("codice_fiscale_cond", out var c) ? c.GetString() : null;
            int[]? stati = corpo.TryGetProperty("stati", out var s) ? s.EnumerateArray().Select(x => x.GetInt32()).ToArray() : null;
            var trovate = distinte.Values.Where(d => d.data_creazione >= da && d.data_creazione <= a && (cf == null || d.codice_fiscale_condominio == cf) && (stati == null || stati.Contains(10)))
                .OrderBy(d => d.distinta_id).ToList();
            var pag = trovate.Skip((pagina - 1) * perPagina).Take(perPagina).Select(d => new
            {
                d.distinta_id, stato = 10, d.data_creazione, data_invio = (DateTime?)null, totale_distinta = 1.5m * d.destinatari.Count, d.fatturato_a, d.destinatari
            });
            return Results.Json(new
            {
                pagination = new { page_number = pagina, total_records = trovate.Count, has_next = pagina * perPagina < trovate.Count },
                listaStatoDistinte = pag
            });
        });
    }

    public record Credenziali(string? username, string? password);
}
