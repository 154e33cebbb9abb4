using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.OggettiPerFlusso.Invii;
using TMaxCommon;
using static Postalizzazione.ClassiStatiche.CMessaggi;

namespace Postalizzazione.OggettiPerFlusso.Destinatari
{
    /// <summary>
    /// Rappresenta un destinatario di un invio, il quale stabilisce obbligatoriamente il nominativo del destinatario,
    /// l'id del destinatario stesso a cui noi possiamo risalire ed infine l'invio.
    /// </summary>
    public class CDestinatario : IValidabile
    {
        /// <summary>
        /// Restituisce o imposta l'invio di appartenenza.
        /// </summary>
        /// <remarks>
        /// Se non viene settato, verrà assegnato automaticamente l'invio di appartenenza quando questo destinatario
        /// viene passato all'invio di appartenenza.
        /// </remarks>
        public CInvio? Invio { get; set; }

        /// <summary>
        /// Restituisce o imposta il nominativo del destinatario.
        /// </summary>
        public CNominativo? Nominativo { get; set; } = new ();

        /// <summary>
        /// L'identificativo del destinatario a cui risalire.
        /// In caso di stampa cartacea (AR/RM/RS), questo campo compare anche stampato.
        /// </summary>
        public string? Identificativo { get; set; }

        /// <summary>
        /// Configura le notifiche di invio per il destinatario corrente.
        /// </summary>
        public CNotificheInvio? Notifiche { get; set; } = new();

        /// <summary>
        /// Una lista di dati aggiuntivi associati al destinatario.
        /// </summary>
        public List<CCampoCustom> DatiAggiuntivi { get; set; } = [];

        /// <summary>
        /// Un dizionario rappresentato da coppie chiave/valore che rappresentano le keyword di un documento
        /// utilizzato nell'invio.
        /// </summary>
        /// <remarks>
        /// Consente all'utente di personalizzare l'invio del documento per ogni destinatario.
        /// </remarks>
        public Dictionary<string, string> Keywords { get; set; } = new();

        /// <summary>
        /// Verifica che il destinatario sia valido per l'invio.
        /// </summary>
        public virtual CEsitoOperazione IsValido()
        {
            // The order of checks does not matter: each one adds a blocking sub-result and they
            // are all gathered into a single result.
            CEsitoOperazione lResult = new("Validazione Destinatario", EsitoOperazioneEnum.OK);
            // Invio is required for validation, so a recipient checked before being attached to a
            // send fails here.
            if (Invio == null)
                lResult.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, DatoObbligatorioMancante(GetType().Name, nameof(Invio))), true);
            if (string.IsNullOrEmpty(Identificativo))
                lResult.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, DatoObbligatorioMancante(GetType().Name, nameof(Identificativo))), true);
            if (Nominativo == null)
                lResult.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, DatoObbligatorioMancante(GetType().Name, nameof(Nominativo))), true);
            else
                lResult.AggiungiSottoEsito(Nominativo.IsValido(), true);
            // Keys and values are checked one by one; an entry with both empty gives two separate
            // errors.
            if (Keywords.Count > 0)
            {
                foreach (KeyValuePair<string, string> lKeyWord in Keywords)
                {
                    if (string.IsNullOrEmpty(lKeyWord.Key))
                        lResult.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, "La keyword non è valorizzata correttamente."), true);
                    // The message for an empty value names its key so the faulty keyword can be
                    // found.
                    if (string.IsNullOrEmpty(lKeyWord.Value))
                        lResult.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, ValoreKeywordInvalido(lKeyWord.Key)), true);
                }
            }

            return lResult;
        }
    }
}
