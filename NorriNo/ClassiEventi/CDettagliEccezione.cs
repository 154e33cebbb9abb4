/*
 * Mutable property bag holding an exception together with a context, message and stack trace.
 */
namespace NorriNo.ClassiEventi
{
    public class CDettagliEccezione
    {
        public string Contesto { get; set; }
        public Exception Exception { get; set; }
        public string Messaggio { get; set; }
        public string StackTrace { get; set; }
    }
}
