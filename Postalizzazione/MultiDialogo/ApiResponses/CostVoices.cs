/*
 * Cost breakdown used by send and recipient responses: labelled net amounts plus a total with net,
 * VAT, gross, unrounded gross and order amounts, all strings.
 */
using System.Collections.Generic;

namespace Postalizzazione.MultiDialogo.ApiResponses
{
	internal class CostVoices
	{
		public List<CostItem> items { get; set; }
		public CostTotal total { get; set; }
		internal class CostItem
		{
			public string labelType { get; set; }
			public string netAmount { get; set; }
		}
		internal class CostTotal
		{
			public string netAmount { get; set; }
			public string grossAmountUnrounded { get; set; }
			public string grossAmount { get; set; }
			public string vatAmount { get; set; }
			public string orderAmount { get; set; }
		}
	}
}
