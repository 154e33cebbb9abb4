/*
 * Postal options: expedite flag, envelope and print settings.
 */
namespace Postalizzazione.MultiDialogo
{
    internal class Envelope
    {
        public string NomeLogo;
        public string? watermarkUuid { get; set; }
        public bool disableWatermark { get; set; }
    }
    internal class Postal
    {
        public bool expedite { get; set; }
        public Envelope envelope { get; set; } = new Envelope();
        /// <summary>
        /// Stays null until a postal send sets it from the send's print options.
        /// </summary>
        public Print? print { get; set; }
    }

    internal class Print
    {
        public bool frontBack { get; set; }
        public string colorMode { get; set; }
        /// <summary>
        /// Typed object, so it holds whatever the format encoder returns.
        /// </summary>
        public object sheetFormat { get; set; }
        public int? weight { get; set; }
        public bool staple { get; set; }
    }
}
