/*
 * Response shape holding the API key string returned by the key generation call.
 */
#region using

using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;

#endregion

namespace Postalizzazione.DocumentiPostali.ApiResponse
{
	internal class CGeneraApiKeyResponse
	{
		public string apiKey { get; set; }
	}
}
