using Microsoft.Extensions.Logging;
using Postalizzazione.Licenze;
using Postalizzazione.MailSenders;
using Postalizzazione.OggettiPerFlusso.Entità;
using Postalizzazione.OggettiPerFlusso.Documenti;
using System;
using Postalizzazione.ClassiStatiche;
using Postalizzazione.MultiDialogo;
using Postalizzazione.DocumentiPostali;
using TMaxCommon;

namespace Postalizzazione
{
	/// <summary>
	/// Flat parameter bag for the numeric-type constructor; only the fields relevant to the chosen
	/// sender type are copied into the builder.
	/// </summary>
	public class CParametriPostalizzatore
	{
		public CLicenza? Licenza { get; set; } = default!;

		public string? SessionData { get; set; }
		public bool AmbienteTest { get; set; }

		public ILogger? Logger { get; set; }
		public int? TimeoutInvioInSecondi { get; set; }

		public string? PrefissoXml { get; set; }

		public string ApiKey { get; set; } = default!;
		public string? NomeApplicativo { get; set; }

		public string? Host { get; set; }
		public int Port { get; set; }
		public SecureSocketOptions SmtpProtocol { get; set; }
		public int? TimeoutMailerInSecondi { get; set; }
		public int IntervalloInviiInSecondi { get; set; } = 0;

		public string? AppId { get; set; }
		public string? AppSecret { get; set; }

		public string? ImapAddress { get; set; }
		public int? ImapPort { get; set; }
		public SecureSocketOptions? ImapProtocol { get; set; }
		public string? NomeCartellaPostaInviata { get; set; }
	}

	/// <summary>
	/// Rappresenta un'entità che costruisce un Postalizzatore
	/// </summary>
	public sealed class CBuilderPostalizzatore
	{
		private CLicenza? LicenzaPostalizzatore;

		private string? SessionData; //Per convalidare la sessione delle licenze
		private bool AmbienteTest = false; //Indica se il flusso deve essere elaborato in ambiente di test o produzione
		private ILogger? Logger;

		/// <summary>
		/// Timeout da applicare alle invocazioni HTTP (System.Net.Http.HttpClient)
		/// </summary>
		private int? TimeoutInvioInSecondi;

		/// <summary>
		/// Api-Key fornita da MultiDialogo
		/// </summary>
		private string? ApiKey;

		/// <summary>
		/// Identificativo univoco dell’applicazione.
		/// </summary>
		private string? NomeApplicativo;

		/// <summary>
		/// Prefisso da applicare alla serializzazione XML dell'oggetto CInvioPostale
		/// </summary>
		private string? PrefissoXmlInvio;

		/// <summary>
		/// Attributi necessari per la costruzione del CPostalizzatoreEmail
		/// </summary>
		private int? TimeoutMailerInSecondi;
		private int? IntervalloInviiInSecondi;
		private string? AppId;
		private string? AppSecret;
		private string? Host;
		private int Port;
		private SecureSocketOptions SmtpProtocol;
		private string? ImapAddress;
		private int? ImapPort;
		private SecureSocketOptions? ImapProtocol;
		private string? NomeCartellaPostaInviata;

		private Type? TipoPostalizzatore;

		public CBuilderPostalizzatore()
		{
		}

