/*
 * Carries the result of one call: the outcome, status, typed data, raw body, headers and any
 * exception. CApiClient also uses it to return failures with no HTTP exchange, such as failed
 * validation, a failed login or exhausted retries, where StatusCode keeps its default value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using TMaxCommon;

namespace RalneVel
{
    public class CApiResponse<T>
    {
        public CEsitoOperazione EsitoOperazione { get; set; } = new CEsitoOperazione();
        public HttpStatusCode StatusCode { get; set; }
        public bool IsSuccessStatusCode { get; set; }
        public T Dati { get; set; }  // generico modello dati
        public string RawResponse { get; set; } // riferimento originale alla riposta ricevuta dall api (serializzata)
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
        public Exception Exception { get; set; }
        /// <summary>
        /// Produces a one-line summary for logs; a RawResponse of 250 characters shows its first
        /// 100 plus "...". Any exception, for example from Dati.ToString, ends up in the returned
        /// text instead of being thrown.
        /// </summary>
        public override string ToString()
        {
            try
            {
                string headerString = Headers == null ? "null" : "{" + string.Join(", ", Headers.Select(kvp => $"{kvp.Key}={kvp.Value}")) + "}";
                string rawResponseTruncated = RawResponse;
                if (rawResponseTruncated != null && rawResponseTruncated.Length > 100)
                {
                    rawResponseTruncated = rawResponseTruncated.Substring(0, 100) + "...";
                }
                return $"Esito: {EsitoOperazione?.ToString() ?? "null"} - " +
                       $"StatusCode: {StatusCode} - " +
                       $"IsSuccessStatusCode: {IsSuccessStatusCode} - " +
                       $"Dati: {(Dati != null ? Dati.ToString() : "null")} - " +
                       $"RawResponse: {rawResponseTruncated ?? "null"} - " +
                       $"Headers: {headerString} - " +
                       $"Exception: {Exception?.ToString() ?? "null"}";
            }
            catch (Exception ex)
            {
                return "Errore imprevisto durante ToString(): " + ex.ToString();
            }
        }
    }
}
