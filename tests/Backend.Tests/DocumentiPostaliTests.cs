using System.Reflection;
using System.Xml.Linq;
using Postalizzazione;
using Postalizzazione.DocumentiPostali;
using Postalizzazione.OggettiPerFlusso;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.OggettiPerFlusso.Invii;
using Postalizzazione.ResponsesUnificate;

namespace Backend.Tests;

/// <summary>Documenti Postali contro lo stand-in HTTPS avviato da stubs/avvia.sh.</summary>
public class DocumentiPostaliTests
{
    private static CPostalizzatoreDocumentiPostali Nuovo(string pPassword = "segreta")
        => (CPostalizzatoreDocumentiPostali)CPostalizzatore.ConfiguraPostalizzatore().WithDocumentiPostali(Flussi.LicenzaServizio(pPassword: pPassword), "TEST").Build();

    private static XElement DatiRicevuti(string pId) => XElement.Load(Path.Combine(PostaSmtpTests.Stato, "documentipostali", pId + ".xml"));

    [Fact]
    public async Task Connessione_url_di_login_sessione_e_revoca()
    {
        // A refused login comes back as an error esito rather than an exception.
        Assert.True((await Nuovo("sbagliata").EffettuaConnessioneAsync()).IsErrore);

        var postalizzatore = Nuovo();
        var connessione = await postalizzatore.EffettuaConnessioneAsync();
        Assert.True(connessione.IsOk, connessione.Albero());
        var url = await postalizzatore.GetUrlLoginAsync();
        // The login URL travels as a string in datoAggiuntivo.
        Assert.StartsWith("https://areariservata.documentipostali.it/#/auth/apikey/", (string)url.datoAggiuntivo!);

        // A second instance that never connected reuses the first one's session string and must be
        // able to list flows with it alone.
        var altro = Nuovo();
        altro.SetSessionData(postalizzatore.GetSessionData());
        Assert.Equal(postalizzatore.GetSessionData(), altro.GetSessionData());
        Assert.True((await altro.GetFlussiAsync(DateTime.Today, DateTime.Today)).IsOk);

        string sessione = postalizzatore.GetSessionData();
        // Revoking has to replace the stored session, so the string read before it must differ
        // afterwards.
        Assert.True((await postalizzatore.RevocaAutorizzazioneAsync()).IsOk);
        Assert.NotEqual(sessione, postalizzatore.GetSessionData());
    }

