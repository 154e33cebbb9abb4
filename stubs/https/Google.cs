// Stand-in for Google's OAuth2 endpoints (accounts.google.com, oauth2.googleapis.com). Not Google's
// sign-in: the authorize page signs in the login_hint account at once (or refuses consent when
// appsettings.json says so) and redirects back with a code. The token endpoint checks the code, the
// client secret and the PKCE verifier, and issues the only tokens that tokeninfo (used by the SMTP and
// IMAP stand-ins) accepts until they expire or are revoked.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using static ServizioHttps.OAuth2;

namespace ServizioHttps;

public static class Google
{
    private sealed record Token(string utente, string scope, string client, DateTime scadenza, string? refresh);

    public static void Mappa(WebApplication app, IConfigurationSection config)
    {
        var client = config.GetSection("Client").Get<Dictionary<string, string>>()!;
        var utenti = config.GetSection("Utenti").Get<Dictionary<string, string>>()!;
        int durata = config.GetValue<int>("DurataTokenSecondi");
        var codici = new ConcurrentDictionary<string, CodiceOAuth2>();
        var accessi = new ConcurrentDictionary<string, Token>();
        var refresh = new ConcurrentDictionary<string, Token>();


        app.MapGet("/o/oauth2/v2/auth", (HttpRequest r) =>
        {
            var q = r.Query;
            string redirect = q["redirect_uri"].ToString(), state = q["state"].ToString(), utente = q["login_hint"].ToString();
            // Only loopback redirect URIs pass, and they are not matched against any list
            // registered for the client, unlike Google, which accepts the redirect URIs registered
            // for the client.
            if (!client.ContainsKey(q["client_id"].ToString()) || !Uri.TryCreate(redirect, UriKind.Absolute, out var uri) || !uri.IsLoopback)
                return Results.BadRequest("client_id o redirect_uri non validi");
            string Ritorno(string parametri) => redirect + (redirect.Contains('?') ? "&" : "?") + parametri + "&state=" + Uri.EscapeDataString(state);
            if (q["response_type"] != "code" || q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"]))
                return Results.Redirect(Ritorno("error=invalid_request"));
            if (utenti.GetValueOrDefault(utente) != "consenso")
                return Results.Redirect(Ritorno("error=access_denied"));
            string codice = Base64Url(RandomNumberGenerator.GetBytes(24));
            codici[codice] = new CodiceOAuth2(q["client_id"]!, redirect, q["code_challenge"]!, utente, q["scope"]!);
            return Results.Redirect(Ritorno("code=" + codice + "&scope=" + Uri.EscapeDataString(q["scope"]!)));
        }).RequireHost("accounts.google.com");

        IResult Emetti(Token t, bool conRefresh)
        {
            string accesso = "ya29." + Base64Url(RandomNumberGenerator.GetBytes(24));
            string? nuovoRefresh = conRefresh ? "1//" + Base64Url(RandomNumberGenerator.GetBytes(24)) : t.refresh;
            var emesso = t with { scadenza = DateTime.UtcNow.AddSeconds(durata), refresh = nuovoRefresh };
            accessi[accesso] = emesso;
            if (conRefresh) refresh[nuovoRefresh!] = emesso;
            return conRefresh
                ? Results.Json(new { access_token = accesso, expires_in = durata, refresh_token = nuovoRefresh, scope = t.scope, token_type = "Bearer" })
                : Results.Json(new { access_token = accesso, expires_in = durata, scope = t.scope, token_type = "Bearer" });
        }

        var google = app.MapGroup("").RequireHost("oauth2.googleapis.com");
        google.MapPost("/token", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            string id = f["client_id"].ToString();
            if (!client.TryGetValue(id, out var segreto) || segreto != f["client_secret"]) return Errore("invalid_client", "Client sconosciuto o segreto errato.");
            switch (f["grant_type"].ToString())
            {
                case "authorization_code":
                    // Every code exchange gets a refresh token here, because access_type is never
                    // read, unlike Google, which returns one only when the authorize request asked
                    // for access_type=offline.
                    return OAuth2.VerificaCodice(codici, f, out var c) ?? Emetti(new Token(c!.utente, c.scope, id, default, null), true);
                case "refresh_token":
                    return refresh.TryGetValue(f["refresh_token"].ToString(), out var t) && t.client == id
                        ? Emetti(t, false) : Errore("invalid_grant", "Refresh token non valido o revocato.");
                default:
                    return Errore("unsupported_grant_type", "grant_type non supportato.");
            }
        });

        google.MapPost("/revoke", (HttpRequest r) =>
        {
            // Only a token in the query string is read; Google also accepts it in a form-encoded
            // body, which this stub ignores.
            string token = r.Query["token"].ToString();
            Token? t = accessi.TryRemove(token, out var a) ? a : refresh.TryRemove(token, out var b) ? b : null;
            if (t == null) return Errore("invalid_token", "Token sconosciuto.");
            if (t.refresh != null) refresh.TryRemove(t.refresh, out _);
            foreach (var altro in accessi.Where(x => x.Value.refresh == t.refresh && t.refresh != null).Select(x => x.Key).ToList())
                accessi.TryRemove(altro, out _);
            return Results.Json(new { });
        });

        google.MapGet("/tokeninfo", (HttpRequest r) =>
            accessi.TryGetValue(r.Query["access_token"].ToString(), out var t) && t.scadenza > DateTime.UtcNow
                ? Results.Json(new { aud = t.client, email = t.utente, email_verified = "true", scope = t.scope, expires_in = (int)(t.scadenza - DateTime.UtcNow).TotalSeconds })
                : Errore("invalid_token", "Token non valido, scaduto o revocato."));
    }
}
