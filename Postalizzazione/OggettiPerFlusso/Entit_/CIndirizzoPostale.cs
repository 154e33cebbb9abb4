/*
 * Holds a postal address, with "IT" as the default nation, and checks that its main fields are
 * filled in.
 */
using Postalizzazione.ClassiStatiche;
using TMaxCommon;

namespace Postalizzazione.OggettiPerFlusso.Entità
{
  public class CIndirizzoPostale : IValidabile
  {
    public string? Presso { get; set; }
    public string Indirizzo { get; set; }
    public string Civico { get; set; }
    public string CAP { get; set; }
    public string Comune { get; set; }
    public string Provincia { get; set; }
    public string? Regione { get; set; }
    public string Nazione { get; set; } = "IT";

    /// <summary>
    /// Joins only street and house number: "Via Roma" and "10" give "Via Roma 10" with the default
    /// separator. Presso, CAP and town are left out.
    /// </summary>
    public string GetIndirizzoCompleto(string pSep = " ")
    {
      return $"{Indirizzo}{pSep}{Civico}";
    }

    public CIndirizzoPostale()
    { }

    /// <summary>
    /// Each empty field among Indirizzo, Civico, CAP and Provincia adds its own error sub-result,
    /// so all gaps are reported together. Presso, Comune, Regione and Nazione are not checked.
    /// </summary>
    public CEsitoOperazione IsValido()
    {
      CEsitoOperazione vEsito = new CEsitoOperazione("Validazione Indirizzo Postale", EsitoOperazioneEnum.OK);

      if (string.IsNullOrEmpty(Indirizzo))
        vEsito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, CMessaggi.DatoObbligatorioMancante(GetType().Name, nameof(Indirizzo))), true);
      if (string.IsNullOrEmpty(Civico))
        vEsito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, CMessaggi.DatoObbligatorioMancante(GetType().Name, nameof(Civico))), true);
      if (string.IsNullOrEmpty(CAP))
        vEsito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, CMessaggi.DatoObbligatorioMancante(GetType().Name, nameof(CAP))), true);
      if (string.IsNullOrEmpty(Provincia))
        vEsito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, CMessaggi.DatoObbligatorioMancante(GetType().Name, nameof(Provincia))), true);

      return vEsito;
    }
  }
}
