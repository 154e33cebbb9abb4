/*
 * Fills a Microsoft Graph Message from a CEmailMessage through the steps of the base Convert.
 * IstanziaMessaggio creates the Message held in ConvertedMessage, then each Set method casts it
 * back and copies one part of MessageToConvert, and SetBody also turns every CDocumento into a
 * file attachment through ProcessAttachment. The two To methods work the other way, reading Graph
 * messages to build the unified send-status and per-recipient responses.
 */
using Microsoft.Graph.Models;
using MimeKit;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.OggettiPerFlusso.Invii;
using Postalizzazione.ResponsesUnificate;

namespace Postalizzazione.OggettiPerFlusso.Emails
{
  /// <summary>
  /// Converte un oggetto CEmailMessage nell'oggetto specifico per il client Graph, sia incapsulandone le relative informazioni,
  /// sia operando il mapping delle proprietà.
  /// </summary>
  internal sealed class CEmailMessageGraphConverter : CEmailMessageConverter
  {
    protected override Message IstanziaMessaggio()
    {
      return new Message();
    }

    internal override CResponseStatoInvio ToResponseStatoInvio(object pMessage, string pIdInvio)
    {
      // Only a single Graph Message is accepted. The status is set to Inviato and the subject
      // becomes the description. A missing SentDateTime leaves DataInvio null; otherwise it is
      // converted to local time.
      if (pMessage is not Message vMessaggio)
        throw new ArgumentException("Il tipo di messaggio email non è valido.", nameof(pMessage));
      return new()
      {
        IdInvio = pIdInvio,
        DataInvio = vMessaggio.SentDateTime?.LocalDateTime,
        Stato = eStatoInvio.Inviato,
        Descrizione = vMessaggio.Subject,
        CanaliUtilizzati = [
          new CCanale { Tipo = eTipoCanale.Email }
        ]
      };
    }
    internal override CResponseDettagliInvio ToResponseDettagliInvio(object pMessage, string pIdInvio)
    {
      // Takes a list of messages and flattens the To, Cc and Bcc recipients of all of them, in
      // that order, into one entry each. A recipient found in two messages gives two entries, and
      // the address fills both the name and the contact field.
      if (pMessage is not List<Message> vMessaggio)
        throw new ArgumentException("Il tipo di messaggio email non è valido.", nameof(pMessage));

      IEnumerable<CResponseDestinatario> vResponseDestinatari = vMessaggio
        .SelectMany(msg => msg.ToRecipients.Concat(msg.CcRecipients).Concat(msg.BccRecipients))
        .Select(recipient => new CResponseDestinatario
        {
          Denominazione = recipient.EmailAddress?.Address,
          Recapito = recipient.EmailAddress?.Address,
          Stato = eStatoInvioDestinatario.Inviato,
          Canale = new CCanale() { Tipo = eTipoCanale.Email }
        });

      return new CResponseDettagliInvio
      {
        IdInvio = pIdInvio,
        Destinatari = vResponseDestinatari.ToList()
      };
    }

    protected override void SetIdInvio(string pIdInvioHeader)
    {
      // The send id travels as a single-value extended property whose Id is the header name passed
      // in. The property list is created first if the Message does not have one yet.
      Message vMessaggio = (Message)ConvertedMessage;
      vMessaggio.SingleValueExtendedProperties ??= new();
      vMessaggio.SingleValueExtendedProperties.Add(new()
      {
        Id = pIdInvioHeader,
        Value = MessageToConvert.IdInvio
      });
    }
    protected override void SetFrom()
    {
      ((Message)ConvertedMessage).From = MessageToConvert.FromAddress.ToGraphRecipient();
    }
    /// <summary>
    /// Each address is mapped with ToGraphRecipient, and an empty list gives an empty recipient
    /// list rather than null.
    /// </summary>
    protected override void SetReplyTo()
    {
      ((Message)ConvertedMessage).ReplyTo = MessageToConvert.ReplyToAddresses.Select(x => x.ToGraphRecipient()).ToList();
    }
    protected override void SetTo()
    {
      ((Message)ConvertedMessage).ToRecipients = MessageToConvert.ToAddresses.Select(x => x.ToGraphRecipient()).ToList();
    }
    protected override void SetCc()
    {
      ((Message)ConvertedMessage).CcRecipients = MessageToConvert.CcAddresses.Select(x => x.ToGraphRecipient()).ToList();
    }
    protected override void SetBcc()
    {
      ((Message)ConvertedMessage).BccRecipients = MessageToConvert.BccAddresses.Select(x => x.ToGraphRecipient()).ToList();
    }
    protected override void SetSubject()
    {
      ((Message)ConvertedMessage).Subject = MessageToConvert.Subject;
    }

    /// <summary>
    /// Attachments are replaced by a new list before the loop, so each document in Allegati becomes
    /// exactly one FileAttachment.
    /// </summary>
    protected override void SetBody()
    {
      // Impostazione del corpo dell'email
      ((Message)ConvertedMessage).Body = new ItemBody
      {
        ContentType = MessageToConvert.IsBodyHtml ? BodyType.Html : BodyType.Text,
        Content = MessageToConvert.Body
      };

      ((Message)ConvertedMessage).Attachments = new();
      // Gestione degli allegati
      foreach (var vDaAllegare in MessageToConvert.Allegati)
        ((Message)ConvertedMessage).Attachments.Add((Attachment)ProcessAttachment(vDaAllegare));
    }
    /// <summary>
    /// OdataType marks the item as a file attachment for Graph. The MIME type comes from the file
    /// name's extension, so "a.pdf" gives "application/pdf".
    /// </summary>
    protected override FileAttachment ProcessAttachment(CDocumento pDaAllegare)
    {
      FileAttachment vAllegare = new FileAttachment
      {
        OdataType = "#microsoft.graph.fileAttachment",
        Name = pDaAllegare.NomeFile,
        ContentBytes = pDaAllegare.Contenuto,
        ContentType = MimeTypes.GetMimeType(pDaAllegare.NomeFile)
      };
      return vAllegare;
    }
  }
}