		/// <summary>
		/// Costruttore che crea un nuovo builder per la creazione del Postalizzatore
		/// </summary>
		/// <param name="pTipoPostalizzatore">Tipo del postalizzatore da creare</param>
		/// <param name="pParametri"></param>
		/// <exception cref="ArgumentException"></exception>
		public CBuilderPostalizzatore(int pTipoPostalizzatore, CParametriPostalizzatore pParametri)
		{
			// Both the parameters and the licence are required before any field is read.
			ArgumentNullException.ThrowIfNull(pParametri);

			ArgumentNullException.ThrowIfNull(pParametri.Licenza);

			// A null result from IsValido is treated as valid; only a result flagged as error
			// stops construction.
			CEsitoOperazione lEsitoLicenza = pParametri.Licenza!.IsValido();
			if (lEsitoLicenza != null && lEsitoLicenza.IsErrore)
				throw new ArgumentException($"La licenza fornita non è valida: {lEsitoLicenza.ElaboraSottoEsiti(true)}", nameof(pParametri.Licenza));

			LicenzaPostalizzatore = pParametri.Licenza!;
			SessionData = pParametri.SessionData;
			AmbienteTest = pParametri.AmbienteTest;
			Logger = pParametri.Logger;
			TimeoutInvioInSecondi = pParametri.TimeoutInvioInSecondi;

			// The integer is checked against the enum first, so an unknown value fails with a
			// clear message before the cast.
			if (!Enum.IsDefined(typeof(eTipoPostalizzatore), pTipoPostalizzatore))
			{
				throw new ArgumentOutOfRangeException(nameof(pTipoPostalizzatore), CMessaggi.Builder_PostalizzatoreNonSupportato(pTipoPostalizzatore));
			}

			// Each branch copies only the settings of its own sender; for example, ApiKey stays
			// unset for the email type.
			switch ((eTipoPostalizzatore)pTipoPostalizzatore)
			{
				case eTipoPostalizzatore.PostalizzatoreEmail:
					TipoPostalizzatore = typeof(CPostalizzatoreEmail);
					Host = pParametri.Host;
					Port = pParametri.Port;
					SmtpProtocol = pParametri.SmtpProtocol;
					TimeoutMailerInSecondi = pParametri.TimeoutMailerInSecondi;
					IntervalloInviiInSecondi = pParametri.IntervalloInviiInSecondi;
					AppId = pParametri.AppId;
					AppSecret = pParametri.AppSecret;
					ImapAddress = pParametri.ImapAddress;
					ImapPort = pParametri.ImapPort;
					ImapProtocol = pParametri.ImapProtocol;
					NomeCartellaPostaInviata = pParametri.NomeCartellaPostaInviata;
					break;

				case eTipoPostalizzatore.DocumentiPostali:
					TipoPostalizzatore = typeof(CPostalizzatoreDocumentiPostali);
					PrefissoXmlInvio = pParametri.PrefissoXml;
					break;

				case eTipoPostalizzatore.MultiDialogo:
					TipoPostalizzatore = typeof(CPostalizzatoreMultiDialogo);
					ApiKey= pParametri.ApiKey!;
					NomeApplicativo = pParametri.NomeApplicativo!;
					break;

				// Reached only if the enum gains a value that this switch does not handle.
				default:
					throw new ArgumentOutOfRangeException(nameof(pTipoPostalizzatore), CMessaggi.Builder_PostalizzatoreNonSupportato(pTipoPostalizzatore));
			}
		}

		/// <summary>
		/// Imposta il logger da utilizzare per i messaggi di log
		/// </summary>
		/// <param name="pLogger"></param>
		/// <returns></returns>
		public CBuilderPostalizzatore WithLogger(ILogger? pLogger)
		{
			Logger = pLogger;
			return this;
		}

		/// <summary>
		/// Crea un builder specifico per l'invio tramite Smtp e Basica Autenticazione
		/// </summary>
		/// <param name="pLicenza"></param>
		/// <param name="pHost"></param>
		/// <param name="pPort"></param>
		/// <param name="pSmtpProtocol"></param>
		/// <param name="pTimeoutMailerInSecondi"></param>
		/// <param name="pIntervalloInviiInSecondi"></param>
		/// <returns></returns>
		public IBuilderPostalizzatoreSmtp WithSmtpBasicAuth(CLicenzaSmtpBasicAuth pLicenza, string? pHost, int pPort, SecureSocketOptions pSmtpProtocol = SecureSocketOptions.Auto, int? pTimeoutMailerInSecondi = null, int? pIntervalloInviiInSecondi = null)
		{
			// This replaces any licence set earlier, including one checked by the parameterised
			// constructor; this overload does not call IsValido.
			LicenzaPostalizzatore = pLicenza;

			Host = pHost;
			Port = pPort;
			SmtpProtocol = pSmtpProtocol;

			TimeoutMailerInSecondi = pTimeoutMailerInSecondi;
			IntervalloInviiInSecondi = pIntervalloInviiInSecondi;

			TipoPostalizzatore = typeof(CPostalizzatoreEmail);

			return new BuilderSmtp(this);
		}

