/*
 * A page of distinte from a status query, with paging data: page number, total record count and
 * whether another page follows.
 */
#region using

using System.Collections.Generic;

#endregion

namespace Postalizzazione.DocumentiPostali.ApiResponse
{
	internal class StatoInviiResponse
	{
		internal class Pagination
		{
			public int page_number { get; set; }
			public int total_records { get; set; }
			public bool has_next { get; set; }
		}

		public Pagination pagination { get; set; }
		public List<DistintaResponse> listaStatoDistinte { get; set; }
	}
}
