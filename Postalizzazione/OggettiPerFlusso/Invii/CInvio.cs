using System.Text.Json.Serialization;
using TMaxCommon;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.ClassiStatiche;
using Postalizzazione.OggettiPerFlusso.Entità;

namespace Postalizzazione.OggettiPerFlusso.Invii
{
	/// <summary>
	/// Classe che rappresenta un invio generico.
	/// </summary>
	public abstract class CInvio : IValidabile
    {
        /// <summary>
        /// Starts as a throwaway flusso so the property is never null; CFlusso.AggiungiInvio
        /// replaces it with the real owner.
        /// </summary>
        internal CFlusso Flusso { get; set; } = new CFlusso();
        protected List<CDestinatario> _destinatari = new List<CDestinatario>();
        protected CInvio() { }
        /// <summary>
        /// Lista dei destinatari a cui è rivolto l'invio.
        /// </summary>
        public IReadOnlyList<CDestinatario> Destinatari { get { return _destinatari; } }
        /// <summary>
        /// Oggetto della notifica email da inviare (solo se si richiede la notifica tramite email).<br/>
        /// NOTA: Valorizzazione Obbligatoria in caso di richiesta di notifica.
        /// </summary>
        public string? OggettoNotificaEmail { get; set; }
        /// <summary>
        /// Testo della notifica email da inviare (solo se si richiede la notifica tramite email).<br/>
        /// NOTA: Valorizzazione Obbligatoria in caso di richiesta di notifica.
        /// </summary>
        public string? TestoNotificaEmail { get; set; }
        /// <summary>
        /// Testo della notifica Sms da inviare (solo se si richiede la notifica tramite Sms).<br/>
        /// NOTA: Valorizzazione Obbligatoria in caso di richiesta di notifica.
        /// </summary>
        public string? TestoNotificaSms { get; set; }
        /// <summary>
        /// Restituisce <include file='Include.xml' path='M/@restituisce_true_se' /> <see cref="Destinatari"/> di <see cref="Notifiche"/> richiede una notifica tramite Email o Sms (viene usato per invio notifiche automatiche).
        /// </summary>
        public bool Notifica { get { return Destinatari.Any(dest => dest.Notifiche?.IsValidoPerInvioEmail == true || dest.Notifiche?.IsValidoPerInvioSms == true); } }

        /// <summary>
        /// Aggiunge un destinatario all'invio.
        /// </summary>
        /// <param name="pDestinatario">Il destinatario da aggiungere, non deve già appartenere ad un altro invio.</param>
        /// <exception cref="InvalidOperationException">Tentativo di aggiunta di un destinatario già appartenente ad un altro invio.</exception>
        /// <exception cref="ArgumentException">Tentativo di aggiunta ad un destinatario non coerente con la tipologia dell'invio.</exception>
        public void AggiungiDestinatario(CDestinatario pDestinatario)
        {
            ArgumentNullException.ThrowIfNull(pDestinatario);
            // A recipient belongs to at most one dispatch; the check uses its Invio
            // back-reference, which is set just below.
            if (pDestinatario.Invio != null) { throw new InvalidOperationException("Il destinatario è già associato ad un invio."); }
            // The type check comes before the recipient is linked, so a rejected recipient stays
            // free for another dispatch.
            if (!IsDestinatarioCorretto(pDestinatario)) { throw new ArgumentException("Il destinatario di tipo " + pDestinatario.GetType().Name + " non è coerente col tipo dell'Invio."); }
            pDestinatario.Invio = this;
            _destinatari.Add(pDestinatario);
        }

		/// <summary>
		/// Controlla se la tipologia del destinatario passato come parametro è coerente col tipo dell'invio.
		/// </summary>
		/// <param name="pDestinatario">Destinatario da controllare.</param>
		public abstract bool IsDestinatarioCorretto(CDestinatario pDestinatario);

