namespace Postalizzazione.ResponsesUnificate
{
	/// <summary>
	/// Canale utilizzato per un invio.
	/// </summary>
	public class CCanale
	{
		/// <summary>
		/// Tipo del canale.
		/// </summary>
		public eTipoCanale Tipo { get; set; }
		/// <summary>
		/// Eventuale sotto-tipo del canale.
		/// </summary>
		public int? SottoTipo { get; set; }
	}
}
