/*
 * Response listing user profiles: data is a list of entries, each with uuid, type and attributes.
 * The attributes hold owner references (uuid, numeric legacy id, display name), a label and
 * default flag, tax code and personal names, plus nested contact, location and payment blocks.
 */
using System.Collections.Generic;

namespace Postalizzazione.MultiDialogo.ApiResponse
{
	internal class CUsersInfoResponse : CBaseResponse<List<CUsersInfoResponse.UsersInfoData>>
	{
		public Meta meta { get; set; }
		internal class Meta
		{
			public int total { get; set; }
		}
		internal class UsersInfoData
		{
			public string uuid { get; set; }
			public string type { get; set; }
			public Attributes attributes { get; set; }
			internal class Attributes
			{
				public string type { get; set; }
				public string legalFormCode { get; set; }
				public string ownerUuid { get; set; }
				public int ownerLegacyId { get; set; }
				public string ownerDisplayName { get; set; }
				public string label { get; set; }
				/// <summary>
				/// The @ prefix lets the C# keyword default serve as the property name, so it
				/// matches the response field.
				/// </summary>
				public bool @default { get; set; }
				public Contact contact { get; set; }
				public Location location { get; set; }
				public Payments payments { get; set; }
				public string fiscalCode { get; set; }
				public string firstName { get; set; }
				public string lastName { get; set; }
				public string name { get; set; }
				internal class Contact
				{
					public string emailAddress { get; set; }
					public string phoneNumber { get; set; }
					public string fax { get; set; }
				}

				internal class Location
				{
					public string countryCode { get; set; }
					public string zipCode { get; set; }
					public string streetAddress { get; set; }
					/// <summary>
					/// Each administrative level has both a name field and a matching uuid field.
					/// </summary>
					public string admLvl1 { get; set; }
					public string admLvl2 { get; set; }
					public string admLvl3 { get; set; }
					public string admLvl1Uuid { get; set; }
					public string admLvl2Uuid { get; set; }
					public string admLvl3Uuid { get; set; }
					public string locality { get; set; }
				}

				internal class Payments
				{
					public Banking banking { get; set; }
					internal class Banking
					{
						/// <summary>
						/// The direct debit flag and IBAN sit two levels down, under
						/// payments.banking.
						/// </summary>
						public bool sepaDirectDebitEnabled { get; set; }
						public string iban { get; set; }
					}
				}
			}
		}
}
}
