using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.ResponsesUnificate;

namespace Postalizzazione.OggettiPerFlusso.Emails
{
  /// <summary>
  /// Template for converting a CEmailMessage: Convert fixes the order of steps, and subclasses
  /// provide each step for their message type.
  /// </summary>
  internal abstract class CEmailMessageConverter
  {
    /// <summary>
    /// Istanzia l'oggetto del tipo corretto, responsabile della gestione del messaggio.
    /// </summary>
    protected abstract object IstanziaMessaggio();
    internal abstract CResponseStatoInvio ToResponseStatoInvio(object pMessage, string pIdInvio);
    internal abstract CResponseDettagliInvio ToResponseDettagliInvio(object pMessage, string pIdInvio);

    // svolgono il compito di convertire le proprietà di un oggetto CEmailMessage in proprietà dell'oggetto del tipo corretto.
    protected abstract void SetIdInvio(string pIdInvioHeader);
    protected abstract void SetFrom();
    protected abstract void SetReplyTo();
    protected abstract void SetTo();
    protected abstract void SetCc();
    protected abstract void SetBcc();
    protected abstract void SetSubject();
    protected abstract void SetBody();
    protected abstract object ProcessAttachment(CDocumento pDaAllegare);

    /// <summary>
    /// Il messaggio che verrà convertito.
    /// </summary>
    protected CEmailMessage MessageToConvert { get; set; }
    /// <summary>
    /// Il messaggio convertito.
    /// </summary>
    internal object? ConvertedMessage { get; set; }

    /// <summary>
    /// Converte un messaggio email nel formato appropriato.
    /// </summary>
    internal object Convert(CEmailMessage pMessage, string pIdInvioHeader)
    {
      // The source must be set before the instance is created, because every Set step reads both
      // properties.
      MessageToConvert = pMessage;
      ConvertedMessage = IstanziaMessaggio();

      // The send id is written first, before the address and body fields.
      SetIdInvio(pIdInvioHeader);

      SetFrom();
      SetReplyTo();
      SetTo();
      SetCc();
      SetBcc();
      SetSubject();

      // SetBody also attaches the attachments, since no separate step calls ProcessAttachment.
      SetBody();

      return ConvertedMessage;
    }
  }
}
