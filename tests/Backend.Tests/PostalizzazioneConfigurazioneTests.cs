/*
 * Tests the ways to build a postalizzatore and the Valida rules of the email, DocumentiPostali and
 * MultiDialogo providers. Builders and the numeric ConfiguraPostalizzatore route are checked for
 * the concrete type they produce and for the errors on missing or mismatched settings. Validation
 * tests build flows through the Flussi helpers, break one rule at a time, and look for the
 * expected message in the flattened error tree produced by Errori.
 */
using Postalizzazione;
using Postalizzazione.DocumentiPostali;
using Postalizzazione.Licenze;
using Postalizzazione.MailSenders;
using Postalizzazione.MultiDialogo;
using Postalizzazione.OggettiPerFlusso;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.OggettiPerFlusso.Invii;
using TMaxCommon;

namespace Backend.Tests;

public class PostalizzazioneConfigurazioneTests
{
    private static readonly CIndirizzoEmail Account = new("studio@esempio.it");

    [Fact]
    public void Builder_fluente_costruisce_ogni_tipo_di_postalizzatore()
    {
        var smtp = CPostalizzatore.ConfiguraPostalizzatore()
            .WithSmtpBasicAuth(new CLicenzaSmtpBasicAuth(Account, "segreta"), "127.0.0.1", 2525, SecureSocketOptions.None)
            .AddImapConfiguration("127.0.0.1", 143, SecureSocketOptions.Auto, "Sent")
            .Build();
        var sender = Assert.IsType<CSmtpBasicAuthSender>(smtp.PostalizationClient);
        // IMAP settings end up on the sender, including the custom Sent folder name.
        Assert.Equal(("127.0.0.1", 143, "Sent"), (sender.ImapAddress, sender.ImapPort, sender.NomeCartellaPostaInviata));

        Assert.IsType<CSmtpBasicAuthSender>(CPostalizzatore.ConfiguraPostalizzatore().WithSmtpBasicAuth(Account, "segreta", "127.0.0.1", 2525).Build().PostalizationClient);
        Assert.IsType<CSmtpOAuth2Sender>(CPostalizzatore.ConfiguraPostalizzatore().WithOAuth2(new CLicenzaOAuth2(Account, eOAuth2Provider.Google), "app", "secret").Build().PostalizationClient);
        Assert.IsType<CSmtpOAuth2Sender>(CPostalizzatore.ConfiguraPostalizzatore().WithOAuth2_Gmail(Account, "app", "secret").Build().PostalizationClient);
        Assert.IsType<CMicrosoftGraphSender>(CPostalizzatore.ConfiguraPostalizzatore().WithOutlook(Account, "app").Build().PostalizationClient);
        Assert.IsType<CPostalizzatoreDocumentiPostali>(CPostalizzatore.ConfiguraPostalizzatore().WithDocumentiPostali(Flussi.LicenzaServizio(), "PRE").Build());
        Assert.IsType<CPostalizzatoreMultiDialogo>(CPostalizzatore.ConfiguraPostalizzatore().WithMultiDialogo(Flussi.LicenzaServizio(), "chiave", "Backend").Build());

        // An empty IMAP host raises ArgumentException and port 0 raises
        // ArgumentOutOfRangeException, both at configuration time; Build with no provider chosen
        // throws InvalidOperationException.
        Assert.Throws<ArgumentException>(() => CPostalizzatore.ConfiguraPostalizzatore().WithSmtpBasicAuth(Account, "segreta", "h", 25).AddImapConfiguration("", 143));
        Assert.Throws<ArgumentOutOfRangeException>(() => CPostalizzatore.ConfiguraPostalizzatore().WithSmtpBasicAuth(Account, "segreta", "h", 25).AddImapConfiguration("h", 0));
        Assert.Throws<InvalidOperationException>(() => CPostalizzatore.ConfiguraPostalizzatore().Build());
    }

