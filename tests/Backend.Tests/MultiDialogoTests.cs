using System.Text.Json.Nodes;
using Postalizzazione;
using Postalizzazione.MultiDialogo;
using Postalizzazione.OggettiPerFlusso;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.OggettiPerFlusso.Invii;
using Postalizzazione.ResponsesUnificate;

namespace Backend.Tests;

/// <summary>MultiDialogo contro lo stand-in HTTPS avviato da stubs/avvia.sh.</summary>
public class MultiDialogoTests
{
    /// <summary>
    /// pAlias is stored on the licence phone; the SMS test shows it decides which sender the queue
    /// records.
    /// </summary>
    private static CPostalizzatoreMultiDialogo Nuovo(string pApiKey = "chiave-multidialogo", string pPassword = "segreta", string? pAlias = null, bool pAmbienteTest = false)
    {
        var licenza = Flussi.LicenzaServizio(pPassword: pPassword);
        licenza.IndirizzoPec = new CIndirizzoEmail("studio@pec.esempio.it", null, TipoEmail.Certificata);
        licenza.Telefono = new CTelefono("+393331234567", pAlias);
        return (CPostalizzatoreMultiDialogo)CPostalizzatore.ConfiguraPostalizzatore().WithMultiDialogo(licenza, pApiKey, "Backend.Tests", pAmbienteTest: pAmbienteTest).Build();
    }

    private static JsonNode Coda(string pId) => JsonNode.Parse(File.ReadAllText(Path.Combine(PostaSmtpTests.Stato, "multidialogo", pId + ".json")))!;

    /// <summary>
    /// One flow with three recipients in a fixed order: E1 plain email, E2 certified email, P1
    /// postal with a bollettino. It also names a logo, so each send exercises every channel, a
    /// payment and the logo lookup.
    /// </summary>
    private static CFlusso FlussoEmailPostale(TipoFatturareA pFatturazione = TipoFatturareA.Studio)
    {
        var postale = Flussi.InvioPostale(Flussi.DestinatarioPostale("P1"));
        postale.AggiungiBollettino(Flussi.Bollettino());
        var flusso = Flussi.NuovoFlusso(pFatturazione).Con(
            Flussi.InvioEmail("Avviso", Flussi.DestinatarioEmail("E1", "mario@esempio.it"), Flussi.DestinatarioEmail("E2", "anna@pec.esempio.it", TipoEmail.Certificata)),
            postale);
        flusso.NomeLogoInviiPostali = "Logo Studio";
        return flusso;
    }

    [Fact]
    public async Task Connessione_sessione_rinnovo_del_token_e_revoca()
    {
        // The API key and the password are each checked: getting either one wrong fails the
        // connection.
        Assert.True((await Nuovo(pApiKey: "sbagliata").EffettuaConnessioneAsync()).IsErrore);
        Assert.True((await Nuovo(pPassword: "sbagliata").EffettuaConnessioneAsync()).IsErrore);

        var postalizzatore = Nuovo();
        var connessione = await postalizzatore.EffettuaConnessioneAsync();
        Assert.True(connessione.IsOk, connessione.Albero());
        // The login URL carries the username and a frPassword_md5 parameter.
        Assert.StartsWith("https://go.multidialogo.it/login.html?frUsername=studio&frPassword_md5=", (string)(await postalizzatore.GetUrlLoginAsync()).datoAggiuntivo!);

        // Una nuova istanza con un access token che il servizio non accetta più lo rinnova col refresh token.
        var sessione = JsonNode.Parse(postalizzatore.GetSessionData())!;
        // Overwriting only the access token in the saved session JSON leaves the refresh token
        // intact for the renewal below.
        sessione["AccessToken"]!["Value"] = "scaduto";
        var altro = Nuovo();
        altro.SetSessionData(sessione.ToJsonString());
        var loghi = await altro.GetLoghi();
        Assert.True(loghi.IsOk, loghi.Albero());
        // After the call the session holds a new access token.
        Assert.NotEqual("scaduto", JsonNode.Parse(altro.GetSessionData())!["AccessToken"]!["Value"]!.GetValue<string>());

        Assert.True((await postalizzatore.RevocaAutorizzazioneAsync()).IsOk);
        // After revocation the session keeps an empty access-token value rather than dropping the
        // field.
        Assert.Equal("", JsonNode.Parse(postalizzatore.GetSessionData())!["AccessToken"]!["Value"]!.GetValue<string>());
    }

