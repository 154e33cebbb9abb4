/*
 * Translates postage classes between the text labels that arrive as input and the short codes
 * written out. DecodificaEnum turns any value into its trimmed string and matches it exactly, with
 * several labels sharing one class, and anything unmatched becomes Sconosciuta. CodificaEnum
 * covers only the eight priority and registered-mail classes. Deposit, same-day and Sconosciuta
 * values can therefore be decoded but not encoded back, because encoding them throws.
 */
using Postalizzazione.ClassiStatiche;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using System;

namespace Postalizzazione.DocumentiPostali
{
    internal class CMapperAffrancatureDocumentiPostali : IEnumMapper<Affrancatura>
    {
        public Affrancatura DecodificaEnum(object pValore)
        {
            // A null pValore throws NullReferenceException here. Trim lets labels with stray outer
            // spaces match, so " Raccomandata " still decodes to Raccomandata.
            string valoreConvertito = pValore.ToString().Trim();

            // Matching is exact and case-sensitive, so "raccomandata" or "Posta 4  Ordinaria" fall
            // through to Sconosciuta instead of failing.
            return valoreConvertito switch
            {
                "Posta 4 Ordinaria" => Affrancatura.Prioritaria4,
                "Posta 4 (prioritaria)" => Affrancatura.Prioritaria4,
                "Posta 1" => Affrancatura.Prioritaria1,
                "Posta 1 Contest" => Affrancatura.Prioritaria1,
                "Raccomandata" => Affrancatura.Raccomandata,
                "Raccomandata1" => Affrancatura.Raccomandata1,
                "Raccomandata Spid (Be.in)" => Affrancatura.RaccomandataSpid,
                "Raccomandata AR" => Affrancatura.RaccomandataAR,
                "Raccomandata1AR" => Affrancatura.Raccomandata1AR,
                "Raccomandata Spid AR (Be.in)" => Affrancatura.RaccomandataSpidAR,
                "Dep. in Cassetta" => Affrancatura.DepositoInCassetta,
                "Dep. in Cassetta Espresso" => Affrancatura.DepositoInCassettaEspresso,
                "SameDay fino a 20km" => Affrancatura.StessoGiorno20Km,
                "SameDay oltre 20 km" => Affrancatura.StessoGiornoOltre20Km,
                _ => Affrancatura.Sconosciuta
            };
        }

        public object CodificaEnum(Affrancatura pValore)
        {
            // Round trip example: "Posta 1 Contest" decodes to Prioritaria1, which encodes to
            // "P1". DepositoInCassetta or Sconosciuta reach the discard arm and throw
            // ArgumentOutOfRangeException.
            return pValore switch
            {
                Affrancatura.Prioritaria1 => "P1",
                Affrancatura.Prioritaria4 => "P4",
                Affrancatura.Raccomandata => "R",
                Affrancatura.Raccomandata1 => "R1",
                Affrancatura.RaccomandataSpid => "RS",
                Affrancatura.RaccomandataAR => "AR",
                Affrancatura.Raccomandata1AR => "AR1",
                Affrancatura.RaccomandataSpidAR => "ARS",
                _ => throw new ArgumentOutOfRangeException(nameof(pValore),
                    CMessaggi.AffrancaturaNonSupportata(pValore.ToString() ?? "null", nameof(CPostalizzatoreDocumentiPostali)))
            };
        }
    }
}
