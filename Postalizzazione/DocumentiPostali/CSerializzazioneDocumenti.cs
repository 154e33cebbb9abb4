/*
 * Defines the shapes that XmlSerializer writes for postal submissions, where property names double
 * as element names and text that can hold free-form characters is typed as CDataSection. An
 * administrator, a condominium and a documento element each carry flat string fields. A documento
 * is built either from a CDocumento, keeping only the file name, or from a CBollettino, whose
 * payment-slip data is formatted into strings and whose long texts are cut into fixed
 * 100-character slices spread across numbered fields.
 */
using Postalizzazione.ClassiStatiche;
using Postalizzazione.OggettiPerFlusso.Documenti;
using PersonalizzazioneJson.XmlProcessing;
using System;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace Postalizzazione.DocumentiPostali
{
    /// <summary>
    /// Pairs a free-text internal description held as CDataSection with a plain stampa string.
    /// </summary>
    internal class Descrizioni
    {
        public CDataSection interna { get; set; }

        public string stampa { get; set; }
    }

    /// <summary>
    /// Administrator block. localita and comune inherit the same documentation, but they are
    /// separate elements filled independently by whoever builds this object.
    /// </summary>
    internal class Amministratore
    {
        ///<summary><inheritdoc cref="CEntità.IDEsterno" path="/summary/node()"/></summary>
        public string idamministratore { get; set; }

        ///<summary><inheritdoc cref="CEsecutore.DenominazioneEsecutore" path="/summary/node()"/></summary>
        public CDataSection denominazione { get; set; }

        ///<summary><inheritdoc cref="CFatturabile.PartitaIVA" path="/summary/node()"/></summary>
        public string partitaIva { get; set; }

        ///<summary><inheritdoc cref="CLocalizzabile.Indirizzo" path="/summary/node()"/></summary>
        public CDataSection indirizzo { get; set; }

        ///<summary><inheritdoc cref="CLocalizzabile.CAP" path="/summary/node()"/></summary>
        public string cap { get; set; }

        ///<summary><inheritdoc cref="CLocalizzabile.Comune" path="/summary/node()"/></summary>
        public CDataSection localita { get; set; }

        ///<summary><inheritdoc cref="CLocalizzabile.Comune" path="/summary/node()"/></summary>
        public CDataSection comune { get; set; }

        ///<summary><inheritdoc cref="CLocalizzabile.Provincia" path="/summary/node()"/></summary>
        public string provincia { get; set; }

        ///<summary><inheritdoc cref="CLocalizzabile.Nazione" path="/summary/node()"/></summary>
        public string nazione { get; set; }

        ///<summary><inheritdoc cref="CFatturabile.TelefonoFatturazione" path="/summary/node()"/></summary>
        public string telefonoAmm { get; set; }

        ///<summary><inheritdoc cref="CFatturabile.CellulareFatturazione" path="/summary/node()"/></summary>
        public string cellulareAmm { get; set; }

        ///<summary><inheritdoc cref="CFatturabile.EmailFatturazione" path="/summary/node()"/></summary>
        public string emailAmm { get; set; }

        ///<summary><inheritdoc cref="CFatturabile.EmailCertificataFatturazione" path="/summary/node()"/></summary>
        public string pecAmm { get; set; }

        ///<summary><inheritdoc cref="CEsecutore.EmailRisposta" path="/summary/node()"/></summary>
        public string emailRisposta { get; set; }
    }

    /// <summary>
    /// Condominium block with the same address layout as Amministratore, plus tax code and IBAN and
    /// without contact fields.
    /// </summary>
    internal class Condominio
    {
        ///<summary><inheritdoc cref="CEsecutore.CodiceFiscaleEsecutore" path="/summary/node()"/></summary>
        public string codiceFiscale { get; set; }

        ///<summary><inheritdoc cref="CEsecutore.DenominazioneEsecutore" path="/summary/node()"/></summary>
        public CDataSection denominazione { get; set; }

        ///<summary><inheritdoc cref="CEsecutore.Indirizzi" path="/summary/node()"/></summary>
        public CDataSection indirizzo { get; set; }

        ///<summary><inheritdoc cref="CLocalizzabile.CAP" path="/summary/node()"/></summary>
        public string cap { get; set; }

        ///<summary><inheritdoc cref="CLocalizzabile.Comune" path="/summary/node()"/></summary>
        public CDataSection localita { get; set; }

        ///<summary><inheritdoc cref="CLocalizzabile.Comune" path="/summary/node()"/></summary>
        public CDataSection comune { get; set; }

        ///<summary><inheritdoc cref="CLocalizzabile.Provincia" path="/summary/node()"/></summary>
        public string provincia { get; set; }

        ///<summary><inheritdoc cref="CLocalizzabile.Nazione" path="/summary/node()"/></summary>
        public string nazione { get; set; }

        ///<summary><inheritdoc cref="CEsecutore.IbanCondominio" path="/summary/node()"/></summary>
        public string iban { get; set; }
    }

    /// <summary>
    /// Each constructor fills only its own subset. A file-based instance leaves all b_ fields null,
    /// and a bollettino-based one leaves nomeFile, stampa and PercorsoOriginale null.
    /// </summary>
    internal class documento
    {
        ///<summary><inheritdoc cref="CEseguibile.CodiceSistemaEsterno" path="/summary/node()"/></summary>
        public string stampa { get; set; }

        ///<summary><inheritdoc cref="CDocumento.Percorso" path="/summary/node()"/></summary>
        [XmlIgnore]
        public string PercorsoOriginale { get; set; }

        ///<summary><inheritdoc cref="CDocumento.NomeCompleto" path="/summary/node()"/></summary>
        public CDataSection nomeFile { get; set; }

        // bollettino

        ///<summary><inheritdoc cref="CBollettino.DenominazioneEsecutore" path="/summary/node()"/></summary>
        public CDataSection b_denominazione { get; set; }

        ///<summary><inheritdoc cref="CBollettino.IndirizzoEsecutore" path="/summary/node()"/></summary>
        public CDataSection b_indirizzo { get; set; }

        ///<summary><inheritdoc cref="CBollettino.CAPEsecutore" path="/summary/node()"/></summary>
        public string b_cap { get; set; }

        ///<summary><inheritdoc cref="CBollettino.ComuneEsecutore" path="/summary/node()"/></summary>
        public CDataSection b_localita { get; set; }

        ///<summary><inheritdoc cref="CBollettino.ComuneEsecutore" path="/summary/node()"/></summary>
        public CDataSection b_comune { get; set; }

        ///<summary><inheritdoc cref="CBollettino.ProvinciaEsecutore" path="/summary/node()"/></summary>
        public string b_provincia { get; set; }

        ///<summary><inheritdoc cref="CBollettino.NazioneEsecutore" path="/summary/node()"/></summary>
        public string b_nazione { get; set; }

        ///<summary><inheritdoc cref="CBollettino.Tipo" path="/summary/node()"/></summary>
        public string b_tipo { get; set; }

        ///<summary><inheritdoc cref="CBollettino.CodiceIdentificativo" path="/summary/node()"/></summary>
        public string b_barcode { get; set; }

        ///<summary><inheritdoc cref="CBollettino.Scadenza" path="/summary/node()"/></summary>
        public string b_scadenza { get; set; }

        ///<summary><inheritdoc cref="CBollettino.Importo" path="/summary/node()"/></summary>
        public string b_importo { get; set; }

        ///<summary><inheritdoc cref="CBollettino.ImportoLettere" path="/summary/node()"/></summary>
        public string b_importolettere { get; set; }

        ///<summary><inheritdoc cref="CConto.Numero" path="/summary/node()"/></summary>
        public string b_contocorrente { get; set; }

        ///<summary><inheritdoc cref="CConto.Intestatario" path="/summary/node()"/></summary>
        public CDataSection b_intestato1 { get; set; }

        ///<summary><inheritdoc cref="CConto.Intestatario" path="/summary/node()"/></summary>
        public CDataSection b_intestato2 { get; set; }

        ///<summary><inheritdoc cref="CConto.Iban" path="/summary/node()"/></summary>
        public string b_codice1 { get; set; }

        ///<summary><inheritdoc cref="CBollettino.CausaleEscapedForXml" path="/summary/node()"/></summary>
        public CDataSection b_causale1 { get; set; }

        ///<summary><inheritdoc cref="CBollettino.CausaleEscapedForXml" path="/summary/node()"/></summary>
        public CDataSection b_causale2 { get; set; }

        ///<summary><inheritdoc cref="CBollettino.CausaleEscapedForXml" path="/summary/node()"/></summary>
        public CDataSection b_causale3 { get; set; }

        ///<summary><inheritdoc cref="CBollettino.CausaleEscapedForXml" path="/summary/node()"/></summary>
        public CDataSection b_causale4 { get; set; }

        /// <summary>
        /// Leaves every property null, so callers must populate fields through the setters.
        /// </summary>
        internal documento() { }

        internal documento(CDocumento pDocumento)
        {
            // The full path is kept for code-side use only, since XmlIgnore keeps it out of the
            // output.
            PercorsoOriginale = pDocumento.Percorso;
            // Only the last path segment is serialized, for example "C:\\in\\a.pdf" gives "a.pdf".
            nomeFile = (CDataSection)Path.GetFileName(pDocumento.Percorso)!;
        }

        /// <summary>
        /// Cuts pStringa into consecutive slices of pLunghezzaSezione characters, filling at most
        /// pSezioni slots in order. Example with length 100 and 4 slots: a 250-character string
        /// gives slices of 100, 100 and 50, and the fourth slot stays null, or becomes "" when
        /// pRitornaStringheVuote is true.
        /// </summary>
        private string[] SplittaInSezioni(string pStringa, int pLunghezzaSezione, int pSezioni, bool pRitornaStringheVuote = false)
        {
            string[] risultato = new string[pSezioni];
            // Pre-filling matters because the array otherwise starts as nulls, and slots that are
            // never reached keep whatever value they start with.
            if (pRitornaStringheVuote)
            {
                for (int i = 0; i < pSezioni; i++)
                {
                    risultato[i] = string.Empty;
                }
            }

            // A null input returns the untouched array, all null or all empty depending on the
            // flag.
            if (pStringa == null)
            {
                return risultato;
            }

            int lunghezza = pStringa.Length;

            // Capacity is checked before slicing, so 401 characters against 100×4 throws
            // ArgumentException and nothing is returned.
            if (lunghezza > (pLunghezzaSezione * pSezioni))
            {
                throw new ArgumentException(
                    $"La stringa è di {lunghezza} caratteri, " +
                    $"ma la lunghezza massima calcolata è di {(pLunghezzaSezione * pSezioni)} caratteri.");
            }

            if (lunghezza == 0)
            {
                return risultato;
            }

            for (int i = 0; i < pSezioni; i++)
            {
                int start = i * pLunghezzaSezione;
                // Slicing stops once the offset passes the end, so a 100-character string into 4
                // slots fills only the first slot.
                if (start >= lunghezza)
                {
                    break;
                }

                // Only the final slice can be shorter, here 250 − 200 = 50.
                int sectionLength = Math.Min(pLunghezzaSezione, lunghezza - start);
                risultato[i] = pStringa.Substring(start, sectionLength);
            }

            return risultato;
        }

        /// <summary>
        /// Builds a payment-slip element. Any ArgumentException from SplittaInSezioni aborts the
        /// construction, so an over-long account holder or causale prevents the object from being
        /// created at all.
        /// </summary>
        internal documento(CBollettino pBollettino)
        {
            #region Esecutore

            b_denominazione = (CDataSection)pBollettino.DenominazioneEsecutore;
            b_indirizzo = (CDataSection)pBollettino.IndirizzoEsecutore.Indirizzo;
            b_cap = pBollettino.IndirizzoEsecutore.CAP;
            // b_localita is taken from Presso, not from Comune, so it carries the care-of line
            // while b_comune holds the municipality.
            b_localita = (CDataSection)pBollettino.IndirizzoEsecutore.Presso;
            b_comune = (CDataSection)pBollettino.IndirizzoEsecutore.Comune;
            b_provincia = pBollettino.IndirizzoEsecutore.Provincia;
            b_nazione = pBollettino.IndirizzoEsecutore.Nazione;

            #endregion Esecutore

            b_barcode = pBollettino.CodiceIdentificativo;
            // DateOnly.MinValue is treated as "no due date" and written as an empty string. Other
            // dates use a fixed day/month/year pattern with two-digit day and month, independent
            // of machine culture.
            b_scadenza = pBollettino.Scadenza == DateOnly.MinValue ? "" : pBollettino.Scadenza.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            // The invariant number format keeps the decimal separator a dot whatever the server's
            // regional settings are.
            b_importo = pBollettino.Importo.ToString(CultureInfo.InvariantCulture.NumberFormat);
            b_importolettere = pBollettino.Importo.ImportoToLettere();

            #region Conto

            b_contocorrente = pBollettino.InfoContoCorrente.Numero;

            // The account holder is limited to 200 characters over two fields. Because the
            // empty-string flag is left false, an 80-character name yields [80 characters, null],
            // so b_intestato2 is cast from null.
            string[] intestatario = SplittaInSezioni(pBollettino.InfoContoCorrente.Intestatario, 100, 2);
            CDataSection in1 = (CDataSection)intestatario[0];
            CDataSection in2 = (CDataSection)intestatario[1];
            b_intestato1 = in1;
            b_intestato2 = in2;
            b_codice1 = pBollettino.InfoContoCorrente.Iban;

            #endregion Conto

            #region Documento

            // definisco il numero massimo di caratteri e di sezioni
            string[] sezioni = SplittaInSezioni(pBollettino.Causale, 100, 4);

            // The causale can hold up to 400 characters. Despite the local variable names, slice
            // order is preserved: sezioni[0] goes to b_causale1 through sezioni[3] to b_causale4.
            // For example, 230 characters fill the fields with 100, 100 and 30 characters and
            // leave the fourth from null.
            CDataSection in4 = (CDataSection)sezioni[0];
            CDataSection in3 = (CDataSection)sezioni[1];
            CDataSection in5 = (CDataSection)sezioni[2];
            CDataSection in6 = (CDataSection)sezioni[3];
            b_causale1 = in4;
            b_causale2 = in3;
            b_causale3 = in5;
            b_causale4 = in6;

            #endregion Documento
        }
    }
}