    [Fact]
    public async Task Invio_email_postale_a_studio_e_condominio_poi_lettura()
    {
        var postalizzatore = Nuovo();
        var esito = await postalizzatore.InviaAsync(FlussoEmailPostale());
        Assert.True(esito.IsOk, esito.Albero());
        var coda = Coda(esito.identificativo!);
        // With Studio billing the queue is filed under the user "me".
        Assert.Equal("me", coda["utente"]!.GetValue<string>());
        var attributi = coda["attributes"]!;
        // The logo named in the flow is resolved to the uuid logo-1 as the envelope watermark.
        Assert.Equal("logo-1", attributi["options"]!["postal"]!["envelope"]!["watermarkUuid"]!.GetValue<string>());
        // Recipients keep the flow's order; the certified address goes out on the pec channel, the
        // plain one on sendemail.
        Assert.Equal(new[] { "sendemail", "pec", "sendposta" }, attributi["recipients"]!.AsArray().Select(r => r!["carrier"]!["channel"]!.GetValue<string>()));
        var postale = attributi["recipients"]![2]!;
        Assert.Equal("autorizzazione-896", postale["attachments"]!["payments"]![0]!["payee"]!["coors"]!["authorizationUuid"]!.GetValue<string>());
        Assert.Equal("123456789012345678", postale["attachments"]!["payments"]![0]!["customerCode"]!.GetValue<string>());
        // The bollettino becomes a payment entry, so the postal recipient's files list holds just
        // the one PDF.
        Assert.Single(postale["attachments"]!["files"]!.AsArray());

        var flusso = await postalizzatore.GetFlussoAsync(esito.identificativo);
        Assert.True(flusso.IsOk, flusso.Albero());
        var destinatari = ((CResponseDettagliInvio)flusso.datoAggiuntivo!).Destinatari;
        Assert.Equal(new[] { "E1", "E2", "P1" }, destinatari.Select(d => d.Identificativo));
        Assert.Equal(new[] { eTipoCanale.Email, eTipoCanale.Email, eTipoCanale.Postale }, destinatari.Select(d => d.Canale.Tipo));
        Assert.Equal((int)Affrancatura.Prioritaria4, destinatari[2].Canale.SottoTipo);

        var condominio = await postalizzatore.InviaAsync(FlussoEmailPostale(TipoFatturareA.Condominio));
        Assert.True(condominio.IsOk, condominio.Albero());
        // Condominio billing files the queue under user 5001. The next Studio send, checked below,
        // goes back to "me", so the switch lasts for one flow only.
        Assert.Equal("5001", Coda(condominio.identificativo!)["utente"]!.GetValue<string>());
        var dopo = await postalizzatore.InviaAsync(FlussoEmailPostale());
        Assert.Equal("me", Coda(dopo.identificativo!)["utente"]!.GetValue<string>());

        var sconosciuto = await postalizzatore.GetFlussoAsync(Guid.NewGuid().ToString());
        Assert.True(sconosciuto.IsErrore);
    }

    [Fact]
    public async Task Una_scatola_multibox_per_indirizzo_e_un_logo_sconosciuto_ferma_l_invio()
    {
        var postalizzatore = Nuovo();
        var secondo = Flussi.DestinatarioPostale("M2", Affrancatura.MultiBox);
        // Changing only the street number gives M2 a different address from M1.
        secondo.Indirizzo.Civico = "2";
        var esito = await postalizzatore.InviaAsync(Flussi.NuovoFlusso().Con(Flussi.InvioPostale(Flussi.DestinatarioPostale("M1", Affrancatura.MultiBox), secondo)));
        Assert.True(esito.IsOk, esito.Albero());
        var attributi = Coda(esito.identificativo!)["attributes"]!;
        var scatole = attributi["options"]!["multibox"]!["multiboxes"]!.AsArray().Select(m => m!["id"]!.GetValue<string>()).ToList();
        // Two addresses give two multibox ids. Each recipient's multiboxId matches the box at the
        // same position.
        Assert.Equal(2, scatole.Distinct().Count());
        Assert.Equal(scatole, attributi["recipients"]!.AsArray().Select(r => r!["multiboxId"]!.GetValue<string>()));

        var flusso = FlussoEmailPostale();
        flusso.NomeLogoInviiPostali = "Logo inesistente";
        var senzaLogo = await postalizzatore.InviaAsync(flusso);
        Assert.True(senzaLogo.IsErrore);
        // An unknown logo name stops the send, and the error mentions that name.
        Assert.Contains("Logo inesistente", senzaLogo.Albero());
    }

