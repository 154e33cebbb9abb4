/*
 * Maps email type text to TipoEmail and back: decoding trims the text and treats anything other
 * than the exact string PEC as NonCertificata, while encoding emits lower-case strings.
 */
using System;
using Postalizzazione.OggettiPerFlusso.Entità;

namespace Postalizzazione.MultiDialogo
{
    internal class CMapperTipoEmailMultiDialogo : IEnumMapper<TipoEmail>
    {
        public TipoEmail DecodificaEnum(object pValore)
        {
            // Matching is case-sensitive, so decoding "pec" yields NonCertificata.
            TipoEmail lTipo = pValore.ToString().Trim() switch
            {
                "PEC" => TipoEmail.Certificata,
                "SENDEMAIL" => TipoEmail.NonCertificata,
                _ => TipoEmail.NonCertificata
            };
            return lTipo;
        }

        public Object CodificaEnum(TipoEmail pValore)
        {
            Object lTipo = pValore switch
            {
                TipoEmail.Certificata => "pec",
                TipoEmail.NonCertificata => "sendemail",
                _ => TipoEmail.NonCertificata
            };
            return lTipo;
        }
    }
}