		/// <summary>
		/// Crea un builder specifico per l'invio tramite Smtp e Basica Autenticazione
		/// </summary>
		/// <param name="pIndirizzoEmail"></param>
		/// <param name="pPassword"></param>
		/// <param name="pHost"></param>
		/// <param name="pPort"></param>
		/// <param name="pProtocol"></param>
		/// <param name="pTimeoutMailerInSecondi"></param>
		/// <param name="pIntervalloInviiInSecondi"></param>
		/// <returns></returns>
		public IBuilderPostalizzatoreSmtp WithSmtpBasicAuth(CIndirizzoEmail pIndirizzoEmail, string pPassword, string pHost, int pPort, SecureSocketOptions pProtocol = SecureSocketOptions.Auto, int? pTimeoutMailerInSecondi = null, int? pIntervalloInviiInSecondi = null)
		{
			// The licence is built here from address and password; the third argument is passed as
			// null.
			LicenzaPostalizzatore = new CLicenzaSmtpBasicAuth(pIndirizzoEmail, pPassword, null);

			Host = pHost;
			Port = pPort;
			SmtpProtocol = pProtocol;

			TimeoutMailerInSecondi = pTimeoutMailerInSecondi;
			IntervalloInviiInSecondi = pIntervalloInviiInSecondi;

			TipoPostalizzatore = typeof(CPostalizzatoreEmail);

			return new BuilderSmtp(this);
		}

		/// <summary>
		/// Aggiunge la configurazione IMAP al postalizzatore SMTP.
		/// </summary>
		/// <param name="pImapAddress">L'indirizzo del server IMAP.</param>
		/// <param name="pImapPort">La porta del server IMAP.</param>
		/// <param name="pImapProtocol">Le opzioni di sicurezza per il protocollo IMAP.</param>
		/// <param name="pNomeCartellaPostaInviata">Il nome della cartella in cui archiviare le email inviate.</param>
		/// <returns>Il builder corrente con la configurazione IMAP aggiunta.</returns>
		private CBuilderPostalizzatore AddImapConfiguration(string pImapAddress, int pImapPort, SecureSocketOptions? pImapProtocol = default, string? pNomeCartellaPostaInviata = null)
		{
			// Null and empty addresses are rejected; whitespace-only addresses are not.
			if (string.IsNullOrEmpty(pImapAddress))
			{
				throw new ArgumentException("L'indirizzo del server IMAP non può essere vuoto.");
			}

			// Zero and negative ports are rejected; there is no upper bound.
			if (pImapPort <= 0)
			{
				throw new ArgumentOutOfRangeException(nameof(pImapPort), "La porta del server IMAP deve essere un numero significativo (solitamente 993).");
			}

			if (pNomeCartellaPostaInviata != null)
			{
				// An empty or blank name is rejected.
				if (string.IsNullOrWhiteSpace(pNomeCartellaPostaInviata))
				{
					throw new ArgumentException(pNomeCartellaPostaInviata);
				}
			}

			ImapAddress = pImapAddress;
			ImapPort = pImapPort;
			ImapProtocol = pImapProtocol;

			// A null folder keeps any folder name set earlier instead of clearing it.
			if (pNomeCartellaPostaInviata != null)
			{
				NomeCartellaPostaInviata = pNomeCartellaPostaInviata;
			}

			return this;
		}

