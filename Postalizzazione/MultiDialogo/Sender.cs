/*
 * Sender company data, tax codes and address, plus an Email block with display, certified and
 * notification addresses.
 */
using System.Collections.Generic;

namespace Postalizzazione.MultiDialogo
{
    internal class Email
    {
        public string? displayAddress { get; set; }
        public string? certifiedAddress { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so addresses can be added directly.
        /// </summary>
        public List<string> notificationAddresses { get; set; } = new List<string>();
    }
    internal class Sender
    {
        public string? companyName { get; set; }
        public string? streetAddress { get; set; }
        public string? admLvl3 { get; set; }
        public string? admLvl2 { get; set; }
        public string? countryCode { get; set; }
        public string? zipCode { get; set; }
        public string? fiscalCode { get; set; }
        public string? vatCode { get; set; }
        public Email email { get; set; } = new Email();
    }
}