		/// <summary>
		/// Valida l'invio e le sezioni figlie.
		/// <para></para>
		/// Nota: è virtualizzato per permettere alle sotto-classi il controllo oltre alla validazione dei destinatari.
		/// </summary>
		public virtual CEsitoOperazione IsValido()
        {
            CEsitoOperazione eo = new CEsitoOperazione("Validazione Invio", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, "");
            // With no recipients the per-recipient checks are skipped and a single error is
            // reported.
            if (_destinatari.Count == 0)
            {
                eo.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, "Invio senza destinatari."), true);
            }
            else
            {
                foreach (CDestinatario destinatario in _destinatari)
                {
                    CEsitoOperazione eoDestinatario = destinatario.IsValido();
                    if (!eoDestinatario.IsOk)
                    {
                        // The failing recipient is attached to its outcome so the caller can tell
                        // which one failed.
                        eoDestinatario.datoAggiuntivo = destinatario;
                        eo.AggiungiSottoEsito(eoDestinatario, true);
					}
                }
            }
            return eo;
        }
    }

    /// <summary>
    /// Classe che rappresenta un invio di tipo documentale.
    /// </summary>
    public abstract class CInvioDocumentale : CInvio
    {
        protected List<CDocumento> _Documenti = [];
        protected List<CBollettino> _Bollettini = [];
		protected CInvioDocumentale() { }

        /// <summary>
        /// Lista dei documenti da inviare.
        /// </summary>
        public IReadOnlyList<CDocumento> Documenti { get { return _Documenti; } }
		/// <summary>
		/// Lista dei bollettini da inviare.
		/// </summary>
		public IReadOnlyList<CBollettino> Bollettini { get { return _Bollettini; } }
        
        /// <summary>
        /// Aggiunge un documento all'invio.
        /// </summary>
        /// <param name="pDocumento">Documento da aggiungere all'invio (documento o opera), non è previsto come parametro il percorso.</param>
        public void AggiungiDocumento(CDocumento pDocumento)
        {
            _Documenti.Add(pDocumento);
        }
        /// <summary>
        /// Aggiunge un bollettino all'invio.
        /// </summary>
        /// <param name="pBollettino">Bollettino da aggiungere all'invio.</param>
        public void AggiungiBollettino(CBollettino pBollettino)
        {
            _Bollettini.Add(pBollettino);
        }

		/// <summary>
		/// Valida l'invio e le sezioni figlie.
		/// </summary>
		public override CEsitoOperazione IsValido()
        {
            CEsitoOperazione eo = base.IsValido();
            // Having neither documents nor slips is only a warning, not an error.
            if (Documenti.Count == 0 && Bollettini.Count == 0)
            {
                eo.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.AVVISO, "Invio Documentale non contiene nè Documenti nè Bollettini"), true);
            }
            foreach (CDocumento documento in _Documenti)
            {
                CEsitoOperazione eoDocumento = documento.IsValido();
                if (!eoDocumento.IsOk)
                {
                    eoDocumento.datoAggiuntivo = documento;
                    eo.AggiungiSottoEsito(eoDocumento, true);
				}
            }
            foreach (CBollettino bollettino in _Bollettini)
            {
                CEsitoOperazione eoBollettino = bollettino.IsValido();
                if (!eoBollettino.IsOk)
                {
                    eoBollettino.datoAggiuntivo = bollettino;
					eo.AggiungiSottoEsito(eoBollettino, true);
				}
            }
            return eo;
        }
    }

    /// <summary>
    /// Questa classe rappresenta un invio composto da una mail e da tanti documenti/bollettini quanti sono i destinatari inclusi.
    /// </summary>
    public class CInvioEmail : CInvioDocumentale
    {
        /// <summary>
        /// Oggetto dell'email da inviare.<br/>
        /// NOTA: Attributo Obbligatorio.
        /// </summary>
        public string Oggetto { get; set; } = "";
        /// <summary>
        /// Testo dell'email da inviare, serve solo nel caso non visualizzabile HTML.<br/>
        /// NOTA: Valorizzato obbligatoriamente uno dei due campi TestoPlain/TestoHTML.
        /// </summary>
        public string TestoPlain { get; set; } = "";
		/// <summary>
		/// Testo dell'email da inviare, può contenere informazioni dinamiche dei documenti e dei destinatari.<br/>
		/// NOTA: Valorizzato obbligatoriamente uno dei due campi TestoPlain/TestoHTML.
		/// </summary>
		public string TestoHTML { get; set; } = "";

        /// <summary>
        /// Restituisce il testo in formato HTML se presente, altrimenti il testo in formato Plain.
        /// </summary>
        public string GetTesto()
        {
            // HTML wins when both are set; the plain text is used only when HTML is empty.
            return string.IsNullOrEmpty(TestoHTML) ? TestoPlain : TestoHTML;
        }

        public override bool IsDestinatarioCorretto(CDestinatario pDestinatario)
        {
            return pDestinatario is CDestinatarioEmail;
        }

        /// <summary>
        /// Valida l'invio e le sezioni figlie.<br/>
        /// 
        /// NOTA: Rappresenta un NODO della validazione e deve contenere esclusivamente quelle imputabili specificamente all'invio in questione.
        /// </summary>
        public override CEsitoOperazione IsValido()
        {
            CEsitoOperazione eo = base.IsValido();
            if (String.IsNullOrEmpty(Oggetto))
            {
                eo.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, "Oggetto Email non valorizzato."), true);
            }
            if (string.IsNullOrEmpty(TestoPlain) && string.IsNullOrEmpty(TestoHTML))
            {
                eo.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, "Testo Email non valorizzato."), true);
            }
            // Print options do not block an email dispatch; they are only flagged as ignored.
            if (Documenti.Count(x => x.OpzioniStampa != null) > 0)
            {
                eo.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.AVVISO, "Sono presenti documenti che contengono opzioni di stampa, che non sono utilizzate per l'invio via Email."), true);
            }
            return eo;
        }
	}

    /// <summary>
    /// Questa classe rappresenta un invio composto da tanti documenti quanti sono i destinatari per l'invio postale.
    /// </summary>
    public class CInvioPostale : CInvioDocumentale
    {
        /// <summary>
        /// Opzioni di stampa aggiuntive. È obbligatorio valorizzare uno dei campi <b>OpzioniPersonalizzate</b> o <b>OpzioniRosso</b>.
        /// </summary>
        public COpzioniStampa OpzioniStampa { get; set; } = new COpzioniStampa();

        public override bool IsDestinatarioCorretto(CDestinatario pDestinatario)
        {
            return pDestinatario is CDestinatarioCartaceo;
        }

        public override CEsitoOperazione IsValido()
        {
            CEsitoOperazione eo = base.IsValido();
            if(OpzioniStampa == null)
            {
                // AssegnaEsito marks the whole outcome as failed, not as a sub-outcome, and
                // returns at once.
                return eo.AssegnaEsito(EsitoOperazioneEnum.ERRORE, TipoErroreEnum.Nessuno, "Opzioni di Stampa non definite per l'Invio Postale.");
            }

            return eo;
        }
    }

    /// <summary>
    /// Questa classe rappresenta un invio che contiene un unico messaggio (tutti i destinarari riceveranno lo stesso identico messaggio).
    /// </summary>
    public class CInvioSMS : CInvio
    {
        /// <summary>
        /// Testo dell'SMS da inviare.<br/>
        /// NOTA: Valore dinamico, attributo obbligatorio.
        /// </summary>
        public string Testo { get; set; } = string.Empty;

        public override bool IsDestinatarioCorretto(CDestinatario pDestinatario)
        {
            return pDestinatario is CDestinatarioSMS;
        }

        /// <summary>
        /// Valida l'Invio e le sezioni figlie.
        /// 
        /// NOTA: Rappresenta un NODO della validazione e deve contenere esclusivamente quelle imputabili specificamente all'invio in questione.
        /// </summary>
        public override CEsitoOperazione IsValido()
        {
            CEsitoOperazione eo = base.IsValido();
            if (string.IsNullOrEmpty(Testo))
            {
                // An empty text ends validation early, so the length and notification checks do
                // not run.
                return eo.AssegnaEsito(EsitoOperazioneEnum.ERRORE, TipoErroreEnum.Nessuno, "Il testo dell'SMS non è valorizzato.");
            }
            else
            {
                // Over 160 characters is only a warning; a 161-character text still passes.
                if(Testo != null && Testo.Length > 160)
                {
					 eo.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.AVVISO, "Il testo SMS supera i 160 caratteri e potrebbe essere troncato."), true);
				}
                // Notification fields set on an SMS dispatch give a warning and are ignored rather
                // than rejected.
                if (!string.IsNullOrEmpty(OggettoNotificaEmail) || !string.IsNullOrEmpty(TestoNotificaEmail) || !string.IsNullOrEmpty(TestoNotificaSms))
                {
                    eo.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.AVVISO, "Gli Invii Sms non prevedono invii di notifiche, le informazioni specificate per le notifiche verranno ignorate."), true);
                }
            }
            return eo;
        }
    }
}
