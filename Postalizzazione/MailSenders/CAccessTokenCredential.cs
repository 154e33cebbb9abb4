/*
 * Presents a fixed token string as an Azure TokenCredential; the sync and async calls both return
 * it whatever scopes are requested.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;


namespace Postalizzazione.MailSenders
{
	/// <summary>
	/// Credentials implementation that uses an access token
	/// </summary>
	internal class CAccessTokenCredential : TokenCredential
	{
		private readonly string _accessToken;

		internal CAccessTokenCredential(string accessToken)
		{
			_accessToken = accessToken;
		}

		public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken cancellationToken)
		{
			// Expiry is computed on each call as one hour from now, so the token never looks
			// expired to the caller.
			return new AccessToken(_accessToken, DateTimeOffset.UtcNow.AddHours(1));
		}

		public override ValueTask<AccessToken> GetTokenAsync(TokenRequestContext requestContext, CancellationToken cancellationToken)
		{
			return new ValueTask<AccessToken>(new AccessToken(_accessToken, DateTimeOffset.UtcNow.AddHours(1)));
		}
	}
}
