/*
 * Page layouts for printing; Bollettino is the layout used when encoding bollettini.
 */
using Newtonsoft.Json;
using TMaxCommon;
using PersonalizzazioneJson;
using PersonalizzazioneJson.XmlProcessing;

namespace Postalizzazione.OggettiPerFlusso.Documenti
{
  public enum Impaginazione
  {
    Fronte,
    FronteRetro,
    Libro,
    Bollettino
  }
}
