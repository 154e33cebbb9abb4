using Newtonsoft.Json;
using TMaxCommon;
using PersonalizzazioneJson;
using PersonalizzazioneJson.XmlProcessing;

namespace Postalizzazione.OggettiPerFlusso.Destinatari
{
  // Declared outside of CDestinatarioCartaceo so in the future maybe can be easily changed
  // to allow each postalizzator to declare different sets of Affrancatura
  public enum Affrancatura
  {
    /// <summary>
    /// At -1, Sconosciuta stays outside the 0–12 range of real postage types, so their numeric
    /// values are unchanged.
    /// </summary>
    Sconosciuta = -1, // SDK v. 4.57 - nuova modalità di codifica

    /// <summary>
    /// Numbers are explicit, and changing them alters stored or mapped values.
    /// </summary>
    Prioritaria4 = 0,
    Prioritaria1 = 1,
    DepositoInCassetta = 2,
    DepositoInCassettaEspresso = 3,
    Raccomandata = 4,
    Raccomandata1 = 5,
    RaccomandataAR = 6,
    Raccomandata1AR = 7,
    RaccomandataSpid = 8,
    RaccomandataSpidAR = 9,
    StessoGiorno20Km = 10,
    StessoGiornoOltre20Km = 11,
    MultiBox = 12
  }
}
