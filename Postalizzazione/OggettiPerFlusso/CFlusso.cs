using TMaxCommon;
using Postalizzazione.ClassiStatiche;
using Postalizzazione.OggettiPerFlusso.Invii;
using Postalizzazione.OggettiPerFlusso.Destinatari;
using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.OggettiPerFlusso.Documenti;
using System.Net.Http;
using Postalizzazione.MultiDialogo;
using Postalizzazione.ResponsesUnificate;

namespace Postalizzazione.OggettiPerFlusso
{
	/// <summary>
	/// Questa classe rappresenta la composizione di Invii Documentali verso persone, società e/o condomini.
	/// </summary>
	public class CFlusso : IValidabile
	{
		/// <summary>
		/// Codice associato univocamente al flusso: non è strettamente necessario che debba assumere un formato specifico, lo decide chi genera il flusso e sarà compito di quest'ultimo controllarne l'integrità.<br/>
		/// NOTA: Attributo Opzionale.
		/// </summary>
		public string CodiceIdentificativoFlusso { get; set; } = "";
		/// <summary>
		/// Codice associato univocamente al bilancio, necessario per l'invio flusso con fatturazione.<br/>
		/// NOTA: Attributo Opzionale.
		/// </summary>
		public string CodiceIdentificativoBilancio { get; set; } = "";
		/// <summary>
		/// Lista degli invii contenuti nel flusso.
		/// </summary>
		public IReadOnlyList<CInvio> Invii { get { return _Invii; } }
		/// <summary>
		/// Exposed read-only through Invii; AggiungiInvio is the way to add, so every dispatch gets
		/// its back-reference to this flusso.
		/// </summary>
		protected List<CInvio> _Invii = new();
		/// <summary>
		/// Vettore postale da utilizzare di default se non specificato in ogni singolo invio.
		/// </summary>
		public Vettore? VettorePostaleDefault { get; set; }
		/// <summary>
		/// Informazioni per la fatturazione da utilizzare di default se non specificate in ogni singolo invio.
		/// </summary>
		public CFlusso_FatturareA FatturareA { get; set; } = new CFlusso_FatturareA();

		/// <summary>
		/// Aggiunge un invio al flusso.
		/// </summary>
		/// <param name="pInvio">Invio da aggiungere al flusso.</param>
		public void AggiungiInvio(CInvio pInvio)
		{
			// The back-reference is set before adding; an invio moved from another flusso is
			// re-pointed here but stays in the old list too.
			pInvio.Flusso = this;
			_Invii.Add(pInvio);
		}

		/// <summary>
		/// Codice identificativo dell'invio per gestionali interni al fruitore.
		/// </summary>
		public string? CodiceSpedizione { get; set; }
		/// <summary>
		/// Descrizione dell'invio.
		/// </summary>
		public string? Descrizione { get; set; }
		/// <summary>
		/// Data di richiesta degli invii.
		/// </summary>
		public DateOnly Data { get; set; }
		/// <summary>
		/// Eventuale nome del logo da applicare in testa ad ogni pagina (solo per gli invii postali).
		/// </summary>
		public string? NomeLogoInviiPostali { get; set; }


		/// <summary>
		/// Restituisce una lista dei soli invii del tipo specificato.
		/// </summary>
		/// <typeparam name="T">Tipo specifico di invio <see cref="Invii"/>.</typeparam>
		/// <returns>Elenco tipizzato di invii <see cref="T"/> di un flusso.</returns>
		public List<T> GetInvii<T>() where T : CInvio
		{
			// Filters by runtime type, so a request for CInvioDocumentale returns both email and
			// postal dispatches.
			return Invii.OfType<T>().ToList();
		}

		/// <summary>
		/// Valida il flusso e le sezioni figlie.
		/// </summary>
		public CEsitoOperazione IsValido()
		{
			CEsitoOperazione eo = new CEsitoOperazione("Validazione Flusso", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, "");
			// An empty flusso is a functional error; this method does not validate the individual
			// dispatches.
			if (Invii.Count == 0)
			{
				eo.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, "Il flusso non contiene invii."), true);
			}
			return eo;
		}
	}

	/// <summary>
	/// Questa classe rappresenta la sezione dell'intestazione del flusso contenente le informazioni per la fatturazione.
	/// </summary>
	public class CFlusso_FatturareA : IValidabile
	{
		/// <summary>
		/// Tipo di soggetto al quale fatturare gli invii.
		/// </summary>
		public TipoFatturareA Tipo { get; set; }
		/// <summary>
		/// Nominativo da riportare sulla fattura.
		/// </summary>
		public CNominativo Nominativo { get; set; } = new CNominativo();
		/// <summary>
		/// Indirizzo da riportare sulla fattura.
		/// </summary>
		public CIndirizzoPostale Indirizzo { get; set; } = new CIndirizzoPostale();
		/// <summary>
		/// Informazioni del conto contabile da addebitare gli invii ed i costi aggiuntivi.
		/// </summary>
		public CContoCorrente InfoContoCorrente { get; set; } = new CContoCorrente();

		/// <summary>
		/// Valida le informazioni di fatturazione.
		/// </summary>
		public CEsitoOperazione IsValido()
		{
			CEsitoOperazione eo = new CEsitoOperazione("Validazione FatturareA", EsitoOperazioneEnum.OK, TipoErroreEnum.Nessuno, "");
			// The properties start non-null but have public setters, so a caller can still set
			// them to null; each null is reported as missing data instead of throwing.
			if (Nominativo == null)
			{
				eo.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, CMessaggi.DatoObbligatorioMancante(GetType().Name, nameof(Nominativo), null)), true);
			}
			else
			{
				eo.AggiungiSottoEsito(Nominativo.IsValido(), true);
			}
			if (Indirizzo == null)
			{
				eo.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, CMessaggi.DatoObbligatorioMancante(GetType().Name, nameof(Indirizzo), null)), true);
			}
			else
			{
				eo.AggiungiSottoEsito(Indirizzo.IsValido(), true);
			}
			if (InfoContoCorrente == null)
			{
				eo.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, CMessaggi.DatoObbligatorioMancante(GetType().Name, nameof(InfoContoCorrente), null)), true);
			}
			else
			{
				eo.AggiungiSottoEsito(InfoContoCorrente.IsValido(), true);
			}
			return eo;
		}
	}
}
