/*
 * Sends one API call described by a CApiRequest through an HttpClient and returns the outcome as a
 * CApiResponse<T>. SendAsync builds an HttpRequestMessage by copying headers, adding an OAuth
 * Authorization header when the parent client has tokens, sorting parameters by Tipo into URL
 * segments, headers, query string and form or multipart fields, and serializing RequestBody as
 * JSON, XML or text. Before sending, it logs the body and a curl equivalent from
 * GenerateCurlCommand, which masks credential headers. Status, raw text and headers are copied
 * back; a successful body is deserialized from JSON, and failures are reported in EsitoOperazione
 * instead of being thrown. ParentClient must be set first, because the logger, the OAuth tokens
 * and the masked header name are all read through it.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Serialization;
using TMaxCommon;

namespace RalneVel
{
    public class CHttpCommunicatorHttpClient : IHttpCommunicator
    {
        /// <summary>
        /// Falls back to CHttpClientFactory when the constructor gets no factory, so it is never
        /// null after construction.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        public CApiClient ParentClient { get; set; }
        /// <summary>
        /// Resolved through ParentClient on every access, so a null ParentClient throws here, while
        /// a null Logger only makes each ?. log call a no-op.
        /// </summary>
        private ILogger _logger
        {
            get
            {
                return ParentClient.Logger;
            }
        }

        public CHttpCommunicatorHttpClient( IHttpClientFactory httpClientFactory = null)
        {
            _httpClientFactory = httpClientFactory ?? new CHttpClientFactory();
        }
                
        public async Task<CApiResponse<T>> SendAsync<T>(CApiRequest request)
        {
            var response = new CApiResponse<T>();

            try
            {
                _logger?.LogInformation("SendAsync di CHttpCommunicatorHttpClient");

                // A client is asked from the factory on each call; this class keeps no HttpClient
                // of its own.
                var httpClient = _httpClientFactory.CreateClient();

                // ServicePointManager is static, so this protocol choice applies to the whole
                // process, not just this request.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

                // When this timeout expires, HttpClient raises TaskCanceledException, which the
                // first catch below turns into the timeout result.
                httpClient.Timeout = request.Timeout;

                _logger?.LogInformation("Prima di costruire la request");

                // This URI is provisional: it is replaced further down once URL segments and the
                // query string are applied.
                var httpRequest = new HttpRequestMessage
                {
                    Method = new HttpMethod(request.Metodo.ToString()),
                    RequestUri = new Uri(request.FullEndPointUrl)
                };

                _logger?.LogInformation("Prima di gestire gli header");

                foreach (var header in request.Headers)
                {
                    // HttpRequestHeaders.Add rejects content headers such as Content-Type; that
                    // exception ends in the generic catch.
                    httpRequest.Headers.Add(header.Key, header.Value);
                }

                _logger?.LogInformation("Prima di gestire i tokens oAuth");

                // All three conditions are needed: a request with NecessitaOAuth false gets no
                // Authorization header even when tokens exist.
                if (ParentClient.OAuth != null && ParentClient.OAuth.HasTokens() && request.NecessitaOAuth)
                {
                    _logger?.LogInformation("tokens oAuth valorizzati " + request.OAuthKeyName);
                    // OAuthKeyName is the scheme, so with "Bearer" and token abc the header
                    // becomes "Bearer abc".
                    httpRequest.Headers.Authorization = new AuthenticationHeaderValue(request.OAuthKeyName, ParentClient.OAuth.AccessToken.Value);
                }

                _logger?.LogInformation("Prima di gestire i parametri");

                // Each parameter goes where its Tipo says; GetOrPost and RequestBody go in the query of a
                // GET, otherwise in the form body or the multipart fields.
                var parametriCorpo = request.Parameters.Where(p => p.Value.Tipo == TipoParametroEnum.GetOrPost || p.Value.Tipo == TipoParametroEnum.RequestBody).ToDictionary(p => p.Key, p => p.Value.Valore.ToString());
                // On a GET the body parameters join the query. With GetOrPost a=1 and QueryString
                // b=2, a GET sends ?a=1&b=2, whereas a POST sends ?b=2 and puts a=1 in the body.
                var parametriQuery = request.Parameters.Where(p => p.Value.Tipo == TipoParametroEnum.QueryString || (request.Metodo == MetodoHttpEnum.Get && parametriCorpo.ContainsKey(p.Key))).ToDictionary(p => p.Key, p => p.Value.Valore.ToString());
                var url = request.FullEndPointUrl;
                // UrlSegment values replace their {Nome} placeholder escaped, so {id} with "a b"
                // becomes "a%20b"; HttpHeader parameters are added after the request headers.
                foreach (var param in request.Parameters.Values)
                {
                    if (param.Tipo == TipoParametroEnum.UrlSegment)
                        url = url.Replace("{" + param.Nome + "}", Uri.EscapeDataString(param.Valore.ToString()));
                    else if (param.Tipo == TipoParametroEnum.HttpHeader)
                        httpRequest.Headers.Add(param.Nome, param.Valore.ToString());
                }

                // FormUrlEncodedContent does the encoding, so x=1 and y="a b" give "x=1&y=a+b".
                if (parametriQuery.Count > 0)
                {
                    var queryParams = new FormUrlEncodedContent(parametriQuery);
                    url += "?" + await queryParams.ReadAsStringAsync();
                }
                httpRequest.RequestUri = new Uri(url);

                // A form body is used only for non-GET calls with body parameters and no files;
                // files switch to multipart below.
                if (request.Metodo != MetodoHttpEnum.Get && parametriCorpo.Count > 0 && (request.Files == null || request.Files.Count == 0))
                {
                    httpRequest.Content = new FormUrlEncodedContent(parametriCorpo);
                }

                _logger?.LogInformation("Prima di gestire il corpo della request");

                // gestione upload
                if (request.Files != null && request.Files.Count > 0)
                {
                    // Multipart content replaces any form body, and body parameters travel as
                    // plain string fields beside the files.
                    var multipartContent = new MultipartFormDataContent();

                    foreach (var file in request.Files)
                    {
                        // Each file is read whole into memory; a missing path throws and is
                        // reported by the generic catch.
                        var fileContent = new StreamContent(new MemoryStream(System.IO.File.ReadAllBytes(file.FilePath)));
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        multipartContent.Add(fileContent, file.FieldName, file.FileName);
                    }

                    foreach (var param in parametriCorpo)
                    {
                        multipartContent.Add(new StringContent(param.Value), param.Key);
                    }

                    httpRequest.Content = multipartContent;
                }
                else if (request.RequestBody != null)
                {
                    if (request.ContentType == ContentTypeEnum.Json)
                    {
                        // Uses the default JsonSerializer options, so property names are written
                        // as declared in the body type.
                        httpRequest.Content = new StringContent(JsonSerializer.Serialize(request.RequestBody), Encoding.UTF8, request.HttpContentType.Valore);
                    }
                    else if (request.ContentType == ContentTypeEnum.Xml)
                    {
                        // The serializer is built from the runtime type of RequestBody, not a
                        // declared type, so derived objects serialize with their own members.
                        var xmlSerializer = new XmlSerializer(request.RequestBody.GetType());
                        using (var stringWriter = new StringWriter())
                        {
                            xmlSerializer.Serialize(stringWriter, request.RequestBody);
                            httpRequest.Content = new StringContent(stringWriter.ToString(), Encoding.UTF8, request.HttpContentType.Valore);
                        }
                    }
                    else if (request.ContentType == ContentTypeEnum.Testo)
                    {
                        httpRequest.Content = new StringContent(request.RequestBody.ToString(), Encoding.UTF8, request.HttpContentType.Valore);
                    }
                }

                _logger?.LogInformation("Prima di inviare la request");

                if (httpRequest.Content != null)
                {
                    // The body is read here for logging and again by GenerateCurlCommand before
                    // the actual send.
                    var contenuto = await httpRequest.Content.ReadAsStringAsync();
                    _logger?.LogInformation("Contenuto della request: " + contenuto);
                }

                _logger?.LogInformation("Generazione comando cURL per debug...");

                string curlCommand = await GenerateCurlCommand(httpRequest);
                _logger?.LogInformation("Comando cURL:\n" + curlCommand);

                var httpResponse = await httpClient.SendAsync(httpRequest);
                _logger?.LogInformation($"Dopo invio della request. {httpResponse.StatusCode}");

                response.StatusCode = httpResponse.StatusCode;
                response.IsSuccessStatusCode = httpResponse.IsSuccessStatusCode;
                response.RawResponse = await httpResponse.Content.ReadAsStringAsync();

                // Only response headers are copied; content headers such as Content-Type live on
                // httpResponse.Content.Headers and are left out. Multiple values are comma-joined,
                // so two Set-Cookie values become "a=1, b=2".
                response.Headers = httpResponse.Headers
                            .GroupBy(h => h.Key)
                            .ToDictionary(g => g.Key, g => string.Join(", ", g.First().Value));

                if (httpResponse.IsSuccessStatusCode)
                {
                    _logger?.LogInformation($"IsSuccessStatusCode è OK");

                    try
                    {
                        // A string T always gets the raw text, even an empty one, whereas other
                        // types with an empty body keep Dati at its default.
                        if (typeof(T) == typeof(string))
                        {
                            // Se T è una stringa, assegna direttamente il RawResponse
                            response.Dati = (T)(object)response.RawResponse;
                        }
                        else if (!string.IsNullOrEmpty(response.RawResponse))
                        {
                            // Se il tipo è diverso e la risposta non è vuota, prova la deserializzazione
                            response.Dati = JsonSerializer.Deserialize<T>(response.RawResponse);
                        }

                        // On success the existing outcome object is updated in place; the error
                        // branches below replace it with a new one.
                        response.EsitoOperazione.esito = EsitoOperazioneEnum.OK;
                        response.EsitoOperazione.descrizione = "";
                    }
                    catch (JsonException ex)
                    {
                        // Here the HTTP call itself succeeded, so StatusCode and
                        // IsSuccessStatusCode still report success while the outcome is ERRORE.
                        _logger?.LogInformation("Errore durante la deserializzazione JSON della risposta. " + ex.ToString());

                        response.Exception = ex;

                        response.EsitoOperazione = new CEsitoOperazione
                        {
                            esito = EsitoOperazioneEnum.ERRORE,
                            descrizione = $"La richiesta HTTP ha avuto successo ({response.StatusCode}), " +
                                          $"ma il formato della risposta (JSON) non è valido: {ex.Message}"
                        };
                    }
                }
                else
                {
                    // On a non-success status Dati is not filled; the server's raw text goes into
                    // the description instead.
                    _logger?.LogInformation($"IsSuccessStatusCode è False! Errore!");

                    response.EsitoOperazione = new CEsitoOperazione
                    {
                        esito = EsitoOperazioneEnum.ERRORE,
                        descrizione = "Errore nella richiesta: " + response.RawResponse
                    };
                }
            }
            catch (TaskCanceledException ex)
            {
                // Gestisce il caso di un Timeout. È il caso più importante da catturare a parte quello "generico".
                _logger?.LogInformation("La richiesta è andata in timeout. " + ex.ToString());

                // No cancellation token is passed to SendAsync, so this exception comes from the
                // client timeout set above.
                response.Exception = ex;

                response.EsitoOperazione = new CEsitoOperazione
                {
                    esito = EsitoOperazioneEnum.ERRORE,
                    descrizione = "Timeout durante l'invio della richiesta."
                };
            }
            catch (HttpRequestException ex)
            {
                // Gestisce errori di rete a basso livello
                _logger?.LogInformation("Si è verificato un errore di rete. " + ex.ToString());

                response.Exception = ex;

                response.EsitoOperazione = new CEsitoOperazione
                {
                    esito = EsitoOperazioneEnum.ERRORE,
                    descrizione = "Errore di rete durante la richiesta: " + ex.Message
                };
            }
            catch (Exception ex)
            {
                // Un fallback per qualsiasi altra eccezione imprevista
                _logger?.LogInformation("Si è verificata un'eccezione non gestita. " + ex.ToString());

                response.Exception = ex;

                response.EsitoOperazione = new CEsitoOperazione
                {
                    esito = EsitoOperazioneEnum.ERRORE,
                    descrizione = "Eccezione non prevista durante la richiesta: " + ex.Message
                };
            }

            return response;
        }


        /// <summary>
        /// Builds a one-line curl command for the log, of the form curl -X POST -H "Authorization:
        /// ***" -d 'a=1' followed by the quoted URI.
        /// </summary>
        private async Task<string> GenerateCurlCommand(HttpRequestMessage httpRequest)
        {
            string curlCommand = "curl";
            curlCommand += $" -X {httpRequest.Method}";

            foreach (var header in httpRequest.Headers)
            {
                foreach (var value in header.Value)
                {
                    // Authorization and the configured API key header are masked
                    // case-insensitively; when Config or ApiKeyHeaderName is null, only
                    // Authorization matches.
                    var shownValue = string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(header.Key, ParentClient?.Config?.ApiKeyHeaderName, StringComparison.OrdinalIgnoreCase) ? "***" : value;
                    curlCommand += $" -H \"{header.Key}: {shownValue}\"";
                }
            }

            // Only request headers are listed above, so the body's Content-Type never appears as
            // -H in the command.
            if (httpRequest.Content != null)
            {
                var content = await httpRequest.Content.ReadAsStringAsync();
                if (!string.IsNullOrEmpty(content))
                {
                    curlCommand += $" -d '{content}'";
                }
            }

            // The URI here already includes the substituted segments and the query string.
            curlCommand += $" \"{httpRequest.RequestUri}\"";

            return curlCommand;
        }

    }
}
