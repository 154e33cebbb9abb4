/*
 * Notifier kinds: Nativo (0, the default) or AdIntegrazione.
 */
namespace Postalizzazione.Notifiers
{
  internal enum eTipoNotifier
  {
    Nativo = 0,
    AdIntegrazione = 1
  }
}
