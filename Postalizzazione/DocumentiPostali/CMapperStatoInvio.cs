using Postalizzazione.DocumentiPostali.ApiResponse;
using Postalizzazione.OggettiPerFlusso.Invii;
using System.Collections.Generic;
using System.Linq;

namespace Postalizzazione.DocumentiPostali
{
    /// <summary>
    /// Maps the service's numeric send-status codes to eStatoInvio. The partial-delivery state is
    /// derived from the per-recipient states.
    /// </summary>
    internal class CMapperStatoInvio : IEnumMapper<eStatoInvio>
    {
        public eStatoInvio DecodificaEnum(object pValore)
        {
            // The value must be a boxed int, otherwise the cast throws. With no recipient list,
            // ConsegnatoParzialmente is never returned.
            return DecodificaEnum((int)pValore, null);
        }

        public eStatoInvio DecodificaEnum(int pValore, List<DestinatarioResponse>? pListaDestinatari)
        {
            // elaboro
            eStatoInvio risultato = pValore switch
            {
                // Da validare
                10 => eStatoInvio.DaValidare,
                // Da confermare
                20 => eStatoInvio.DaConfermare,
                // In corso
                30 or 100 => eStatoInvio.InLavorazione,
                // Inviato
                300 => eStatoInvio.Inviato,
                // Annullato
                110 => eStatoInvio.Annullato,
                // Consegnato
                400 => eStatoInvio.Consegnato,
                // Errore generico
                _ => eStatoInvio.ND
            };

            // devo calcolare il consegnato in parziale, quindi se ho una lista di destinatari
            if (pListaDestinatari != null)
            {
                // Distinct is enough here, because the check below only asks whether a given
                // recipient code is present.
                List<int> statiDestinatari = pListaDestinatari
                    .Select(d => d.GetStatoValido())
                    .Distinct()
                    .ToList();
                
                // se l'invio è consegnato ma un destinatario ha stato 910, oppure non è consegnato ma un destinatario ha stato 40, allora è consegnato in parziale
                if (risultato == eStatoInvio.Consegnato && statiDestinatari.Contains(CApiClientDocumentiPostali.STATO_ERRORE_DESTINATARIO)
                    || (risultato != eStatoInvio.Consegnato && statiDestinatari.Contains(CApiClientDocumentiPostali.STATO_CONSEGNATO_DESTINATARIO)))
                {
                    risultato = eStatoInvio.ConsegnatoParzialmente;
                }
            }

            return risultato;
        }

        /// <summary>
        /// Returns a List&lt;int&gt; of codes rather than a single value, because one state can
        /// correspond to several service codes.
        /// </summary>
        public object CodificaEnum(eStatoInvio pValore)
        {
            // InLavorazione expands to both 30 and 100. ConsegnatoParzialmente has no code of its
            // own and maps to 100, 300 and 400. States not listed, including ND, give [0].
            List<int> codiceStatoInvio = pValore switch
            {
                eStatoInvio.DaValidare => [10],
                eStatoInvio.DaConfermare => [20],
                // In corso
                eStatoInvio.InLavorazione => [30, 100],
                eStatoInvio.Inviato => [300],
                // Annullato
                eStatoInvio.Annullato => [110],
                // Consegnato
                eStatoInvio.Consegnato => [400],
                // Consegnato in parziale
                eStatoInvio.ConsegnatoParzialmente => [100, 300, 400],

                _ => [0]
            };
            return codiceStatoInvio;
        }
    }
}
