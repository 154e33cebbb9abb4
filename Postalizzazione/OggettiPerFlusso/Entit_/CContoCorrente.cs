/*
 * Holds a bank account's number, holder and IBAN, and checks that none of the three is empty.
 */
using Postalizzazione.ClassiStatiche;
using TMaxCommon;

namespace Postalizzazione.OggettiPerFlusso.Entità
{
  public class CContoCorrente : IValidabile
  {
    public string Numero { get; set; }
    public string Intestatario { get; set; }
    public string Iban { get; set; }


    public CContoCorrente()
    { }

    /// <summary>
    /// The three checks are independent, so an account with all fields missing gets three error
    /// sub-results under one result, not just the first. No format check is made on the IBAN.
    /// </summary>
    public CEsitoOperazione IsValido()
    {
      CEsitoOperazione vEsito = new CEsitoOperazione("Validazione Conto Corrente", EsitoOperazioneEnum.OK);

      if (string.IsNullOrEmpty(Numero))
        vEsito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, CMessaggi.DatoObbligatorioMancante(GetType().Name, nameof(Numero))), true);
      if (string.IsNullOrEmpty(Intestatario))
        vEsito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, CMessaggi.DatoObbligatorioMancante(GetType().Name, nameof(Intestatario))), true);
      if (string.IsNullOrEmpty(Iban))
        vEsito.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, CMessaggi.DatoObbligatorioMancante(GetType().Name, nameof(Iban))), true);

      return vEsito;
    }
  }
}
