/*
 * Error-style response shape (id, status, code, title, detail) whose source intents each carry a
 * subject with a queue uuid, a user id and uuid, and an expiry time.
 */
using System;
using System.Collections.Generic;

namespace Postalizzazione.MultiDialogo.ApiResponse
{
	internal class CLockedQueueResponse
	{
		public string id { get; set; }
		public int status { get; set; }
		public string code { get; set; }
		public string title { get; set; }
		public string detail { get; set; }
		public Source source { get; set; }
		public class Source
		{
			public List<Intent> intents { get; set; }
		}

		public class Intent
		{
			public string code { get; set; }
			public Subject subject { get; set; }
		}

		public class Subject
		{
			public DateTime expireAt { get; set; }
			public string queueUuid { get; set; }
			public int userId { get; set; }
			public string userUuid { get; set; }
		}
	} 
}
