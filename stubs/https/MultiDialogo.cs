// Stand-in for the MultiDialogo REST API (rest.multidialogo.it and rest-stage.multidialogo.it, /api/v0.0.1):
// API key, login and refresh tokens for the accounts in appsettings.json, billing profiles, logos, SMS
// aliases and mobile numbers from the same file, upload sessions and files, email/postal and SMS queues
// (accepted only when every file id they name was uploaded in their session), and every read answered
// from what it keeps. Each queue is also written to <stato>/multidialogo/<id>.json for the tests.
// Each host keeps its own state; rest-stage keeps email and PEC addresses as the stage service does,
// "nome@dominio" as "nome_at_dev_dominio@dev.multidialogo.it".
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServizioHttps;

public static class MultiDialogo
{
    private sealed record Coda(string uuid, string sendCode, bool sms, int owner, DateTime createdAt, JsonNode attributes);

    public static void Mappa(WebApplication app, IConfigurationSection config, string cartella, string host, bool stage = false)
    {
        Directory.CreateDirectory(cartella);
        string chiave = config["ApiKey"]!;
        var utenti = config.GetSection("Utenti").Get<Dictionary<string, string>>()!;
        int idUtente = config.GetValue<int>("IdUtente"), durata = config.GetValue<int>("DurataTokenSecondi");
        var profili = config.GetSection("ProfiliFatturazione").GetChildren().ToList();
        var token = new ConcurrentDictionary<string, (string utente, DateTime scadenza)>();
        var refresh = new ConcurrentDictionary<string, string>();
        var sessioni = new ConcurrentDictionary<string, ConcurrentDictionary<string, string>>();
        var code = new ConcurrentDictionary<string, Coda>();
        int progressivo = 0;

        static IResult Errore(int stato, string titolo, string dettaglio) => Results.Json(new { id = Guid.NewGuid().ToString(), status = stato, code = titolo.ToUpperInvariant().Replace(' ', '-'), title = titolo, detail = dettaglio }, statusCode: stato);
        static IResult Dati(object dati, int? totale = null) => Results.Json(totale == null ? new { status = "success", data = dati } : new { status = "success", data = dati, meta = new { total = totale } });
        object Elenco(string sezione, Func<IConfigurationSection, object> attributi) => config.GetSection(sezione).GetChildren()
            .Select(s => new { uuid = s["uuid"], id = s["uuid"], type = sezione, attributes = attributi(s) }).ToList();
        int Utente(string u) => u == "me" ? idUtente : int.Parse(u);

        var api = app.MapGroup("/api/v0.0.1").RequireHost(host);
        api.AddEndpointFilter(async (ctx, next) =>
        {
            var r = ctx.HttpContext.Request;
            if (r.Headers["X-api-key"] != chiave) return Errore(403, "Forbidden", "API key mancante o non valida.");
            if (!r.Path.Value!.Contains("/users/login") && !(r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ")
                && token.TryGetValue(h[7..], out var t) && t.scadenza > DateTime.UtcNow))
                return Errore(401, "Unauthorized", "Token mancante, scaduto o non valido.");
            return await next(ctx);
        });

        IResult NuoviToken(string utente)
        {
            string nuovo = Guid.NewGuid().ToString("N"), nuovoRefresh = Guid.NewGuid().ToString("N");
            var adesso = DateTime.UtcNow;
            token[nuovo] = (utente, adesso.AddSeconds(durata));
            refresh[nuovoRefresh] = utente;
            return Dati(new { id = nuovo, type = "tokens", attributes = new { token = nuovo, category = "user", createdAt = adesso, expireAt = adesso.AddSeconds(durata), refreshToken = nuovoRefresh, refreshTokenExpireAt = adesso.AddDays(30) } });
        }

        api.MapPost("/users/login", (JsonElement corpo) =>
        {
            var a = corpo.GetProperty("data").GetProperty("attributes");
            string utente = a.GetProperty("username").GetString() ?? "";
            return a.GetProperty("type").GetString() == "password" && utenti.TryGetValue(utente, out var password) && password == a.GetProperty("password").GetString()
                ? NuoviToken(utente) : Errore(401, "Unauthorized", "Credenziali non valide.");
        });

        api.MapPost("/users/login/refresh", (JsonElement corpo) =>
        {
            var a = corpo.GetProperty("data").GetProperty("attributes");
            return a.GetProperty("type").GetString() == "refresh-token" && refresh.TryRemove(a.GetProperty("refreshToken").GetString() ?? "", out var utente)
                && utente == a.GetProperty("username").GetString() ? NuoviToken(utente) : Errore(401, "Unauthorized", "Refresh token non valido.");
        });

        api.MapGet("/users/me/billing-profiles/~all", () => Dati(profili.Select(p => new
        {
            uuid = "profilo-" + p["ownerLegacyId"], type = "billing-profiles",
            attributes = new { ownerLegacyId = int.Parse(p["ownerLegacyId"]!), fiscalCode = p["fiscalCode"], label = p["label"], ownerDisplayName = p["label"] }
        }).ToList(), profili.Count));

        api.MapGet("/users/{u}/preferences/sender/payments/postal-orders", (string u) =>
            Dati(config.GetSection("AutorizzazioniBollettini").Get<string[]>()!.Select(a => new { uuid = a, type = "postal-orders", attributes = new { statusCode = "APPROVED" } }).ToList()));
        api.MapGet("/users/me/preferences/sender/letter/watermarks", () => Dati(Elenco("Loghi", s => new
        {
            statusCode = s["statusCode"], label = s["label"], text = s["label"], @default = false, colorMode = "color", fileUri = "https://rest.multidialogo.it/files/" + s["uuid"], createdAt = DateTime.UtcNow, modifiedAt = DateTime.UtcNow
        })));
        api.MapGet("/users/me/preferences/sender/sms-aliases", () => Dati(Elenco("AliasSms", s => new { status = s["status"], displayName = s["displayName"], requestedAt = DateTime.UtcNow })));
        api.MapGet("/users/me/preferences/mobile-numbers", () => Dati(Elenco("NumeriTelefono", s => new { number = s["number"], internationalPrefix = "+39", status = s["status"], createdAt = DateTime.UtcNow, modifiedAt = DateTime.UtcNow })));

        api.MapPost("/users/{u}/upload-sessions", (string u) =>
        {
            string id = Guid.NewGuid().ToString();
            sessioni[id] = new();
            return Dati(new { id, type = "upload-sessions" });
        });

        api.MapPost("/users/{u}/upload-sessions/{sessione}/uploaded-files", (string u, string sessione, JsonElement corpo) =>
        {
            if (!sessioni.TryGetValue(sessione, out var file)) return Errore(404, "Not Found", "Sessione di upload inesistente.");
            var a = corpo.GetProperty("data").GetProperty("attributes");
            string contenuto = a.GetProperty("content").GetString() ?? "";
            int virgola = contenuto.IndexOf(";base64,");
            if (!contenuto.StartsWith("data:") || virgola < 0) return Errore(400, "Bad Request", "Il contenuto deve essere un data URI base64.");
            Convert.FromBase64String(contenuto[(virgola + 8)..]);
            string id = Guid.NewGuid().ToString();
            file[id] = a.GetProperty("fileName").GetString() ?? "";
            return Dati(new { id, type = "uploaded-files" });
        });

        IResult Registra(string u, JsonElement corpo, bool sms)
        {
            var attributi = JsonNode.Parse(corpo.GetProperty("data").GetProperty("attributes").GetRawText())!;
            if (stage && !sms)
                foreach (var r in attributi["recipients"]!.AsArray())
                    foreach (var campo in new[] { "email", "pec" })
                        if (r![campo]?.GetValue<string>() is string indirizzo) r[campo] = indirizzo.Replace("@", "_at_dev_") + "@dev.multidialogo.it";
            string uuid = Guid.NewGuid().ToString();
            var coda = new Coda(uuid, "MD" + Interlocked.Increment(ref progressivo).ToString("D6"), sms, Utente(u), DateTime.UtcNow, attributi);
            code[uuid] = coda;
            File.WriteAllText(Path.Combine(cartella, uuid + ".json"), new JsonObject { ["utente"] = u, ["sms"] = sms, ["attributes"] = attributi.DeepClone() }.ToJsonString());
            return Dati(new { id = uuid, type = sms ? "sms-queues" : "queues" });
        }

        api.MapPost("/users/{u}/queues", (string u, JsonElement corpo) =>
        {
            var a = corpo.GetProperty("data").GetProperty("attributes");
            var allegati = a.GetProperty("attachments");
            string sessione = allegati.TryGetProperty("uploadSessionId", out var s) ? s.GetString() ?? "" : "";
            var caricati = sessioni.GetValueOrDefault(sessione) ?? new();
            var nominati = allegati.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("id").GetString())
                .Concat(a.GetProperty("recipients").EnumerateArray().SelectMany(r => r.GetProperty("attachments").GetProperty("files").EnumerateArray().Select(f => f.GetString())));
            if (a.GetProperty("recipients").GetArrayLength() == 0 || nominati.Any(id => id == null || !caricati.ContainsKey(id)))
                return Results.Json(new
                {
                    id = Guid.NewGuid().ToString(), status = 423, code = "QUEUE-NOT-CREATED", title = "Locked", detail = "Allegati non caricati nella sessione indicata.",
                    source = new { intents = new[] { new { code = "MISSING-ATTACHMENT", subject = new { expireAt = DateTime.UtcNow, queueUuid = "", userId = Utente(u), userUuid = "" } } } }
                }, statusCode: 423);
            return Registra(u, corpo, false);
        });

