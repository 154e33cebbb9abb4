using Postalizzazione.OggettiPerFlusso.Invii;

namespace Postalizzazione.ResponsesUnificate
{
	/// <summary>
	/// Stato di un invio effettuato.
	/// </summary>
	public class CResponseStatoInvio
	{
		/// <summary>
		/// Identificativo dell'invio.
		/// </summary>
		public string IdInvio { get; set; }
		/// <summary>
		/// Codice dell'invio.
		/// </summary>
		public string CodiceInvio { get; set; }
		/// <summary>
		/// Data di creazione dell'invio.
		/// </summary>
		public DateTime DataCreazione { get; set; }
		/// <summary>
		/// Stato dell'invio.
		/// </summary>
		public eStatoInvio Stato { get; set; }
		/// <summary>
		/// Eventuale data di invio.
		/// </summary>
		public DateTime? DataInvio { get; set; }
		/// <summary>
		/// Descrizione dell'invio.
		/// </summary>
		public string Descrizione { get; set; }
		/// <summary>
		/// Codice fiscale del condominio dell'invio.
		/// </summary>
		public string CodiceFiscaleCondominio { get; set; }
		/// <summary>
		/// True se l'invio presenta anomalie.
		/// </summary>
		public bool PresenzaAnomalie { get; set; }
		/// <summary>
		/// Costo dell'invio.
		/// </summary>
		public decimal Costo { get; set; }
		/// <summary>
		/// Canali utilizzati dall'invio.
		/// </summary>
		public List<CCanale> CanaliUtilizzati { get; set; } = new List<CCanale>();
	}
}
