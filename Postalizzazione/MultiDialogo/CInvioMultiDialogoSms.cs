/*
 * Builds the SMS request body from a CInvioSMS. The text becomes the message, the flow description
 * becomes both topic and billing tag, and each SMS recipient is wrapped and appended.
 */
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Invii;
using System;
using System.Collections.Generic;

namespace Postalizzazione.MultiDialogo
{
    internal sealed class CInvioMultiDialogoSms : COggettoPerInvio
    {
        public class DataMultiDialogo
        {
            public AttributesSms attributes { get; set; } = new AttributesSms();
        }
        public CInvioMultiDialogoSms.DataMultiDialogo data { get; set; } = new CInvioMultiDialogoSms.DataMultiDialogo();

        internal override IEnumerable<Object> DestinatariInvio
        {
            get { return data.attributes.recipients; }
        }

        public CInvioMultiDialogoSms(CPostalizzatore postalizzatore) : base(postalizzatore) { }
        private DestinatarioSms IstanziaDestinatario(OggettiPerFlusso.Destinatari.CDestinatarioSMS pDestinatarioSms)
        {
            return new DestinatarioSms(pDestinatarioSms);
        }

        internal override void ElaboraInvio<T>(T pInvio)
        {
            // Any send other than CInvioSMS gives null here and fails on the next line;
            // CInvioMultiDialogo routes only SMS sends here.
            OggettiPerFlusso.Invii.CInvioSMS invioSMS = (object)pInvio as OggettiPerFlusso.Invii.CInvioSMS;
            data.attributes.message = invioSMS.Testo!;
            data.attributes.topic = invioSMS.Flusso.Descrizione;
            data.attributes.options.billing.invoiceTag = invioSMS.Flusso.Descrizione;
            // The foreach casts each recipient to CDestinatarioSMS, so any other kind throws
            // InvalidCastException. Calling ElaboraInvio again appends recipients instead of
            // replacing them.
            foreach (OggettiPerFlusso.Destinatari.CDestinatarioSMS pDestinatarioSms in invioSMS.Destinatari)
            {
                data.attributes.recipients.Add(IstanziaDestinatario(pDestinatarioSms));
            }
        }
    }
}
