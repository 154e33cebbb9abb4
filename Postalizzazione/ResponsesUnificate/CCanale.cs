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

		/// <summary>
		/// Valori particolari del sotto-tipo.
		/// </summary>
		public static class SottotipoCanaleEnum
		{
			/// <summary>
			/// Affrancatura non mappata (Affrancatura.Sconosciuta).
			/// </summary>
			public const int TipoSconosciuto = (int)OggettiPerFlusso.Destinatari.Affrancatura.Sconosciuta;
		}
	}
}
