using Postalizzazione.OggettiPerFlusso.Entità;
using TMaxCommon;
using static Postalizzazione.ClassiStatiche.CMessaggi;

namespace Postalizzazione.OggettiPerFlusso.Documenti
{
    /// <summary>
    /// Rappresenta un bollettino utilizzato in Pelbelix Postalizzazione per il servizio di stampa.
    /// Contiene informazioni sul esecutore, il tipo di bollettino < see cref="eTipoBollettino" />, codice identificativo,
    /// scadenza, importo e causale. Inoltre, fornisce la possibilità di specificare
    /// gli indirizzi postali dell'esecutore e le informazioni del conto corrente associato.
    /// </summary>
    /// <remarks>
    /// Il codice identificativo, la scadenza e l'importo devono corrispondere ad uno degli utenti appositamente creati
    /// sulla piattaforma di Pelbelix Postalizzazione (per la fase di collaudo).
    /// Utilizzare questa classe esclusivamente con queste credenziali.
    /// </remarks>
    public class CBollettino : IValidabile
    {
        /// <summary>
        /// Ottiene la denominazione dell'esecutore del bollettino.
        /// </summary>
        public string DenominazioneEsecutore { get; set; }

        /// <summary>
        /// Indica la tipologia di bollettino (<see cref="eTipoBollettino" />)
        /// </summary>
        public eTipoBollettino TipoBollettino { get; set; }

        /// <summary>
        /// Codice identificativo numerico di un utente corrispondente a <see>Postalizzazione.OggettiPerFlusso.Entità.CControParte</see>.
        /// Questo numero deve corrispondere ad uno degli utenti appositamente creati sulla piattaforma di Pelbelix
        /// Postalizzazione, il che lo rende utilizzabile per la fase di collaudo.
        /// </summary>
        /// <remarks>
        /// È impostante utilizzare esclusivamente utenti per cui è possibile verificare l'avvenuto inserimento della
        /// richiesta di stampa.
        /// </remarks>
        public string CodiceIdentificativo { get; set; }

        /// <summary>
        /// La data di scadenza del bollettino
        /// </summary>
        /// <remarks>Questa data deve corrispondere ad una appositamente creata sulla piattaforma di Pelbelix
        /// Postalizzazione, il che lo rende utilizzabile per la fase di collaudo.</remarks>
        public DateOnly Scadenza { get; set; }

        /// <summary>
        /// L'ammontare da pagare.
        /// </summary>
        /// <remarks>Questa cifra deve corrispondere ad una appositamente creata sulla piattaforma di Pelbelix
        /// Postalizzazione, il che la rende utilizzabile per la fase di collaudo.</remarks>
        public decimal Importo { get; set; }

        /// <summary>La causale del pagamento.</summary>
        public string Causale { get; set; }

        /// <summary>
        /// Gli indirizzi postali dell'esecutore.
        /// </summary>
        public CIndirizzoPostale IndirizzoEsecutore { get; set; } = new ();

        /// <summary>
        /// La banca dei conti correnti.
        /// </summary>
        public CContoCorrente InfoContoCorrente { get; set; } = new ();

        /// <summary>
        /// Inizializza una nuova istanza della classe <see cref="CBollettino" /> usando i valori forniti.
        /// </summary>
        /// <param name="pDenominazioneEsecutore">La denominazione dell'esecutore.</param>
        /// <param name="pTipoBollettino">Il valore di tipo <see cref="eTipoBollettino"/> del bollettino.</param>
        /// <param name="pCodiceIdentificativo">Il codice identificativo di un utente valido.</param>
        /// <param name="pScadenza">La data di scadenza del bollettino.</param>
        /// <param name="pImporto">L'ammontare da pagare.</param>
        public CBollettino(string pDenominazioneEsecutore, eTipoBollettino pTipoBollettino, string pCodiceIdentificativo, DateOnly pScadenza, decimal pImporto)
        {
            // TipoBollettino and Scadenza are not checked in IsValido, so any value given here is
            // accepted.
            DenominazioneEsecutore = pDenominazioneEsecutore;
            TipoBollettino = pTipoBollettino;
            CodiceIdentificativo = pCodiceIdentificativo;
            Scadenza = pScadenza;
            Importo = pImporto;
        }

        /// <inheritdoc/>
        public CEsitoOperazione IsValido()
        {
            // Every check runs and adds its own blocking sub-result, so one call reports all
            // missing fields together rather than stopping at the first.
            CEsitoOperazione lResult = new("Validazione Bollettino", EsitoOperazioneEnum.OK);
            if (string.IsNullOrEmpty(DenominazioneEsecutore))
                lResult.AggiungiSottoEsito(new CEsitoOperazione("Validazione DenominazioneEsecutore", EsitoOperazioneEnum.ERRORE, TipoErroreEnum.Generico, DatoObbligatorioMancante(GetType().Name, nameof(DenominazioneEsecutore))), true);
            // A null address is a blocking error; a non-null one is checked in depth and its own
            // result is attached.
            if (IndirizzoEsecutore == null)
                lResult.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, DatoObbligatorioMancante(GetType().Name, nameof(IndirizzoEsecutore))), true);
            else
                lResult.AggiungiSottoEsito(IndirizzoEsecutore.IsValido(), true);
            // Zero counts as invalid as well, so the amount must be strictly positive, for example
            // 0.01 or more.
            if (Importo <= 0.0m)
                lResult.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, ImportoMinoreUgualeZero(nameof(Importo))), true);
            // Causale is not set by the constructor, so a slip built only through the constructor
            // fails here until Causale is assigned.
            if (string.IsNullOrEmpty(Causale))
                lResult.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, DatoObbligatorioMancante(GetType().Name, nameof(Causale))), true);
            // Same rule as the address: null is blocking, otherwise the account details are
            // checked in depth.
            if (InfoContoCorrente == null)
                lResult.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, DatoObbligatorioMancante(GetType().Name, nameof(InfoContoCorrente))), true);
            else
                lResult.AggiungiSottoEsito(InfoContoCorrente.IsValido(), true);
            return lResult;
        }
    }
}
