// Stand-in for Microsoft's sign-in (login.microsoftonline.com) and a small working Microsoft Graph
// (graph.microsoft.com/v1.0). Not Microsoft's sign-in: the authorize page signs in the login_hint account
// at once and redirects back to MSAL's loopback listener with a code; the token endpoint answers the
// authorization code (with PKCE) and refresh grants with access, refresh and id token and client_info.
// Graph keeps the messages that sendMail receives (as sent items) and answers /me/messages with the
// filters the code sends, the expand of the dispatch-id extended property, and paging.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static ServizioHttps.OAuth2;

namespace ServizioHttps;

public static class MicrosoftGraph
{
    private sealed record Token(string utente, string client, string scope, DateTime scadenza);

    private static string Base64Url(byte[] b) => OAuth2.Base64Url(b);
    private static string Base64Url(object o) => OAuth2.Base64Url(JsonSerializer.SerializeToUtf8Bytes(o));

    public static void Mappa(WebApplication app, IConfigurationSection config)
    {
        var client = config.GetSection("Client").Get<string[]>()!;
        var utenti = config.GetSection("Utenti").Get<Dictionary<string, string>>()!;
        string tenant = config["Tenant"]!;
        int durata = config.GetValue<int>("DurataTokenSecondi"), perPagina = config.GetValue<int>("MessaggiPerPagina");
        var codici = new ConcurrentDictionary<string, CodiceOAuth2>();
        var accessi = new ConcurrentDictionary<string, Token>();
        var refresh = new ConcurrentDictionary<string, Token>();
        var posta = new ConcurrentDictionary<string, ConcurrentQueue<JsonObject>>(StringComparer.OrdinalIgnoreCase);
        static string Uid(string utente) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(utente))).ToString();

        var login = app.MapGroup("").RequireHost("login.microsoftonline.com");
        login.MapGet("/{tenant}/oauth2/v2.0/authorize", (HttpRequest r) =>
        {
            var q = r.Query;
            string redirect = q["redirect_uri"].ToString(), utente = q["login_hint"].ToString();
            // Like a directory, the account comes back spelled as it is registered.
            utente = utenti.Keys.FirstOrDefault(k => string.Equals(k, utente, StringComparison.OrdinalIgnoreCase)) ?? utente;
            // Only loopback redirect URIs pass, with no list of registered ones, unlike
            // Microsoft's sign-in, which accepts the redirect URIs registered for the application.
            if (!client.Contains(q["client_id"].ToString()) || !Uri.TryCreate(redirect, UriKind.Absolute, out var uri) || !uri.IsLoopback)
                return Results.BadRequest("client_id o redirect_uri non validi");
            // The answer goes back as a query string, or with response_mode=form_post as a page whose form
            // the browser posts to the redirect_uri.
            IResult Ritorno(params (string nome, string valore)[] campi)
            {
                campi = campi.Append(("state", q["state"].ToString())).ToArray();
                if (q["response_mode"] != "form_post")
                    return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + string.Join("&", campi.Select(c => c.nome + "=" + Uri.EscapeDataString(c.valore))));
                var enc = System.Text.Encodings.Web.HtmlEncoder.Default;
                return Results.Content("<html><body onload=\"document.forms[0].submit()\">\n<form method=\"POST\" action=\"" + enc.Encode(redirect) + "\">\n"
                    + string.Concat(campi.Select(c => $"<input type=\"hidden\" name=\"{enc.Encode(c.nome)}\" value=\"{enc.Encode(c.valore)}\"/>\n")) + "</form></body></html>", "text/html");
            }
            if (q["response_type"] != "code" || q["code_challenge_method"] != "S256")
                return Ritorno(("error", "invalid_request"));
            if (utenti.GetValueOrDefault(utente) != "consenso")
                return Ritorno(("error", "access_denied"), ("error_description", "consenso negato"));
            string codice = Base64Url(RandomNumberGenerator.GetBytes(24));
            codici[codice] = new CodiceOAuth2(q["client_id"]!, redirect, q["code_challenge"]!, utente, q["scope"]!);
            return Ritorno(("code", codice), ("client_info", Base64Url(new { uid = Uid(utente), utid = tenant })));
        });

        IResult Emetti(string utente, string id, string scope)
        {
            string accesso = Base64Url(RandomNumberGenerator.GetBytes(32)), nuovoRefresh = Base64Url(RandomNumberGenerator.GetBytes(32));
            var t = new Token(utente, id, scope, DateTime.UtcNow.AddSeconds(durata));
            accessi[accesso] = t;
            refresh[nuovoRefresh] = t;
            long adesso = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The id token carries alg none and a fixed last segment, so it is not signed, unlike
            // Microsoft's, which are signed with the tenant's published keys.
            string idToken = Base64Url(new { alg = "none", typ = "JWT" }) + "." + Base64Url(new
            {
                aud = id, iss = $"https://login.microsoftonline.com/{tenant}/v2.0", iat = adesso, nbf = adesso, exp = adesso + durata,
                name = utente, oid = Uid(utente), preferred_username = utente, sub = Uid(utente), tid = tenant, ver = "2.0"
            }) + ".firma";
            string ambiti = string.Join(' ', scope.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(s => s is not ("openid" or "profile" or "offline_access")));
            return Results.Json(new
            {
                token_type = "Bearer", scope = ambiti, expires_in = durata, ext_expires_in = durata, access_token = accesso,
                refresh_token = nuovoRefresh, id_token = idToken, client_info = Base64Url(new { uid = Uid(utente), utid = tenant })
            });
        }

        login.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            string id = f["client_id"].ToString();
            if (!client.Contains(id)) return Errore("invalid_client", "Applicazione sconosciuta.");
            switch (f["grant_type"].ToString())
            {
                case "authorization_code":
                    return OAuth2.VerificaCodice(codici, f, out var c) ?? Emetti(c!.utente, id, c.scope);
                case "refresh_token":
                    return refresh.TryRemove(f["refresh_token"].ToString(), out var t) && t.client == id
                        ? Emetti(t.utente, id, f["scope"].ToString()) : Errore("invalid_grant", "Refresh token non valido.");
                default:
                    return Errore("unsupported_grant_type", "grant_type non supportato.");
            }
        });

        var graph = app.MapGroup("/v1.0").RequireHost("graph.microsoft.com");
        graph.AddEndpointFilter(async (ctx, next) =>
        {
            string h = ctx.HttpContext.Request.Headers.Authorization.ToString();
            if (!h.StartsWith("Bearer ") || !accessi.TryGetValue(h[7..], out var t) || t.scadenza < DateTime.UtcNow)
                return Results.Json(new { error = new { code = "InvalidAuthenticationToken", message = "Access token mancante, scaduto o non valido." } }, statusCode: 401);
            ctx.HttpContext.Items["utente"] = t.utente;
            return await next(ctx);
        });

        graph.MapPost("/users/{indirizzo}/sendMail", async (string indirizzo, HttpContext ctx) =>
        {
            if (!string.Equals(indirizzo, (string)ctx.Items["utente"]!, StringComparison.OrdinalIgnoreCase))
                return Results.Json(new { error = new { code = "ErrorAccessDenied", message = "Invio per conto di un altro utente non consentito." } }, statusCode: 403);
            // Graph reads property names without regard to case.
            var corpo = (await JsonNode.ParseAsync(ctx.Request.Body, new JsonNodeOptions { PropertyNameCaseInsensitive = true }))!.AsObject();
            if (corpo["message"] is not JsonObject messaggio || messaggio["toRecipients"] is not JsonArray)
                return Results.Json(new { error = new { code = "ErrorInvalidRecipients", message = "Messaggio senza destinatari." } }, statusCode: 400);
            if (corpo["saveToSentItems"]?.GetValue<bool>() != false)
            {
                messaggio = (JsonObject)messaggio.DeepClone();
                messaggio["id"] = Base64Url(RandomNumberGenerator.GetBytes(18));
                messaggio["sentDateTime"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                messaggio["from"] = new JsonObject { ["emailAddress"] = new JsonObject { ["address"] = indirizzo } };
                foreach (var campo in new[] { "ccRecipients", "bccRecipients" }) messaggio[campo] ??= new JsonArray();
                // The stored sent item loses its attachments, unlike Graph, which saves the
                // message as it was sent.
                messaggio.Remove("attachments");
                posta.GetOrAdd(indirizzo, _ => new()).Enqueue(messaggio);
            }
            return Results.Accepted();
        });

        graph.MapGet("/me/messages", (HttpContext ctx) =>
        {
            var q = ctx.Request.Query;
            string filtro = q["$filter"].ToString(), espansione = q["$expand"].ToString();
            int salta = int.TryParse(q["$skip"], out var s) ? s : 0;
            // Only the extended-property match and the sentDateTime ge/le bounds are read from
            // $filter; any other clause is ignored and every message passes it, unlike Graph,
            // which applies the whole filter.
            var proprietà = Regex.Match(filtro, @"ep/id eq '(?<id>(?:[^']|'')*)' and ep/value eq '(?<valore>(?:[^']|'')*)'");
            DateTime? Data(string op) => Regex.Match(filtro, @"sentDateTime " + op + @" (\S+)") is { Success: true } m ? DateTime.Parse(m.Groups[1].Value).ToUniversalTime() : null;
            var (da, a) = (Data("ge"), Data("le"));
            var idEspanso = Regex.Match(espansione, @"id eq '(?<id>(?:[^']|'')*)'").Groups["id"].Value.Replace("''", "'");

            var trovati = (posta.GetValueOrDefault((string)ctx.Items["utente"]!) ?? new()).Where(m =>
            {
                var inviato = DateTime.Parse(m["sentDateTime"]!.GetValue<string>()).ToUniversalTime();
                var props = m["singleValueExtendedProperties"]?.AsArray() ?? new JsonArray();
                return (!proprietà.Success || props.Any(p => p!["id"]?.GetValue<string>() == proprietà.Groups["id"].Value.Replace("''", "'")
                            && p["value"]?.GetValue<string>() == proprietà.Groups["valore"].Value.Replace("''", "'")))
                    && (da == null || inviato >= da) && (a == null || inviato <= a);
            }).ToList();

            // The page size comes from configuration and $top is never read, unlike Graph, which
            // honours $top.
            var pagina = trovati.Skip(salta).Take(perPagina).Select(m =>
            {
                var copia = (JsonObject)m.DeepClone();
                // Without $expand the id searched for is empty, so the property comes back as an
                // empty array, whereas Graph leaves it out of the message.
                var props = new JsonArray((copia["singleValueExtendedProperties"]?.AsArray() ?? new JsonArray())
                    .Where(p => p!["id"]?.GetValue<string>() == idEspanso).Select(p => p!.DeepClone()).ToArray());
                copia["singleValueExtendedProperties"] = props;
                return copia;
            }).ToList();
            var risposta = new JsonObject { ["@odata.context"] = "https://graph.microsoft.com/v1.0/$metadata#users('me')/messages", ["value"] = new JsonArray(pagina.ToArray()) };
            if (salta + perPagina < trovati.Count)
                risposta["@odata.nextLink"] = $"https://graph.microsoft.com/v1.0/me/messages?$filter={Uri.EscapeDataString(filtro)}&$expand={Uri.EscapeDataString(espansione)}&$skip={salta + perPagina}";
            return Results.Json(risposta);
        });
    }
}
