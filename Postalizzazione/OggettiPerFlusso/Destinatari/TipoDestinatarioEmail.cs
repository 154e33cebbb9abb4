/*
 * Email recipient field: To, Cc or Bcc; To is 0, the default.
 */
using Newtonsoft.Json;
using TMaxCommon;
using PersonalizzazioneJson;
using PersonalizzazioneJson.XmlProcessing;

namespace Postalizzazione.OggettiPerFlusso.Destinatari
{
  public enum TipoDestinatarioEmail
  {
    To, Cc, Bcc
  }
}
