/*
 * Root of the email and postal request body: topic, type, custom data, sender, recipients,
 * attachments, message and options. Every nested object is created up front, so callers can set
 * nested fields without null checks.
 */
using Postalizzazione.OggettiPerFlusso.Destinatari;
using System.Collections.Generic;

namespace Postalizzazione.MultiDialogo
{
    internal class Attributes
    {
        #region Costruttore
        public Attributes() { }
        #endregion

        /// <summary>
        /// Has no default, so it stays null until a caller sets it.
        /// </summary>
        public string topic { get; set; }
        public string type { get; set; } = "concrete";
        public List<CustomData> customData { get; set; } = new List<CustomData>();
        public Sender sender { get; set; } = new Sender();
        public List<DestinatarioEmailPostale> recipients { get; set; } = new List<DestinatarioEmailPostale>();
        public Attachments attachments { get; set; } = new Attachments();
        public Message message { get; set; } = new Message();
        public GlobalOptions options { get; set; } = new GlobalOptions();
    }
}
