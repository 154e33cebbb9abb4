/*
 * Request body carrying the login credentials, serialized with the lowercase JSON names username
 * and password.
 */
#region using

using System.Text.Json.Serialization;

#endregion

namespace Postalizzazione.DocumentiPostali.ApiRequest
{
	internal class CLoginBody
	{
		[JsonPropertyName("username")]
		public string username { get; set; }
		[JsonPropertyName("password")]
		public string password { get; set; }
	}
}
