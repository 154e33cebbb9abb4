/*
 * Email tests over SMTP basic auth and IMAP against the local mail servers whose state lives under
 * the Stato folder. Sent messages are found by reading the SMTP server's saved .eml files and
 * matching their X-ID-Invio header against the ids returned by InviaAsync. Copies saved to the
 * IMAP Sent folder are counted from the Maildir on disk. The helpers are public because the Google
 * and Microsoft tests reuse the two-email flow and the lookup of received messages.
 */
using MimeKit;
using Postalizzazione;
using Postalizzazione.Licenze;
using Postalizzazione.MailSenders;
using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.OggettiPerFlusso.Invii;
using Postalizzazione.ResponsesUnificate;

namespace Backend.Tests;

/// <summary>Posta con SMTP (basic auth) e IMAP, contro gli stand-in avviati da stubs/avvia.sh.</summary>
[Collection("Posta")]
public class PostaSmtpTests
{
    /// <summary>
    /// Root folder of the mail servers' on-disk state; the smtp and imap subfolders are read
    /// directly.
    /// </summary>
    public const string Stato = "/tmp/backend-stubs";
    private static readonly CIndirizzoEmail Account = new("studio@esempio.it");

    /// <summary>
    /// SMTP on the local port 2525 without TLS; pImap false leaves out IMAP, so no copy is saved to
    /// Sent.
    /// </summary>
    public static CPostalizzatore Smtp(string pPassword = "segreta", bool pImap = true)
    {
        var builder = CPostalizzatore.ConfiguraPostalizzatore().WithSmtpBasicAuth(new CLicenzaSmtpBasicAuth(Account, pPassword), "127.0.0.1", 2525, SecureSocketOptions.None, 30, 0);
        return pImap ? builder.AddImapConfiguration("127.0.0.1", 143, SecureSocketOptions.Auto).Build() : builder.Build();
    }

    /// <summary>I messaggi ricevuti dallo stand-in SMTP con quell'X-ID-Invio.</summary>
    public static List<MimeMessage> Ricevuti(IEnumerable<string> pId)
        => Directory.GetFiles(Path.Combine(Stato, "smtp"), "*.eml").Select(f => MimeMessage.Load(f))
            .Where(m => pId.Contains(m.Headers["X-ID-Invio"])).ToList();

    /// <summary>
    /// Counts files under the account's Maildir Sent folder, ignoring the IMAP server's own
    /// dovecot-prefixed index files; a missing folder counts as zero.
    /// </summary>
    private static int CopieInviate()
    {
        string sent = Path.Combine(Stato, "imap", "studio@esempio.it", "Maildir", ".Sent");
        return Directory.Exists(sent) ? Directory.GetFiles(sent, "*", SearchOption.AllDirectories).Count(f => !Path.GetFileName(f).StartsWith("dovecot")) : 0;
    }

    /// <summary>
    /// Two email sends; the second goes to a certified address with a separate notification
    /// address, which is why three messages arrive.
    /// </summary>
    public static Postalizzazione.OggettiPerFlusso.CFlusso FlussoDueEmail() => Flussi.NuovoFlusso().Con(
        Flussi.InvioEmail("Avviso", Flussi.DestinatarioEmail("D1", "mario@esempio.it")),
        Flussi.InvioEmail("Convocazione", Flussi.DestinatarioEmail("D2", "anna@pec.esempio.it", TipoEmail.Certificata, "anna@esempio.it")));

    [Fact]
    public async Task Connessione_invio_lettura_ed_elenco_dalla_cartella_Sent()
    {
        var postalizzatore = Smtp();
        Assert.True((await postalizzatore.EffettuaConnessioneAsync()).IsOk);

        var esito = await postalizzatore.InviaAsync(FlussoDueEmail());
        Assert.True(esito.IsOk, esito.Albero());
        // The summary sub-result reports sent against expected mail count.
        Assert.Contains(esito.listaSottoEsiti, e => e.descrizione == "Inviate 3 mail su 3.");
        var id = esito.identificativo!.Split('\n');
        var ricevuti = Ricevuti(id);
        Assert.Equal(3, ricevuti.Count);
        Assert.All(ricevuti, m => Assert.Single(m.Attachments));
        // The notification copy goes to the secondary address and its subject gets the "Notifica:
        // " prefix.
        Assert.Contains(ricevuti, m => m.To.Mailboxes.Single().Address == "anna@esempio.it" && m.Subject == "Notifica: Convocazione");

        var flusso = await postalizzatore.GetFlussoAsync(id[1]);
        Assert.True(flusso.IsOk, flusso.ToString());
        var dettagli = Assert.IsType<CResponseDettagliInvio>(flusso.datoAggiuntivo);
        Assert.Equal("anna@pec.esempio.it", dettagli.Destinatari.Single().Recapito);

        // Equal start and end dates are accepted as a one-day range.
        var elenco = await postalizzatore.GetFlussiAsync(DateTime.Today, DateTime.Today);
        Assert.True(elenco.IsOk, elenco.ToString());
        Assert.Superset(id.ToHashSet(), ((CFlussiInviati)elenco.datoAggiuntivo!).Flussi.Select(f => f.IdInvio).ToHashSet());

        Assert.True((await postalizzatore.RevocaAutorizzazioneAsync()).IsOk);
    }

