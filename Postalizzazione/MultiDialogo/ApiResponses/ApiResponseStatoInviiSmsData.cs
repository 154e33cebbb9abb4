/*
 * Models SMS queue responses. StatoInvioSmsData wraps a single entry and StatoInviiSmsData wraps a
 * list, and both carry the meta block of CBaseStatoResponse. Each entry's attributes hold the
 * message, schedule, sender, recipients with their own report status, a queue report with a ready
 * flag and price, and client info.
 */
using System;
using System.Collections.Generic;
using Postalizzazione.MultiDialogo.ApiResponse;

namespace Postalizzazione.MultiDialogo.ApiResponses
{
	internal class StatoInvioSmsData : ApiResponse.CBaseStatoResponse<StatoInviiSmsData.Data>
	{
	}
	internal class StatoInviiSmsData : ApiResponse.CBaseStatoResponse<List<StatoInviiSmsData.Data>>
	{
		public class Data : CBaseData
		{
			public string uuid { get; set; }
			public Attributes attributes { get; set; }
		}

		public class Attributes
		{

			public string type { get; set; }
			public Options options { get; set; }
			public string topic { get; set; }
			/// <summary>
			/// This CustomData resolves to the ApiResponses type with name/value/visibility.
			/// Collections and the sender start as empty objects, so a freshly constructed instance
			/// can be added to without null checks.
			/// </summary>
			public List<CustomData> customData { get; set; } = new List<CustomData>();
			public string message { get; set; }
			public SenderSms sender { get; set; } = new SenderSms();
			public string sendCode { get; set; }
			public List<SmsQueueRecipient> recipients { get; set; } = new List<SmsQueueRecipient>();
			public SmsQueueReport report { get; set; }
			public DateTime createdAt { get; set; }
			public ClientInfo client { get; set; }
			public class Options
			{

				public DateTime? scheduleAt { get; set; }
				public class Billing
				{
					public string invoiceTag { get; set; }
				}
			}

			public class SenderSms
			{
				public string aliasUuid { get; set; }
				public string phoneNumberUuid { get; set; }
				public string senderNumber { get; set; }
				public string notificationAddress { get; set; }
				public string label { get; set; }
			}

			public class SmsQueueRecipient
			{
				public string label { get; set; }
				public string phoneNumber { get; set; }
				public string message { get; set; }
				/// <summary>
				/// Fully qualified to select the MultiDialogo CustomData, which is keyed by key,
				/// unlike the name-keyed ApiResponses CustomData used at the queue level above.
				/// </summary>
				public List<Postalizzazione.MultiDialogo.CustomData> customData { get; set; } = new List<Postalizzazione.MultiDialogo.CustomData>();
				public List<Keyword> keywords { get; set; } = new List<Keyword>();
				public string uuid { get; set; }
				public string id { get; set; }
				public RecipientReport report { get; set; }

				public class RecipientReport
				{
					public RecipientReportStatus status { get; set; }
					public class RecipientReportStatus
					{
						public string statusCode { get; set; }
						public string subStatusCode { get; set; }
					}
				}
			}

			public class SmsQueueReport
			{

				public bool ready { get; set; }
				public string status { get; set; }
				public SmsQueuePrice price { get; set; }
				public class SmsQueuePrice
				{
					/// <summary>
					/// Nullable, so a missing amount stays null, while vat is a plain int.
					/// </summary>
					public decimal? amount { get; set; }
					public int vat { get; set; }
				}
			}

			internal class ClientInfo
			{
				public string name { get; set; }
				public string version { get; set; }
			}
		}
	}
}
