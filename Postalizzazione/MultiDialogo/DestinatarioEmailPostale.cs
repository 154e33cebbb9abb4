/*
 * Builds the request-side recipient objects for postal/email and SMS sends from the program's own
 * CDestinatario records. The abstract Destinatario owns the customData and keywords lists. Each
 * derived constructor copies names and identifiers, then calls AssegnaCustomData and
 * AssegnaKeywords to fill those lists. DestinatarioEmailPostale adds a carrier, a postal address
 * and attachments. Payment maps a CBollettino into amount and payer fields, and AggiungiAllegati
 * links uploaded file ids to a recipient by matching disk paths.
 */
using MimeKit;
using Postalizzazione.MultiDialogo.ApiResponse;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Documenti;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Postalizzazione.MultiDialogo
{
	public class Keyword
	{
		public string placeholder { get; set; }
		public string value { get; set; }

		public Keyword() { }

		public Keyword(string pPlaceholder, string pValue)
		{
			placeholder = pPlaceholder;
			value = pValue;
		}

	}
	public class CustomData
	{
		public string key { get; set; }

		public string value { get; set; }

		public string visibility { get; set; }
		/// <summary>
		/// Visibility is stored as the string "visible" or "hidden": any eVisibilità other than
		/// visible becomes hidden, and visible is the default when the argument is omitted.
		/// </summary>
		internal CustomData(string pKey, string pValue, eVisibilità pVisibilità = eVisibilità.visible)
		{
			key = pKey;
			value = pValue;
			visibility = pVisibilità == eVisibilità.visible ? "visible" : "hidden";
		}
		public CustomData()
		{ }

	}


	public abstract class Destinatario
	{
		public List<CustomData> customData { get; set; } = new List<CustomData>();
		public List<Keyword> keywords { get; set; } = new List<Keyword>();

		/// <summary>
		/// Adds an anagr_id entry when the identifier is non-empty, then one entry for each
		/// additional data item with a non-empty value. It appends to any entries already present
		/// without checking for duplicates, and it iterates DatiAggiuntivi directly, so that
		/// collection must not be null.
		/// </summary>
		protected void AssegnaCustomData(CDestinatario pDestinatario)
		{
			if (!string.IsNullOrEmpty(pDestinatario.Identificativo))
			{
				customData.Add(new CustomData("anagr_id", pDestinatario.Identificativo));
			}

			foreach (var item in pDestinatario.DatiAggiuntivi)
			{
				if (!string.IsNullOrEmpty(item.Valore))
				{
					customData.Add(new CustomData(item.Chiave, item.Valore));
				}
			}
		}
		/// <summary>
		/// Copies each Key/Value pair of the recipient's Keywords into a placeholder/value Keyword;
		/// a null or empty collection adds nothing.
		/// </summary>
		protected void AssegnaKeywords(CDestinatario pDestinatario)
		{
			if (pDestinatario.Keywords != null && pDestinatario.Keywords.Count > 0)
			{
				foreach (var item in pDestinatario.Keywords)
				{
					keywords.Add(new Keyword(item.Key, item.Value));
				}
			}

		}
	}

	internal class Carrier
	{
		public string channel { get; set; } //OPZIONALE
		public object alternativeChannel { get; set; } = null; //OPZIONALE
	}
	internal class Postage
	{
		//brand del vettore es: "fastweb"
		public string vector { get; set; } = null; //OPZIONALE
		public string code { get; set; } = null; //OPZIONALE
	}
	internal class Payment
	{
		//id per identificare il bollettino, se non passato viene generato
		public string id { get; set; } = null; //OPZIONALE
		//nome del circuito/vettore es: "pagobollo"
		public string vector { get; set; } = null; //OPZIONALE
		public string reason { get; set; }
		public decimal amount { get; set; }
		public string currency { get; set; }
		public string customerCode { get; set; } = null; //OPZIONALE

		public Payee payee { get; set; } = new Payee();
		public Payer payer { get; set; } = new Payer();
		public List<string> extraMessages { get; set; } = new List<string>();

		public class Payee
		{
			public Coors coors { get; set; } = new Coors();
			public class Coors
			{
				/// <summary>
				/// multipaygateConventionUuid
				/// </summary>
				public string authorizationUuid { get; set; }
			}
		}

		public class Payer
		{
			public string code { get; set; } = null; //OPZIONALE
			public string name { get; set; }
			public string streetAddress { get; set; }
			public string zipCode { get; set; }
			public string city { get; set; }
			/// <summary>
			/// Admin level 2 (e.g. province)
			/// </summary>
			public string admLvl2 { get; set; }
			/// <summary>
			/// Codice fiscale
			/// </summary>
			public string fiscalCode { get; set; } = null; //OPZIONALE
			public string emailAddress { get; set; } = null; //OPZIONALE
			public List<string> extraMessages { get; set; } = new List<string>();
		}

		/// <summary>
		/// The bollettino identifier fills both id and customerCode, and currency is always EUR.
		/// The payer gets the executor's name and address parts, so IndirizzoEsecutore must not be
		/// null. The payee authorizationUuid, fiscal code and email are not set here.
		/// </summary>
		internal Payment(CBollettino pBollettino)
		{
			id = pBollettino.CodiceIdentificativo;
			reason = pBollettino.Causale;
			amount = pBollettino.Importo;
			currency = "EUR";
			customerCode = pBollettino.CodiceIdentificativo;

			payer.name = pBollettino.DenominazioneEsecutore;
			// E` necessario passare l'indirizzo concatenato
			payer.streetAddress = pBollettino.IndirizzoEsecutore.GetIndirizzoCompleto(" ");
			payer.zipCode = pBollettino.IndirizzoEsecutore.CAP;
			payer.city = pBollettino.IndirizzoEsecutore.Comune;
			payer.admLvl2 = pBollettino.IndirizzoEsecutore.Provincia;
		}
	}

	internal class RecipientAttachments
	{
		/// <summary>
		/// Elenco degli id degli allegati pdf.
		/// </summary>
		public List<string> files { get; set; } = new List<string>();

		/// <summary>
		/// Contenitore di tutti i bollettini associati all'utente
		/// </summary>
		public List<Payment> payments { get; set; } = new List<Payment>();

		/// <summary>
		/// A public field rather than a property, holding local paths of this recipient's
		/// attachments; AggiungiAllegati matches uploads against it.
		/// </summary>
		public List<string> PercorsiSuDisco = new List<string>();
	}
	internal class MessageOptions
	{
		public List<Keyword> keywords { get; set; } = new List<Keyword>();
	}


	#region Dialogo Email Postale

	internal class DestinatarioEmailPostale : Destinatario
	{
		public string sourceId { get; set; }
		public string label { get; set; }
		public string fiscalCode { get; set; }
		public string vatCode { get; set; }
		public Carrier carrier { get; set; } = new Carrier();
		public string multiboxId { get; set; }
		public string mobile { get; set; }
		/// <summary>
		/// Prefisso default dialogo
		/// </summary>
		public string mobilePrefix { get; set; } = "+39";
		public string email { get; set; }
		public string pec { get; set; }

		public Address postalInfo { get; set; } = new Address();
		public RecipientAttachments attachments { get; set; } = new RecipientAttachments();
		public MessageOptions messageOptions { get; set; }

		/// <summary>
		/// Copies the identifier, the display name (parts joined by a space), the fiscal code and
		/// the VAT number, then fills custom data and keywords. The carrier, postal address and
		/// attachments keep their defaults here.
		/// </summary>
		internal DestinatarioEmailPostale(CDestinatario pDestinatario)
		{
			sourceId = pDestinatario.Identificativo;

			label = pDestinatario.Nominativo.GetDenominazione(" ", false);
			fiscalCode = pDestinatario.Nominativo.CodiceFiscale;
			vatCode = pDestinatario.Nominativo.PartitaIva;

			AssegnaCustomData(pDestinatario);
			AssegnaKeywords(pDestinatario);
		}
		/// <summary>
		/// Adds the id of each upload whose PercorsoSuDisco is among this recipient's
		/// PercorsiSuDisco and skips ids already present, so repeating the call adds nothing. For
		/// example, with paths [a.pdf] and uploads a.pdf→"f1" and b.pdf→"f2", files becomes ["f1"].
		/// </summary>
		internal void AggiungiAllegati(List<FileUpload> pFilesUpload)
		{
			foreach (var file in pFilesUpload)
			{
				if (attachments.PercorsiSuDisco.Any(x => x == file.PercorsoSuDisco) && !attachments.files.Contains(file.id))
					attachments.files.Add(file.id);
			}
		}
	}

	#endregion


	#region Dialogo Sms

	public class DestinatarioSms : Destinatario
	{
		public string label { get; set; }
		public string phoneNumber { get; set; }

		/// <summary>
		/// DestinatarioSms has no sourceId, so the identifier is carried only as the anagr_id
		/// custom data entry. NumeroTelefono must not be null.
		/// </summary>
		public DestinatarioSms(CDestinatarioSMS pDestinatario)
		{
			label = pDestinatario.Nominativo.GetDenominazione(" ", false);
			phoneNumber = pDestinatario.NumeroTelefono.Numero;

			AssegnaCustomData(pDestinatario);
			AssegnaKeywords(pDestinatario);
		}
	}

	#endregion


}
