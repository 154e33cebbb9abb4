/*
 * Abstract base for objects handled by a CPostalizzatore: subclasses list their recipients and
 * process a send of any CInvio subtype.
 */
using Postalizzazione.ClassiStatiche;
using Postalizzazione.DocumentiPostali;
using Postalizzazione.MultiDialogo;
using Postalizzazione.OggettiPerFlusso.Invii;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Postalizzazione
{
	internal abstract class COggettoPerInvio
	{
		/// <summary>
		/// Kept out of XML serialization.
		/// </summary>
		[XmlIgnore]
		protected CPostalizzatore Postalizzatore { get; set; } = default!;

		/// <summary>
		/// XmlSerializer needs this parameterless constructor; Postalizzatore then stays null until
		/// set.
		/// </summary>
		public COggettoPerInvio() { }

		protected COggettoPerInvio(CPostalizzatore postalizzatore)
		{
			Postalizzatore = postalizzatore;
		}

		abstract internal IEnumerable<object> DestinatariInvio { get; }

		abstract internal void ElaboraInvio<T>(T pInvio) where T : CInvio;
	}
}
