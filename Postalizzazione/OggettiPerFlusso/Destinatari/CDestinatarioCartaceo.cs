using TMaxCommon;
using Postalizzazione.OggettiPerFlusso.Entità;
using static Postalizzazione.ClassiStatiche.CMessaggi;

namespace Postalizzazione.OggettiPerFlusso.Destinatari
{
    /// <summary>
    /// Rappresenta un destinatario della stampa cartacea, il quale oltre i campi di un comunissimo <see cref="CDestinatario" />
    /// richiede una valorizzazione dell'indirizzo del destinatario, oltre che ad una affrancatura ed un vettore.
    /// </summary>
    public class CDestinatarioCartaceo : CDestinatario
    {
        /// <summary>
        /// Imposta o restituisce l'indirizzo del destinatario.
        /// </summary>
        public CIndirizzoPostale? Indirizzo { get; set; } = new();

        /// <summary>
        /// Imposta o restituisce l'eventuale affrancatura del destinatario.
        /// </summary>
        public Affrancatura Affrancatura { get; set; }

        /// <summary>
        /// Imposta o restituisce l'eventuale vettore associabile al destinatario.
        /// </summary>
        /// <remarks>
        /// Il nome del vettore è associabile soltanto se il canale di "Stampa" è associato a "Manuale" (<see cref="CCanale"/> in
        /// <see cref="CInvio"/>) nel caso della stampa come tipologia di canale.
        /// </remarks>
        public Vettore Vettore { get; set; }

        /// <inheritdoc/>
        public override CEsitoOperazione IsValido()
        {
            // The base checks run first, so a paper recipient reports both the shared errors and
            // the address ones.
            CEsitoOperazione lResult = base.IsValido();
            // Affrancatura and Vettore are not validated; only the address is required.
            if (Indirizzo == null)
                lResult.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, DatoObbligatorioMancante(GetType().Name, nameof(Indirizzo))), true);
            else
                lResult.AggiungiSottoEsito(Indirizzo.IsValido(), true);
            return lResult;
        }
    }
}
