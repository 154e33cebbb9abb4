using Postalizzazione.MultiDialogo.ApiResponse;

namespace Postalizzazione.OggettiPerFlusso.Entità
{
	/// <summary>
	/// Entità di informazioni utili per gli alias di invio.
	/// </summary>
	public class CAliasSms
	{
		/// <summary>
		/// Identificativo univoco dell'alias.
		/// </summary>
		public string Identificativo { get; set; }
		/// <summary>
		/// Mittente dell'alias.
		/// </summary>
		public string Alias { get; set; }
		/// <summary>
		/// Data di richiesta dell'alias.
		/// </summary>
		public DateTime DataRichiesta { get; set; }
		/// <summary>
		/// Stato dell'alias.
		/// </summary>
		public string Stato { get; set; }

		/// <summary>
		/// Maps the provider's alias response; the attributes object must not be null or this
		/// constructor throws.
		/// </summary>
		internal CAliasSms(CSmsAliasesResponse.Data pSmsAliasData)
		{
			Identificativo = pSmsAliasData.uuid;
			Alias = pSmsAliasData.attributes.displayName;
			DataRichiesta = pSmsAliasData.attributes.requestedAt;
			Stato = pSmsAliasData.attributes.status;
		}
	}
}
