/*
 * Billing tag; both send kinds set it to the flow's description.
 */
namespace Postalizzazione.MultiDialogo
{
    internal class Billing
    {
        public string? invoiceTag { get; set; }
    }

}
