/*
 * Describes an outgoing call: the endpoint, HTTP method, content type, headers, parameters, body
 * and files. The HTTP communicator turns it into a request. CApiClient.SendAsync fills in
 * FullEndPointUrl and RetryCount, which callers cannot set. Parameters and headers use upsert
 * semantics, and attaching a file switches the request to multipart form data.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RalneVel
{
    public enum MetodoHttpEnum
    {
        Get,
        Post,
        Put,
        Delete,
        Head,
        Options,
        Patch,
        Merge,
        Copy,
        Search
    }

    public enum ContentTypeEnum
    {
        Json,
        Xml,
        Yaml,
        Testo,
        Altro,
        File
    }

    public enum HttpContentTypeEnum
    {
        Json,           // "application/json"
        Xml,            // "application/xml"
        Plain,          // "text/plain"
        Csv,            // "text/csv"
        Binary,         // "application/octet-stream"
        GZip,           // "application/x-gzip"
        FormUrlEncoded, // "application/x-www-form-urlencoded"
        MultiPartFormData, // "multipart/form-data"
        Undefined 
    }

    /// <summary>
    /// Valore is derived from Tipo only in the constructor; assigning Tipo later leaves Valore
    /// unchanged, so replace the whole object to change the type.
    /// </summary>
    public class CApiRequestContentType
    {
        public HttpContentTypeEnum Tipo { get; set; }
        public string Valore { get; set; }  // Compatibilità con chiamate esistenti

        // Costruttore che imposta anche Valore
        public CApiRequestContentType(HttpContentTypeEnum tipo)
        {
            Tipo = tipo;
            Valore = GetContentTypeValue(tipo);  // Imposta automaticamente il valore
        }

        private string GetContentTypeValue(HttpContentTypeEnum tipo)
        {
            switch (tipo)
            {
                case HttpContentTypeEnum.Json:
                    return "application/json";
                case HttpContentTypeEnum.Xml:
                    return "application/xml";
                case HttpContentTypeEnum.Plain:
                    return "text/plain";
                case HttpContentTypeEnum.Csv:
                    return "text/csv";
                case HttpContentTypeEnum.Binary:
                    return "application/octet-stream";
                case HttpContentTypeEnum.GZip:
                    return "application/x-gzip";
                case HttpContentTypeEnum.FormUrlEncoded:
                    return "application/x-www-form-urlencoded";
                case HttpContentTypeEnum.MultiPartFormData:
                    return "multipart/form-data";
                default:
                    // Reached only by Undefined or by a cast value outside the enum.
                    return "undefined/undefined";
            }
        }
    }

    public class CApiRequest
    {
        private string _fullEndPointUrl = string.Empty;
        public CApiRequestContentType HttpContentType { get; set; } = new CApiRequestContentType(HttpContentTypeEnum.Json);
        public string OAuthKeyName { get; set; } = "Bearer";  //per ora gli oauth vengono passati negli headers (auth) quindi forse potrebbe non servire
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
        public MetodoHttpEnum Metodo { get; set; }
        /// <summary>
        /// Stays empty until CApiClient.SendAsync sets it, which is the only place that calls
        /// SetFullEndPointUrl.
        /// </summary>
        public string FullEndPointUrl { get => _fullEndPointUrl; }
        internal void SetFullEndPointUrl(string value) { _fullEndPointUrl = value; }
        public string Endpoint { get; set; }

        public Dictionary<string, CApiParam> Parameters { get; private set; }
        public Dictionary<string, string> Headers { get; private set; }
        /// <summary>
        /// Set from MaxRetry by SendAsync and decremented by RetrySend.
        /// </summary>
        internal int RetryCount { get; set; } 
        public List<CApiFile> Files { get; private set; }

        /// <summary>
        /// Both constructors create the three collections, so the Add methods never find them null.
        /// </summary>
        public CApiRequest()
        {
            Parameters = new Dictionary<string, CApiParam>();
            Headers = new Dictionary<string, string>();
            Files = new List<CApiFile>();
        }

        public CApiRequest(string pEndPoint, MetodoHttpEnum pMetodo)
        {
            Parameters = new Dictionary<string, CApiParam>();
            Headers = new Dictionary<string, string>();
            Files = new List<CApiFile>();
            Endpoint = pEndPoint;
            Metodo = pMetodo;
        }

        /// <summary>
        /// Defaults to Json, the first enum value, until AddFile sets File.
        /// </summary>
        public ContentTypeEnum ContentType { get; set; }


        public object RequestBody { get; set; }  // Può essere qualsiasi tipo di oggetto o stringa.
        public bool NecessitaOAuth { get; set; } = false;

        /// <summary>
        /// Adding a key that already exists replaces the stored parameter, type included, so the
        /// last call wins.
        /// </summary>
        public void AddParameter(string pChiave, string pValore, TipoParametroEnum pTipo = TipoParametroEnum.GetOrPost)
        {
            var param = new CApiParam() { Nome = pChiave, Valore = pValore, Tipo = pTipo };
            // Se la chiave esiste già, aggiorna il valore; altrimenti aggiungi.
            if (Parameters.ContainsKey(pChiave))
            {
                Parameters[pChiave] = param;
            }
            else
            {
                Parameters.Add(pChiave, param);
            }
        }
        /// <summary>
        /// Same last-write-wins rule; keys use the default case-sensitive string comparison, so
        /// "Accept" and "accept" are stored as separate entries.
        /// </summary>
        public void AddHeader(string key, string value)
        {
            if (Headers.ContainsKey(key))
            {
                Headers[key] = value;
            }
            else
            {
                Headers.Add(key, value);
            }
        }

        public void AddFile(string filePath, string fieldName)
        {
            // The file's existence is checked only now; the file can still disappear before the
            // request is sent.
            if (!File.Exists(filePath))
                throw new FileNotFoundException($"Il file '{filePath}' non esiste.");

            Files.Add(new CApiFile
            {
                FilePath = filePath,
                FieldName = fieldName,
                FileName = Path.GetFileName(filePath)
            });
            // Overrides any content type set earlier, so call AddFile after setting a body type
            // only if multipart is really wanted.
            this.ContentType = ContentTypeEnum.File;
            this.HttpContentType = new CApiRequestContentType(HttpContentTypeEnum.MultiPartFormData);
        }
    }
}
