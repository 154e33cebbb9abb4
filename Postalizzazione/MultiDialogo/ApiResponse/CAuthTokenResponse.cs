using System;

namespace Postalizzazione.MultiDialogo.ApiResponse
{
	/// <summary>
	/// Risposta autorizzazione con token jwt da utilizzare sempre nelle chiamate  successive: Authorization: Bearer 
	/// </summary>
	internal class CAuthTokenResponse : CBaseResponse<CAuthTokenResponse.Data>
	{
		/// <summary>
		/// Data inherits id and type from CBaseData.
		/// </summary>
		public class Data : CBaseData
		{
			public Attributes attributes { get; set; }
		}

		public class Attributes
		{
			/// <summary>
			/// token goes in the Authorization: Bearer header; expireAt marks when it must be
			/// refreshed with refreshToken.
			/// </summary>
			public string token { get; set; }
			public string category { get; set; }
			public DateTime createdAt { get; set; }
			public DateTime expireAt { get; set; }
			public string refreshToken { get; set; }
			public DateTime refreshTokenExpireAt { get; set; }
		}
	}
}
