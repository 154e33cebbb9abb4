/*
 * Converts an email message model into a MimeKit MimeMessage for SMTP sending, and turns a sent
 * MimeMessage back into status and detail responses. The base converter creates the message
 * through IstanziaMessaggio and fills it by calling the Set overrides, which read MessageToConvert
 * and write into ConvertedMessage. Attachments are resolved through ProcessAttachment.
 */
using MimeKit;
using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.OggettiPerFlusso.Entità;
using System.Threading;
using Postalizzazione.ResponsesUnificate;
using Postalizzazione.OggettiPerFlusso.Invii;
using System.Linq;
using Postalizzazione.OggettiPerFlusso.Destinatari;

namespace Postalizzazione.OggettiPerFlusso.Emails
{
    internal sealed class CEmailMessageSmtpConverter : CEmailMessageConverter
    {
        #region Creazione dell'oggetto da restituire

        /// <summary>
        /// Reads cast the base value to MimeMessage, so every Set method depends on the base
        /// holding the instance from IstanziaMessaggio; a null base value comes back as null and
        /// the Set calls would throw.
        /// </summary>
        internal new MimeMessage ConvertedMessage { get => (MimeMessage)base.ConvertedMessage!; set => base.ConvertedMessage = value; }

        protected override MimeMessage IstanziaMessaggio()
        {
            return new MimeMessage();
        }

        /// <summary>
        /// The state is always Inviato, because nothing read back from an SMTP message shows
        /// delivery. DataInvio takes the clock time of the Date header without its offset.
        /// </summary>
        internal override CResponseStatoInvio ToResponseStatoInvio(object pMessage, string pIdInvio)
        {
            if (pMessage is not MimeMessage lMessaggio)
                throw new ArgumentException("Il tipo di messaggio email non è valido.", nameof(pMessage));
            return new CResponseStatoInvio
            {
                IdInvio = pIdInvio,
                DataInvio = lMessaggio.Date.DateTime,
                Stato = eStatoInvio.Inviato,
                Descrizione = lMessaggio.Subject,
                CanaliUtilizzati = new List<CCanale>
                {
                    new CCanale { Tipo = eTipoCanale.Email }
                }
            };
        }

        internal override CResponseDettagliInvio ToResponseDettagliInvio(object pMessage, string pIdInvio)
        {
            if (pMessage is not MimeMessage lMessaggio)
                throw new ArgumentException("Il tipo di messaggio email non è valido.", nameof(pMessage));
            // Recipients are read in To, Cc, Bcc order. OfType drops group addresses and keeps
            // only single mailboxes. Duplicates are kept: a@x in both To and Cc gives two entries.
            // The display name is not read, so Denominazione and Recapito both hold the bare
            // address.
            IEnumerable<CResponseDestinatario> lDestinatari = lMessaggio.To.Concat(lMessaggio.Cc).Concat(lMessaggio.Bcc)
                .OfType<MailboxAddress>()
                .Select(addr => new CResponseDestinatario
                {
                    Denominazione = addr.Address,
                    Recapito = addr.Address,
                    Stato = eStatoInvioDestinatario.Inviato,
                    // il canale è email per forza, perché da lato SMTP non mi è possibile risalire a quello specifico
                    Canale = new CCanale { Tipo = eTipoCanale.Email }
                });
            // The spread runs the lazy query once and stores a concrete collection.
            return new CResponseDettagliInvio { IdInvio = pIdInvio, Destinatari = [.. lDestinatari] };
        }

        #endregion

        #region Settaggio dei vari campi

        protected override void SetIdInvio(string pIdInvioHeader)
        {
            // The header name comes from the caller and the value is the message's IdInvio, so the
            // sent message can later be matched to its invio.
            ConvertedMessage.Headers.Add(pIdInvioHeader, MessageToConvert.IdInvio);
        }

        protected override void SetFrom()
        {
            ConvertedMessage.From.Add(MessageToConvert.FromAddress.ToMailKitAddress());
        }

        protected override void SetReplyTo()
        {
            // Each address is converted one by one with ToMailKitAddress; an empty list leaves
            // ReplyTo empty.
            ConvertedMessage.ReplyTo.AddRange(MessageToConvert.ReplyToAddresses.Select(x => x.ToMailKitAddress()));
        }

        protected override void SetTo()
        {
            ConvertedMessage.To.AddRange(MessageToConvert.ToAddresses.Select(x => x.ToMailKitAddress()));
        }

        protected override void SetCc()
        {
            ConvertedMessage.Cc.AddRange(MessageToConvert.CcAddresses.Select(x => x.ToMailKitAddress()));
        }

        protected override void SetBcc()
        {
            ConvertedMessage.Bcc.AddRange(MessageToConvert.BccAddresses.Select(x => x.ToMailKitAddress()));
        }

        protected override void SetSubject()
        {
            ConvertedMessage.Subject = MessageToConvert.Subject;
        }

        protected override void SetBody()
        {
            BodyBuilder lGeneratoreBody = new BodyBuilder();
            // Only one of HtmlBody or TextBody is set, chosen by IsBodyHtml.
            if (MessageToConvert.IsBodyHtml)
                lGeneratoreBody.HtmlBody = MessageToConvert.Body;
            else
                lGeneratoreBody.TextBody = MessageToConvert.Body;
            // Each attachment is added from the path ProcessAttachment returns; a document that
            // holds only in-memory content and no Percorso is added from that content.
            foreach (CDocumento lDaAllegare in MessageToConvert.Allegati)
                if (lDaAllegare.Percorso == null)
                    lGeneratoreBody.Attachments.Add(lDaAllegare.NomeFile, lDaAllegare.Contenuto);
                else
                    lGeneratoreBody.Attachments.Add(ProcessAttachment(lDaAllegare), CancellationToken.None);
            ConvertedMessage.Body = lGeneratoreBody.ToMessageBody();
        }

        /// <summary>
        /// Returns the path unchanged; SetBody calls it only for documents whose Percorso is not
        /// null.
        /// </summary>
        protected override string? ProcessAttachment(CDocumento pDaAllegare)
        {
            return pDaAllegare.Percorso;
        }

        #endregion
    }
}
