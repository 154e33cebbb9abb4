using System;
using System.Collections.Generic;

namespace Postalizzazione.MultiDialogo.ApiResponse
{
	/// <summary>
	/// Restituisce una lista di modelli disponibili se presenti
	/// </summary>
	internal class CLogoResponse : CBaseResponse<List<CLogoResponse.Data>>
	{
		/// <summary>
		/// meta.total gives the count of available logos.
		/// </summary>
		public Metadata meta { get; set; }
		internal class Metadata
		{
			public int total { get; set; }
		}
		internal class Data
		{
			public string uuid { get; set; }
			public string type { get; set; }
			public Attributes attributes { get; set; }
			internal class Attributes
			{
				public DateTime createdAt { get; set; }
				public DateTime modifiedAt { get; set; }
				public string statusCode { get; set; }
				public string label { get; set; }
				public string text { get; set; }
				public bool @default { get; set; }
				/// <summary>
				/// Value passed through as a string.
				/// </summary>
				public string colorMode { get; set; }
				/// <summary>
				/// uri da dove recuperare il logo cliente
				/// </summary>
				public string fileUri { get; set; }
			}
		}
	}
}