    [Fact]
    public void ConfiguraPostalizzatore_per_tipo_e_suoi_errori()
    {
        var email = CPostalizzatore.ConfiguraPostalizzatore(1, new CParametriPostalizzatore { Licenza = new CLicenzaSmtpBasicAuth(Account, "segreta"), Host = "127.0.0.1", Port = 2525 });
        Assert.True(email.IsOk, email.descrizione);
        var postalizzatore = Assert.IsType<CPostalizzatoreEmail>(email.datoAggiuntivo);
        // Senza timeout il sender usa il proprio default, non 0 secondi.
        Assert.Equal(100, ((CMailSender)postalizzatore.PostalizationClient).TimeoutMailerInSecondi);

        Assert.IsType<CPostalizzatoreDocumentiPostali>(CPostalizzatore.ConfiguraPostalizzatore(2, new CParametriPostalizzatore { Licenza = Flussi.LicenzaServizio(), PrefissoXml = "PRE" }).datoAggiuntivo);
        Assert.IsType<CPostalizzatoreMultiDialogo>(CPostalizzatore.ConfiguraPostalizzatore(3, new CParametriPostalizzatore { Licenza = Flussi.LicenzaServizio(), ApiKey = "k", NomeApplicativo = "Backend" }).datoAggiuntivo);

        // Asserts a failed configuration returns no instance and hands back the result for message
        // checks.
        CEsitoOperazione Errore(int pTipo, CLicenza? pLicenza)
        {
            var esito = CPostalizzatore.ConfiguraPostalizzatore(pTipo, new CParametriPostalizzatore { Licenza = pLicenza, ApiKey = "k", NomeApplicativo = "n" });
            Assert.True(esito.IsErrore);
            Assert.Null(esito.datoAggiuntivo);
            return esito;
        }
        // Type codes 1, 2 and 3 are email, DocumentiPostali and MultiDialogo; 9 and 0 are
        // unsupported.
        Assert.StartsWith("Tipo postalizzatore non supportato o non configurato: 9.", Errore(9, Flussi.LicenzaServizio()).descrizione);
        Assert.Contains("Tipo postalizzatore non supportato", Errore(0, Flussi.LicenzaServizio()).descrizione);
        Assert.Contains("Licenza", Errore(2, null).descrizione);
        // A service licence with an empty password is rejected as invalid, and each provider
        // rejects the other provider's licence type.
        Assert.Contains("La licenza fornita non è valida", Errore(2, Flussi.LicenzaServizio(pPassword: "")).descrizione);
        Assert.Contains("Tipo Licenza non supportata da CPostalizzatoreDocumentiPostali", Errore(2, new CLicenzaSmtpBasicAuth(Account, "segreta")).descrizione);
        Assert.Contains("Tipo Licenza non supportata da CPostalizzatoreEmail", Errore(1, Flussi.LicenzaServizio()).descrizione);
    }

    private static CPostalizzatore Email() => new CPostalizzatoreEmail(new CLicenzaSmtpBasicAuth(Account, "segreta"), "127.0.0.1", 2525);
    private static CPostalizzatore DocumentiPostali() => new CPostalizzatoreDocumentiPostali(Flussi.LicenzaServizio());
    private static CPostalizzatore MultiDialogo(CLicenzaServizioPostalizzazione? pLicenza = null) => new CPostalizzatoreMultiDialogo(pLicenza ?? Flussi.LicenzaServizio(), "chiave", "Backend");

    /// <summary>
    /// Walks the result tree depth-first, the node before its sub-results, collecting the
    /// description of every error node and joining them with " | ", so a test can find a message
    /// however deep it sits.
    /// </summary>
    private static string Errori(CEsitoOperazione pEsito)
    {
        var messaggi = new List<string>();
        void Raccogli(CEsitoOperazione e) { if (e.IsErrore) messaggi.Add(e.descrizione); e.listaSottoEsiti.ForEach(Raccogli); }
        Raccogli(pEsito);
        return string.Join(" | ", messaggi);
    }