        api.MapPost("/users/{u}/sms-queues", (string u, JsonElement corpo) =>
        {
            var mittente = corpo.GetProperty("data").GetProperty("attributes").GetProperty("sender");
            string? alias = mittente.TryGetProperty("aliasUuid", out var x) ? x.GetString() : null, numero = mittente.TryGetProperty("phoneNumberUuid", out var y) ? y.GetString() : null;
            bool valido = config.GetSection("AliasSms").GetChildren().Any(s => s["uuid"] == alias && s["status"] == "COMPLETED")
                || config.GetSection("NumeriTelefono").GetChildren().Any(s => s["uuid"] == numero && s["status"] == "opted-in");
            return valido ? Registra(u, corpo, true) : Errore(400, "Bad Request", "Mittente SMS (alias o numero) non valido.");
        });

        object Messaggio(Coda c, JsonNode r, int i)
        {
            string canale = r["carrier"]?["channel"]?.GetValue<string>() ?? "";
            string? indirizzo = canale == "sendposta" ? r["postalInfo"]?["streetAddress"]?.GetValue<string>() : (r["pec"] ?? r["email"])?.GetValue<string>();
            return new
            {
                type = "messages", uuid = c.uuid + "-" + i, legacyId = i,
                attributes = new
                {
                    status = new { reachedAt = c.createdAt.ToString("o"), code = "CREATED", reason = "" }, channel = canale,
                    recipient = new { label = r["label"]?.GetValue<string>() }, address = indirizzo,
                    postalOptions = canale == "sendposta" ? new { vector = r["postalInfo"]?["postage"]?["vector"]?.GetValue<string>(), postage = r["postalInfo"]?["postage"]?["code"]?.GetValue<string>(), trackingCode = "" } : null,
                    costVoices = new { total = new { grossAmountUnrounded = canale == "sendposta" ? "1.50" : "0.30" } },
                    customData = (r["customData"]?.AsArray() ?? new JsonArray()).Select(d => new { name = d!["key"]?.GetValue<string>(), value = d["value"]?.GetValue<string>(), visibility = d["visibility"]?.GetValue<string>() })
                }
            };
        }