		/// <summary>
		/// Crea un builder specifico per l'invio tramite Microsoft Outlook (Graph API)
		/// </summary>
		/// <param name="pLicenza"></param>
		/// <param name="pAppId"></param>
		/// <param name="pAppSecret"></param>
		/// <param name="pTimeoutMailerInSecondi"></param>
		/// <param name="pIntervalloInviiInSecondi"></param>
		/// <returns></returns>
		public IBuilderPostalizzatoreSmtp WithOAuth2(CLicenzaOAuth2 pLicenza, string pAppId, string pAppSecret, int? pTimeoutMailerInSecondi = null, int? pIntervalloInviiInSecondi = null)
		{
			// Only AppId and AppSecret are set; Host and Port keep whatever earlier calls left,
			// and the OAuth2 constructor in Build ignores them.
			LicenzaPostalizzatore = pLicenza;

			AppId = pAppId;
			AppSecret = pAppSecret;

			TimeoutMailerInSecondi = pTimeoutMailerInSecondi;
			IntervalloInviiInSecondi = pIntervalloInviiInSecondi;

			TipoPostalizzatore = typeof(CPostalizzatoreEmail);

			return new BuilderSmtp(this);
		}

		/// <summary>
		/// Crea un builder specifico per l'invio tramite Smtp e autenticazione tramite Google
		/// </summary>
		/// <param name="pIndirizzoEmail"></param>
		/// <param name="pAppId"></param>
		/// <param name="pAppSecret"></param>
		/// <param name="pTimeoutMailerInSecondi"></param>
		/// <param name="pIntervalloInviiInSecondi"></param>
		/// <returns></returns>
		public IBuilderPostalizzatoreSmtp WithOAuth2_Gmail(CIndirizzoEmail pIndirizzoEmail, string pAppId, string pAppSecret, int? pTimeoutMailerInSecondi = null, int? pIntervalloInviiInSecondi = null)
		{
			LicenzaPostalizzatore = new CLicenzaOAuth2(pIndirizzoEmail, eOAuth2Provider.Google, null);

			AppId = pAppId;
			AppSecret = pAppSecret;

			TimeoutMailerInSecondi = pTimeoutMailerInSecondi;
			IntervalloInviiInSecondi = pIntervalloInviiInSecondi;

			TipoPostalizzatore = typeof(CPostalizzatoreEmail);

			return new BuilderSmtp(this);
		}

		/// <summary>
		/// Crea un builder specifico per l'invio tramite Outlook (Direct Send)
		/// </summary>
		/// <param name="pIndirizzoEmail"></param>
		/// <param name="pAppId"></param>
		/// <param name="pTimeoutMailerInSecondi"></param>
		/// <param name="pIntervalloInviiInSecondi"></param>
		/// <returns></returns>
		public IBuilderPostalizzatore WithOutlook(CIndirizzoEmail pIndirizzoEmail, string pAppId, int? pTimeoutMailerInSecondi = null, int? pIntervalloInviiInSecondi = null)
		{
			// No secret is stored, so AppSecret stays null unless set earlier, and Build passes it
			// on with a null-forgiving operator.
			LicenzaPostalizzatore = new CLicenzaOAuth2(pIndirizzoEmail, eOAuth2Provider.Microsoft, null);

			AppId = pAppId;

			TimeoutMailerInSecondi = pTimeoutMailerInSecondi;
			IntervalloInviiInSecondi = pIntervalloInviiInSecondi;

			TipoPostalizzatore = typeof(CPostalizzatoreEmail);

			// Returns the plain builder, so IMAP configuration cannot be added on this path.
			return new Builder(this);
		}

