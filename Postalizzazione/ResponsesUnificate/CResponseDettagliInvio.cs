namespace Postalizzazione.ResponsesUnificate
{
	/// <summary>
	/// Dettagli di un invio con gli esiti dei singoli destinatari.
	/// </summary>
	public class CResponseDettagliInvio
	{
		/// <summary>
		/// Identificativo dell'invio.
		/// </summary>
		public string IdInvio { get; set; }
		/// <summary>
		/// Esiti dei destinatari dell'invio.
		/// </summary>
		public List<CResponseDestinatario> Destinatari { get; set; } = new List<CResponseDestinatario>();
	}
}
