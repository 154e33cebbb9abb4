/*
 * Recipient record from a status response, with state codes per channel, costs, free fields and a
 * tracking history of dated messages.
 */
#region using

using System;
using System.Collections.Generic;

#endregion

namespace Postalizzazione.DocumentiPostali.ApiResponse
{
	internal class DestinatarioResponse
	{
		/// <summary>
		/// One tracking entry: the date of a state and its message.
		/// </summary>
		internal class Tracking
		{
			public DateTime dataStato { get; set; }
			public string messaggio { get; set; }
		}

		public int destinatario_id { get; set; }
		public string denominazione { get; set; }
		public string tipo_invio { get; set; }
		public string vettore { get; set; }
		public string barcode { get; set; }
		public int stato_email { get; set; }
		public int stato_pec { get; set; }
		public int stato_sms { get; set; }
		public int stato_stampa { get; set; }
		public int stato_fax { get; set; }
		public decimal importo_stampa { get; set; }
		public decimal importo_notifiche { get; set; }
		public decimal affrancatura_imponibile { get; set; }
		public decimal affrancatura_fuori_campo_iva { get; set; }
		public string campo_01 { get; set; }
		public string campo_02 { get; set; }
		public string campo_03 { get; set; }
		public string campo_04 { get; set; }
		public string campo_05 { get; set; }
		public string external_sh_id { get; set; }
		public List<Tracking> tracking { get; set; }

		/// <summary>
		/// Returns the first channel code, checked in the order email, pec, sms, stampa, fax, that
		/// differs from 10, or 0 when all five are 10; for example, email 10 and pec 3 give 3
		/// whatever the later codes are.
		/// </summary>
		internal int GetStatoValido()
		{
			if (stato_email == 10)
			{
				if (stato_pec == 10)
				{
					if (stato_sms == 10)
					{
						if (stato_stampa == 10)
						{
							if (stato_fax == 10)
								return 0;

							return stato_fax;
						}

						return stato_stampa;
					}

					return stato_sms;
				}

				return stato_pec;
			}

			return stato_email;
		}
	}
}
