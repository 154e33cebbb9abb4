/*
 * Response listing phone numbers: each data entry has a uuid, type and attributes with the number,
 * its international prefix kept as a separate field, a status and timestamps, while meta.total
 * carries the count.
 */
using System;
using System.Collections.Generic;

namespace Postalizzazione.MultiDialogo.ApiResponse
{
	internal class CPhoneNumbersResponse : CBaseResponse<List<CPhoneNumbersResponse.Data>>
	{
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
				public string number { get; set; }
				public string internationalPrefix { get; set; }
				public string status { get; set; }
				public DateTime createdAt { get; set; }
				public DateTime modifiedAt { get; set; }
			}
		}
	}
}
