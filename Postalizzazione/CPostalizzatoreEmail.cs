using Microsoft.Extensions.Logging;
using MimeKit;
using Postalizzazione.ClassiStatiche;
using Postalizzazione.Licenze;
using Postalizzazione.MailSenders;
using Postalizzazione.Notifiers;
using Postalizzazione.OggettiPerFlusso;
using Postalizzazione.OggettiPerFlusso.Documenti;
using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.OggettiPerFlusso.Invii;
using Postalizzazione.ResponsesUnificate;
using System.Web;
using TMaxCommon;

namespace Postalizzazione
{
	/// <summary>
	/// Postalizzatore Email, permette di effettuare invii attraverso i seguenti downstream:
	/// - Posta Elettronica Smpt - Username e password
	/// - Posta Elettronica Smtp - Protocollo Oauth2
	/// - Posta Elettronica Smtp - Protocollo Oauth2 - Microsoft Graph API.
	/// 
	/// Per ognuno dei downstream sopra elencati è prevista un'apposita classe di Login: CSmtpBasicAuthSender, CSmtpOAuth2Sender, CMicrosoftGraphSender.
	/// </summary>
	public sealed class CPostalizzatoreEmail : CPostalizzatore
	{
		/// <summary>
		/// Only the basic-auth constructor sets the SMTP host, port and protocol; under an OAuth2
		/// licence they keep their defaults and the sender takes its own endpoint.
		/// </summary>
		private readonly string _host;
		private readonly int _port;
		private readonly SecureSocketOptions _smtpProtocol;
		/// <summary>
		/// Set only by the OAuth2 constructor; null or default when the instance was built with a
		/// basic-auth licence.
		/// </summary>
		private readonly string _appId;
		private readonly string _appSecret;
		private readonly int? _timeout;
		private readonly int? _intervalloInvii;

		/// <summary>
		/// True se il flusso prevede anche la fatturazione.
		/// </summary>
		public override bool PrevedeFatturazione { get; protected set; }
		/// <summary>
		/// Elenco delle estensioni di file gestite: la lista contiene un unico valore che corrisponde al carattere '*'.
		/// </summary>
		public override List<string> EstensioniFileGestite
		{
			get
			{
				return [WILDCARD_EXTENSION];
			}
		}

		/// <summary>
		/// Elenco delle tipologie di invio per le quali si può <b>sempre</b> decidere di usare uno. Non sono obbligatorie, ma in caso tecnici le userebbero.
		/// </summary>
		public override List<Enum> InviiConNotifiche
		{
			get
			{
				return [TipoEmail.Certificata];
			}
		}

		/// <summary>
		/// Notifiche supportate dal postalizzatore.
		/// </summary>
		public override List<eTipoNotifica> NotificheSupportate
		{
			get
			{
				return [eTipoNotifica.Email];
			}
		}

		/// <summary>
		/// Codici di stato degli invii non disponibili quando si effettua un downstream Email.
		/// </summary>
		public override List<Postalizzazione.OggettiPerFlusso.Invii.eStatoInvio> StatiNonDisponibili
		{
			get
			{
				// Every dispatch state except Inviato is reported as unavailable, so email
				// dispatches can only ever be seen as sent.
				return [.. Enum.GetValues<Postalizzazione.OggettiPerFlusso.Invii.eStatoInvio>().Where(stato => stato != Postalizzazione.OggettiPerFlusso.Invii.eStatoInvio.Inviato)];
			}
		}

		/// <summary>
		/// Mapper dei tipi di email: non previsto per il postalizzatore Email, restituisce null.
		/// </summary>
		internal override IEnumMapper<TipoEmail> MapperEmail { get { return null; } }

