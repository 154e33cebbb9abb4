/*
 * Notification channels: Email as 1 and Sms as 2, with no zero value.
 */
namespace Postalizzazione
{
  public enum eTipoNotifica
  {
    Email = 1,
    Sms = 2
  }
}