		/// <summary>
		/// Crea un builder specifico per l'invio tramite DocumentiPostali (Api Rest)
		/// </summary>
		/// <param name="pLicenza"></param>
		/// <param name="pPrefissoXmlInvio"></param>
		/// <param name="pSessionData"></param>
		/// <param name="pAmbienteTest"></param>
		/// <param name="pLogger"></param>
		/// <returns></returns>
		public IBuilderPostalizzatore WithDocumentiPostali(
			CLicenzaServizioPostalizzazione pLicenza,
			string pPrefissoXmlInvio,
			string? pSessionData = null,
			bool pAmbienteTest = false,
			ILogger? pLogger = null)
		{
			// The logger passed here overwrites one set earlier through WithLogger, even when it
			// is null.
			LicenzaPostalizzatore = pLicenza;
			PrefissoXmlInvio = pPrefissoXmlInvio;
			SessionData = pSessionData;
			AmbienteTest = pAmbienteTest;
			Logger = pLogger;

			TipoPostalizzatore = typeof(CPostalizzatoreDocumentiPostali);

			return new Builder(this);
		}

		/// <summary>
		/// Crea un builder specifico per l'invio tramite MultiDialogo (Api Express)
		/// </summary>
		/// <param name="pLicenza"></param>
		/// <param name="pSessionData"></param>
		/// <param name="pAmbienteTest"></param>
		/// <param name="pLogger"></param>
		/// <returns></returns>
		public IBuilderPostalizzatore WithMultiDialogo(CLicenzaServizioPostalizzazione pLicenza, string pApiKey, string pNomeApplicativo, string? pSessionData = null, bool pAmbienteTest = false, ILogger? pLogger = null)
		{
			LicenzaPostalizzatore = pLicenza;
			ApiKey = pApiKey;
			NomeApplicativo = pNomeApplicativo;
			SessionData = pSessionData;
			AmbienteTest = pAmbienteTest;
			Logger = pLogger;

			TipoPostalizzatore = typeof(CPostalizzatoreMultiDialogo);

			return new Builder(this);
		}

		/// <summary>
		/// Crea un'istanza del Postalizzatore in base alle impostazioni fornite
		/// </summary>
		/// <returns></returns>
		public CPostalizzatore Build()
		{
			// The sender is chosen by the stored type, then the licence subtype picks the
			// constructor; a licence that does not match throws instead of building a partial
			// sender.
			if (TipoPostalizzatore == typeof(CPostalizzatoreEmail))
			{
				//Creo l'oggetto mail
				CPostalizzatoreEmail lPostalizzatoreEmail = null;

				// SMTP basic authentication is tested first; the OAuth2 branch covers both Google
				// and Microsoft licences.
				if (LicenzaPostalizzatore is CLicenzaSmtpBasicAuth)
				{
					lPostalizzatoreEmail = new CPostalizzatoreEmail((CLicenzaSmtpBasicAuth)LicenzaPostalizzatore!,
						Host!,
						Port,
						SmtpProtocol,
						SessionData,
						ImapAddress,
						ImapPort,
						ImapProtocol,
						NomeCartellaPostaInviata!,
						TimeoutMailerInSecondi,
						IntervalloInviiInSecondi
						, AmbienteTest
						, Logger
						);
				}
				//OAuth2
				else if (LicenzaPostalizzatore is CLicenzaOAuth2)
				{
					lPostalizzatoreEmail = new CPostalizzatoreEmail((CLicenzaOAuth2)LicenzaPostalizzatore,
						AppId!,
						AppSecret!,
						SessionData,
						ImapAddress,
						ImapPort,
						ImapProtocol,
						NomeCartellaPostaInviata!,
						TimeoutMailerInSecondi,
						IntervalloInviiInSecondi
						, AmbienteTest
						, Logger
						);
				}
				// Se nessun'altro tipo di licenza corrisponde, potrebbe indicare un problema nel builder o una licenza non valida.
				// Decidiamo di lanciare un'eccezione in questo caso, piuttosto che restituire un builder vuoto.
				else
				{
					throw new InvalidOperationException(CMessaggi.Builder_TipoLicenzaNonSupportato(LicenzaPostalizzatore?.GetType().Name ?? "null", nameof(CPostalizzatoreEmail)));
				}

				return lPostalizzatoreEmail;
			}

			if (TipoPostalizzatore == typeof(CPostalizzatoreDocumentiPostali))
			{
				if (LicenzaPostalizzatore is CLicenzaServizioPostalizzazione)
				{
					// TimeoutInvioInSecondi is set only by the parameterised constructor; on the
					// With... path it stays null.
					return new CPostalizzatoreDocumentiPostali(
						(CLicenzaServizioPostalizzazione)LicenzaPostalizzatore,
						PrefissoXmlInvio,
						SessionData,
						TimeoutInvioInSecondi,
						AmbienteTest,
						Logger
						);
				}
				throw new InvalidOperationException(CMessaggi.Builder_TipoLicenzaNonSupportato(LicenzaPostalizzatore?.GetType().Name ?? "null", nameof(CPostalizzatoreDocumentiPostali)));
			}

			if (TipoPostalizzatore == typeof(CPostalizzatoreMultiDialogo))
			{
				if (LicenzaPostalizzatore is CLicenzaServizioPostalizzazione)
				{
					return new CPostalizzatoreMultiDialogo(
						(CLicenzaServizioPostalizzazione)LicenzaPostalizzatore,
						ApiKey!,
						NomeApplicativo!,
						SessionData,
						TimeoutInvioInSecondi,
						AmbienteTest,
						Logger
						);
				}
				throw new InvalidOperationException(CMessaggi.Builder_TipoLicenzaNonSupportato(LicenzaPostalizzatore?.GetType().Name ?? "null", nameof(CPostalizzatoreMultiDialogo)));
			}

			// Also reached when no With... method or typed constructor has run, so
			// TipoPostalizzatore is still null.
			throw new InvalidOperationException($"Il {nameof(TipoPostalizzatore)} non è tra quelli accettati nel Build: {TipoPostalizzatore?.FullName ?? "null"}.");
		}