		/// <summary>
		/// Postalizzatore Email, permette di effettuare invii con i seguenti downstream:
		/// - Posta Elettronica Smpt - Username e password
		/// - Posta Elettronica Smtp - Protocollo Oauth2
		/// - Posta Elettronica Smtp - Protocollo Oauth2 - Microsoft Graph API.
		/// 
		/// Per ognuno dei downstream sopra elencati è prevista un'apposita classe di Login: <see cref="CSmtpBasicAuthSender"/>, <see cref="CSmtpOAuth2Sender"/>, <see cref="CMicrosoftGraphSender"/>.
		/// </summary>
		/// <param name="pLicenza">Licenza di tipo <see cref="CLicenzaSmtpBasicAuth"/></param>
		/// <param name="pHost">Host del server Smtp.</param>
		/// <param name="pPort">Porta del server Smtp.</param>
		/// <param name="pSmtpProtocol">Protocollo usato per la connessione SMTP.</param>
		/// <param name="pSessionData">Oggetto serializzato in Json contenente eventuali informazioni aggiuntive per la sessione dell'operatore.</param>
		/// <param name="pImapAddress">Indirizzo del server IMAP.</param>
		/// <param name="pImapPort">Porta del server IMAP.</param>
		/// <param name="pImapProtocol">Protocollo usato per la connessione IMAP.</param>
		/// <param name="pNomeCartellaPostaInviata">Nome della cartella del server IMAP dove trovare le email inviate.</param>
		/// <param name="pTimeoutInSecondi">Eventuale timeout di connessione in secondi.</param>
		/// <param name="pIntervalloInviiInSecondi">Intervallo di pausa fra un invio e l'altro, in secondi.</param>
		/// <param name="pAmbienteTest">True se l'ambiente di destinazione è un ambiente di test.</param>
		/// <param name="pLogger">Logger esterno per l'utilizzo della libreria da frameworks.</param>
		public CPostalizzatoreEmail(CLicenzaSmtpBasicAuth pLicenza, string pHost, int pPort, SecureSocketOptions pSmtpProtocol = SecureSocketOptions.Auto,
								string? pSessionData = null, string? pImapAddress = null, int? pImapPort = null, SecureSocketOptions? pImapProtocol = null, string? pNomeCartellaPostaInviata = null,
								int? pTimeoutInSecondi = null, int? pIntervalloInviiInSecondi = null, bool pAmbienteTest = false, ILogger? pLogger = null)
			: base(pLicenza, pAmbienteTest, pLogger)
		{
			// The fields must be assigned before ConfiguraClientPostalizzazione, because that call
			// builds the sender from them; moving it higher would pass default host, port and
			// timeouts.
			_host = pHost;
			_port = pPort;
			_smtpProtocol = pSmtpProtocol;
			_timeout = pTimeoutInSecondi;
			_intervalloInvii = pIntervalloInviiInSecondi;
			ConfiguraClientPostalizzazione(pSessionData, pImapAddress, pImapPort, pImapProtocol, pNomeCartellaPostaInviata);
		}

		/// <summary>
		/// Postalizzatore Email, permette di effettuare invii attraverso il seguente downstream:
		/// - Posta Elettronica Smtp - Protocollo Oauth2
		/// </summary>
		/// <param name="pLicenza">Licenza di tipo <see cref="CLicenzaOAuth2"/></param>
		/// <param name="pAppId">ClientId dell'applicazione.</param>
		/// <param name="pAppSecret">AppSecret per l'applicazione, obbligatorio per Provider Google, facoltativo per Microsoft.</param>
		/// <param name="pSessionData">Oggetto serializzato in Json contenente eventuali informazioni aggiuntive per la sessione dell'operatore.</param>
		/// <param name="pImapAddress">Indirizzo del server IMAP (obbligatorio in caso di utilizzo Microsoft).</param>
		/// <param name="pImapPort">Porta del server IMAP.</param>
		/// <param name="pImapProtocol">Protocollo usato per la connessione IMAP.</param>
		/// <param name="pNomeCartellaPostaInviata">Nome della cartella del server IMAP dove trovare le email inviate.</param>
		/// <param name="pTimeoutInSecondi">Eventuale timeout di connessione in secondi.</param>
		/// <param name="pIntervalloInviiInSecondi">Intervallo di pausa fra un invio e l'altro, in secondi.</param>
		/// <param name="pAmbienteTest">True se l'ambiente di destinazione è un ambiente di test.</param>
		/// <param name="pLogger">Logger esterno per l'utilizzo della libreria da frameworks.</param>
		public CPostalizzatoreEmail(CLicenzaOAuth2 pLicenza, string pAppId, string? pAppSecret = null, string? pSessionData = null, string? pImapAddress = null, int? pImapPort = null,
								SecureSocketOptions? pImapProtocol = null, string? pNomeCartellaPostaInviata = null, int? pTimeoutInSecondi = null, int? pIntervalloInviiInSecondi = null,
								bool pAmbienteTest = false, ILogger? pLogger = null)
			: base(pLicenza, pAmbienteTest, pLogger)
		{
			// The app id is required for both OAuth2 providers; an empty value throws here, before
			// any sender is created.
			ArgumentException.ThrowIfNullOrEmpty(pAppId);
			_appId = pAppId;
			// Allowed to be null; the Google branch passes it on with the null-forgiving operator,
			// so a missing secret only shows up later, inside the sender.
			_appSecret = pAppSecret;
			_timeout = pTimeoutInSecondi;
			_intervalloInvii = pIntervalloInviiInSecondi;
			ConfiguraClientPostalizzazione(pSessionData, pImapAddress, pImapPort, pImapProtocol, pNomeCartellaPostaInviata);
		}

