/*
 * Models a response that lists sends. StatoInviiResponse is the meta-bearing envelope over a list
 * of StatoInvio. Each StatoInvio describes one send: its codes and status, a deadline, per-status
 * message counts, author and owner, payment and cost details, and the uuid and send code of its
 * primary and secondary queues.
 */
using System;
using System.Collections.Generic;
using Postalizzazione.MultiDialogo.ApiResponses;

namespace Postalizzazione.MultiDialogo.ApiResponse
{
	internal class StatoInviiResponse : CBaseStatoResponse<List<StatoInvio>>
	{
	}
	internal class StatoInvio
	{
		public string uuid { get; set; }
		public string sendCode { get; set; }
		public DateTime createdAt { get; set; }
		public string topic { get; set; }
		public string status { get; set; }
		/// <summary>
		/// Nullable, so a send with no deadline stays null rather than becoming DateTime.MinValue.
		/// </summary>
		public DateTime? deadlineAt { get; set; }
		public int totalMessagesCount { get; set; }
		public List<MessagesStatusCount> messagesStatusCount { get; set; }
		public SubjectInfo author { get; set; }
		public SubjectInfo owner { get; set; }
		public string paymentMethod { get; set; }
		/// <summary>
		/// The gross total is kept as a string, like the CostVoices amounts, and nothing here
		/// parses it.
		/// </summary>
		public string presentedTotalGross { get; set; }
		public List<string> usedChannels { get; set; }
		public string emailForwardingUsed { get; set; }
		public string draftUuid { get; set; }
		public string multipaygatePaymentSessionStatus { get; set; }
		public string primaryQueueUuid { get; set; }
		public string primaryQueueSendCode { get; set; }
		public string secondaryQueueUuid { get; set; }
		public string secondaryQueueSendCode { get; set; }
		public ClientInfo client { get; set; }
		public CostVoices costVoices { get; set; } = null;

		internal class MessagesStatusCount
		{
			public string value { get; set; }
			public string label { get; set; }
			public int count { get; set; }
		}

		internal class SubjectInfo
		{
			public int id { get; set; }
			public string uuid { get; set; }
			public string displayName { get; set; }
		}

		internal class ClientInfo
		{
			public string uuid { get; set; }
			public string name { get; set; }
			public string version { get; set; }
		}
	}
}
