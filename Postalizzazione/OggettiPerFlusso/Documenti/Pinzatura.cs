/*
 * Binding options for printed documents: none, staple or glue; Nessuna is the default.
 */
using Newtonsoft.Json;
using TMaxCommon;
using PersonalizzazioneJson;
using PersonalizzazioneJson.XmlProcessing;

namespace Postalizzazione.OggettiPerFlusso.Documenti
{
  public enum Pinzatura
  { 
    Nessuna,
    Graffetta,
    Colla
  }
}