		#region Builders "Interni"

		/// <summary>
		/// Rappresenta un builder per il Postalizzatore
		/// </summary>
		private class Builder : IBuilderPostalizzatore
		{
			/// <summary>
			/// Both wrappers share the outer builder, so settings made through one are seen by
			/// every later Build.
			/// </summary>
			protected readonly CBuilderPostalizzatore _builder;
			public Builder(CBuilderPostalizzatore pBuilder)
			{
				_builder = pBuilder;
			}

			/// <inheritdoc/>
			public CPostalizzatore Build()
			{
				return _builder.Build();
			}
		}

		/// <summary>
		/// Builder specifico per la configurazione SMTP.
		/// </summary>
		private class BuilderSmtp : Builder, IBuilderPostalizzatoreSmtp
		{
			public BuilderSmtp(CBuilderPostalizzatore pBuilder) : base(pBuilder)
			{
			}

			/// <summary>
			/// Aggiunge la configurazione IMAP al postalizzatore email
			/// </summary>
			/// <param name="pImapAddress">L'indirizzo del server IMAP.</param>
			/// <param name="pImapPort">La porta del server IMAP.</param>
			/// <param name="pImapProtocol">Le opzioni di sicurezza per il protocollo IMAP.</param>
			/// <param name="pNomeCartellaPostaInviata">Il nome della cartella in cui archiviare le email inviate.</param>
			/// <returns>Il builder corrente con la configurazione IMAP aggiunta.</returns>
			public IBuilderPostalizzatoreSmtp AddImapConfiguration(string pImapAddress, int pImapPort, SecureSocketOptions? pImapProtocol = default, string? pNomeCartellaPostaInviata = null)
			{
				// The outer builder validates and stores the values; this returns itself so calls
				// can keep chaining on the SMTP interface.
				_builder.AddImapConfiguration(pImapAddress, pImapPort, pImapProtocol, pNomeCartellaPostaInviata);

				return this;
			}
		}
		#endregion
	}

}
