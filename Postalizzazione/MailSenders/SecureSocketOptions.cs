/*
 * Socket security modes for mail connections, from None (0) to StartTlsWhenAvailable.
 */
namespace Postalizzazione.MailSenders
{
  public enum SecureSocketOptions
  {
    None = 0,
    Auto = 1,
    SslOnConnect = 2,
    StartTls = 3,
    StartTlsWhenAvailable = 4
  }
}
