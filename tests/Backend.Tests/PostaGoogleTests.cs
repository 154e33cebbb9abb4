/*
 * Email tests over Google OAuth2: the login runs through the browser helper, mail goes out over
 * SMTP with XOAUTH2, and sent flows are read back over IMAP. The session JSON from GetSessionData
 * holds access_token and refresh_token and can be tampered with and passed to a new postalizzatore
 * via SetSessionData. Setting BACKEND_BROWSER_STATE to a wrong value makes any browser login fail,
 * so a passing send under that setting proves no browser was opened. Because the variable is
 * process-wide, each test clears it in finally.
 */
using System.Text.Json.Nodes;
using Postalizzazione;
using Postalizzazione.MailSenders;
using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.ResponsesUnificate;

namespace Backend.Tests;

/// <summary>
/// Posta con Google OAuth2: accesso dal browser (stubs/bin/xdg-open), SMTP XOAUTH2 e IMAP contro gli stand-in.
/// I test di posta stanno in una sola collezione: BACKEND_BROWSER_STATE vale per tutto il processo e la cartella Sent è comune.
/// </summary>
[Collection("Posta")]
public class PostaGoogleTests
{
    /// <summary>
    /// Builds a Gmail postalizzatore with IMAP on the local port 143; a non-null pSessione restores
    /// a saved session so no login is needed.
    /// </summary>
    private static CPostalizzatore Gmail(string pAccount = "studio@esempio.it", string? pSessione = null)
    {
        var postalizzatore = CPostalizzatore.ConfiguraPostalizzatore().WithOAuth2_Gmail(new CIndirizzoEmail(pAccount), "id-app-google", "segreto-app-google", 30, 0)
            .AddImapConfiguration("127.0.0.1", 143, SecureSocketOptions.Auto).Build();
        if (pSessione != null) postalizzatore.SetSessionData(pSessione);
        return postalizzatore;
    }

    private static async Task<bool> TokenValido(string pToken)
    {
        using var http = new HttpClient();
        // A success status from Google's token-info endpoint means the access token is still
        // accepted.
        return (await http.GetAsync("https://oauth2.googleapis.com/tokeninfo?access_token=" + pToken)).IsSuccessStatusCode;
    }

    private static async Task<string> Invia(CPostalizzatore pPostalizzatore)
    {
        var esito = await pPostalizzatore.InviaAsync(PostaSmtpTests.FlussoDueEmail());
        Assert.True(esito.IsOk, esito.Albero());
        // Two sends produce three received messages because the certified recipient also has a
        // notification address; identificativo joins the ids with newlines.
        Assert.Equal(3, PostaSmtpTests.Ricevuti(esito.identificativo!.Split('\n')).Count);
        return esito.identificativo!;
    }

    [Fact]
    public async Task Accesso_dal_browser_invio_sessione_riusata_e_rinnovata()
    {
        var postalizzatore = Gmail();
        string id = await Invia(postalizzatore);
        // After the first send the session holds both tokens; the refresh token is what later
        // renewals depend on.
        var sessione = JsonNode.Parse(postalizzatore.GetSessionData())!;
        Assert.True(await TokenValido(sessione["access_token"]!.GetValue<string>()));
        Assert.False(string.IsNullOrEmpty(sessione["refresh_token"]!.GetValue<string>()));

        var flusso = await postalizzatore.GetFlussoAsync(id.Split('\n')[0]);
        Assert.True(flusso.IsOk, flusso.Albero());
        Assert.Equal("mario@esempio.it", ((CResponseDettagliInvio)flusso.datoAggiuntivo!).Destinatari.Single().Recapito);

        // Con la sessione salvata il browser non serve: se si aprisse, il suo state errato farebbe fallire l'invio.
        Environment.SetEnvironmentVariable("BACKEND_BROWSER_STATE", "non-usare-il-browser");
        try
        {
            await Invia(Gmail(pSessione: sessione.ToJsonString()));
            // An unusable access token with a valid refresh token must be renewed silently, and
            // the renewed session must carry a different access token.
            sessione["access_token"] = "scaduto";
            var rinnovato = Gmail(pSessione: sessione.ToJsonString());
            await Invia(rinnovato);
            Assert.NotEqual("scaduto", JsonNode.Parse(rinnovato.GetSessionData())!["access_token"]!.GetValue<string>());
        }
        finally
        {
            Environment.SetEnvironmentVariable("BACKEND_BROWSER_STATE", null);
        }
    }

    [Fact]
    public async Task Lettura_con_token_non_piu_valido_rinnova_senza_browser()
    {
        var postalizzatore = Gmail();
        string id = (await Invia(postalizzatore)).Split('\n')[0];
        var sessione = JsonNode.Parse(postalizzatore.GetSessionData())!;
        sessione["access_token"] = "scaduto";

        Environment.SetEnvironmentVariable("BACKEND_BROWSER_STATE", "non-usare-il-browser");
        try
        {
            // Reading a flow with a bad access token also renews through the refresh token rather
            // than failing.
            var flusso = await Gmail(pSessione: sessione.ToJsonString()).GetFlussoAsync(id);
            Assert.True(flusso.IsOk, flusso.Albero());
        }
        finally
        {
            Environment.SetEnvironmentVariable("BACKEND_BROWSER_STATE", null);
        }
    }

    [Fact]
    public async Task Accesso_negato_o_state_errato_danno_errore()
    {
        // For this account the browser login is refused, and the error tree carries the provider's
        // access_denied code.
        var negato = await Gmail("rifiuta@esempio.it").EffettuaConnessioneAsync();
        Assert.True(negato.IsErrore);
        Assert.Contains("access_denied", negato.Albero());

        Environment.SetEnvironmentVariable("BACKEND_BROWSER_STATE", "falsificato");
        try
        {
            // A browser reply with a different state value is rejected, and the error names the
            // value received.
            var stato = await Gmail().EffettuaConnessioneAsync();
            Assert.True(stato.IsErrore);
            Assert.Contains("falsificato", stato.Albero());
        }
        finally
        {
            Environment.SetEnvironmentVariable("BACKEND_BROWSER_STATE", null);
        }
    }

    [Fact]
    public async Task Revoca_invalida_i_token_e_il_prossimo_invio_chiede_un_nuovo_accesso()
    {
        var postalizzatore = Gmail();
        Assert.True((await postalizzatore.EffettuaConnessioneAsync()).IsOk);
        var sessione = JsonNode.Parse(postalizzatore.GetSessionData())!;

        var revoca = await postalizzatore.RevocaAutorizzazioneAsync();
        Assert.True(revoca.IsOk, revoca.Albero());
        // After revocation Google no longer accepts the old access token.
        Assert.False(await TokenValido(sessione["access_token"]!.GetValue<string>()));

        // The browser variable is unset here, so the send performs a fresh login, which yields a
        // new refresh token.
        await Invia(postalizzatore);
        Assert.NotEqual(sessione["refresh_token"]!.GetValue<string>(), JsonNode.Parse(postalizzatore.GetSessionData())!["refresh_token"]!.GetValue<string>());

        // Una revoca rifiutata (token già revocato) è un errore e non apre il browser per un nuovo accesso.
        var giàRevocato = Gmail(pSessione: sessione.ToJsonString());
        // Revoking an already revoked session fails and leaves the stored access token unchanged.
        var rifiutata = await giàRevocato.RevocaAutorizzazioneAsync();
        Assert.True(rifiutata.IsErrore, rifiutata.Albero());
        Assert.Equal(sessione["access_token"]!.GetValue<string>(), JsonNode.Parse(giàRevocato.GetSessionData())!["access_token"]!.GetValue<string>());
    }
}