		/// <summary>
		/// Crea il client di postalizzazione associato al postalizzatore.
		/// </summary>
		/// <returns>Restituisce un istanza di <see cref="CSmtpBasicAuthSender"/>, <see cref="CSmtpOAuth2Sender"/>, <see cref="CMicrosoftGraphSender"/></returns>
		/// <exception cref="ArgumentException"></exception>
		/// <exception cref="NotSupportedException"></exception>
		internal override IClientPostalizzazione CreaClientPostalizzazione()
		{
			IClientPostalizzazione clientPostalizzazione;
			// The licence type picks the downstream: basic auth gives a plain SMTP sender, OAuth2
			// branches again on the provider.
			switch (Licenza)
			{
				case CLicenzaSmtpBasicAuth:
					clientPostalizzazione = new CSmtpBasicAuthSender(_host, _port, _smtpProtocol, _timeout, _intervalloInvii);
					break;
				case CLicenzaOAuth2 licenza:
					switch (licenza.Provider)
					{
						case eOAuth2Provider.Google:
							// Google uses fixed SMTP and OAuth2 endpoints set here, so the host
							// and port fields of this class are not used on this path.
							clientPostalizzazione = new CSmtpOAuth2Sender(_appId!, _appSecret!, _timeout, _intervalloInvii)
							{
								Host = "smtp.gmail.com",
								Port = 587,
								Protocol = SecureSocketOptions.StartTls,
								BaseUrl = "https://accounts.google.com/o/oauth2/v2/auth",
								TokenUrl = "https://oauth2.googleapis.com/token",
								RevokeTokenUrl = "https://oauth2.googleapis.com/revoke",
								Scope = "https://mail.google.com/ https://www.googleapis.com/auth/userinfo.email",
								RichiedeCopiaMessaggio = false
							};
							break;
						case eOAuth2Provider.Microsoft:
							// Microsoft goes through Graph rather than SMTP, so it takes no host,
							// port or secret and is not a CSmtpSender for the IMAP setup that
							// follows.
							clientPostalizzazione = new CMicrosoftGraphSender(_appId!, _timeout, _intervalloInvii);
							break;
						default:
							throw new ArgumentException(CMessaggi.Builder_TipoLicenzaNonSupportato(licenza.Provider.ToString() ?? "null", nameof(CSmtpOAuth2Sender)));
					}
					break;
				default:
					throw new NotSupportedException("Tipo di licenza non supportato per CPostalizzatoreEmail.");
			}
			// The back-reference is set on every branch before returning; the sender reaches the
			// postalizzatore through it.
			clientPostalizzazione.Postalizzatore = this;
			return clientPostalizzazione;
		}

