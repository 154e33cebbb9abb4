/*
 * Translates send-state strings to eStatoInvio and back. A delivered state is lowered to partial
 * delivery when any per-message count is not "COMPLETED". Several strings share one state, so
 * decoding and encoding do not form a round trip.
 */
using static Postalizzazione.MultiDialogo.ApiResponse.StatoInvio;
using Postalizzazione.OggettiPerFlusso;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Postalizzazione.MultiDialogo
{
    internal class CMapperStatoInvioDocumentali : IEnumMapper<OggettiPerFlusso.Invii.eStatoInvio>
    {
        public OggettiPerFlusso.Invii.eStatoInvio DecodificaEnum(object pValore)
        {
            // The one-argument form trims and passes no counts, so it never yields
            // ConsegnatoParzialmente. The two-argument form does not trim.
            return DecodificaEnum(pValore.ToString().Trim(), null);
        }

        public OggettiPerFlusso.Invii.eStatoInvio DecodificaEnum(string pValore, List<MessagesStatusCount>? pMessagesStatusCount)
        {
            OggettiPerFlusso.Invii.eStatoInvio returnValue;
            switch (pValore)
            {
                case "WAITING-FOR-COST-CONFIRMATION":
                    returnValue = OggettiPerFlusso.Invii.eStatoInvio.DaConfermare;
                    break;
                case "PENDING":
                case "ACKNOWLEDGED":
                    returnValue = OggettiPerFlusso.Invii.eStatoInvio.InLavorazione;
                    break;
                case "ABORTED-BY-USER":
                    returnValue = OggettiPerFlusso.Invii.eStatoInvio.Annullato;
                    break;
                case "DISCONTINUED":
                case "ABANDONED":
                case "DISPATCH-ERROR":
                    returnValue = OggettiPerFlusso.Invii.eStatoInvio.Errore;
                    break;
                case "COMPLETED":
                case "SUCCEDED":
                    returnValue = OggettiPerFlusso.Invii.eStatoInvio.Consegnato;
                    break;
                default:
                    returnValue = OggettiPerFlusso.Invii.eStatoInvio.ND;
                    break;
            }
            // Only delivered states are checked; with null or empty counts they stay Consegnato.
            if (returnValue == OggettiPerFlusso.Invii.eStatoInvio.Consegnato)
            {
                if (pMessagesStatusCount?.Count > 0)
                {
                    // Values are compared ignoring case. For example, values COMPLETED, completed
                    // and FAILED give 2 of 3, so the result becomes ConsegnatoParzialmente.
                    if (pMessagesStatusCount.Count(x => x.value.Equals("COMPLETED", StringComparison.OrdinalIgnoreCase)) < pMessagesStatusCount.Count)
                        returnValue = OggettiPerFlusso.Invii.eStatoInvio.ConsegnatoParzialmente;
                }

            }
            return returnValue;
        }
        /// <summary>
        /// DaConfermare and unlisted states encode to null. Annullato and Errore both encode to
        /// "ABANDONED", which decodes back as Errore, and both delivered states encode to
        /// "COMPLETED".
        /// </summary>
        public object CodificaEnum(OggettiPerFlusso.Invii.eStatoInvio pValore)
        {
            switch (pValore)
            {
                case OggettiPerFlusso.Invii.eStatoInvio.DaConfermare:
                    return null;
                case OggettiPerFlusso.Invii.eStatoInvio.InLavorazione:
                    return "PENDING";
                case OggettiPerFlusso.Invii.eStatoInvio.Annullato:
                case OggettiPerFlusso.Invii.eStatoInvio.Errore:
                    return "ABANDONED";
                case OggettiPerFlusso.Invii.eStatoInvio.Consegnato:
                case OggettiPerFlusso.Invii.eStatoInvio.ConsegnatoParzialmente:
                    return "COMPLETED";
                default:
                    return null;
            }
        }

    }
}
