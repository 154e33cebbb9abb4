/*
 * Builds outgoing email messages from send requests. Each ElaboraInvio call turns one CInvioEmail
 * into a CEmailMessage and appends it to Messaggi. The sender address and the optional reply-to
 * come from the license. DestinatariInvio reads the accumulated list, so it reflects only the
 * messages added so far.
 */
using Postalizzazione.OggettiPerFlusso.Emails;
using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.OggettiPerFlusso.Invii;

namespace Postalizzazione.MailSenders
{
    internal class CInvioFlussoEmail : COggettoPerInvio
    {

        /// <summary>
        /// Flattens the To, Cc and Bcc addresses of every message and removes duplicates, so an
        /// address used in several messages or roles counts once.
        /// </summary>
        internal override IEnumerable<object> DestinatariInvio =>
        Messaggi.SelectMany(m => m.ToAddresses.Concat(m.CcAddresses).Concat(m.BccAddresses))
                .Distinct()
                .Select(email => email);

        public List<CEmailMessage> Messaggi { get; set; } = [];
        public CInvioFlussoEmail(CPostalizzatore postalizzatore) : base(postalizzatore)
        {
        }

        internal override void ElaboraInvio<T>(T pInvio)
        {
            // The caller must pass a CInvioEmail, because the members of email are read below
            // without a null check.
            CInvioEmail? email = pInvio as CInvioEmail;
            CEmailMessage emailMessage = new CEmailMessage();
            emailMessage.FromAddress = Postalizzatore.Licenza.IndirizzoEmail;
            if (Postalizzatore.Licenza.ReplyTo != null)
            {
                emailMessage.ReplyToAddresses.Add(Postalizzatore.Licenza.ReplyTo);
            }
            emailMessage.Subject = email.Oggetto;
            // HTML takes precedence: only when TestoHTML is null or empty does the plain text
            // become the body, with IsBodyHtml false.
            emailMessage.IsBodyHtml = !string.IsNullOrEmpty(email.TestoHTML);
            emailMessage.Body = emailMessage.IsBodyHtml ? email.TestoHTML : email.TestoPlain;
            emailMessage.Allegati.AddRange(email.Documenti);

            foreach (Postalizzazione.OggettiPerFlusso.Destinatari.CDestinatarioEmail destinatario in email.Destinatari)
            {
                // A recipient whose Tipo matches none of these cases is added to no list.
                switch (destinatario.Tipo)
                {
                    case Postalizzazione.OggettiPerFlusso.Destinatari.TipoDestinatarioEmail.To:
                        emailMessage.ToAddresses.Add(destinatario.Email);
                        break;
                    case Postalizzazione.OggettiPerFlusso.Destinatari.TipoDestinatarioEmail.Cc:
                        emailMessage.CcAddresses.Add(destinatario.Email);
                        break;
                    case Postalizzazione.OggettiPerFlusso.Destinatari.TipoDestinatarioEmail.Bcc:
                        emailMessage.BccAddresses.Add(destinatario.Email);
                        break;
                }
            }
            Messaggi.Add(emailMessage);
        }

    }
}
