using TMaxCommon;

namespace Postalizzazione
{
  /// <summary>
  /// Oggetti che possono essere validati prima dell'invio
  /// </summary>
  internal interface IValidabile
  {
    /// <summary>
    /// Checked before sending. The returned outcome carries the result.
    /// </summary>
    CEsitoOperazione IsValido();
  }
}
