using TMaxCommon;
using Postalizzazione.OggettiPerFlusso.Entità;
using static Postalizzazione.ClassiStatiche.CMessaggi;

namespace Postalizzazione.OggettiPerFlusso.Destinatari
{
    /// <summary>
    /// Rappresenta il destinatario il quale, oltre ai campi di <see cref="CDestinatario" />, viene stabilito obbligatorio
    /// specificarne l'indirizzo e opzionalmente l'indirizzo tra TO, CC, BCC.
    /// </summary>
    public class CDestinatarioEmail : CDestinatario
    {
        /// <summary>
        /// Imposta o restituisce l'indirizzo email del destinatario.
        /// </summary>
        public CIndirizzoEmail? Email { get; set; } = new();

        public TipoDestinatarioEmail Tipo { get; set; }

        /// <inheritdoc/>
        public override CEsitoOperazione IsValido()
        {
            // Tipo (TO, CC, BCC) is not validated, so its default value is accepted.
            CEsitoOperazione lResult = base.IsValido();
            // Email starts as a new instance, so it is null only if set to null explicitly; in
            // that case the error is blocking.
            if (Email == null)
                lResult.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, DatoObbligatorioMancante(GetType().Name, nameof(Email))), true);
            else
                lResult.AggiungiSottoEsito(Email.IsValido(), true);
            return lResult;
        }
    }
}
