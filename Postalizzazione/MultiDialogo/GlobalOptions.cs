/*
 * Request options: billing tag, multibox list and postal settings, each created empty up front.
 */
namespace Postalizzazione.MultiDialogo
{
    internal class GlobalOptions
    {
        public Billing billing { get; set; } = new Billing();

        public Multibox multibox { get; set; } = new Multibox();

        public Postal postal { get; set; } = new Postal();
    }
}
