/*
 * A mutable settings holder read by CApiClient for the base URL, API version and API key header.
 */
using System;

namespace RalneVel
{
    public class CApiClientConfig
    {
        private string _baseUrl;
        private string _apiVersion;
        private string _apiKey;
        private string _apiKeyHeaderName;
        private TimeSpan _timeout;
        /// <summary>
        /// CApiClient.UrlComposing appends "/" to this value in place when it is missing.
        /// </summary>
        public string BaseUrl { get => _baseUrl; set => _baseUrl = value; }
        public string ApiVersion { get => _apiVersion; set => _apiVersion = value; }
        public string ApiKey { get => _apiKey; set => _apiKey = value; }
        public string ApiKeyHeaderName { get => _apiKeyHeaderName; set => _apiKeyHeaderName = value; }
        public TimeSpan TimeOut { get => _timeout; set => _timeout = value; }
    }
}
