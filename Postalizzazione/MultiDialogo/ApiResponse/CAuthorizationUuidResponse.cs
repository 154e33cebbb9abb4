using System;
using System.Collections.Generic;

namespace Postalizzazione.MultiDialogo.ApiResponse
{
	/// <summary>
	/// Restituisce uno o più codici di autorizzazione per ciascun client
	/// </summary>
	internal class CAuthorizationUuidResponse : CBaseResponse<List<CAuthorizationUuidResponse.Data>>
	{
		/// <summary>
		/// meta.total reports how many authorizations the service counted.
		/// </summary>
		public Metadata meta { get; set; }
		internal class Metadata
		{
			public int total { get; set; }
		}

		/// <summary>
		/// Each entry carries the uuid to use as a slip's payee authorizationUuid.
		/// </summary>
		internal class Data
		{
			/// <summary>
			/// Uuid dell'autorizzazione di pagamento associata al client
			/// </summary>
			public string uuid { get; set; }
			public string type { get; set; }
			public Attributes attributes { get; set; }
			internal class Attributes
			{
				/// <summary>
				/// Timestamps deserialize into DateTime; a missing value becomes DateTime.MinValue.
				/// </summary>
				public DateTime createdAt { get; set; }
				public DateTime modifiedAt { get; set; }
				public string statusCode { get; set; }
				public string postalAccountHolder { get; set; }
				public string postalAccount { get; set; }
			}
		}
	}
}
