/*
 * Shapes for multibox mailings. ElaboraInvioPerMultibox adds one box per distinct address, with a
 * "CLOSED" envelope whose subject lists the names of the recipients sharing that address. Nested
 * objects start non-null, while postage on an Address starts null.
 */
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Entità;
using System.Collections.Generic;

namespace Postalizzazione.MultiDialogo
{
    internal class Multibox
    {
        public List<MultiboxItem> multiboxes { get; set; } = new List<MultiboxItem>();
    }
    internal class MultiboxItem
    {
        /// <summary>
        /// Made of the flow id, "-" and the box number. Recipients refer to the box through this
        /// value in multiboxId.
        /// </summary>
        public string? id { get; set; }
        public MultiboxItemEnvelope envelope { get; set; } = new MultiboxItemEnvelope();
        public Address address { get; set; } = new Address();
    }
    internal class MultiboxItemEnvelope
    {
        public string? packagePresentation { get; set; }
        public RecipientList recipientList { get; set; } = new RecipientList();
    }
    internal class RecipientList
    {
        public string? subject { get; set; }
    }
    internal class Address
    {
        public Name name { get; set; } = new Name();
        public Postage? postage { get; set; }
        public string? streetAddress { get; set; }
        public string? zipCode { get; set; }
        public string? admLvl1 { get; set; }
        public string? admLvl2 { get; set; }
        public string? admLvl3 { get; set; }
        public string? countryCode { get; set; }
        public string? addressee { get; set; }
    }
}