    [Fact]
    public async Task Invio_postale_con_bollettino_e_notifiche_poi_lettura_del_flusso()
    {
        // P1 carries a bollettino and the default Prioritaria4 stamp; P2 is a RaccomandataAR with
        // email and SMS notifications, so the two rows differ in tiporiga and notification fields.
        var conBollettino = Flussi.InvioPostale(Flussi.DestinatarioPostale("P1"));
        conBollettino.AggiungiBollettino(Flussi.Bollettino());
        var raccomandata = Flussi.InvioPostale(Flussi.DestinatarioPostale("P2", Affrancatura.RaccomandataAR, "anna@esempio.it", "3331234567"));
        var postalizzatore = Nuovo();

        var esito = await postalizzatore.InviaAsync(Flussi.NuovoFlusso().Con(conBollettino, raccomandata));

        Assert.True(esito.IsOk, esito.Albero());
        Assert.True(int.TryParse(esito.identificativo, out _));
        var destinatari = DatiRicevuti(esito.identificativo!).Descendants("destinatario").ToList();
        Assert.Equal(new[] { "P1", "P2" }, destinatari.Select(d => (string)d.Element("external_sh_id")!));
        Assert.Equal(("anna@esempio.it", "3331234567"), ((string?)destinatari[1].Element("email"), (string?)destinatari[1].Element("numerosms")));
        // Prioritaria4 is recorded as tiporiga P4 and RaccomandataAR as AR.
        Assert.Equal(new[] { "P4", "AR" }, destinatari.Select(d => (string)d.Element("tiporiga")!));
        // The invio holds one PDF, so P1's second documento entry comes from the bollettino.
        Assert.Equal(2, destinatari[0].Descendants("documento").Count());
        var file = File.ReadAllLines(Path.Combine(PostaSmtpTests.Stato, "documentipostali", esito.identificativo + ".files"));
        Assert.Contains("Dati.xml", file);
        Assert.All(destinatari.Descendants("nomeFile"), n => Assert.Contains(n.Value, file));
        // _CartellaLavoro is a private property, read by reflection: the working folder it names
        // must be gone once InviaAsync returns.
        var cartella = (string?)typeof(CPostalizzatoreDocumentiPostali).GetProperty("_CartellaLavoro", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(postalizzatore);
        Assert.False(Directory.Exists(cartella));

        var flusso = await postalizzatore.GetFlussoAsync(esito.identificativo);
        Assert.True(flusso.IsOk, flusso.Albero());
        var dettagli = (CResponseDettagliInvio)flusso.datoAggiuntivo!;
        Assert.Equal(new[] { "P1", "P2" }, dettagli.Destinatari.Select(d => d.Identificativo));
        Assert.All(dettagli.Destinatari, d => Assert.Equal((eTipoCanale.Postale, eStatoInvioDestinatario.InLavorazione), (d.Canale.Tipo, d.Stato)));
        // SottoTipo carries the Affrancatura value as an int, here the one for RaccomandataAR.
        Assert.Equal((int)Affrancatura.RaccomandataAR, dettagli.Destinatari[1].Canale.SottoTipo);

        var sconosciuto = await postalizzatore.GetFlussoAsync("999999");
        Assert.True(sconosciuto.IsErrore);
        // The exact description is checked, not only that the read failed.
        Assert.Equal("Flusso 999999 non trovato", sconosciuto.descrizione);
    }

    [Fact]
    public async Task Lo_stesso_documento_stampato_in_due_modi_arriva_in_due_copie()
    {
        string pdf = Flussi.NuovoPdf();
        // Both invii attach the very same PDF path and differ only in Colore.
        CInvioPostale Invio(string pId, Colore pColore)
        {
            var invio = new CInvioPostale { OpzioniStampa = new COpzioniStampa { Colore = pColore, Impaginazione = Impaginazione.Fronte } };
            invio.AggiungiDocumento(new CDocumento(pdf));
            invio.AggiungiDestinatario(Flussi.DestinatarioPostale(pId));
            return invio;
        }

        var esito = await Nuovo().InviaAsync(Flussi.NuovoFlusso().Con(Invio("P1", Colore.BiancoNero), Invio("P2", Colore.Colore)));

        Assert.True(esito.IsOk, esito.Albero());
        var nomi = DatiRicevuti(esito.identificativo!).Descendants("nomeFile").Select(n => n.Value).ToList();
        // One source file printed two ways must give two distinct file names in the XML, and all
        // of them must be in the uploaded list.
        Assert.Equal(2, nomi.Distinct().Count());
        Assert.Subset(File.ReadAllLines(Path.Combine(PostaSmtpTests.Stato, "documentipostali", esito.identificativo + ".files")).ToHashSet(), nomi.ToHashSet());
    }

    [Fact]
    public async Task Un_flusso_senza_dati_di_fatturazione_da_errore_da_Valida_e_da_InviaAsync()
    {
        var flusso = Flussi.NuovoFlusso().Con(Flussi.InvioPostale(Flussi.DestinatarioPostale("P1")));
        // Nulling FatturareA on an otherwise valid flow isolates the billing check.
        flusso.FatturareA = null!;
        var postalizzatore = Nuovo();

        foreach (var esito in new[] { postalizzatore.Valida(flusso), await postalizzatore.InviaAsync(flusso) })
        {
            Assert.True(esito.IsErrore);
            Assert.Contains("Il flusso non contiene informazioni a chi fatturare.", esito.Albero());
        }
        // Senza un logger del chiamante, l'esito va nel file di log del postalizzatore.
        Assert.Contains("Il flusso non contiene informazioni a chi fatturare.", File.ReadAllText(Path.Combine(Path.GetTempPath(), "Postalizzazione.log")));
    }

    [Fact]
    public async Task Invio_email_e_sms_ed_elenco_su_piu_finestre_e_pagine()
    {
        var postalizzatore = Nuovo();
        var inviati = new List<string>();
        for (int i = 0; i < 3; i++)
        {
            var esito = await postalizzatore.InviaAsync(Flussi.NuovoFlusso().Con(
                Flussi.InvioEmail("Avviso", Flussi.DestinatarioEmail("E" + i, "mario@esempio.it")), Flussi.InvioSms("3331234567")));
            Assert.True(esito.IsOk, esito.Albero());
            inviati.Add(esito.identificativo!);
        }
        var canali = ((CResponseDettagliInvio)(await postalizzatore.GetFlussoAsync(inviati[0])).datoAggiuntivo!).Destinatari.Select(d => d.Canale.Tipo);
        Assert.Equal(new[] { eTipoCanale.Email, eTipoCanale.Sms }, canali);

        // A 45-day range is listed; the test name ties it to several windows and pages. Ids must
        // come back without duplicates, and every flow sent here must be among them.
        var elenco = await postalizzatore.GetFlussiAsync(DateTime.Today.AddDays(-45), DateTime.Today);
        Assert.True(elenco.IsOk, elenco.Albero());
        var id = ((CFlussiInviati)elenco.datoAggiuntivo!).Flussi.Select(f => f.IdInvio).ToList();
        Assert.Equal(id.Count, id.Distinct().Count());
        Assert.Subset(id.ToHashSet(), inviati.ToHashSet());

        // Filtering by the Errore state returns an AVVISO esito, neither OK nor ERRORE.
        var nonDisponibile = await postalizzatore.GetFlussiAsync(pStato: (int)eStatoInvio.Errore);
        Assert.Equal(TMaxCommon.EsitoOperazioneEnum.AVVISO, nonDisponibile.esito);
    }
}