        object CodaSms(Coda c)
        {
            var destinatari = c.attributes["recipients"]!.AsArray();
            return new
            {
                id = c.uuid, type = "sms-queues", c.uuid,
                attributes = new
                {
                    type = "sms-queue", topic = c.attributes["topic"]?.GetValue<string>(), message = c.attributes["message"]?.GetValue<string>(), c.sendCode, c.createdAt,
                    customData = c.attributes["customData"], sender = c.attributes["sender"],
                    report = new { ready = true, status = "RECEIVED", price = new { amount = 0.05m * destinatari.Count, vat = 22 } },
                    recipients = destinatari.Select((r, i) => new
                    {
                        label = r!["label"]?.GetValue<string>(), phoneNumber = r["phoneNumber"]?.GetValue<string>(), customData = r["customData"], uuid = c.uuid + "-" + i,
                        report = new { status = new { statusCode = "PENDING", subStatusCode = (string?)null } }
                    })
                }
            };
        }

        api.MapGet("/users/me/queues/{id}/messages", (string id) => code.TryGetValue(id, out var c) && !c.sms
            ? Dati(c.attributes["recipients"]!.AsArray().Select((r, i) => Messaggio(c, r!, i)).ToList())
            : Errore(404, "Not Found", $"Coda {id} inesistente."));

