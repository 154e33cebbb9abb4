/*
 * Overall states of an invio, numbered in steps of ten from DaValidare (10) to Consegnato (80),
 * which leaves room between neighbouring states.
 */
using MimeKit;
using Newtonsoft.Json;
using PersonalizzazioneJson;
using PersonalizzazioneJson.XmlProcessing;
using TMaxCommon;
using Newtonsoft.Json.Converters;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.OggettiPerFlusso.Entità;

namespace Postalizzazione.OggettiPerFlusso.Invii
{
  public enum eStatoInvio
  {
    /// <summary>
    /// Zero is the default value of an unset eStatoInvio field, so it reads as ND.
    /// </summary>
    ND = 0,

    DaValidare = 10,
    DaConfermare = 20,
    Annullato = 30,
    InLavorazione = 40,
    Errore = 50,
    Inviato = 60,
    ConsegnatoParzialmente = 70,
    Consegnato = 80
  }
}
