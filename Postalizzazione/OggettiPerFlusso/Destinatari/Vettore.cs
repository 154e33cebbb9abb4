/*
 * Carriers a shipment can travel with, numbered explicitly from 0 for PosteItaliane to 9 for
 * ConsegnaUnicaOrdinaria.
 */
using Newtonsoft.Json;
using TMaxCommon;
using PersonalizzazioneJson;
using PersonalizzazioneJson.XmlProcessing;

namespace Postalizzazione.OggettiPerFlusso.Destinatari
{
  public enum Vettore
  {
    PosteItaliane = 0,
    Nexive = 1,
    Bartolini = 2,
    SDA = 3,
    GLS = 4,
    UPS = 5,
    TNT = 6,
    PostaPower = 7,
    ConsegnaUnicaUrgente = 8,
    ConsegnaUnicaOrdinaria = 9
  }
}
