/*
 * Bollettino types; Postale451 is 1, so Postale896 takes 2 by implicit increment.
 */
using Newtonsoft.Json;
using TMaxCommon;
using PersonalizzazioneJson;
using PersonalizzazioneJson.XmlProcessing;

namespace Postalizzazione.OggettiPerFlusso.Documenti
{
  /// <summary>
  /// Tipologia del Bollettino
  /// </summary>
  public enum eTipoBollettino
  {
    Postale451 = 1, Postale896
  }
}
