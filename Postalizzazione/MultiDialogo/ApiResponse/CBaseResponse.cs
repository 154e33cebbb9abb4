/*
 * Generic response envelopes: a status plus a typed data payload, an id/type base for data items,
 * and a variant adding meta with a total and used channels.
 */
using System.Collections.Generic;

namespace Postalizzazione.MultiDialogo.ApiResponse
{
	internal class CBaseResponse<TData>
	{
		public string status { get; set; }
		public TData data { get; set; }
	}

	internal class CBaseData 
	{
		public string id { get; set; }
		public string type { get; set; }
	}
	internal class CBaseStatoResponse<TData> : CBaseResponse<TData>
	{
		public Meta meta { get; set; }
		internal class Meta
		{
			public int total { get; set; }
			public List<string> usedChannels { get; set; }
		}
	}
}
