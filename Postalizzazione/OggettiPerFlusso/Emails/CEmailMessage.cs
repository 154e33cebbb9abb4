using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.OggettiPerFlusso.Entità;

namespace Postalizzazione.OggettiPerFlusso.Emails
{
  /// <summary>
  /// Rappresenta un messaggio email univoco, la cui invocazione di metodi verrà smistata agli oggetti specifici in carico 
  /// della sua gestione.
  /// In questo modo il metodo che elabora la singola email non dovrà distinguere la tipologia di server impiegato,
  /// e potrà trattare il messaggio come un oggetto unico.
  /// </summary>
  internal class CEmailMessage
  {
    internal string? IdInvio { get; set; }
    internal CIndirizzoEmail FromAddress { get; set; }
    internal List<CIndirizzoEmail> ReplyToAddresses { get; set; } = new();
    internal List<CIndirizzoEmail> ToAddresses { get; set; } = new();
    internal List<CIndirizzoEmail> CcAddresses { get; set; } = new();
    internal List<CIndirizzoEmail> BccAddresses { get; set; } = new();
    internal string? Subject { get; set; }
    internal string Body { get; set; }
    internal bool IsBodyHtml { get; set; }
    /// <summary>
    /// The list can be null; converters enumerate it without a null check.
    /// </summary>
    internal List<CDocumento>? Allegati { get; set; } = new();
    internal DateTime? DataInvio { get; set; }
  }
}