    [Fact]
    public void Valida_email_accetta_un_flusso_buono_e_rifiuta_le_violazioni()
    {
        var buono = Flussi.NuovoFlusso().Con(
            Flussi.InvioEmail("Avviso", Flussi.DestinatarioEmail("D1", "mario@esempio.it")),
            Flussi.InvioEmail("Convocazione", Flussi.DestinatarioEmail("D2", "anna@pec.esempio.it", TipoEmail.Certificata, "anna@esempio.it")));
        Assert.False(Email().Valida(buono).IsErrore, Errori(Email().Valida(buono)));

        var postale = Flussi.NuovoFlusso().Con(Flussi.InvioPostale(Flussi.DestinatarioPostale("P1")));
        Assert.Contains("non sono ammessi Invii di tipo CInvioPostale", Errori(Email().Valida(postale)));

        var senzaIndirizzo = Flussi.NuovoFlusso().Con(Flussi.InvioEmail("Avviso", Flussi.DestinatarioEmail("D1", "")));
        Assert.Contains("Indirizzo è un dato obbligatorio per CIndirizzoEmail", Errori(Email().Valida(senzaIndirizzo)));

        var senzaNotifiche = Flussi.DestinatarioEmail("D3", "luca@esempio.it");
        // A null notification list is accepted, not treated as an error.
        senzaNotifiche.Notifiche = null!;
        var conNotifiche = Flussi.InvioEmail("Convocazione", Flussi.DestinatarioEmail("D2", "anna@pec.esempio.it", TipoEmail.Certificata, "anna@esempio.it"), senzaNotifiche);
        Assert.False(Email().Valida(Flussi.NuovoFlusso().Con(conNotifiche)).IsErrore);

        var pec = new CIndirizzoEmail("anna@posta.pec.esempio.it");
        // Domain levels are the last two labels of the address, even with extra subdomains before
        // them.
        Assert.Equal(("it", "esempio"), (pec.DominioPrimoLivello, pec.DominioSecondoLivello));

        var conBollettino = Flussi.InvioEmail("Avviso", Flussi.DestinatarioEmail("D1", "mario@esempio.it"));
        conBollettino.AggiungiBollettino(new CBollettino("Condominio", eTipoBollettino.Postale896, "123", DateOnly.MaxValue, 10));
        // Attaching a payment slip to an email send makes validation fail.
        Assert.True(Email().Valida(Flussi.NuovoFlusso().Con(conBollettino)).IsErrore);
    }

    [Fact]
    public void Valida_documenti_postali_applica_affrancature_vettori_estensioni_e_limiti()
    {
        var buono = Flussi.NuovoFlusso().Con(
            Flussi.InvioPostale(Flussi.DestinatarioPostale("P1"), Flussi.DestinatarioPostale("P2", Affrancatura.RaccomandataAR, "anna@esempio.it", "3331234567")),
            Flussi.InvioEmail("Avviso", Flussi.DestinatarioEmail("D1", "mario@esempio.it")));
        Assert.False(DocumentiPostali().Valida(buono).IsErrore, Errori(DocumentiPostali().Valida(buono)));

        // SMS numbers with spaces are accepted by this provider.
        var sms = Flussi.NuovoFlusso().Con(Flussi.InvioSms("333 123 4567", "33312345678"));
        Assert.False(DocumentiPostali().Valida(sms).IsErrore, Errori(DocumentiPostali().Valida(sms)));

        var affrancatura = Flussi.NuovoFlusso().Con(Flussi.InvioPostale(Flussi.DestinatarioPostale("P1", Affrancatura.StessoGiorno20Km)));
        Assert.Contains("L'affrancatura 'StessoGiorno20Km' non è supportata", Errori(DocumentiPostali().Valida(affrancatura)));

        var destinatario = Flussi.DestinatarioPostale("P1");
        destinatario.Vettore = Vettore.Nexive;
        Assert.Contains("Il vettore postale 'Nexive' non è supportato", Errori(DocumentiPostali().Valida(Flussi.NuovoFlusso().Con(Flussi.InvioPostale(destinatario)))));

        var testo = Flussi.InvioPostale(Flussi.DestinatarioPostale("P1"));
        testo.AggiungiDocumento(new CDocumento(Flussi.NuovoPdf("nota.txt")));
        Assert.Contains("ha estensione '.txt'", Errori(DocumentiPostali().Valida(Flussi.NuovoFlusso().Con(testo))));

        // 2001 recipients exceed the 2,000 limit by one.
        var molti = Flussi.InvioPostale(Enumerable.Range(0, 2001).Select(i => Flussi.DestinatarioPostale("P" + i)).ToArray());
        Assert.Contains("supera il limite massimo consentito di 2.000", Errori(DocumentiPostali().Valida(Flussi.NuovoFlusso().Con(molti))));

        var datiAggiuntivi = Flussi.DestinatarioPostale("P1");
        datiAggiuntivi.DatiAggiuntivi = Enumerable.Range(1, 4).Select(i => new CCampoCustom("k" + i, "v" + i)).ToList();
        var esitoDati = DocumentiPostali().Valida(Flussi.NuovoFlusso().Con(Flussi.InvioPostale(datiAggiuntivi)));
        // Four extra custom fields give a warning rather than an error.
        Assert.Equal(EsitoOperazioneEnum.AVVISO, esitoDati.esito);

        var condominio = Flussi.NuovoFlusso(TipoFatturareA.Condominio).Con(Flussi.InvioPostale(Flussi.DestinatarioPostale("P1")));
        // Billing a condominium requires the Presso part of the address.
        condominio.FatturareA.Indirizzo.Presso = null;
        Assert.Contains("Presso è un dato obbligatorio", Errori(DocumentiPostali().Valida(condominio)));
    }

