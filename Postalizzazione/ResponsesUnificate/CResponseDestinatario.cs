using Postalizzazione.OggettiPerFlusso.Destinatari;

namespace Postalizzazione.ResponsesUnificate
{
	/// <summary>
	/// Esito dell'invio verso un singolo destinatario.
	/// </summary>
	public class CResponseDestinatario
	{
		/// <summary>
		/// Identificativo del destinatario.
		/// </summary>
		public string Identificativo { get; set; }
		/// <summary>
		/// Denominazione del destinatario.
		/// </summary>
		public string Denominazione { get; set; }
		/// <summary>
		/// Recapito del destinatario.
		/// </summary>
		public string Recapito { get; set; }
		/// <summary>
		/// Stato dell'invio verso il destinatario.
		/// </summary>
		public eStatoInvioDestinatario Stato { get; set; }
		/// <summary>
		/// Eventuale messaggio di errore.
		/// </summary>
		public string MessaggioErrore { get; set; }
		/// <summary>
		/// Costo dell'invio verso il destinatario.
		/// </summary>
		public decimal Costo { get; set; }
		/// <summary>
		/// Canale utilizzato per l'invio.
		/// </summary>
		public CCanale Canale { get; set; } = new CCanale();
		/// <summary>
		/// Campi personalizzati del destinatario.
		/// </summary>
		public List<CCampoCustom> CampiCustom { get; set; } = new List<CCampoCustom>();
	}
}
