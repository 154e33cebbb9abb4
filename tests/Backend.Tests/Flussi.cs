/*
 * Builders for the licences, flows, invii and recipients the backend tests send. Tests compose
 * them with Con and tweak single fields afterwards. Each builder returns a fresh object with fixed
 * test data. Every invio gets its own new PDF file, so sends never share a document unless a test
 * passes one path explicitly. Albero renders an esito and its sub-results as an indented tree for
 * assertion messages.
 */
using Postalizzazione.Licenze;
using Postalizzazione.OggettiPerFlusso;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.OggettiPerFlusso.Invii;

namespace Backend.Tests;

/// <summary>Licenze e flussi di prova, costruiti come li costruisce un chiamante.</summary>
public static class Flussi
{
    /// <summary>
    /// Each call makes its own folder under the temp path, named from the first 8 hex digits of a
    /// new Guid. Default names therefore never collide. The file holds only a PDF header line plus
    /// text, not a complete PDF.
    /// </summary>
    public static string NuovoPdf(string pNome = "documento.pdf")
    {
        string cartella = Path.Combine(Path.GetTempPath(), "test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(cartella);
        string percorso = Path.Combine(cartella, pNome);
        File.WriteAllText(percorso, "%PDF-1.4 documento di prova " + pNome);
        return percorso;
    }

    public static CIndirizzoPostale Indirizzo() => new() { Indirizzo = "Via Roma", Civico = "1", CAP = "00100", Comune = "Roma", Provincia = "RM", Presso = "Scala A" };

    public static CLicenzaServizioPostalizzazione LicenzaServizio(string pUtente = "studio", string pPassword = "segreta") =>
        new(pUtente, pPassword, new CNominativo("Studio Rossi", "01234567890"), Indirizzo(), new CTelefono("+393331234567"), new CIndirizzoEmail("studio@esempio.it"));

    /// <summary>
    /// FatturareA is always filled, with a Condominio name, address and bank account; pFatturazione
    /// only picks Tipo, which the MultiDialogo tests vary.
    /// </summary>
    public static CFlusso NuovoFlusso(TipoFatturareA pFatturazione = TipoFatturareA.Studio) => new()
    {
        Descrizione = "Flusso di prova",
        CodiceIdentificativoFlusso = "F-1",
        VettorePostaleDefault = Vettore.PosteItaliane,
        FatturareA = new CFlusso_FatturareA
        {
            Tipo = pFatturazione,
            Nominativo = new CNominativo("Condominio Aurora", "98765432109"),
            Indirizzo = Indirizzo(),
            InfoContoCorrente = new CContoCorrente { Numero = "123456", Intestatario = "Condominio Aurora", Iban = "IT60X0542811101000000123456" }
        }
    };

    /// <summary>
    /// With no pNotifica the recipient still gets an empty CIndirizzoEmail, never a null Email.
    /// </summary>
    public static CDestinatarioEmail DestinatarioEmail(string pId, string pIndirizzo, TipoEmail pTipo = TipoEmail.NonCertificata, string? pNotifica = null) => new()
    {
        Identificativo = pId,
        Nominativo = new CNominativo("Mario", "Rossi", "RSSMRA80A01H501U"),
        Email = new CIndirizzoEmail(pIndirizzo, null, pTipo),
        Notifiche = new CNotificheInvio { Email = pNotifica == null ? new() : new CIndirizzoEmail(pNotifica) }
    };

    public static CInvioEmail InvioEmail(string pOggetto, params CDestinatarioEmail[] pDestinatari)
    {
        var invio = new CInvioEmail { Oggetto = pOggetto, TestoPlain = "Testo di " + pOggetto, OggettoNotificaEmail = "Notifica: " + pOggetto, TestoNotificaEmail = "Le è stata inviata una PEC." };
        invio.AggiungiDocumento(new CDocumento(NuovoPdf()));
        foreach (var d in pDestinatari) invio.AggiungiDestinatario(d);
        return invio;
    }

    /// <summary>
    /// Both notification fields follow the same rule: a null argument gives an empty object, not
    /// null.
    /// </summary>
    public static CDestinatarioCartaceo DestinatarioPostale(string pId, Affrancatura pAffrancatura = Affrancatura.Prioritaria4, string? pNotificaEmail = null, string? pNotificaSms = null) => new()
    {
        Identificativo = pId,
        Nominativo = new CNominativo("Anna", "Bianchi", "BNCNNA80A41H501X"),
        Indirizzo = Indirizzo(),
        Affrancatura = pAffrancatura,
        Vettore = Vettore.PosteItaliane,
        Notifiche = new CNotificheInvio
        {
            Email = pNotificaEmail == null ? new() : new CIndirizzoEmail(pNotificaEmail),
            Telefono = pNotificaSms == null ? new() : new CTelefono(pNotificaSms)
        }
    };

    public static CInvioPostale InvioPostale(params CDestinatarioCartaceo[] pDestinatari)
    {
        var invio = new CInvioPostale { OpzioniStampa = new COpzioniStampa { Colore = Colore.BiancoNero, Impaginazione = Impaginazione.Fronte } };
        invio.AggiungiDocumento(new CDocumento(NuovoPdf()));
        foreach (var d in pDestinatari) invio.AggiungiDestinatario(d);
        return invio;
    }

    /// <summary>
    /// A Postale896 bollettino with a fixed customer code and amount; the MultiDialogo test checks
    /// that code in the payment it produces.
    /// </summary>
    public static CBollettino Bollettino() => new("Condominio Aurora", eTipoBollettino.Postale896, "123456789012345678", new DateOnly(2027, 1, 31), 120.50m)
    {
        Causale = "Rata condominiale gennaio",
        IndirizzoEsecutore = Indirizzo(),
        InfoContoCorrente = new CContoCorrente { Numero = "123456", Intestatario = "Condominio Aurora", Iban = "IT60X0542811101000000123456" }
    };

    /// <summary>
    /// Recipients are named S0, S1, … by position, one for each number passed.
    /// </summary>
    public static CInvioSMS InvioSms(params string[] pNumeri)
    {
        var invio = new CInvioSMS { Testo = "Promemoria assemblea" };
        for (int i = 0; i < pNumeri.Length; i++)
            invio.AggiungiDestinatario(new CDestinatarioSMS { Identificativo = "S" + i, Nominativo = new CNominativo("Luca", "Verdi", "VRDLCU80A01H501Z"), NumeroTelefono = new CTelefono(pNumeri[i]) });
        return invio;
    }

    /// <summary>L'albero dell'esito, un sotto-esito a riga, per i messaggi delle asserzioni.</summary>
    public static string Albero(this TMaxCommon.CEsitoOperazione pEsito, string pRientro = "")
        => pRientro + pEsito + "\n" + string.Concat(pEsito.listaSottoEsiti.Select(e => e.Albero(pRientro + "  ")));

    /// <summary>
    /// Adds the invii in argument order and returns the same flow so it can be chained after
    /// NuovoFlusso.
    /// </summary>
    public static CFlusso Con(this CFlusso pFlusso, params CInvio[] pInvii)
    {
        foreach (var invio in pInvii) pFlusso.AggiungiInvio(invio);
        return pFlusso;
    }
}
