namespace Postalizzazione.ResponsesUnificate
{
	/// <summary>
	/// Elenco dei flussi inviati.
	/// </summary>
	public class CFlussiInviati
	{
		/// <summary>
		/// Stati dei flussi inviati.
		/// </summary>
		public List<CResponseStatoInvio> Flussi { get; set; } = new List<CResponseStatoInvio>();
	}
}
