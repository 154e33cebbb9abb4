/*
 * Describes either a person or a company. It counts as a natural person when name, surname and tax
 * code are all set, and as a legal entity when company name and VAT number are set. The display
 * name and fiscal code are built from whichever of the two applies.
 */
using Postalizzazione.ClassiStatiche;
using TMaxCommon;

namespace Postalizzazione.OggettiPerFlusso.Entità
{
  public class CNominativo : IValidabile
  {
    private string? _codiceFiscale;
    private string? _partitaIva;

    public string? Titolo { get; set; }
    public string? Nome { get; set; }
    public string? Cognome { get; set; }
    public string? RagioneSociale { get; set; }
    /// <summary>
    /// Both setters trim, so values set after construction are stored without surrounding spaces;
    /// null stays null.
    /// </summary>
    public string? CodiceFiscale { get => _codiceFiscale; set => _codiceFiscale = value?.Trim(); }
    public string? PartitaIva { get => _partitaIva; set => _partitaIva = value?.Trim(); }
    public bool IsGiuridica => (!string.IsNullOrEmpty(RagioneSociale) && !string.IsNullOrEmpty(PartitaIva));
    public bool IsFisica => (!string.IsNullOrEmpty(Nome) && !string.IsNullOrEmpty(Cognome) && !string.IsNullOrEmpty(CodiceFiscale));

    public CNominativo()
    { }
    /// <summary>
    /// pNome, pCognome and pCodiceFiscale must not be null, since Trim is called on them directly.
    /// </summary>
    public CNominativo(string pNome, string pCognome, string pCodiceFiscale, string? pPartivaIva = null, string? pTitolo = null)
    {
      Nome = pNome.Trim();
      Cognome = pCognome.Trim();
      CodiceFiscale = pCodiceFiscale.Trim();
      PartitaIva = pPartivaIva?.Trim();
      Titolo = pTitolo?.Trim();
    }
    public CNominativo(string pRagioneSociale, string pPartivaIva)
    {
      RagioneSociale = pRagioneSociale.Trim();
      PartitaIva = pPartivaIva.Trim();
    }

    /// <summary>
    /// The person form wins when both kinds apply. With Nome "A", Cognome "B", Titolo "T" and
    /// pAggiungiTitolo true, the result is "T A B". If neither kind is complete, the result is
    /// empty.
    /// </summary>
    public string GetDenominazione(string pSeparatore = " ", bool pAggiungiTitolo = false)
    {
      string vRisultato = string.Empty;
      if (IsFisica)
      {
        vRisultato += Nome;
        vRisultato += pSeparatore + Cognome;
        if (pAggiungiTitolo && !string.IsNullOrEmpty(Titolo)) vRisultato = Titolo + pSeparatore + vRisultato;
        return vRisultato;
      }
      if (IsGiuridica) return RagioneSociale;

      return vRisultato;
    }
    /// <summary>
    /// The tax code comes before the VAT number, so a person who also has a VAT number gets the tax
    /// code.
    /// </summary>
    public string GetCodificaFiscale()
    {
      if (!string.IsNullOrEmpty(CodiceFiscale)) return CodiceFiscale;
      if (!string.IsNullOrEmpty(PartitaIva)) return PartitaIva;
      return string.Empty;
    }
    /// <summary>
    /// Only checks that one of the two kinds is complete, not the format of the tax code or VAT
    /// number.
    /// </summary>
    public CEsitoOperazione IsValido()
    {
      CEsitoOperazione vEsito = new CEsitoOperazione("Validazione Nominativo", EsitoOperazioneEnum.OK);

      if (!IsGiuridica && !IsFisica)
        vEsito.AssegnaEsito(EsitoOperazioneEnum.ERRORE, "Nominativo non valido: specificare i dati di una persona fisica (Nome, Cognome, CodiceFiscale) o giuridica (RagioneSociale, PartitaIva).");

      return vEsito;
    }
  }
}
