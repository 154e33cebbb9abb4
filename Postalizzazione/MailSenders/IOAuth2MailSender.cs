namespace Postalizzazione.MailSenders
{
  /// <summary>
  /// Invio mail con autenticazione OAuth2
  /// </summary>
  internal interface IOAuth2MailSender
  {
    /// <summary>
    /// Application credentials used for the sender's OAuth2 authentication.
    /// </summary>
    string AppId { get; set; }

    string AppSecret { get; set; }
  }
}
