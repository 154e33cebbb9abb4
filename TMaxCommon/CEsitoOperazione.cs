/*
 * Models an operation's result as a severity, an error code, a description and a tree of child
 * results. Constructors and static factories build results. The main AssegnaEsito overload
 * overwrites severity, code and description in place and returns the same instance, so calls can
 * be chained. AggiungiSottoEsito attaches a child and, by default, raises the parent to the
 * child's severity when the child is worse. IsOk also counts warnings as success.
 */
namespace TMaxCommon;

/// <summary>
/// Esito di un'operazione: esito, codice di errore, descrizione ed eventuali sotto-esiti.
/// </summary>
public enum EsitoOperazioneEnum
{
    /// <summary>
    /// Gravità ranks this between OK and AVVISO. Propagating an undefined child onto an OK parent
    /// therefore marks the parent undefined.
    /// </summary>
    NonDefinito,
    OK,
    AVVISO,
    ERRORE
}

public enum TipoErroreEnum
{
    Nessuno,
    Generico
}

public class CEsitoOperazione
{
    #region Proprietà
    public string titolo { get; set; } = string.Empty;
    /// <summary>
    /// A new result starts as OK, so a parent with no children, or only OK children, stays
    /// successful.
    /// </summary>
    public EsitoOperazioneEnum esito { get; set; } = EsitoOperazioneEnum.OK;
    public TipoErroreEnum codiceErrore { get; set; } = TipoErroreEnum.Nessuno;
    public string descrizione { get; set; } = string.Empty;
    public string? identificativo { get; set; }
    public object? datoAggiuntivo { get; set; }
    /// <summary>
    /// Initialised empty, so AggiungiSottoEsito can add to it without a null check.
    /// </summary>
    public List<CEsitoOperazione> listaSottoEsiti { get; set; } = new();

    /// <summary>
    /// Vero per esiti positivi e per gli avvisi.
    /// </summary>
    public bool IsOk => esito == EsitoOperazioneEnum.OK || esito == EsitoOperazioneEnum.AVVISO;
    public bool IsErrore => esito == EsitoOperazioneEnum.ERRORE;
    #endregion

    #region Costruttori
    public CEsitoOperazione() { }

    public CEsitoOperazione(string titolo) => this.titolo = titolo;

    public CEsitoOperazione(string titolo, EsitoOperazioneEnum esito, TipoErroreEnum codiceErrore = TipoErroreEnum.Nessuno, string descrizione = "") : this(titolo)
    {
        this.esito = esito;
        this.codiceErrore = codiceErrore;
        this.descrizione = descrizione;
    }

    public CEsitoOperazione(EsitoOperazioneEnum esito, string descrizione) : this(string.Empty, esito, TipoErroreEnum.Nessuno, descrizione) { }

    public CEsitoOperazione(EsitoOperazioneEnum esito, TipoErroreEnum codiceErrore, string descrizione) : this(string.Empty, esito, codiceErrore, descrizione) { }
    #endregion

    #region Metodi
    /// <summary>
    /// Aggiunge sempre il sotto-esito; con pPropaga l'esito del padre diventa il peggiore dei due.
    /// </summary>
    public void AggiungiSottoEsito(CEsitoOperazione? pSottoEsito, bool pPropaga = true)
    {
        if (pSottoEsito == null)
            return;

        listaSottoEsiti.Add(pSottoEsito);

        // Worked example: an AVVISO parent (2) that gets an ERRORE child (3) becomes ERRORE, while
        // an OK child (0) leaves it AVVISO. The parent's code and description never change here.
        if (pPropaga && Gravità(pSottoEsito.esito) > Gravità(esito))
            esito = pSottoEsito.esito;
    }

    public CEsitoOperazione AssegnaEsito(EsitoOperazioneEnum esito, TipoErroreEnum codiceErrore, string descrizione, string? dettaglio = null)
    {
        this.esito = esito;
        this.codiceErrore = codiceErrore;
        // The detail follows after one space: ("Invio fallito", "timeout") gives "Invio fallito
        // timeout".
        this.descrizione = string.IsNullOrEmpty(dettaglio) ? descrizione : descrizione + " " + dettaglio;
        return this;
    }

    /// <summary>
    /// Keeps the current codiceErrore, so only severity and description change.
    /// </summary>
    public CEsitoOperazione AssegnaEsito(EsitoOperazioneEnum esito, string descrizione)
        => AssegnaEsito(esito, codiceErrore, descrizione);

    /// <summary>
    /// Always sets ERRORE but keeps the existing codiceErrore, so a result that is still Nessuno
    /// stays Nessuno. The prefix is joined to the message with no separator.
    /// </summary>
    public void AssegnaEsitoDaEccezione(Exception pEccezione, string? pPrefisso = null)
        => AssegnaEsito(EsitoOperazioneEnum.ERRORE, codiceErrore, (pPrefisso ?? string.Empty) + pEccezione.Message);

    /// <summary>
    /// Copies only severity, code and description. The other result's titolo, identificativo,
    /// datoAggiuntivo and sub-results are not copied.
    /// </summary>
    public void AssegnaEsitoDaAltraOperazione(CEsitoOperazione pAltraOperazione)
        => AssegnaEsito(pAltraOperazione.esito, pAltraOperazione.codiceErrore, pAltraOperazione.descrizione);

    public static CEsitoOperazione CreaEsitoOK() => new(EsitoOperazioneEnum.OK, string.Empty);

    public static CEsitoOperazione CreaEsitoAvviso(string pstrDescrizione) => new(EsitoOperazioneEnum.AVVISO, pstrDescrizione);

    public static CEsitoOperazione CreaEsitoErrore(string pstrDescrizione) => new(EsitoOperazioneEnum.ERRORE, pstrDescrizione);

    /// <summary>
    /// With an empty titolo, CreaEsitoErrore("x") prints "ERRORE:  - x", with two spaces before the
    /// dash.
    /// </summary>
    public override string ToString()
    {
        var testo = $"{esito}: {titolo}";
        if (!string.IsNullOrEmpty(descrizione))
            testo += " - " + descrizione;
        return testo;
    }

    /// <summary>
    /// Any value outside the named cases falls into the default arm and ranks with ERRORE.
    /// </summary>
    private static int Gravità(EsitoOperazioneEnum pEsito) => pEsito switch
    {
        EsitoOperazioneEnum.OK => 0,
        EsitoOperazioneEnum.NonDefinito => 1,
        EsitoOperazioneEnum.AVVISO => 2,
        _ => 3
    };
    #endregion
}

/// <summary>
/// Esito che porta in datoAggiuntivo un dato del tipo T.
/// </summary>
public class CEsitoOperazione<T> : CEsitoOperazione
{
    /// <summary>
    /// Throws InvalidCastException when datoAggiuntivo holds another type. A null value gives null
    /// for a reference or nullable T, but throws NullReferenceException for a non-nullable value
    /// type.
    /// </summary>
    public T GetdatoAggiuntivoTipizzato() => (T)datoAggiuntivo!;

    /// <summary>
    /// Hides the base factory so the error comes back typed. titolo stays empty and codiceErrore
    /// stays Nessuno.
    /// </summary>
    public static new CEsitoOperazione<T> CreaEsitoErrore(string pstrDescrizione)
        => new() { esito = EsitoOperazioneEnum.ERRORE, descrizione = pstrDescrizione };
}
