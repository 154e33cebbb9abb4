using System.Collections.Generic;

namespace Postalizzazione.MultiDialogo.ApiResponse
{
	/// <summary>
	/// Error body; status is the numeric HTTP-like code and code the service error code.
	/// </summary>
	internal class CErrorResponse
	{
		public string id { get; set; }
		public int status { get; set; }

		/// <summary>
		/// errore di esecuzione della chiamata
		/// </summary>
		public string code { get; set; }
		public string title { get; set; }
		public string detail { get; set; }
		public Source source { get; set; }
		/// <summary>
		/// Any of the three lists may be absent, depending on the error kind.
		/// </summary>
		internal class Source
		{
			public List<Parameter> parameters { get; set; }
			public List<Permission> permissions { get; set; }
			public List<Intent> intents { get; set; }
		}
		internal class Parameter
		{
			/// <summary>
			/// url relativo del parametro in errore
			/// </summary>
			public string parameter { get; set; }
			/// <summary>
			/// codice di errore
			/// </summary>
			public string code { get; set; }
			/// <summary>
			/// url con ulteriori info sull'errore
			/// </summary>
			public string troubleshootingPath { get; set; }
			/// <summary>
			/// Multiple messages may apply to one parameter.
			/// </summary>
			public List<string> messages { get; set; }
		}
		internal class Permission
		{
			public string permission { get; set; }
			public string message { get; set; }
		}
		internal class Intent
		{
			/// <summary>
			/// errore motivazionale
			/// </summary>
			public string code { get; set; }
			public Subject subject { get; set; }
			internal class Subject
			{
				public string productCode { get; set; }
				public string productLabel { get; set; }
				public string typeCode { get; set; }
				public string typeDescription { get; set; }
				public string referralRecipient { get; set; }
			}
		}
	}
}
