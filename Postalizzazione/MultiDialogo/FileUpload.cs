/*
 * One file of a request. The document constructor copies only the disk path and leaves id and
 * visibility null, while Attachments' constructor sets all three.
 */
using Postalizzazione.OggettiPerFlusso.Documenti;

namespace Postalizzazione.MultiDialogo
{
    internal class FileUpload
    {
        public string id { get; set; }
        public string visibility { get; set; }
        public string PercorsoSuDisco;
        public FileUpload() { }
        public FileUpload(CDocumento pDocumento)
        {
            PercorsoSuDisco = pDocumento.Percorso;
        }
    }

}
