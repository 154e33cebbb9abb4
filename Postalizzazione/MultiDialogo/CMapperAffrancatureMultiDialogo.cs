/*
 * Translates between postage codes and Affrancatura. Decoding trims the input and maps any unknown
 * code to Sconosciuta. Encoding throws for values without a code, including Prioritaria1 and
 * Sconosciuta.
 */
using Postalizzazione.ClassiStatiche;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using System;

namespace Postalizzazione.MultiDialogo
{
    internal class CMapperAffrancatureMultiDialogo : IEnumMapper<OggettiPerFlusso.Destinatari.Affrancatura>
    {
        public OggettiPerFlusso.Destinatari.Affrancatura DecodificaEnum(object pValore)
        {
            // A null value throws on ToString. The match after trimming is exact and
            // case-sensitive, so "ar" decodes to Sconosciuta.
            switch (pValore.ToString().Trim())
            {
                case "AR":
                    return Affrancatura.RaccomandataAR;
                case "P":
                    return Affrancatura.Prioritaria4;
                case "P1":
                    return Affrancatura.Prioritaria1;
                case "R":
                    return Affrancatura.Raccomandata;
                case "R1":
                    return Affrancatura.Raccomandata1;
                case "R1R":
                    return Affrancatura.Raccomandata1AR;
                // Both spellings decode to MultiBox, but encoding always gives "MULTIBOX", so "MB"
                // does not come back unchanged.
                case "MB":
                case "MULTIBOX":
                    return Affrancatura.MultiBox;
                default:
                    return Affrancatura.Sconosciuta;
            }
        }
        public object CodificaEnum(OggettiPerFlusso.Destinatari.Affrancatura pValore)
        {
            switch (pValore)
            {
                case Affrancatura.RaccomandataAR: return "AR";
                case Affrancatura.Prioritaria4: return "P";
                case Affrancatura.Raccomandata: return "R";
                case Affrancatura.Raccomandata1: return "R1";
                case Affrancatura.Raccomandata1AR: return "R1R";
                case Affrancatura.MultiBox: return "MULTIBOX";
                // The message names the value and this postalizer.
                default: throw new ArgumentOutOfRangeException(nameof(pValore), CMessaggi.AffrancaturaNonSupportata(pValore.ToString() ?? "null", nameof(CPostalizzatoreMultiDialogo)));
            }
        }
    }
}
