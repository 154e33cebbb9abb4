/*
 * Models per-recipient send detail. CStatoInvioResponse wraps a list of CDettagliDestinatario, and
 * each entry has a type, a uuid, a numeric legacy id and attributes. The attributes hold the
 * current status, channel, recipient label, address, postal options, message subject and body, a
 * timeline of status entries, attachment counts, cost voices and custom data.
 */
using System.Collections.Generic;

namespace Postalizzazione.MultiDialogo.ApiResponses
{
	internal class CStatoInvioResponse : ApiResponse.CBaseStatoResponse<List<CDettagliDestinatario>>
	{
	}
	internal class CDettagliDestinatario
	{
		public string type { get; set; }
		public string uuid { get; set; }
		public long legacyId { get; set; }
		public Attributes attributes { get; set; }
		internal class Attributes
		{
			public StatusInfo status { get; set; }
			public string channel { get; set; }
			public string emailForwarding { get; set; }
			public Recipient recipient { get; set; }
			public string address { get; set; }
			public PostalOptions postalOptions { get; set; }
			public string messageSubject { get; set; }
			public string messageBody { get; set; }
			public List<TimelineEntry> timeline { get; set; }
			public Attachments attachments { get; set; }
			public CostVoices costVoices { get; set; }
			public List<CustomData> customData { get; set; }
			internal class StatusInfo
			{
				/// <summary>
				/// Times are kept as strings, both here and in timeline entries, so any date
				/// parsing is left to the caller.
				/// </summary>
				public string reachedAt { get; set; }
				public string code { get; set; }
				public string reason { get; set; }
			}

			internal class Recipient
			{
				public string label { get; set; }
			}

			internal class PostalOptions
			{
				public string vector { get; set; }
				public string postage { get; set; }
				public string trackingCode { get; set; }
			}

			internal class TimelineEntry
			{
				public string code { get; set; }
				public string reason { get; set; }
				public string reachedAt { get; set; }
				public bool ended { get; set; }
			}

			internal class Attachments
			{
				public int filesNumber { get; set; }
				public double filesSize { get; set; }
			}
		}
	} 
}
