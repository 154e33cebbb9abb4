using Postalizzazione.OggettiPerFlusso.Emails;
using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.ClassiStatiche;

using System;

using TMaxCommon;

using Postalizzazione.ResponsesUnificate;
using EmailAddress = Postalizzazione.OggettiPerFlusso.Entità.CIndirizzoEmail;

namespace Postalizzazione.Licenze
{
    /// <summary>
    /// Consente di specificare le credenziali/autorizzazione per accedere alle API del provider selezionato per l'invio delle mail.
    /// Nel caso di OAuth2, è prevista la definizione della metologia di autenticazione (codice, pin, autenticazione windows etc)
    /// </summary>
    public abstract class CLicenza : IValidabile
    {
        /// <summary>
        /// Starts as an empty address so the parameterless constructor, used for example by
        /// deserialization, never leaves it null.
        /// </summary>
        public EmailAddress IndirizzoEmail { get; set; } = new EmailAddress();
        public EmailAddress ReplyTo { get; set; }

        public abstract CEsitoOperazione IsValido();

        public CLicenza()
        {
        }

        public CLicenza(EmailAddress pIndirizzoEmail, EmailAddress pReplyTo = null)
        {
            // With the constructor that takes an address, the address is required; ReplyTo stays
            // optional.
            IndirizzoEmail = pIndirizzoEmail ?? throw new ArgumentNullException("pIndirizzoEmail");
            ReplyTo = pReplyTo;
        }

        /// <summary>
        /// IsValido is wrapped in a named parent result so derived classes can add more send-time
        /// checks on top.
        /// </summary>
        public virtual CEsitoOperazione IsValidaPerInvio()
        {
            // le proprietà applicabili ad ogni tipologia della licenza, vengono controllate nella classe derivata
            CEsitoOperazione risultato = new("Validazione Licenza per Invio");

            risultato.AggiungiSottoEsito(IsValido(), true);

            return risultato;

        }

       
    }
}
