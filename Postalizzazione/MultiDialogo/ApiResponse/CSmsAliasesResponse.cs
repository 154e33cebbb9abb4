/*
 * Response listing SMS sender aliases: data is a list of entries that inherit id and type from
 * CBaseData and add a uuid, with attributes holding the alias display name, request time, status
 * and the company's tax codes, address and contact details.
 */
using System;
using System.Collections.Generic;

namespace Postalizzazione.MultiDialogo.ApiResponse
{
	internal class CSmsAliasesResponse : CBaseResponse<List<CSmsAliasesResponse.Data>>
	{
		public Metadata meta { get; set; }


		internal class Attributes
		{
			public DateTime requestedAt { get; set; }
			public string status { get; set; }
			public string displayName { get; set; }
			public string companyName { get; set; }
			public string fiscalCode { get; set; }
			public string vatCode { get; set; }
			public string streetAddress { get; set; }
			public string zipCode { get; set; }
			public string admLvl3 { get; set; }
			public string admLvl2 { get; set; }
			public string country { get; set; }
			public string email { get; set; }
			public string pec { get; set; }
			public string phoneNumber { get; set; }
		}

		internal class Data: CBaseData
		{
			public string uuid { get; set; }
			public Attributes attributes { get; set; }
		}
		internal class Metadata
		{
			public int total { get; set; }
		}
	}
}
