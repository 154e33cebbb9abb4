// Example: reads a parameter file, configures a postalizer with ConfiguraPostalizzatore(int, CParametriPostalizzatore),
// validates and sends a small flow, reads it back and prints every result.
//   dotnet run --project examples/Postalizzazione -- examples/Postalizzazione/email.json
using System.Text.Json;
using System.Text.Json.Serialization;
using Postalizzazione;
using Postalizzazione.Licenze;
using Postalizzazione.OggettiPerFlusso;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.OggettiPerFlusso.Invii;
using TMaxCommon;

// JsonStringEnumConverter lets the parameter file write enum values such as SmtpProtocol by name.
var opzioni = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
// args[0] is the parameter file path; running without it throws IndexOutOfRangeException.
var p = JsonSerializer.Deserialize<Parametri>(File.ReadAllText(args[0]), opzioni)!;

// Tipo 1 selects SMTP with basic authentication on the account address. Any other value selects
// the postalization service, which takes Username, a sender name with tax code, an address, a
// phone number (a fixed one when Telefono is absent) and the account address.
CLicenza licenza = p.Tipo == 1
    ? new CLicenzaSmtpBasicAuth(new CIndirizzoEmail(p.Account), p.Password)
    : new CLicenzaServizioPostalizzazione(p.Username!, p.Password, new CNominativo("Studio Rossi", "01234567890"), Indirizzo(), new CTelefono(p.Telefono ?? "+393331234567"), new CIndirizzoEmail(p.Account));
var parametri = new CParametriPostalizzatore
{
    Licenza = licenza, AmbienteTest = p.AmbienteTest, ApiKey = p.ApiKey!, NomeApplicativo = "Esempio", PrefissoXml = "ESEMPIO",
    Host = p.Host, Port = p.Port, SmtpProtocol = p.SmtpProtocol, IntervalloInviiInSecondi = 0,
    ImapAddress = p.ImapAddress, ImapPort = p.ImapPort, ImapProtocol = p.ImapProtocol
};

var configurazione = CPostalizzatore.ConfiguraPostalizzatore(p.Tipo, parametri);
Stampa(configurazione);
// The configured postalizer is expected in datoAggiuntivo; when it is not there, the program exits
// with 1.
if (configurazione.datoAggiuntivo is not CPostalizzatore postalizzatore) return 1;

string documento = Path.Combine(Path.GetTempPath(), "esempio-avviso.pdf");
// Writes a tiny file starting with a PDF header line to the temp folder, overwritten on each run,
// to attach to the invio.
File.WriteAllText(documento, "%PDF-1.4 avviso di esempio");
var flusso = new CFlusso { Descrizione = "Esempio", VettorePostaleDefault = Vettore.PosteItaliane };
flusso.FatturareA = new CFlusso_FatturareA
{
    Nominativo = new CNominativo("Studio Rossi", "01234567890"), Indirizzo = Indirizzo(),
    InfoContoCorrente = new CContoCorrente { Numero = "123456", Intestatario = "Studio Rossi", Iban = "IT60X0542811101000000123456" }
};
// The same Tipo choice pairs an email invio with an email recipient, or a postal invio with a
// paper recipient that has postage.
CInvioDocumentale invio = p.Tipo == 1
    ? new CInvioEmail { Oggetto = "Avviso di esempio", TestoPlain = "In allegato l'avviso." }
    : new CInvioPostale { OpzioniStampa = new COpzioniStampa() };
invio.AggiungiDocumento(new CDocumento(documento));
invio.AggiungiDestinatario(p.Tipo == 1
    ? new CDestinatarioEmail { Identificativo = "1", Nominativo = new CNominativo("Mario", "Rossi", "RSSMRA80A01H501U"), Email = new CIndirizzoEmail(p.Destinatario!) }
    : new CDestinatarioCartaceo { Identificativo = "1", Nominativo = new CNominativo("Mario", "Rossi", "RSSMRA80A01H501U"), Indirizzo = Indirizzo(), Affrancatura = Affrancatura.Prioritaria4 });
flusso.AggiungiInvio(invio);

// The validation result is only printed, so sending goes ahead whatever Valida reports.
Stampa(postalizzatore.Valida(flusso));
var invioFlusso = await postalizzatore.InviaAsync(flusso);
Stampa(invioFlusso);
// identificativo may hold several ids separated by newlines; only the first is used. A null
// identificativo passes null to GetFlussoAsync.
string? id = invioFlusso.identificativo?.Split('\n')[0];
Stampa(await postalizzatore.GetFlussoAsync(id));
// The exit code is 1 only when the send itself is an error; the read-back result does not affect
// it.
return invioFlusso.IsErrore ? 1 : 0;

// Each call builds a new instance with the same address, used for the sender, the billing party
// and the paper recipient.
static CIndirizzoPostale Indirizzo() => new() { Indirizzo = "Via Roma", Civico = "1", CAP = "00100", Comune = "Roma", Provincia = "RM", Presso = "Scala A" };

// Prints the result's ToString and its newline-separated ids joined by commas. Then each
// sub-result is printed recursively, indented two more spaces.
static void Stampa(CEsitoOperazione pEsito, string pRientro = "")
{
    Console.WriteLine($"{pRientro}{pEsito}{(pEsito.identificativo != null ? " [id " + pEsito.identificativo.Replace("\n", ", ") + "]" : "")}");
    foreach (var sottoEsito in pEsito.listaSottoEsiti)
        Stampa(sottoEsito, pRientro + "  ");
}

/// <summary>
/// System.Text.Json binds this positional record through its constructor. Property names in the
/// file must match the parameter names, case-sensitively with these options.
/// </summary>
record Parametri(int Tipo, string Account, string Password, string? Username, string? ApiKey, string? Telefono, bool AmbienteTest,
    string? Host, int Port, Postalizzazione.MailSenders.SecureSocketOptions SmtpProtocol,
    string? ImapAddress, int? ImapPort, Postalizzazione.MailSenders.SecureSocketOptions? ImapProtocol, string? Destinatario);
