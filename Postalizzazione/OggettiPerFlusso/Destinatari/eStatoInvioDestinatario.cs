using Newtonsoft.Json;
using System;
using TMaxCommon;
using PersonalizzazioneJson;
using PersonalizzazioneJson.XmlProcessing;

namespace Postalizzazione.OggettiPerFlusso.Destinatari
{
  /// <summary>
  /// Enum per definire gli stati di avanzamento del flusso
  /// </summary>
  public enum eStatoInvioDestinatario
  {
    /// <summary>
    /// ND is zero, the state of an unset field. The delivery steps come in progress order up to
    /// Consegnato, with Annullato and Errore listed after them.
    /// </summary>
    ND = 0,
    InAttesaLavorazione = 1,
    InLavorazione = 2,
    Inviato = 3,
    InConsegna = 4,
    Consegnato = 5,
    Annullato = 6, // Uniformizzato con la Ricezione dei Messaggi per SMS
    Errore = 7
  }
}