        api.MapGet("/users/{u}/sms-queues/{id}", (string u, string id) => code.TryGetValue(id, out var c) && c.sms && c.owner == Utente(u)
            ? Dati(CodaSms(c)) : Errore(404, "Not Found", $"Coda SMS {id} inesistente."));

        IEnumerable<Coda> Filtra(HttpRequest r, string u, bool sms)
        {
            DateTime? Data(string nome) => DateTime.TryParse(r.Query[nome], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;
            var (da, a) = (Data("created-at-gte"), Data("created-at-lte"));
            return code.Values.Where(c => c.sms == sms && c.owner == Utente(u) && (da == null || c.createdAt >= da) && (a == null || c.createdAt <= a)).OrderBy(c => c.createdAt);
        }

        IResult Pagina<T>(HttpRequest r, IEnumerable<T> elementi)
        {
            int limite = int.TryParse(r.Query["limit"], out var l) ? l : 100, inizio = int.TryParse(r.Query["offset"], out var o) ? o : 0;
            var tutti = elementi.ToList();
            return Dati(tutti.Skip(inizio).Take(limite).ToList(), tutti.Count);
        }

        api.MapGet("/users/{u}/queue-outlines/~all", (string u, HttpRequest r) =>
        {
            string? stato = r.Query["status-in"], canale = r.Query["channel"];
            var outline = Filtra(r, u, false).Select(c =>
            {
                var canali = c.attributes["recipients"]!.AsArray().Select(x => x!["carrier"]?["channel"]?.GetValue<string>() ?? "").Distinct().ToList();
                int n = c.attributes["recipients"]!.AsArray().Count;
                return new
                {
                    c.uuid, c.sendCode, c.createdAt, topic = c.attributes["topic"]?.GetValue<string>(), status = "PENDING", totalMessagesCount = n,
                    messagesStatusCount = new[] { new { value = "CREATED", label = "Creato", count = n } },
                    owner = new { id = c.owner, uuid = "", displayName = "" }, author = new { id = idUtente, uuid = "", displayName = "" },
                    usedChannels = canali, costVoices = new { total = new { grossAmountUnrounded = (0.5m * n).ToString(CultureInfo.InvariantCulture) } }
                };
            }).Where(o => (string.IsNullOrEmpty(stato) || o.status == stato) && (string.IsNullOrEmpty(canale) || o.usedChannels.Contains(canale, StringComparer.OrdinalIgnoreCase)));
            return Pagina(r, outline);
        });

        api.MapGet("/users/{u}/sms-queues", (string u, HttpRequest r) =>
        {
            string? stato = r.Query["status-in"];
            return Pagina(r, Filtra(r, u, true).Where(c => string.IsNullOrEmpty(stato) || stato == "RECEIVED").Select(CodaSms));
        });
    }
}
