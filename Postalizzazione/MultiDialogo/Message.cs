/*
 * Email subject and body, filled from the email send's subject and text.
 */
namespace Postalizzazione.MultiDialogo
{
    internal class Message
    {
        public string? subject { get; set; }
        public string? body { get; set; }
    }

}