    [Fact]
    public void Valida_multidialogo_richiede_stesse_opzioni_di_stampa_flussi_omogenei_e_mittente_sms()
    {
        var licenza = Flussi.LicenzaServizio();
        licenza.IndirizzoPec = new CIndirizzoEmail("studio@pec.esempio.it", null, TipoEmail.Certificata);
        var buono = Flussi.NuovoFlusso().Con(
            Flussi.InvioPostale(Flussi.DestinatarioPostale("P1")),
            Flussi.InvioPostale(Flussi.DestinatarioPostale("P2", Affrancatura.Raccomandata)),
            Flussi.InvioEmail("Avviso", Flussi.DestinatarioEmail("D1", "anna@pec.esempio.it", TipoEmail.Certificata)));
        Assert.False(MultiDialogo(licenza).Valida(buono).IsErrore, Errori(MultiDialogo(licenza).Valida(buono)));

        // All postal sends in a flow must share print options; changing the colour of one breaks
        // that.
        buono.GetInvii<CInvioPostale>()[1].OpzioniStampa.Colore = Colore.Colore;
        Assert.Contains("Opzioni di Stampa diverse tra Invii Postali", Errori(MultiDialogo(licenza).Valida(buono)));

        // A certified email needs a PEC address on the licence; the default licence has none.
        Assert.Contains("Pec del Mittente", Errori(MultiDialogo().Valida(Flussi.NuovoFlusso().Con(Flussi.InvioEmail("Avviso", Flussi.DestinatarioEmail("D1", "anna@pec.esempio.it", TipoEmail.Certificata))))));

        var misto = Flussi.NuovoFlusso().Con(Flussi.InvioEmail("Avviso", Flussi.DestinatarioEmail("D1", "mario@esempio.it")), Flussi.InvioSms("3331234567"));
        // A flow may hold email and postal sends or SMS, never both.
        Assert.Contains("sia email/postali che sms", Errori(MultiDialogo().Valida(misto)));

        var senzaPrefisso = Flussi.LicenzaServizio();
        senzaPrefisso.Telefono = new CTelefono("3331234567");
        // The licence phone number used as SMS sender must carry the international prefix.
        Assert.Contains("col prefisso", Errori(MultiDialogo(senzaPrefisso).Valida(Flussi.NuovoFlusso().Con(Flussi.InvioSms("3331234567")))));
    }
}
