/*
 * Translates SMS send status strings into eStatoInvio values and back. Decoding maps the raw text
 * exactly and case-sensitively, then refines the result from per-recipient report statuses when a
 * non-empty recipient list is given. The object overload passes no list, so it yields only the
 * base mapping. Encoding folds several eStatoInvio values onto each of the three strings, so
 * decoding an encoded value need not return the original (DaConfermare encodes to RECEIVED, which
 * decodes to InLavorazione).
 */
using static Postalizzazione.MultiDialogo.ApiResponses.StatoInviiSmsData.Attributes;
using Postalizzazione.OggettiPerFlusso.Invii;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Postalizzazione.MultiDialogo
{
    internal class CMapperStatoInvioSms : IEnumMapper<eStatoInvio>
    {
        public eStatoInvio DecodificaEnum(object pValore)
        {
            return DecodificaEnum(pValore.ToString().Trim(), null);
        }

        public eStatoInvio DecodificaEnum(string pValore, List<SmsQueueRecipient>? pRecipientsList)
        {
            eStatoInvio lEtato;
            var lStato = pValore switch
            {
                "ERROR" => eStatoInvio.Errore,
                "RECEIVED" => eStatoInvio.InLavorazione,
                "COMPLETED" => eStatoInvio.Consegnato,
                _ => eStatoInvio.ND,
            };
            lEtato = lStato;
            // Only RECEIVED and COMPLETED are refined: for example, RECEIVED with one recipient
            // PENDING and sub-status MISSING-CREDIT gives DaConfermare, and COMPLETED with any
            // ABORTED recipient gives ConsegnatoParzialmente.
            if(pRecipientsList?.Count > 0)
            {
                if (lEtato == eStatoInvio.InLavorazione)
                {
                    // statusCode is compared ignoring case, but subStatusCode must match exactly.
                    if (pRecipientsList.Count(x => x.report.status.statusCode.Equals("PENDING", StringComparison.OrdinalIgnoreCase) 
                        && x.report.status.subStatusCode == "MISSING-CREDIT") > 0)
                    {
                        lEtato = eStatoInvio.DaConfermare;
                    }
                }
                if (lEtato == eStatoInvio.Consegnato && pRecipientsList?.Count > 0)
                {
                    if (pRecipientsList.Count(x => x.report.status.statusCode.Equals("ABORTED", StringComparison.OrdinalIgnoreCase)) > 0)
                    {
                        lEtato = eStatoInvio.ConsegnatoParzialmente;
                    }
                }
            }

            return lEtato;
        }

        public object CodificaEnum(eStatoInvio pValore)
        {
            // Values with no listed case, such as ND, encode to null.
            string lStato = pValore switch
            {
                eStatoInvio.DaConfermare or eStatoInvio.InLavorazione => "RECEIVED",
                eStatoInvio.Annullato or eStatoInvio.Errore => "ERROR",
                eStatoInvio.ConsegnatoParzialmente or eStatoInvio.Consegnato => "COMPLETED",
                _ => null,
            };
            return lStato;
        }
    }
}
