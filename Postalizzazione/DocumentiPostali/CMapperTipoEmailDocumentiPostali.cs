/*
 * Maps email types between input labels and output codes. Only the exact trimmed label "Email PEC"
 * counts as certified, and every other label, including an empty one, becomes NonCertificata.
 * Encoding yields "PEC" or "MAIL".
 */
using Postalizzazione.OggettiPerFlusso.Entità;

namespace Postalizzazione.DocumentiPostali
{
    internal class CMapperTipoEmailDocumentiPostali : IEnumMapper<TipoEmail>
    {
        /// <inheritdoc/>
        public TipoEmail DecodificaEnum(object pValore)
        {
            // A null pValore throws NullReferenceException before any matching.
            string valoreConvertito = pValore.ToString().Trim();

            return valoreConvertito switch
            {
                "Email PEC" => TipoEmail.Certificata,
                "Email" => TipoEmail.NonCertificata,
                _ => TipoEmail.NonCertificata
            };
        }

        /// <inheritdoc/>
        public object CodificaEnum(TipoEmail pValore)
        {
            return pValore switch
            {
                TipoEmail.Certificata => "PEC",
                TipoEmail.NonCertificata => "MAIL",
                _ => "MAIL"
            };
        }
    }
}
