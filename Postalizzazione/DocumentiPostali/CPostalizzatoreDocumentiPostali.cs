/*
 * Prepares a postal shipment for the Documenti Postali service. The flow is validated and then
 * turned into an XML send object carrying administrator, billing and recipient data, and its
 * document files are gathered in a temporary working folder. CompletaPreparazioneInvio runs a
 * fixed sequence: copy the source files in, giving clashing names a random suffix; split files
 * whose documents ask for different print codes; write Dati.xml; then zip the whole folder. Every
 * step reaches that folder through CartellaLavoro, and PostInvio deletes it. The class also
 * supplies the codes used for carrier, print options and slip type.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using Postalizzazione.ClassiStatiche;
using Microsoft.Extensions.Logging;
using Postalizzazione.Licenze;
using Postalizzazione.Notifiers;
using Postalizzazione.OggettiPerFlusso;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.OggettiPerFlusso.Invii;
using PersonalizzazioneJson.XmlProcessing;
using RalneVel;
using TMaxCommon;

namespace Postalizzazione.DocumentiPostali;

/// <summary>
/// Plugs the Documenti Postali service into the CPostalizzatore base. It overrides validation, the
/// building of the send object and the preparation of the archive, and it exposes the carriers,
/// postage types and notification channels this service accepts.
/// </summary>
public sealed class CPostalizzatoreDocumentiPostali : CPostalizzatore, IPostalizzatoreCartaceo
{
    /// <summary>
    /// Used as the start of the archive file name in ZipFiles. The constructor replaces it only
    /// when a non-empty prefix is passed.
    /// </summary>
    public string PrefissoXMLInvio { get; set; } = "DP";
    public override bool PrevedeFatturazione { get; protected set; } = true;

    /// <summary>
    /// A new list is built on every read, so any change a caller makes to the returned list is not
    /// kept.
    /// </summary>
    public override List<string> EstensioniFileGestite => new() { ".pdf", ".doc", ".docx" };

    public List<Vettore> VettoriPostaliConsentiti { get; } = new() { Vettore.PosteItaliane, Vettore.PostaPower, Vettore.ConsegnaUnicaOrdinaria, Vettore.ConsegnaUnicaUrgente };

    public List<Affrancatura> AffrancatureConsentite { get; } = new() { Affrancatura.Raccomandata, Affrancatura.Raccomandata1, Affrancatura.RaccomandataSpid, Affrancatura.RaccomandataAR, Affrancatura.Raccomandata1AR, Affrancatura.RaccomandataSpidAR, Affrancatura.Prioritaria4, Affrancatura.Prioritaria1 };

    public override List<eTipoNotifica> NotificheSupportate => new() { eTipoNotifica.Email, eTipoNotifica.Sms};

    public override List<Enum> InviiConNotifiche => new()
    {
        TipoEmail.Certificata, Affrancatura.Raccomandata, Affrancatura.Raccomandata1, Affrancatura.RaccomandataSpid,
        Affrancatura.RaccomandataAR, Affrancatura.Raccomandata1AR, Affrancatura.RaccomandataSpidAR, Affrancatura.Prioritaria4, Affrancatura.Prioritaria1
    };

    /// <summary>
    /// The API client must exist before SetSessionData and the timeout assignment, because both act
    /// on it. A null timeout falls back to the IClientApi default.
    /// </summary>
    public CPostalizzatoreDocumentiPostali(CLicenzaServizioPostalizzazione pLicenza, string? pPrefissoXml = null, string? pSessionData = null, int? pTimeoutInvioInSecondi = null, bool pAmbienteTest = false, ILogger? pLogger = null) : base(pLicenza, pAmbienteTest, pLogger)
    {
        if (!string.IsNullOrEmpty(pPrefissoXml))
            PrefissoXMLInvio = pPrefissoXml;

        PostalizationClient = CreaClientPostalizzazione();
        SetSessionData(pSessionData);
        ((IClientApi)PostalizationClient).TimeoutInvioInSecondi = pTimeoutInvioInSecondi ?? IClientApi.SEND_FLUSSI_DEFAULT_TIMEOUT_SECONDS;

        //notifiche: email e numero sms di notifica scritti nei destinatari della distinta.
        Notifier = new CNotifierNative<CInvioDocumentiPostali>(this, nameof(destinatario.external_sh_id), new()
        {
            [eTipoNotifica.Email] = nameof(destinatario.email),
            [eTipoNotifica.Sms] = nameof(destinatario.numerosms)
        });
        // Email and SMS notifications are also enabled for postal and email sends. The native
        // notifier reads the recipient id and contacts through the destinatario property names
        // given above.
        Notifier.AggiungiConfigurazione<CInvioPostale>([eTipoNotifica.Email, eTipoNotifica.Sms]);
        Notifier.AggiungiConfigurazione<CInvioEmail>([eTipoNotifica.Email, eTipoNotifica.Sms]);
    }

    #region Property interne
    private string? _CartellaLavoro { get; set; }
    /// <summary>
    /// Picks a unique folder under the system temp path on first read and recreates it on any later
    /// read if it is missing. Callers therefore never create it themselves. Creation failures
    /// surface as an IOException that wraps the original error.
    /// </summary>
    internal string CartellaLavoro
    {
        get
        {
            if (string.IsNullOrEmpty(_CartellaLavoro))
            {
                // Path.GetTempPath returns a path ending in a separator, so plain concatenation
                // gives a child folder such as the temp path followed by DP- and a new GUID.
                _CartellaLavoro = Path.GetTempPath() + "DP-" + Guid.NewGuid();
            }
            try
            {
                if (!Directory.Exists(_CartellaLavoro))
                {
                    Directory.CreateDirectory(_CartellaLavoro);
                }
            }
            catch (Exception e)
            {
                throw new IOException("Creazione cartella lavoro", e);
            }

            return _CartellaLavoro;
        }
    }
    /// <summary>
    /// Name of the XML file that CompletaPreparazioneInvio writes into the working folder; it ends
    /// up inside the zip alongside the documents.
    /// </summary>
    internal string NomeFileDati { get; } = "Dati.xml";
    #endregion

    #region Property interfacce
    bool IPostalizzatoreCartaceo.EnsureSameSet => false;
    public bool UsaLogo => false;
    public override List<eStatoInvio> StatiNonDisponibili => new() { eStatoInvio.Errore }; //Documenti Postali non ha stati errore.

    public IEnumMapper<Affrancatura> MapperAffrancature => new CMapperAffrancatureDocumentiPostali();
    #endregion

    #region Property override
    internal override IEnumMapper<TipoEmail> MapperEmail => new CMapperTipoEmailDocumentiPostali();
    #endregion

    #region Metodi interni
    /// <summary>
    /// Reports the outcome instead of throwing: a failed delete becomes an ERRORE result carrying
    /// the exception message. Reading CartellaLavoro recreates the folder when it is missing, so
    /// the existence check passes whenever the getter succeeds.
    /// </summary>
    private TMaxCommon.CEsitoOperazione EliminaCartellaLavoro()
    {
        var esito = new TMaxCommon.CEsitoOperazione("Eliminazione cartella lavoro");

        if (Directory.Exists(CartellaLavoro))
        {
            try
            {
                Directory.Delete(CartellaLavoro, true);
                esito.AssegnaEsito(TMaxCommon.EsitoOperazioneEnum.OK, TMaxCommon.TipoErroreEnum.Nessuno, "Cartella di lavoro eliminata correttamente.");
            }
            catch (Exception e)
            {
                esito.AssegnaEsito(TMaxCommon.EsitoOperazioneEnum.ERRORE, TMaxCommon.TipoErroreEnum.Nessuno,
                    "Errore durante l'eliminazione della cartella di lavoro: " + e.Message);
            }
        }

        return esito;
    }

    /// <summary>
    /// PosteItaliane and PostaPower share code 0, ConsegnaUnicaUrgente gives 8 and
    /// ConsegnaUnicaOrdinaria gives 9. A null or any other carrier throws, and a missing carrier
    /// appears as the text null in the message.
    /// </summary>
    public string CodificaStringaVettorePostale(Vettore? pVettore)
    {
        string vettore;
        switch (pVettore)
        {
            case Vettore.PosteItaliane:
            case Vettore.PostaPower:
                vettore = "0";
                break;
            case Vettore.ConsegnaUnicaUrgente:
                vettore = "8";
                break;
            case Vettore.ConsegnaUnicaOrdinaria:
                vettore = "9";
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(pVettore),
                    CMessaggi.VettorePostaleNonSupportato(pVettore?.ToString() ?? "null", nameof(CPostalizzatoreDocumentiPostali)));
        }

        return vettore;
    }

    /// <summary>
    /// Builds the print code from an optional c for colour plus a layout suffix. Colore with
    /// FronteRetro gives cfr, and Colore with Libro gives cl. A null or Fronte layout without
    /// colour gives f. Bollettino replaces the whole string with b, so the colour letter is dropped
    /// in that case.
    /// </summary>
    internal string CodificaStringaStampa(Colore? pColore, Impaginazione? pImpaginazione)
    {
        var stampa = string.Empty;
        if (pColore is Colore.Colore)
        {
            stampa += "c";
        }
        switch (pImpaginazione)
        {
            case Impaginazione.FronteRetro:
                stampa += "fr";
                break;
            case Impaginazione.Libro:
                stampa += "l";
                break;
            case Impaginazione.Bollettino:
                stampa = "b";
                break;
            case Impaginazione.Fronte:
            default:
                stampa += "f";
                break;
        }
        return stampa;
    }
    
    /// <summary>
    /// Only the two postal slip types are mapped, to 451 and 896; any other value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    internal string CodificaStringaTipoBollettino (eTipoBollettino pTipoBollettino)
    {
        string tipoBollettino;
        switch (pTipoBollettino)
        {
            case eTipoBollettino.Postale451:
                tipoBollettino = "451";
                break;
            case eTipoBollettino.Postale896:
                tipoBollettino = "896";
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(pTipoBollettino), CMessaggi.TipoBollettinoNonSupportato(pTipoBollettino.ToString()));
        }
        return tipoBollettino;
    }
    #endregion

    #region Metodi override pubblici
    /// <summary>
    /// Adds service limits on top of the base checks. Recipients are counted across all sends of
    /// the flow: 2500 gives an error, 1500 a warning and 999 nothing. Billing to a condominium also
    /// requires Presso and Comune in its address, since IstanziaOggettoPerInvio copies both into
    /// the Condominio element.
    /// </summary>
    public override CEsitoOperazione Valida(CFlusso pFlusso)
    {
        CEsitoOperazione esito = base.Valida(pFlusso);

        // Validazioni per Documenti Postali

        //Maggiore di 2000
        int numeroDestinatari = pFlusso.Invii.Sum(i => i.Destinatari.Count());
        if (numeroDestinatari > 2000)
        {
            esito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, $"Il numero di destinatari supera il limite massimo consentito di 2.000. Destinatari attuali: {numeroDestinatari}."), true);
        }
        //Maggiore o uguale a 1000
        else if (numeroDestinatari >= 1000)
        {
            esito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.AVVISO, $"DocumentiPostali raccomanda di limitare ad un massimo di 1.000 destinatari per distinta. Destinatari attuali: {numeroDestinatari}."), true);
        }

        //Fatturazione
        if (pFlusso.FatturareA?.Tipo == TipoFatturareA.Condominio)
        {
            if (string.IsNullOrEmpty(pFlusso.FatturareA.Indirizzo.Presso))
            {
                esito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE,
                    CMessaggi.DatoObbligatorioMancante("Condominio", "Presso", GetType().Name)), true);
            }

            if (string.IsNullOrEmpty(pFlusso.FatturareA.Indirizzo.Comune))
            {
                esito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE,
                    CMessaggi.DatoObbligatorioMancante("Condominio", "Comune", GetType().Name)), true);
            }
        }

        // The combined result, including the base-class findings, is logged before returning.
        Logger.LoggaDaEsitoOperazione(esito, "Validazione flusso");

        return esito;
    }

    /// <summary>
    /// Both checks only add warnings. The destinatario constructor reads just positions 0 to 2 of
    /// the extra data into libero1 to libero3, so a fourth item is not carried over. Keywords on
    /// SMS recipients are reported as unsupported.
    /// </summary>
    protected override CEsitoOperazione Valida(CInvio pInvio)
    {
        CEsitoOperazione esito = base.Valida(pInvio);

        //Un invio può avere al massimo tre campi personalizzabili per destinatario (libero1, libero2, libero3).
        if (pInvio.Destinatari.Any(d => d.DatiAggiuntivi.Count > 3))
        {
            esito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.AVVISO, "Documenti Postali consente un massimo di 3 dati aggiuntivi per destinatario (libero1, libero2 e libero3)."), true);
        }

        //Non supportato l'invio di Keywords negli invii SMS.
        if (pInvio is CInvioSMS invioSMS)
        {
            if (invioSMS.Destinatari.Any(d => d.Keywords.Count > 0))
            {
                esito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.AVVISO, "La valorizzazione delle keywords per i destinatari SMS non è supportata da Documenti Postali."), true);
            }
        }

        return esito;
    }
    #endregion

    #region Metodi override interni

    /// <summary>
    /// Builds the root send object from the flow and the licence. The billing type becomes STUDIO
    /// or CONDOMINIO, and any other type throws. The default carrier is coded by
    /// CodificaStringaVettorePostale, which throws for null or unsupported values. The
    /// administrator block comes entirely from licence data. Recipients and documents are not set
    /// in this method.
    /// </summary>
    internal override COggettoPerInvio IstanziaOggettoPerInvio(CFlusso pFlusso)
    {
        // Cast with as; the code below dereferences the result without a null check, relying on
        // the licence being the CLicenzaServizioPostalizzazione the constructor takes.
        var licenza = Licenza as CLicenzaServizioPostalizzazione;

        //Costruisco l'XML.
        var invio = new CInvioDocumentiPostali(this)
                {
                    fatturazione = pFlusso.FatturareA.Tipo switch
                    {
                        TipoFatturareA.Studio => "STUDIO",
                        TipoFatturareA.Condominio => "CONDOMINIO",
                        _ => throw new ArgumentOutOfRangeException("Tipo", $"Tipo di fatturazione non supportato: {pFlusso.FatturareA.Tipo}")
                    },
                    EsercizioID = pFlusso.CodiceIdentificativoBilancio,
                    codiceinvio = pFlusso.CodiceIdentificativoFlusso,
                    descrizioni = { interna = pFlusso.Descrizione },
                    vettore = CodificaStringaVettorePostale(pFlusso.VettorePostaleDefault),
                    emailNotifiche = licenza.EmailNotifiche?.Indirizzo
                };

        //Amministratore.
        var amministratore = new Amministratore
                             {
                                 idamministratore = licenza.Username,
                                 partitaIva = licenza.Nominativo.GetCodificaFiscale(),
                                 denominazione = licenza.Nominativo.GetDenominazione(),
                                 indirizzo = licenza.IndirizzoPostale.GetIndirizzoCompleto(),
                                 cap = licenza.IndirizzoPostale.CAP,
                                 localita = licenza.IndirizzoPostale.Presso,
                                 comune = licenza.IndirizzoPostale.Comune,
                                 provincia = licenza.IndirizzoPostale.Provincia,
                                 nazione = licenza.IndirizzoPostale.Nazione,
                                 cellulareAmm = licenza.Telefono?.Numero,
                                 emailAmm = licenza.IndirizzoEmail.Indirizzo,
                                 pecAmm = licenza.IndirizzoPec?.Indirizzo,
                                 emailRisposta = licenza.ReplyTo?.Indirizzo,
                             };
        invio.amministratore = amministratore;

        //Condominio.
        var condominio = new Condominio();
        if (pFlusso.FatturareA.Tipo is TipoFatturareA.Condominio)
        {
            condominio.codiceFiscale = pFlusso.FatturareA.Nominativo.GetCodificaFiscale();
            condominio.denominazione = pFlusso.FatturareA.Nominativo.GetDenominazione();
            condominio.indirizzo = pFlusso.FatturareA.Indirizzo.GetIndirizzoCompleto();
            condominio.cap = pFlusso.FatturareA.Indirizzo.CAP;
            condominio.localita = pFlusso.FatturareA.Indirizzo.Presso;
            condominio.comune = pFlusso.FatturareA.Indirizzo.Comune;
            condominio.provincia = pFlusso.FatturareA.Indirizzo.Provincia;
            condominio.nazione = pFlusso.FatturareA.Indirizzo.Nazione;
            condominio.iban = pFlusso.FatturareA.InfoContoCorrente.Iban;
        }

        invio.condominio = condominio;

        return invio;
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task holding the zip path. Order
    /// matters: RinominaFilesDoppi copies the sources into the working folder and fixes clashing
    /// names, and UniformaFilesEOpzioniStampa then works on those copies. The XML is written before
    /// ZipFiles lists the folder, so it is included in the archive.
    /// </summary>
    internal override Task<Object> CompletaPreparazioneInvio(COggettoPerInvio pOggettoPerInvio, CancellationTokenSource? pCancellationToken = null)
    {
        var invio = pOggettoPerInvio as CInvioDocumentiPostali;

        //Rinomino i documenti che sono multipli e quelli che hanno opzioni di stampa diverse con stesso nome.
        RinominaFilesDoppi(invio);

        //Tutti i documenti con medesimo nome devono avere uguali opzioni di stampa, aggiungo i suffissi se non sono uguali le opzioni di stampa.
        UniformaFilesEOpzioniStampa(invio);

        //Creo XML.
        string strDati = ((IXmlImportExport)invio).GeneraXml(invio, "postalizzazione");
        File.WriteAllText(Path.Combine(CartellaLavoro, NomeFileDati), strDati, System.Text.Encoding.UTF8);

        return Task.FromResult((Object)ZipFiles());
    }

    /// <summary>
    /// Deletes the working folder, zip included, and returns the outcome of that deletion.
    /// </summary>
    protected override TMaxCommon.CEsitoOperazione PostInvio()
    {
        return EliminaCartellaLavoro();
    }

    internal override CApiClientDocumentiPostali CreaClientPostalizzazione()
    {
        return new CApiClientDocumentiPostali(this, new CHttpCommunicatorHttpClient(), Logger);
    }
    #endregion

    #region Metodi privati
    /// <summary>
    /// Copies every referenced source file into the working folder once. Documents are looked up by
    /// original path, so several recipients sharing one file produce a single copy. Distinct paths
    /// are then grouped by bare file name. A lone path keeps its name. A clash, such as two folders
    /// each holding lettera.pdf, gives each path its own copy named lettera-xxxxxxxx.pdf, and every
    /// document pointing at that path takes the new nomeFile. Documents with no original path are
    /// skipped.
    /// </summary>
    internal void RinominaFilesDoppi(CInvioDocumentiPostali pOggInvio)
    {
        var documentiDuplicati = pOggInvio.destinatari
            .SelectMany(d => d.documentiPersonali)
            .Where(doc => !string.IsNullOrEmpty(doc.PercorsoOriginale))
            .ToLookup(doc => doc.PercorsoOriginale!);

        foreach (var percorso in documentiDuplicati.Select(g => g.Key).GroupBy(percorso => Path.GetFileName(percorso)))
        {
            var percorsi = percorso.ToList();
            if (percorsi.Count > 1)
            {
                foreach (var percorsoSingolo in percorsi)
                {
                    // The suffix is the first eight hex characters of a GUID formatted without
                    // hyphens.
                    var suffisso = Guid.NewGuid().ToString("N")[..8];
                    var nomeFileTemp = Path.GetFileNameWithoutExtension(percorsoSingolo) + "-" + suffisso + Path.GetExtension(percorsoSingolo);
                    var percorsoFinale = Path.Combine(CartellaLavoro, nomeFileTemp);

                    File.Copy(percorsoSingolo, percorsoFinale, overwrite: true);

                    foreach (var documento in documentiDuplicati[percorsoSingolo])
                    {
                        documento.nomeFile = nomeFileTemp;
                    }
                }
            }
            else
            {
                // Single takes the only path in the group; the documents' names are left unchanged
                // here.
                var percorsoSingolo = percorsi.Single();
                var nomeFile = Path.GetFileName(percorsoSingolo);
                var percorsoFinale = Path.Combine(CartellaLavoro, nomeFile);
                File.Copy(percorsoSingolo, percorsoFinale, overwrite: true);
            }
        }
    }

    /// <summary>
    /// Documents are grouped by their current nomeFile, and a group with a single stampa value is
    /// left alone. If lettera.pdf is used with f and with cfr, each document becomes lettera-f.pdf
    /// or lettera-cfr.pdf, one copy is made per code, and lettera.pdf itself is removed. This
    /// relies on RinominaFilesDoppi having copied the files in first.
    /// </summary>
    internal void UniformaFilesEOpzioniStampa(CInvioDocumentiPostali pOggInvio)
    {
        // Prendiamo tutti i documenti di tutti i destinatari con percorso originale non nullo e raggruppiamo per nomeFile
        var documentiConTest = pOggInvio.destinatari
            .SelectMany(d => d.documentiPersonali)
            .Where(doc => !string.IsNullOrEmpty(doc.PercorsoOriginale))
            .GroupBy(doc => doc.nomeFile.ToString());

        foreach (var documentiGruppo in documentiConTest)
        {
            // Verifichiamo che tutti i documenti del gruppo abbiano la stessa opzione "stampa"
            var distinctStampe = documentiGruppo.Select(doc => doc.stampa).Distinct().ToList();
            if (distinctStampe.Count > 1)
            {
                // Se l'opzione "stampa" differisce, rinominiamo i documenti in questo gruppo
                foreach (var documento in documentiGruppo)
                {
                    var nomeInizialeFile = documento.nomeFile.ToString();
                    var nuovoNominativo = Path.GetFileNameWithoutExtension(nomeInizialeFile) + "-" + documento.stampa +  Path.GetExtension(nomeInizialeFile);
                    documento.nomeFile = nuovoNominativo;

                    //Rinomino l'attuale file con il nuovo nome.
                    var percorsoAttuale = Path.Combine(CartellaLavoro, nomeInizialeFile);
                    var percorsoNuovo = Path.Combine(CartellaLavoro, nuovoNominativo);
                    // Each print code gets its own copy of the shared file. Later documents with
                    // the same code find the target already present and only update their name.
                    if (File.Exists(percorsoAttuale) && !File.Exists(percorsoNuovo))
                    {
                        File.Copy(percorsoAttuale, percorsoNuovo);
                    }
                }
                // The shared copy is no longer named by any document.
                File.Delete(Path.Combine(CartellaLavoro, documentiGruppo.Key));
            }
        }
    }

    /// <summary>
    /// Packs every file currently in the working folder into one archive and returns its full path.
    /// The archive is named prefix-yyyyMMddHHmmss.zdp1 from local time and sits inside that same
    /// folder, so PostInvio removes it too.
    /// </summary>
    internal string ZipFiles()
    {
        //Comprimo i file nella cartella.
        string file = Path.Combine(CartellaLavoro, PrefissoXMLInvio + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".zdp1");

        // The listing is taken before the archive file is created, so the archive never includes
        // itself.
        string[] fileNamesForSruCollect = Directory.GetFiles(CartellaLavoro);
        using (FileStream zipFileStream = new FileStream(file, FileMode.Create))
        {
            using (ZipArchive archive = new ZipArchive(zipFileStream, ZipArchiveMode.Create))
            {
                foreach (string filename in fileNamesForSruCollect)
                {
                    // Entries are stored flat under their bare file names, without folder paths.
                    archive.CreateEntryFromFile(filename, Path.GetFileName(filename));
                }
            }
        }

        return file;
    }
    #endregion
}

/// <summary>
/// Recipient element of the send XML. The notifier set up in the CPostalizzatoreDocumentiPostali
/// constructor finds the recipient id, email and SMS number through the names of external_sh_id,
/// email and numerosms.
/// </summary>
internal class destinatario
{
    public CDataSection denominazione { get; set; } = new CDataSection();
    public string? tiporiga { get; set; }
    public string? titolo { get; set; }
    public string? libero1 { get; set; }
    public string? libero2 { get; set; }
    public string? libero3 { get; set; }
    public CDataSection? indirizzo { get; set; }
    public string? cap { get; set; }
    public CDataSection? localita { get; set; }
    public CDataSection? comune { get; set; }
    public string? provincia { get; set; }
    public string? nazione { get; set; }
    public string? codice_fiscale { get; set; }
    public string? email { get; set; }
    public CDataSection? oggetto { get; set; }
    public CDataSection? testo { get; set; }
    public string? numerosms { get; set; }
    public CDataSection? testosms { get; set; }
    public string? external_sh_id { get; set; }
    /// <summary>
    /// Starts empty rather than null, so the SelectMany calls over all recipients' documents also
    /// work for recipients with no documents.
    /// </summary>
    public List<documento> documentiPersonali { get; set; } = new List<documento>();

    public destinatario()
    {
    }

    /// <summary>
    /// Sets only the name, id, tax code and free fields; the address, contacts and documents are
    /// not set by this constructor. Missing extra data items leave the matching libero field null.
    /// </summary>
    public destinatario(CDestinatario pDestinatario)
    {
        denominazione = pDestinatario.Nominativo.GetDenominazione();
        external_sh_id = pDestinatario.Identificativo;
        libero1 = pDestinatario.DatiAggiuntivi.ElementAtOrDefault(0)?.Valore;
        libero2 = pDestinatario.DatiAggiuntivi.ElementAtOrDefault(1)?.Valore;
        libero3 = pDestinatario.DatiAggiuntivi.ElementAtOrDefault(2)?.Valore;
        codice_fiscale = pDestinatario.Nominativo.GetCodificaFiscale();
    }
}
