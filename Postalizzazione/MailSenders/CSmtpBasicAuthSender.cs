/*
 * Authenticates the SMTP session, and an IMAP session, with the licence address and password on
 * top of the CSmtpSender base. SASL mechanisms this instance has seen fail are removed from the
 * client's offered list before each login. When a login fails with a SaslException naming
 * DIGEST-MD5 or CRAM-MD5, that mechanism is added to the set and the client is reconnected if it
 * dropped. The login is then retried once without it.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Postalizzazione.ClassiStatiche;
using Postalizzazione.Licenze;
using System.Net.Sockets;
using System.Runtime.Versioning;
using TMaxCommon;

namespace Postalizzazione.MailSenders {
    internal sealed class CSmtpBasicAuthSender : CSmtpSender {

        /// <summary>
        /// Lives as long as the sender, so a mechanism that failed once is never offered again by
        /// this instance; names compare case-insensitively.
        /// </summary>
        private readonly HashSet<string> NotSupportedAuthMechanisms = new(StringComparer.OrdinalIgnoreCase);

        #region Costruttore
        /// <summary>
        /// An empty or null host throws at construction.
        /// </summary>
        internal CSmtpBasicAuthSender(string pHost, int pPort, SecureSocketOptions pProtocol, int? pTimeoutMailerInSecondi = null, int? pIntervalloInviiInSecondi = null) : base(pTimeoutMailerInSecondi, pIntervalloInviiInSecondi) {
            ArgumentException.ThrowIfNullOrEmpty(pHost, nameof(pHost));
            this.Host = pHost;
            this.Port = pPort;
            this.Protocol = pProtocol;
        }
        #endregion

        #region Mailkit
        /// <summary>
        /// Names are removed from the client's current list, so the policy must be applied again
        /// before each login on a fresh connection.
        /// </summary>
        private void ApplyAuthenticationMechanismsPolicy(IMailService pClient) {
            foreach (var nsmechanism in NotSupportedAuthMechanisms) {
                pClient.AuthenticationMechanisms.Remove(nsmechanism);

            }
        }

        /// <summary>
        /// Null or empty names are ignored, and adding a name twice has no effect.
        /// </summary>
        private void GestisciUnsupportedMechanism(string mechanism) {
            if (string.IsNullOrEmpty(mechanism)) { return; }
            NotSupportedAuthMechanisms.Add(mechanism);
        }

        protected override async Task<CEsitoOperazione> AuthenticateAsync(CancellationTokenSource pCancellationToken = null) {

            #region Login
            CEsitoOperazione risultato = new("Autenticazione BasicAuth client");
            risultato.AggiungiSottoEsito(await base.AuthenticateAsync(pCancellationToken));
            if (!risultato.IsOk) {
                return risultato; // esito già impostato: termina qua
            }

            try {
                // Runs before the check below, so even an already authenticated client has its
                // mechanisms filtered.
                ApplyAuthenticationMechanismsPolicy(this.SmtpClient);
                // A session already authenticated (connect first, then send) is kept as it is.
                if (!this.SmtpClient.IsAuthenticated)
                    await this.SmtpClient.AuthenticateAsync(Postalizzatore.Licenza.IndirizzoEmail.Indirizzo, (Postalizzatore.Licenza as CLicenzaSmtpBasicAuth).Password, CUtilities.GetCancellationToken(pCancellationToken));
                //Login Corretto
                risultato.descrizione = "Autenticazione effettuata con successo";
            } catch (SaslException ex) {
                #region Rimozione Mechanism non supportato
                //Mechanism non supportato
                if (ex.Mechanism.Contains("DIGEST-MD5", StringComparison.OrdinalIgnoreCase)) {
                    // Both checks can match one message, so both mechanisms may be excluded in one
                    // failure.
                    GestisciUnsupportedMechanism("DIGEST-MD5");
                }
                if (ex.Mechanism.Contains("CRAM-MD5", StringComparison.OrdinalIgnoreCase)) {
                    GestisciUnsupportedMechanism("CRAM-MD5");
                }
                // The failed attempt may have closed the connection; it is reopened before the
                // retry.
                if (!SmtpClient.IsConnected) {
                    await ConnectAsync(pCancellationToken);
                }
                ApplyAuthenticationMechanismsPolicy(this.SmtpClient);
                // The retry sits inside the catch, so its own exception propagates out of this
                // method instead of becoming the result.
                await this.SmtpClient.AuthenticateAsync(Postalizzatore.Licenza.IndirizzoEmail.Indirizzo, (Postalizzatore.Licenza as CLicenzaSmtpBasicAuth).Password, CUtilities.GetCancellationToken(pCancellationToken));

                #endregion
            } catch (Exception ex) when (ex is MailKit.Net.Smtp.SmtpProtocolException || ex is IOException) {
                //Errore connessione : la password causa l'interruzione del flusso all'autenticazione : in questo caso è molto probabile che le credenziali sono di fatto errate

                risultato.AssegnaEsitoDaEccezione(new Exception("Errore nella connessione al server Smtp, possibilmente causato da informazioni utente errati (esempio: password invalida o scaduta).", ex));
            } catch (Exception ex) {
                // Any other failure is wrapped in a generic message that keeps the original
                // exception as inner.
                risultato.AssegnaEsitoDaEccezione(new Exception(CMessaggi.UnexpectedError(ex.Message), ex));
            }
            return risultato;

            #endregion
        }
        /// <summary>
        /// Same fallback as AuthenticateAsync on the IMAP client, reconnecting with the IMAP
        /// address, port and protocol. Exceptions other than SaslException, and any failure of the
        /// retry, propagate to the caller.
        /// </summary>
        protected override async Task AuthenticateImapAsync(ImapClient pImapClient, CancellationTokenSource pCancellationToken) {
            try {
                ApplyAuthenticationMechanismsPolicy(pImapClient);
                await pImapClient.AuthenticateAsync(Postalizzatore.Licenza.IndirizzoEmail.Indirizzo, (Postalizzatore.Licenza as CLicenzaSmtpBasicAuth).Password, CUtilities.GetCancellationToken(pCancellationToken));
                //Login Corretto
            } catch (SaslException ex) {
                #region Rimozione Mechanism non supportato
                //Mechanism non supportato
                if (ex.Mechanism.Contains("DIGEST-MD5", StringComparison.OrdinalIgnoreCase)) {
                    GestisciUnsupportedMechanism("DIGEST-MD5");
                }
                if (ex.Mechanism.Contains("CRAM-MD5", StringComparison.OrdinalIgnoreCase)) {
                    GestisciUnsupportedMechanism("CRAM-MD5");
                }
                if (!pImapClient.IsConnected) {
                    await pImapClient.ConnectAsync(this.ImapAddress, (int)this.ImapPort, ToMailKitSecureSocketOptions(this.ImapProtocol), CUtilities.GetCancellationToken(pCancellationToken));
                }
                ApplyAuthenticationMechanismsPolicy(pImapClient);
                await pImapClient.AuthenticateAsync(Postalizzatore.Licenza.IndirizzoEmail.Indirizzo, (Postalizzatore.Licenza as CLicenzaSmtpBasicAuth).Password, CUtilities.GetCancellationToken(pCancellationToken));

                #endregion
            }
        }
        #endregion
    }
}
