/*
 * Holds the upload session id and the files of a request. The two-argument constructor turns a map
 * of disk path to upload id into one private FileUpload per entry.
 */
using System.Collections.Generic;

namespace Postalizzazione.MultiDialogo
{
    internal class Attachments
    {
        #region Costruttore
        public Attachments() { }
        public Attachments(string? pUploadSessionId, Dictionary<string,string?> pAllegati)
        {
            uploadSessionId = pUploadSessionId;
            // This replaces the list from the initializer, so only the given entries remain.
            files = new List<FileUpload>();
            foreach (var allegato in pAllegati)
            {
                FileUpload file = new FileUpload()
                {
                    id = allegato.Value,
                    visibility = "private",
                    PercorsoSuDisco = allegato.Key
                };
                this.files.Add(file);
            }
        }
        #endregion

        public string? uploadSessionId { get; set; }
        public List<FileUpload> files { get; set; } = new List<FileUpload>();
    }
}
