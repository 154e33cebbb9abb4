namespace Postalizzazione.OggettiPerFlusso.Destinatari
{
    /// <summary>
    /// Rappresenta una coppia chiava/valore configurabile come dato aggiuntivo del destinatario.
    /// Può essere inserito/i all'interno del documento per la stampa/spedizione del documento.
    /// </summary>
    public class CCampoCustom
    {
        /// <summary>
        /// Ottiene la chiave del campo custom.
        /// </summary>
        public string Chiave { get; set; }

        /// <summary>
        /// Ottiene il valore del campo custom.
        /// </summary>
        public string Valore { get; set; }

        /// <summary>
        /// Inizializza una nuova istanza della classe <see cref="CCampoCustom" /> utilizzando i valori forniti.
        /// </summary>
        /// <param name="pChiave">La chiave da impostare.</param>
        /// <param name="pValore">il valore da impostare come chiave.</param>
        public CCampoCustom(string pChiave, string pValore)
        {
            // Neither key nor value is checked for null or empty, here or anywhere else in this
            // class.
            Chiave = pChiave;
            Valore = pValore;
        }
    }
}
