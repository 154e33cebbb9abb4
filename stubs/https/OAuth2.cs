// Pieces shared by the two sign-in stand-ins (Google.cs, MicrosoftGraph.cs): authorization codes bound to
// the client, the redirect_uri and the PKCE challenge, checked when the token endpoint exchanges them.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace ServizioHttps;

public sealed record CodiceOAuth2(string client, string redirect, string challenge, string utente, string scope);

public static class OAuth2
{
    public static string Base64Url(byte[] b) => Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    public static IResult Errore(string errore, string descrizione) => Results.Json(new { error = errore, error_description = descrizione }, statusCode: 400);

    /// <summary>Consumes the code: null when it, its client, its redirect_uri and the PKCE verifier all match, else the error.</summary>
    public static IResult? VerificaCodice(ConcurrentDictionary<string, CodiceOAuth2> codici, IFormCollection f, out CodiceOAuth2? codice)
    {
        if (!codici.TryRemove(f["code"].ToString(), out codice) || codice.client != f["client_id"] || codice.redirect != f["redirect_uri"])
            return Errore("invalid_grant", "Codice non valido, già usato o emesso per un altro redirect_uri.");
        if (Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"].ToString()))) != codice.challenge)
            return Errore("invalid_grant", "code_verifier non corrisponde al code_challenge.");
        return null;
    }
}
