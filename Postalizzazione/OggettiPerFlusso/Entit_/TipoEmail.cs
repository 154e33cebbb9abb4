/*
 * Whether an email address is certified; NonCertificata is 0, the default.
 */
#region External Aliases

using CEsitoOperazione = TMaxCommon.CEsitoOperazione;
#endregion

using PersonalizzazioneJson;
using PersonalizzazioneJson.XmlProcessing;

namespace Postalizzazione.OggettiPerFlusso.Entità
{
  public enum TipoEmail
  {
    NonCertificata,
    Certificata
  }
}
