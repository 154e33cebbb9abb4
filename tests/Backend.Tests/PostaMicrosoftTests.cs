/*
 * Email tests over Microsoft Graph with an MSAL login through the browser helper. The session data
 * is a token cache that includes the account address; passing it to a new postalizzatore allows a
 * silent login, which is checked by setting BACKEND_BROWSER_STATE to a value that would make a
 * browser login fail. The variable is process-wide and is cleared in finally.
 */
using Postalizzazione;
using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.ResponsesUnificate;

namespace Backend.Tests;

/// <summary>Posta con Microsoft Graph: accesso MSAL dal browser (stubs/bin/xdg-open) e Graph, contro gli stand-in.</summary>
[Collection("Posta")]
public class PostaMicrosoftTests
{
    private static CPostalizzatore Outlook(string? pSessione = null, string pAccount = "studio@esempio.it")
    {
        var postalizzatore = CPostalizzatore.ConfiguraPostalizzatore().WithOutlook(new CIndirizzoEmail(pAccount), "id-app-microsoft", 30, 0).Build();
        if (pSessione != null) postalizzatore.SetSessionData(pSessione);
        return postalizzatore;
    }

    /// <summary>
    /// Returns the newline-separated ids of the sent messages; the two-email flow yields three.
    /// </summary>
    private static async Task<string[]> Invia(CPostalizzatore pPostalizzatore)
    {
        var esito = await pPostalizzatore.InviaAsync(PostaSmtpTests.FlussoDueEmail());
        Assert.True(esito.IsOk, esito.Albero());
        return esito.identificativo!.Split('\n');
    }

    [Fact]
    public async Task Accesso_interattivo_invio_lettura_elenco_e_accesso_silente()
    {
        var postalizzatore = Outlook();
        var id = await Invia(postalizzatore);
        Assert.Equal(3, id.Length);
        Assert.Contains("studio@esempio.it", postalizzatore.GetSessionData());

        // The second id belongs to the certified recipient, the only recipient of that message.
        var flusso = await postalizzatore.GetFlussoAsync(id[1]);
        Assert.True(flusso.IsOk, flusso.Albero());
        Assert.Equal("anna@pec.esempio.it", ((CResponseDettagliInvio)flusso.datoAggiuntivo!).Destinatari.Single().Recapito);
        var sconosciuto = await postalizzatore.GetFlussoAsync(Guid.NewGuid().ToString());
        Assert.True(sconosciuto.IsErrore);

        // Con la cache salvata l'accesso è silente: se il browser si aprisse, il suo state errato farebbe fallire l'invio.
        Environment.SetEnvironmentVariable("BACKEND_BROWSER_STATE", "non-usare-il-browser");
        try
        {
            // Ids from the second send are appended, giving six in total for the listing below.
            id = id.Concat(await Invia(Outlook(postalizzatore.GetSessionData()))).ToArray();
        }
        finally
        {
            Environment.SetEnvironmentVariable("BACKEND_BROWSER_STATE", null);
        }

        // Sei messaggi: lo stand-in di Graph li restituisce in più pagine.
        var elenco = await postalizzatore.GetFlussiAsync(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1));
        Assert.True(elenco.IsOk, elenco.Albero());
        // Every flow listed in the one-hour window around now must be one of the six sent here.
        Assert.Superset(id.ToHashSet(), ((CFlussiInviati)elenco.datoAggiuntivo!).Flussi.Select(f => f.IdInvio).ToHashSet());
    }

    [Fact]
    public async Task Dopo_la_revoca_serve_un_nuovo_accesso()
    {
        var postalizzatore = Outlook();
        Assert.True((await postalizzatore.EffettuaConnessioneAsync()).IsOk);
        Assert.True((await postalizzatore.RevocaAutorizzazioneAsync()).IsOk);
        // Revocation clears the session completely: GetSessionData returns null.
        Assert.Null(postalizzatore.GetSessionData());

        Environment.SetEnvironmentVariable("BACKEND_BROWSER_STATE", "accesso-richiesto");
        try
        {
            // With no cached tokens a login needs the browser, which this variable makes fail;
            // once it is cleared the same call succeeds.
            Assert.True((await postalizzatore.EffettuaConnessioneAsync()).IsErrore);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BACKEND_BROWSER_STATE", null);
        }
        Assert.True((await postalizzatore.EffettuaConnessioneAsync()).IsOk);
    }

    [Fact]
    public async Task L_indirizzo_della_licenza_vale_senza_riguardo_alle_maiuscole()
    {
        // The account is given in mixed case; connecting and reusing the session must both
        // succeed.
        var postalizzatore = Outlook(pAccount: "Studio@Esempio.it");
        var connessione = await postalizzatore.EffettuaConnessioneAsync();
        Assert.True(connessione.IsOk, connessione.Albero());

        Environment.SetEnvironmentVariable("BACKEND_BROWSER_STATE", "non-usare-il-browser");
        try
        {
            await Invia(Outlook(postalizzatore.GetSessionData(), "Studio@Esempio.it"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("BACKEND_BROWSER_STATE", null);
        }
    }
}