    [Fact]
    public async Task Lettura_ed_elenco_rifiutano_richieste_non_valide()
    {
        var postalizzatore = Smtp();
        var sconosciuto = await postalizzatore.GetFlussoAsync(Guid.NewGuid().ToString());
        Assert.True(sconosciuto.IsErrore);
        Assert.StartsWith("Flusso ", sconosciuto.descrizione);
        // A blank id is rejected before any lookup, with its own message.
        Assert.Equal("ID Invio non fornito.", (await postalizzatore.GetFlussoAsync("  ")).descrizione);

        var stato = await postalizzatore.GetFlussiAsync(pStato: (int)eStatoInvio.Consegnato);
        // Filtering by Consegnato is not possible over SMTP and yields a warning, not an error.
        Assert.Equal(TMaxCommon.EsitoOperazioneEnum.AVVISO, stato.esito);
        Assert.StartsWith("Lo stato di Consegnato non è disponibile", stato.descrizione);
        // An end date before the start date is an error.
        Assert.True((await postalizzatore.GetFlussiAsync(DateTime.Today, DateTime.Today.AddDays(-1))).IsErrore);
    }

    [Fact]
    public async Task Password_errata_e_invio_senza_imap()
    {
        var parametri = new CParametriPostalizzatore { Licenza = new CLicenzaSmtpBasicAuth(Account, "sbagliata"), Host = "127.0.0.1", Port = 2525, SmtpProtocol = SecureSocketOptions.None, IntervalloInviiInSecondi = 0 };
        // Type 1 of ConfiguraPostalizzatore builds the email postalizzatore; the instance arrives
        // in datoAggiuntivo.
        var errato = (CPostalizzatore)CPostalizzatore.ConfiguraPostalizzatore(1, parametri).datoAggiuntivo!;
        var connessione = await errato.EffettuaConnessioneAsync();
        Assert.True(connessione.IsErrore);

        int copie = CopieInviate();
        // Un documento costruito in memoria, senza percorso, è valido e parte come allegato.
        var invio = Flussi.InvioEmail("Senza copia", Flussi.DestinatarioEmail("D1", "mario@esempio.it"));
        invio.AggiungiDocumento(new CDocumento { NomeFile = "nota.txt", Estensione = ".txt", Contenuto = "nota in memoria"u8.ToArray() });
        var esito = await Smtp(pImap: false).InviaAsync(Flussi.NuovoFlusso().Con(invio));
        Assert.True(esito.IsOk, esito.Albero());
        Assert.Contains("nota.txt", Assert.Single(Ricevuti(esito.identificativo!.Split('\n'))).Attachments.Select(a => a.ContentDisposition.FileName));
        // Without IMAP nothing is added to the Sent folder.
        Assert.Equal(copie, CopieInviate());
    }

    [Fact]
    public async Task Un_invio_annullato_nella_pausa_tra_due_email_chiude_la_connessione()
    {
        // The last argument sets a five-second pause between emails; cancelling after one second
        // lands inside that pause, after the first mail.
        var postalizzatore = CPostalizzatore.ConfiguraPostalizzatore().WithSmtpBasicAuth(new CLicenzaSmtpBasicAuth(Account, "segreta"), "127.0.0.1", 2525, SecureSocketOptions.None, 30, 5).Build();
        using var annulla = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        var esito = await postalizzatore.InviaAsync(FlussoDueEmail(), annulla);
        Assert.True(esito.IsErrore);
        // Reads the private SmtpClient field by reflection; renaming that field in CSmtpSender
        // breaks this test.
        var client = (MailKit.Net.Smtp.SmtpClient)typeof(CSmtpSender).GetField("SmtpClient", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(postalizzatore.PostalizationClient)!;
        Assert.False(client.IsConnected);
    }
}
