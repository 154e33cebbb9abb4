/*
 * Result of one file upload: the file name, a success flag, optional distinta_id and risultato
 * values, and error text.
 */
#region using


#endregion

namespace Postalizzazione.DocumentiPostali.ApiResponse
{
	internal class CUploadInvioResponse
	{
		public string file_name { get; set; }
		public bool ok { get; set; }
		public int? distinta_id { get; set; }
		public int? risultato { get; set; }
		public string errore { get; set; }
	}
}
