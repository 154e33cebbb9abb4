/*
 * Holds either an email/postal payload or an SMS payload and routes each send to one of them by
 * the send's runtime type.
 */
using System;
using System.Collections.Generic;

namespace Postalizzazione.MultiDialogo
{
    internal class CInvioMultiDialogo : COggettoPerInvio
    {
        public CInvioMultiDialogoEmailPostale? DatiEmailPostale { get; set; }
        public CInvioMultiDialogoSms? DatiSms { get; set; }

        internal override IEnumerable<Object> DestinatariInvio
        {
            // Email/postal recipients win when both payloads are set; when neither is set the
            // result is null.
            get { return DatiEmailPostale?.DestinatariInvio ?? DatiSms?.DestinatariInvio; }
        }

        public string ClienteFatturazione { get; set; }
        internal OggettiPerFlusso.TipoFatturareA TipoFatturazione { get; set; }

        /// <summary>
        /// CInvioSMS goes to DatiSms, and CInvioEmail or CInvioPostale goes to DatiEmailPostale.
        /// Any other type, or a missing payload, throws InvalidOperationException.
        /// </summary>
        internal override void ElaboraInvio<T>(T pInvio)
        {
            if (pInvio is OggettiPerFlusso.Invii.CInvioSMS)
            {
                if (DatiSms == null)
                    throw new InvalidOperationException("DatiSms non impostato");
                DatiSms.ElaboraInvio(pInvio);
            }
            else if (pInvio is OggettiPerFlusso.Invii.CInvioEmail || pInvio is OggettiPerFlusso.Invii.CInvioPostale)
            {
                if (DatiEmailPostale == null)
                    throw new InvalidOperationException("DatiEmailPostale non impostato");
                DatiEmailPostale.ElaboraInvio(pInvio);
            }
            else
            {
                // Casting to object lets a null send be reported as "null" instead of throwing.
                throw new InvalidOperationException("Non possibile elaborare Invio: " + (((object)pInvio)?.GetType().Name ?? "null"));
            }
        }

    }
}
