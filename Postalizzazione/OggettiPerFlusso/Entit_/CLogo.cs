using Postalizzazione.MultiDialogo.ApiResponse;

namespace Postalizzazione.OggettiPerFlusso.Entità
{
	/// <summary>
	/// Informazioni per la gestione dei loghi in stampa.
	/// </summary>
	public class CLogo
	{
		/// <summary>
		/// Identificativo univoco del logo.
		/// </summary>
		public string Identificativo { get; set; }
		/// <summary>
		/// Nome del logo.
		/// </summary>
		public string Nome { get; set; }
		/// <summary>
		/// Stato di validazione del logo.
		/// </summary>
		public string Stato { get; set; }
		/// <summary>
		/// Registrazione del logo.
		/// </summary>
		public DateTime DataCreazione { get; set; }
		/// <summary>
		/// Ultima modifica del logo.
		/// </summary>
		public DateTime DataModifica { get; set; }
		/// <summary>
		/// Descrizione del logo.
		/// </summary>
		public string? Descrizione { get; set; }
		/// <summary>
		/// Indica se il logo è predefinito per il soggetto.
		/// </summary>
		public bool Predefinito { get; set; }
		/// <summary>
		/// Modalità di stampa del logo.
		/// </summary>
		public string? ModalitaColore { get; set; }
		/// <summary>
		/// La url per il download.
		/// </summary>
		public string? UriFile { get; set; }

		/// <summary>
		/// Copies the provider's logo response field by field; a null attributes object throws
		/// NullReferenceException.
		/// </summary>
		internal CLogo(CLogoResponse.Data pLogoData)
		{
			Identificativo = pLogoData.uuid;
			Nome = pLogoData.attributes.label;
			Stato = pLogoData.attributes.statusCode;
			DataCreazione = pLogoData.attributes.createdAt;
			DataModifica = pLogoData.attributes.modifiedAt;
			Descrizione = pLogoData.attributes.text;
			Predefinito = pLogoData.attributes.@default;
			ModalitaColore = pLogoData.attributes.colorMode;
			UriFile = pLogoData.attributes.fileUri;
		}
	}
}
