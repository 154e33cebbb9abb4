/*
 * One distinta in a status response, with its dates, total and recipients; destinatari starts as
 * an empty list, so it is non-null unless the deserializer sets it to null.
 */
#region using

using System;
using System.Collections.Generic;

#endregion

namespace Postalizzazione.DocumentiPostali.ApiResponse
{
	internal class DistintaResponse
	{
		public int distinta_id { get; set; }
		public int stato { get; set; }
		public DateTime data_creazione { get; set; }
		public DateTime? data_invio { get; set; }
		public decimal totale_distinta { get; set; }
		public string fatturato_a { get; set; }
		public List<DestinatarioResponse> destinatari { get; set; } = new List<DestinatarioResponse>();
	}
}
