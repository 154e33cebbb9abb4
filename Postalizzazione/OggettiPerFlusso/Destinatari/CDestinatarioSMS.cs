using TMaxCommon;
using Postalizzazione.OggettiPerFlusso.Entità;
using static Postalizzazione.ClassiStatiche.CMessaggi;

namespace Postalizzazione.OggettiPerFlusso.Destinatari
{
    /// <summary>
    /// Rappresenta il destinatario SMS che, oltre ai campi di <see cref="CDestinatario" />, deve OBBLIGATORIAMENTE impostare il numero
    /// telefonico.
    /// </summary>
    public class CDestinatarioSMS : CDestinatario
    {
        /// <summary>
        /// Imposta o restituisce il numero di telefono del destinatario.
        /// </summary>
        public CTelefono? NumeroTelefono { get; set; } = new();

        /// <inheritdoc/>
        public override CEsitoOperazione IsValido()
        {
            // Base checks first, then the phone: null is blocking, otherwise its own result is
            // attached.
            CEsitoOperazione lResult = base.IsValido();
            if (NumeroTelefono == null)
                lResult.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, DatoObbligatorioMancante(GetType().Name, nameof(NumeroTelefono))), true);
            else
                lResult.AggiungiSottoEsito(NumeroTelefono.IsValido(), true);
            return lResult;
        }
    }
}
