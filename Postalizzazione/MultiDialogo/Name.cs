/*
 * Person or company name built from a CNominativo.
 */
using Postalizzazione.OggettiPerFlusso.Entità;

namespace Postalizzazione.MultiDialogo
{
    internal class Name
    {
        public string type { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string title { get; set; }
        public string companyName { get; set; }

        public Name() { }
        public Name(CNominativo pNominativo)
        {
            // The type is "person" when IsFisica is true, otherwise "company". All four name parts
            // are copied regardless of type.
            this.type = pNominativo.IsFisica ? "person" : "company";
            this.firstname = pNominativo.Nome;
            this.lastname = pNominativo.Cognome;
            this.title = pNominativo.Titolo;
            this.companyName = pNominativo.RagioneSociale;
        }
    }
}
