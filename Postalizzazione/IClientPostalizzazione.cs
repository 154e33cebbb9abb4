using Postalizzazione.OggettiPerFlusso.Invii;
using Postalizzazione.ResponsesUnificate;
using TMaxCommon;

namespace Postalizzazione
{
	/// <summary>
	/// Interfaccia comune dei client di postalizzazione usati dai postalizzatori.
	/// </summary>
	internal interface IClientPostalizzazione
	{
		/// <summary>
		/// Postalizzatore a cui è associato il client.
		/// </summary>
		CPostalizzatore Postalizzatore { get; set; }
		/// <summary>
		/// Informazioni di sessione dell'operatore.
		/// </summary>
		string SessionData { get; set; }

		/// <summary>
		/// Invalida i dati di sessione.
		/// </summary>
		void InvalidateSessionData();

		/// <summary>
		/// Restituisce la url di login.
		/// </summary>
		/// <param name="pCancellationToken">Token di cancellazione</param>
		Task<CEsitoOperazione> GetUrlLoginAsync(CancellationTokenSource? pCancellationToken = null);

		/// <summary>
		/// Connette il client.
		/// </summary>
		/// <param name="pCancellationToken">Token di cancellazione</param>
		Task<CEsitoOperazione> ConnectClientAsync(CancellationTokenSource? pCancellationToken = null);

		/// <summary>
		/// Revoca l'autorizzazione.
		/// </summary>
		/// <param name="pCancellationToken">Token di cancellazione</param>
		Task<CEsitoOperazione> RevokeAuthorizationAsync(CancellationTokenSource? pCancellationToken = null);

		/// <summary>
		/// Invia i dati preparati dal postalizzatore.
		/// </summary>
		/// <param name="pDaInviare">Oggetto da inviare.</param>
		/// <param name="pCancellationToken">Token di cancellazione</param>
		Task<CEsitoOperazione> SendDataAsync(object pDaInviare, CancellationTokenSource? pCancellationToken = null);

		/// <summary>
		/// Restituisce il canale corrispondente al tipo di invio.
		/// </summary>
		/// <param name="pTipoInvio">Tipo di invio.</param>
		/// <param name="pDettaglioCanale">Eventuale dettaglio del canale.</param>
		CCanale DecodificaCanale(string pTipoInvio, string? pDettaglioCanale = null);

		/// <summary>
		/// Riempie i dati del flusso a partire dall'identificativo dell'invio.
		/// </summary>
		/// <param name="pRisultato">Oggetto da riempire con il flusso.</param>
		/// <param name="pIdInvio">Identificativo dell'invio da dettagliare.</param>
		/// <param name="pCancellationToken">Token di cancellazione</param>
		Task<CEsitoOperazione> GetFlussoAsync(CEsitoOperazione pRisultato, string pIdInvio, CancellationTokenSource? pCancellationToken = null);

		/// <summary>
		/// Riempie il risultato con i flussi inviati corrispondenti ai filtri passati come parametri.
		/// </summary>
		/// <param name="pRisultato">Oggetto da riempire con l'elenco degli <see cref="CResponseStatoInvio"/>.</param>
		/// <param name="pDal">Data a partire dalla quale ricercare i flussi.</param>
		/// <param name="pAl">Data fino alla quale ricercare i flussi.</param>
		/// <param name="pStato">Filtro sullo stato dei flussi da ricercare.</param>
		/// <param name="pTipoCanale">Filtro sul canale dei flussi da ricercare.</param>
		/// <param name="pCodiceFiscaleCondominio">Filtro sul codice fiscale del condominio dei flussi da ricercare.</param>
		/// <param name="pCancellationToken">Token di cancellazione</param>
		Task<CEsitoOperazione> GetFlussiAsync(CEsitoOperazione pRisultato, DateTime? pDal = null, DateTime? pAl = null, eStatoInvio? pStato = null, eTipoCanale? pTipoCanale = null, string? pCodiceFiscaleCondominio = null, CancellationTokenSource? pCancellationToken = null);

		/// <summary>
		/// Corregge la data iniziale del filtro di ricerca: di default la restituisce invariata.
		/// </summary>
		/// <param name="pDal">Data iniziale.</param>
		public DateTime? CorreggiDataDal(DateTime? pDal)
		{
			// Default interface implementation: clients that need a different date window override
			// it, others get the value back unchanged, including null.
			return pDal;
		}

		/// <summary>
		/// Corregge la data finale del filtro di ricerca: di default la restituisce invariata.
		/// </summary>
		/// <param name="pAl">Data finale.</param>
		public DateTime? CorreggiDataAl(DateTime? pAl)
		{
			// Same as CorreggiDataDal: the end date, null or not, is returned untouched unless a
			// client overrides this.
			return pAl;
		}
	}
}