		/// <summary>
		/// Configurazione del client di postalizzazione.
		/// </summary>
		/// <param name="pSessionData">Oggetto serializzato in Json contenente eventuali informazioni aggiuntive per la sessione dell'operatore</param>
		/// <param name="pImapAddress">Indirizzo del server IMAP (obbligatorio in caso di utilizzo Microsoft)</param>
		/// <param name="pImapPort">Porta del server IMAP</param>
		/// <param name="pImapProtocol">Protocollo usato per la connessione IMAP</param>
		/// <param name="pNomeCartellaPostaInviata">Nome della cartella del server IMAP dove salvare l'email inviata</param>
		private void ConfiguraClientPostalizzazione(string? pSessionData, string? pImapAddress, int? pImapPort, SecureSocketOptions? pImapProtocol, string? pNomeCartellaPostaInviata)
		{
			// This call is virtual and runs from the constructor, after the fields of the chosen
			// constructor are already assigned.
			PostalizationClient = CreaClientPostalizzazione();
			// IMAP settings are applied only to SMTP-based senders and only when an address is
			// given; the port and folder are ignored without an address.
			if (PostalizationClient is CSmtpSender clientSmtpSender && !string.IsNullOrEmpty(pImapAddress))
			{
				clientSmtpSender.ImapAddress = pImapAddress;
				clientSmtpSender.ImapPort = pImapPort;
				// When no IMAP protocol is given, SslOnConnect is used rather than the Auto
				// default used for SMTP.
				clientSmtpSender.ImapProtocol = pImapProtocol ?? SecureSocketOptions.SslOnConnect;
				if (!string.IsNullOrEmpty(pNomeCartellaPostaInviata))
				{
					clientSmtpSender.NomeCartellaPostaInviata = pNomeCartellaPostaInviata;
				}
			}

			// Empty session data is skipped, so the sender keeps whatever session value it started
			// with.
			if (!string.IsNullOrEmpty(pSessionData))
			{
				PostalizationClient.SessionData = pSessionData;
			}

			// The notifier is recreated on each configuration and handles only CInvioEmail for
			// email notifications.
			Notifier = new CNotifierIntegration(this);
			Notifier.AggiungiConfigurazione<CInvioEmail>(eTipoNotifica.Email);
		}

		/// <summary>
		/// Istanzia l'oggetto di invio tramite CPostalizzatoreEmail: <see cref="CInvioFlussoEmail"/>.
		/// </summary>
		internal override COggettoPerInvio IstanziaOggettoPerInvio(CFlusso pFlusso)
		{
			return new CInvioFlussoEmail(this);
		}

		/// <summary>
		/// Completa la composizione dell'oggetto di invio a seconda del tipo di oggetto.
		/// </summary>
		/// <param name="pOggettoPerInvio">Sottoclasse di <see cref="COggettoPerInvio" />.</param>
		/// <param name="pCancellationToken">Token di cancellazione</param>
		/// <returns>Un <see cref="Task"/> con un oggetto di tipo <see cref="List{MimeMessage}"/> contenente le email di invio.</returns>
		internal override Task<object> CompletaPreparazioneInvio(COggettoPerInvio pOggettoPerInvio, CancellationTokenSource? pCancellationToken = null)
		{
			// The cast assumes the object came from IstanziaOggettoPerInvio of this class; any
			// other COggettoPerInvio throws InvalidCastException.
			return Task.FromResult((object)((CInvioFlussoEmail)pOggettoPerInvio).Messaggi);
		}

		/// <summary>
		/// Valida, oltre a tutte le validazioni previste nella super-classe, la tipologia di invio effettuato.
		/// </summary>
		/// <param name="pInvio">Classe principale del tipo di invio gestito dal postalizzatore, es. CInvioEmail</param>
		protected override CEsitoOperazione Valida(CInvio pInvio)
		{
			// The base checks run first; email-specific errors are added as sub-outcomes of the
			// same result.
			CEsitoOperazione eo = base.Valida(pInvio);
			if (pInvio is CInvioEmail invioEmail)
			{
				// Email dispatches cannot carry payment slips, even though CInvioEmail inherits
				// the list from CInvioDocumentale.
				if (invioEmail.Bollettini.Count > 0)
				{
					eo.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, CMessaggi.NoBollettini(GetType().Name)), true);
				}
			}
			else
			{
				// Any dispatch type other than CInvioEmail is a functional error for this
				// postalizzatore.
				eo.AggiungiSottoEsito(new CEsitoOperazione(EsitoOperazioneEnum.ERRORE, CMessaggi.InvioNonSupportato(GetType().Name, pInvio.GetType().Name)), true);
			}
			return eo;
		}
	}
}