    [Fact]
    public async Task Invio_sms_con_alias_o_numero_ed_elenco_paginato_con_filtri()
    {
        var conAlias = await Nuovo(pAlias: "STUDIO").InviaAsync(Flussi.NuovoFlusso().Con(Flussi.InvioSms("3331234567", "3351234567")));
        Assert.True(conAlias.IsOk, conAlias.Albero());
        // A known alias makes the queue record aliasUuid alias-1 as the sender; the unknown alias
        // NUOVO fails the send instead.
        Assert.Equal("alias-1", Coda(conAlias.identificativo!)["attributes"]!["sender"]!["aliasUuid"]!.GetValue<string>());
        Assert.True((await Nuovo(pAlias: "NUOVO").InviaAsync(Flussi.NuovoFlusso().Con(Flussi.InvioSms("3331234567")))).IsErrore);

        var postalizzatore = Nuovo();
        var inviati = new List<string>();
        // 101 sends, so the one-hour listing below must gather more than a hundred flows across
        // its pages.
        for (int i = 0; i < 101; i++)
        {
            var esito = await postalizzatore.InviaAsync(Flussi.NuovoFlusso().Con(Flussi.InvioSms("3331234567")));
            Assert.True(esito.IsOk, esito.Albero());
            inviati.Add(esito.identificativo!);
        }
        // Without an alias the sender is recorded as the phone number uuid numero-1.
        Assert.Equal("numero-1", Coda(inviati[0])["attributes"]!["sender"]!["phoneNumberUuid"]!.GetValue<string>());
        var sms = (CResponseDettagliInvio)(await postalizzatore.GetFlussoAsync(conAlias.identificativo)).datoAggiuntivo!;
        Assert.Equal(new[] { "3331234567", "3351234567" }, sms.Destinatari.Select(d => d.Recapito));

        var postale = await postalizzatore.InviaAsync(FlussoEmailPostale());
        // Listing by the InLavorazione state must still return every flow sent here, the postal
        // one included, with no id twice.
        var tutti = await postalizzatore.GetFlussiAsync(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1), (int)eStatoInvio.InLavorazione);
        Assert.True(tutti.IsOk, tutti.Albero());
        var id = ((CFlussiInviati)tutti.datoAggiuntivo!).Flussi.Select(f => f.IdInvio).ToList();
        Assert.Equal(id.Count, id.Distinct().Count());
        Assert.Subset(id.ToHashSet(), inviati.Append(postale.identificativo!).ToHashSet());

        // Filtering on the postal channel keeps the postal flow, and every flow it returns used
        // that channel.
        var soloPostali = await postalizzatore.GetFlussiAsync(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1), pTipoCanale: (int)eTipoCanale.Postale);
        Assert.Contains(postale.identificativo, ((CFlussiInviati)soloPostali.datoAggiuntivo!).Flussi.Select(f => f.IdInvio));
        Assert.All(((CFlussiInviati)soloPostali.datoAggiuntivo!).Flussi, f => Assert.Contains(f.CanaliUtilizzati, c => c.Tipo == eTipoCanale.Postale));
    }

    [Fact]
    public async Task In_ambiente_di_test_il_flusso_letto_riporta_gli_indirizzi_inviati()
    {
        var postalizzatore = Nuovo(pAmbienteTest: true);
        var esito = await postalizzatore.InviaAsync(FlussoEmailPostale());
        Assert.True(esito.IsOk, esito.Albero());

        var flusso = await postalizzatore.GetFlussoAsync(esito.identificativo);
        Assert.True(flusso.IsOk, flusso.Albero());
        var destinatari = ((CResponseDettagliInvio)flusso.datoAggiuntivo!).Destinatari;
        // In the test environment the read-back recipients report the addresses actually sent.
        Assert.Equal(new[] { "mario@esempio.it", "anna@pec.esempio.it" }, destinatari.Take(2).Select(d => d.Recapito));
        // A client outside the test environment cannot read a flow created inside it.
        Assert.True((await Nuovo().GetFlussoAsync(esito.identificativo)).IsErrore);
    }

    [Fact]
    public async Task Loghi_alias_e_numeri_solo_quelli_utilizzabili()
    {
        var postalizzatore = Nuovo();
        // Each lookup returns exactly one entry: one logo, one alias, one phone number.
        Assert.Equal(new[] { "Logo Studio" }, ((List<CLogo>)(await postalizzatore.GetLoghi()).datoAggiuntivo!).Select(l => l.Nome));
        Assert.Equal(new[] { "STUDIO" }, ((List<CAliasSms>)(await postalizzatore.GetAliasesSms()).datoAggiuntivo!).Select(a => a.Alias));
        Assert.Equal(new[] { "+393331234567" }, ((List<CPhoneNumber>)(await postalizzatore.GetPhoneNumbers()).datoAggiuntivo!).Select(n => n.Numero));
    }
}
